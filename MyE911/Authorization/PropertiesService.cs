/*
 * Keeps three things in step: a key=value settings file at a configured path, a stored credential
 * named "BrisaLin" whose username GUID serves as the token, and the client's runtime arguments
 * held in ClientConfigs. SetupProperties has to run first, because it sets the file handle. It
 * then decides whether to make a new credential, and whether the start-up arguments replace the
 * stored values, fill in the blank ones, or give way to them. The properties dictionary is the
 * shared state: SetNewProperties merges into it, WritePropsToFile rewrites the whole file from it,
 * and ConvertStoredProperties maps it onto a fixed list of eleven keys for ClientConfigs and
 * GetProperty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MyE911.Services;
using Serilog;
using MyE911.Configs;
using MyE911.Tray;

namespace MyE911.Authorization
{
    /// <summary>
    /// Singleton that keeps the settings file, the stored "BrisaLin" credential and the start-up
    /// arguments in step; reach it through Instance.
    /// </summary>
    public class PropertiesService
    {
        private static ILogger log => Log.ForContext<PropertiesService>(); // Logger instance
        
        /// <summary>
        /// Lazy&lt;T&gt; built from a factory uses its default thread-safe mode, so concurrent
        /// first reads of Instance still create only one object.
        /// </summary>
        static readonly Lazy<PropertiesService> instance = new(() => { return new(); });

        private FileInfo nmProperties { get; set; }
        /// <summary>
        /// Raw keys and values from the file plus any merged arguments. All of them are written
        /// back, so keys outside the fixed list in ConvertStoredProperties stay in the file even
        /// though GetProperty never returns them.
        /// </summary>
        private Dictionary<string, string> properties = new();
        private Guid token;
        private string secret;

        public static PropertiesService Instance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// Returns Guid.Empty until SetupProperties or GenerateCredentials has assigned the
        /// credential's username GUID.
        /// </summary>
        public Guid GetToken()
        {
            return token;
        }

        /// <summary>
        /// Reads the credential store on every call rather than returning the secret field cached
        /// during setup.
        /// </summary>
        public string GetSecret()
        {
            return CredentialManager.GetPassword("BrisaLin");
        }


        public void SetupProperties(params string[] appArgs)
        {
            Dictionary<string, string> newAppProps = ClientConfigs.ConvertAppArgs(appArgs);

            // Starting from an empty dictionary means a second setup call does not carry over keys
            // from an earlier file.
            properties = new Dictionary<string, string>();
            nmProperties = new FileInfo(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH);

            if (!nmProperties.Exists)
            {
                // With no file yet, a new credential is made and the arguments are applied. The
                // file is then created through SetUpAppProps, UpdateProperties and
                // WritePropsToFile.
                GenerateNewCredentialsAndSetNewProps(newAppProps);
                // FileInfo caches its state, so Exists stays stale after the write until Refresh
                // is called.
                nmProperties.Refresh();
                return;
            }

            try
            {
                properties = ReadPropertiesFile(nmProperties.ToString());
                ProcessProperties(newAppProps);
            }
            catch (Exception e)
            {
                log.Debug("Failed to read Brisalin-NM.properties file, will try to generate new one: " + e.Message);
                // If reading or processing fails, the arguments (minus override) are merged into
                // whatever was loaded before the file is rewritten with a new credential.
                SetNewProperties(newAppProps);
                GenerateNewCredentialsAndSetProps(newAppProps);
            }

            try
            {
                string userNameGuid = CredentialManager.GetUsernameGuid("BrisaLin").ToString();
                secret = CredentialManager.GetPassword("BrisaLin");

                // A blank username or secret means the credential is missing, so a new one is
                // made. With override=true the arguments are saved; otherwise the stored values
                // are reapplied.
                if (string.IsNullOrWhiteSpace(userNameGuid) || string.IsNullOrWhiteSpace(secret))
                {
                    if (ShouldOverride(newAppProps))
                    {
                        GenerateNewCredentialsAndSetNewProps(newAppProps);
                    }
                    else
                    {
                        GenerateNewCredentialsAndSetProps(ConvertStoredProperties(properties));
                    }

                    return;
                }

                // A username that is not a valid GUID throws here, and the catch below then makes
                // a new credential from the stored values.
                token = Guid.Parse(userNameGuid);

                // Three cases: override=true replaces the stored values with the arguments; other
                // arguments are merged with the stored values; with no arguments at all, the
                // stored values become the runtime arguments.
                if (ShouldOverride(newAppProps))
                {
                    SetUpAppProps(newAppProps);
                }
                else if (newAppProps.Count > 0)
                {
                    UpdateMissingProperties(properties, newAppProps);
                }
                else
                {
                    ClientConfigs.SetAppArgs(ConvertStoredProperties(properties));
                }
            }
            catch (Exception e)
            {
                log.Debug("Couldn't get credentials from Brisalin-NM.properties file, will try to create a new one " + e.Message);
                GenerateNewCredentialsAndSetProps(ConvertStoredProperties(properties));
            }
        }

        /// <summary>
        /// Reads key=value lines, split at the first '='; lines with no '=' are skipped, and a later
        /// duplicate key replaces an earlier one. Example: "api = x\y" is stored as api -&gt; "xy".
        /// </summary>
        private static Dictionary<string, string> ReadPropertiesFile(string filePath)
        {
            Dictionary<string, string> properties = new();
            if (File.Exists(filePath))
            {
                foreach (string line in File.ReadAllLines(filePath))
                {
                    // A limit of 2 keeps any later '=' in the value, so "url=a=b" yields url ->
                    // "a=b".
                    string[] parts = line.Split(['='], 2);
                    if (parts.Length == 2)
                    {
                        properties[parts[0].Trim()] = parts[1].Trim().Replace("\\", "");
                    }
                }
            }

            return properties;
        }

        /// <summary>
        /// Runs the same credential check as SetupProperties against the freshly read file. On the
        /// no-argument path it also opens the settings dialog when no default URL has been
        /// configured.
        /// </summary>
        private void ProcessProperties(Dictionary<string, string> newAppProps)
        {
            try
            {
                string userNameGuid = CredentialManager.GetUsernameGuid("BrisaLin").ToString();
                secret = CredentialManager.GetPassword("BrisaLin");

                if (string.IsNullOrWhiteSpace(userNameGuid) || string.IsNullOrWhiteSpace(secret))
                {
                    if (ShouldOverride(newAppProps))
                    {
                        GenerateNewCredentialsAndSetNewProps(newAppProps);
                    }
                    else
                    {
                        GenerateNewCredentialsAndSetProps(ConvertStoredProperties(properties));
                    }

                    return;
                }

                token = Guid.Parse(userNameGuid);

                if (ShouldOverride(newAppProps))
                {
                    SetUpAppProps(newAppProps);
                }
                else if (newAppProps.Count > 0)
                {
                    UpdateMissingProperties(properties, newAppProps);
                    nmProperties.Refresh();
                }
                else
                {
                    ClientConfigs.SetAppArgs(ConvertStoredProperties(properties));
                    // An empty default URL after applying the stored values leaves the client with
                    // nowhere to connect, so the user is alerted through the tray icon and shown
                    // the settings.
                    if (String.IsNullOrEmpty(ClientConfigs.URL_PATHS.GetCirrusDefaultUrl()))
                    {
                        TrayIconManager.ShowMessage("MyE911: Oops :(", "I wasn't able to connect.", System.Windows.Forms.ToolTipIcon.Error);
                        TrayIconManager.ShowSettingsDialog();
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Couldn't get credentials from Brisalin-NM.properties file, will try to create a new one " + e.Message);
                GenerateNewCredentialsAndSetProps(ConvertStoredProperties(properties));
            }
        }
        
        /// <summary>
        /// Stored non-blank values win over the arguments, which only fill keys that are blank or
        /// absent in the file. Example: stored api=x, freq="" with args api=y, freq=5 gives api=x,
        /// freq=5. The caller's appProps dictionary is changed in place.
        /// </summary>
        private void UpdateMissingProperties(Dictionary<string, string> properties, Dictionary<string, string> appProps)
        {
            // An empty file gives nothing to merge, so the arguments are applied and saved as
            // they are.
            if (properties == null || properties.Count == 0)
            {
                SetUpAppProps(appProps);
                return;
            }
            
            Dictionary<string, string> convertedProps = ConvertStoredProperties(properties);
            foreach (KeyValuePair<string, string> property in convertedProps)
            {
                // ConvertStoredProperties returns every fixed key, with "" for missing ones;
                // skipping blanks keeps those placeholders from wiping out argument values.
                if (!string.IsNullOrWhiteSpace(property.Value))
                {
                    appProps[property.Key] = property.Value;
                }
            }

            SetUpAppProps(appProps);
        }

        /// <summary>
        /// Only the eleven fixed keys can be found; any other name, or a fixed key missing from the
        /// file, returns an empty string.
        /// </summary>
        public string GetProperty(string name)
        {
            if (ConvertStoredProperties(properties).TryGetValue(name, out string value))
            {
                return value;
            }

            return string.Empty;
        }

        private void GenerateNewCredentialsAndSetProps(Dictionary<string, string> appProps)
        {
            GenerateCredentials();
            ClientConfigs.SetAppArgs(appProps);
            WritePropsToFile();
        }

        private void GenerateNewCredentialsAndSetNewProps(Dictionary<string, string> appProps)
        {
            GenerateCredentials();
            SetUpAppProps(appProps);
        }

        /// <summary>
        /// The old credential is deleted first so only one "BrisaLin" entry remains.
        /// </summary>
        private void GenerateCredentials()
        {
    // Check if credentials already exist
            if (CredentialManager.CredentialExists("BrisaLin"))
            {
                CredentialManager.DeleteCredentials("BrisaLin"); // Delete the existing credentials
            }

            // Save new credentials
            CredentialManager.SaveCredentials("BrisaLin");
            // The token is re-read so GetToken matches the credential just saved.
            token = CredentialManager.GetUsernameGuid("BrisaLin");
        }

        /// <summary>
        /// Needs SetupProperties to have set the file handle first; otherwise the write fails and
        /// the failure is only logged.
        /// </summary>
        public void UpdateProperties(Dictionary<string, string> newProps)
        {
            SetNewProperties(newProps);
            WritePropsToFile();
        }

        private void SetUpAppProps(Dictionary<string, string> appProps)
        {
            ClientConfigs.SetAppArgs(appProps);
            UpdateProperties(appProps);
        }

        /// <summary>
        /// Overwrites the whole file; the header lines start with '#' and are skipped on read as
        /// they hold no '='. Write errors are logged, leaving whatever state the file had.
        /// </summary>
        private void WritePropsToFile()
        {
            try
            {
                using (StreamWriter sw = new(nmProperties.FullName, false, Encoding.UTF8))
                {
                    if (properties != null)
                    {
                        sw.WriteLine("#");
                        // The header timestamp changes on every write, so the file differs each
                        // time even when no values changed.
                        sw.WriteLine("# " + DateTime.Now.ToString("ddd MMM dd HH:mm:ss EDT yyyy"));
                        sw.WriteLine("#");

                        foreach (String keyname in properties.Keys)
                        {
                            sw.WriteLine(keyname + "=" + properties[keyname]);
                        }
                    }
                }

                nmProperties.Refresh();
            }
            catch (Exception e)
            {
                log.Error("Failed to write Brisalin-NM.properties file: " + e.Message);
            }
        }

        /// <summary>
        /// The value check ignores case, so "TRUE" counts but "yes" does not; a null dictionary
        /// counts as no override.
        /// </summary>
        private bool ShouldOverride(Dictionary<string, string> appProps)
        {
            return appProps != null &&
                   appProps.ContainsKey("override") &&
                   "true".Equals(appProps["override"], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps any dictionary onto exactly eleven keys in a fixed order, so the result never holds
        /// other keys. A file holding only api=x gives api -&gt; "x" plus ten empty entries, each
        /// logged as a warning.
        /// </summary>
        private Dictionary<string, string> ConvertStoredProperties(Dictionary<string, string> properties)
        {
            Dictionary<string, string> converted = new();
            AddProperty("api", properties, converted);
            AddProperty("freq", properties, converted);
            AddProperty("lldp", properties, converted);
            AddProperty("lldp-timeout", properties, converted);
            AddProperty("logging", properties, converted);
            AddProperty("none", properties, converted);
            AddProperty("dwelling", properties, converted);
            AddProperty("dwelling-threshold", properties, converted);
            AddProperty("proxy-host", properties, converted);
            AddProperty("proxy-port", properties, converted);
            AddProperty("proxy-protocol", properties, converted);

            return converted;
        }

        private void AddProperty(string key, Dictionary<string, string> source, Dictionary<string, string> destination)
        {
            if (source.TryGetValue(key, out string value))
                destination[key] = value;
            else
            {
                destination[key] = string.Empty;
                log.Warning($"Key '{key}' was not present in the dictionary.");
            }
        }

        private void SetNewProperties(Dictionary<string, string> newProps)
        {
            if (newProps == null || newProps.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<string, string> entry in newProps)
            {
                // The override switch only steers one setup call and is never stored in the file.
                if (!"override".Equals(entry.Key, StringComparison.OrdinalIgnoreCase))
                {
                    properties[entry.Key] = entry.Value;
                }
            }
        }
    }
}
