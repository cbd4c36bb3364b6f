/*
 * Holds the client's process-wide settings in static fields and fills them from command-line or
 * saved arguments. ConvertAppArgs turns a flat key/value array into a dictionary. SetAppArgs
 * applies each known key to the nested setting classes, and UpdateParams does the same, then
 * persists the values and rebuilds the API clients. Service domains come from a .info file fetched
 * from the configured host. ResolveUrls stores both domains or clears both, and the URL_PATHS
 * getters resolve them on demand while they are still unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using MyE911.Authorization;
using MyE911.Connection;
using MyE911.Models;
using Serilog;
using MyE911.Tray;
using MyE911.Utilities;

namespace MyE911.Configs;

public class ClientConfigs
{
    /// <summary>
    /// An expression-bodied property, so a contextual logger is built on each access; the nested
    /// static classes log through it as well.
    /// </summary>
    private static ILogger log => Log.ForContext<ClientConfigs>();
    /// <summary>
    /// Keys looked up, ignoring case, in the fetched .info file. Both must be present, or
    /// ResolveUrls clears both domains.
    /// </summary>
    private static readonly string CIRRUS_INFO_API_URL = "cirrus.api.url";
    private static readonly string CIRRUS_INFO_MYE911_URL = "cirrus.mye911.ui.url";

    /// <summary>
    /// Plain static getters and setters. Nothing here checks ranges, so zero or negative values
    /// from callers are stored as given.
    /// </summary>
    public static class CLIENT_CONFIGS
    {
        /// <summary>
        /// Built once during type initialisation by joining the directory from GetPathToToken with
        /// the file name. As a result, the first use of CLIENT_CONFIGS creates the app-data
        /// directory if it is missing.
        /// </summary>
        public static readonly string TOKEN_FILE_PATH = GetPathToToken() + "brisalin-nm.properties";
        public static readonly string ENCRYPTOR_SECRET = "<encryptor-secret>";
        public static readonly string TOKEN_OLD_DIRECTORY_PATH = GetOldPathToToken();

        /// <summary>
        /// Defaults in effect until SetAppArgs or a setter replaces them; the getters return these
        /// fields as they are.
        /// </summary>
        private static int MONITOR_FREQUENCY = 10;
        private static bool DEBUG_MODE = false;
        private static string LOGGING = "None";
        private static int DWELLING_TIME = 30;
        private static int DWELLING_THRESHOLD_TIME = 5;
        private static bool NET_DISCO_POPUP_DISABLED = false;

        /// <summary>
        /// Scans the file line by line and returns the text after the first line that starts with
        /// logging=, untrimmed and in its written case; for example, logging=Debug gives Debug. A
        /// missing file or key yields AppProps.DEBUG. Read errors propagate to the caller.
        /// </summary>
        public static string GetLogLevelFromPropertiesFile()
        {
            string propertiesPath = Path.Combine(Variables.AppDataDirectory, "brisalin-nm.properties");
            if (File.Exists(propertiesPath))
            {
                string[] lines = File.ReadAllLines(propertiesPath);
                foreach (var line in lines)
                {
                    if (line.StartsWith("logging="))
                    {
                        return line.Substring("logging=".Length);
                    }
                }
            }
            return AppProps.DEBUG; // Default value if the logging level is not found in the properties file
        }
        public static bool IsNetDiscoPopupDisabled()
        {
            return NET_DISCO_POPUP_DISABLED;
        }
        public static void SetNetDiscoPopupDisabled(bool disabled)
        {
            NET_DISCO_POPUP_DISABLED = disabled;
        }

        public static int GetMonitorFrequency()
        {
            return MONITOR_FREQUENCY;
        }

        public static bool IsDebugMode()
        {
            return DEBUG_MODE;
        }

        /// <summary>
        /// Reads the properties file on every call, overwriting any value set through
        /// SetLoggingLevel.
        /// </summary>
        public static string GetLoggingLevel()
        {
            LOGGING = GetLogLevelFromPropertiesFile();
            return LOGGING;
        }

        public static void SetMonitorFrequency(int monitorFrequency)
        {
            MONITOR_FREQUENCY = monitorFrequency;
        }

        public static void SetDebugMode(bool debugMode)
        {
            DEBUG_MODE = debugMode;
        }

        public static void SetLoggingLevel(string loggingLevel)
        {
            LOGGING = loggingLevel;
        }

        public static int GetDwellingTime()
        {
            return DWELLING_TIME;
        }

        public static void SetDwellingTime(int dwellingTime)
        {
            DWELLING_TIME = dwellingTime;
        }

        public static int GetDwellingThresholdTime()
        {
            return DWELLING_THRESHOLD_TIME;
        }

        public static void SetDwellingThresholdTime(int dwellingThresholdTime)
        {
            DWELLING_THRESHOLD_TIME = dwellingThresholdTime;
        }
    }

    /// <summary>
    /// Declared on the outer class but changed only through LLDP_CONFIGS. SetAppArgs also reads it
    /// directly as the fallback when the timeout argument fails to parse.
    /// </summary>
    private static int LLDP_LISTENER_TIMEOUT = 15;

    /// <summary>
    /// Relative service paths plus three host settings. The default URL is the host given by the
    /// api argument, and ResolveUrls derives the API and UI domains from it.
    /// </summary>
    public static class URL_PATHS
    {
        public const string MYE911_SERVICE_DISCOVER_LOCATION_REQUEST_URL = "/mye911-service/locations/discover";
        /// <summary>
        /// The {0} placeholder is filled by BuildUrlWithParams; for example, 42 gives
        /// /mye911-service/deviceUser/device/42.
        /// </summary>
        public const string MYE911_SERVICE_GET_CURRENT_LOCATION_URL = "/mye911-service/deviceUser/device/{0}";
        public const string AUTH_SERVICE_API_URL = "/auth-service";

        private static string CIRRUS_DEFAULT_URL = null;
        private static string CIRRUS_API_DOMAIN = null;
        private static string CIRRUS_MYE911_UI_DOMAIN = null;

        /// <summary>
        /// A case-sensitive prefix test, so an upper-case HTTPS counts as not secure; a null url
        /// throws.
        /// </summary>
        public static bool IsRequestSecure(string url)
        {
            return url.StartsWith("https");
        }

        /// <summary>
        /// Fills {n} placeholders with string.Format. Only a null array skips formatting. A call
        /// with no extra arguments passes an empty array, and a template containing {0} then throws
        /// FormatException.
        /// </summary>
        public static string BuildUrlWithParams(string url, params object[] parameters)
        {
            if (parameters != null)
            {
                url = string.Format(url, parameters);
            }

            log.Information("UI url to be opened " + url);
            return url;
        }

        /// <summary>
        /// Returns the cached domain, or resolves it on first need from the default URL and then
        /// calls UpdateApiClientsUrl so the clients use it. Throws when no default URL is set, when
        /// the fetch fails, or when the file lacks either key, because ResolveUrls then clears both
        /// domains.
        /// </summary>
        public static string GetCirrusApiDomain()
        {
            if (!string.IsNullOrWhiteSpace(CIRRUS_API_DOMAIN))
            {
                return CIRRUS_API_DOMAIN;
            }

            if (!string.IsNullOrWhiteSpace(CIRRUS_DEFAULT_URL))
            {
                log.Warning("Cirrus api url is not set, trying to resolve it from " +
                            CIRRUS_DEFAULT_URL + "/cirrus.info file");
                ResolveUrls(CIRRUS_DEFAULT_URL);
                if (string.IsNullOrWhiteSpace(CIRRUS_API_DOMAIN))
                {
                    throw new Exception("Failed to resolve cirrus api url");
                }
                ConnectionUtils.Instance.UpdateApiClientsUrl();

                return CIRRUS_API_DOMAIN;
            }

            log.Warning("Failed to resolve cirrus api url from host " +
                        CIRRUS_DEFAULT_URL + "/cirrus.info file");
            throw new Exception("Failed to resolve cirrus api url from empty host address");
        }

        /// <summary>
        /// Same on-demand resolution as GetCirrusApiDomain, except that it does not rebuild the API
        /// clients after resolving.
        /// </summary>
        public static string GetCirrusMye911UiDomain()
        {
            if (!string.IsNullOrWhiteSpace(CIRRUS_MYE911_UI_DOMAIN))
            {
                return CIRRUS_MYE911_UI_DOMAIN;
            }

            if (!string.IsNullOrWhiteSpace(CIRRUS_DEFAULT_URL))
            {
                log.Warning("Cirrus MyE911 UI url is not set, trying to resolve it from " +
                            CIRRUS_DEFAULT_URL + "/cirrus.info file");
                ResolveUrls(CIRRUS_DEFAULT_URL);
                if (string.IsNullOrWhiteSpace(CIRRUS_MYE911_UI_DOMAIN))
                {
                    throw new Exception("Failed to resolve cirrus MyE911 UI url");
                }

                return CIRRUS_MYE911_UI_DOMAIN;
            }

            log.Warning("Failed to resolve cirrus MyE911 UI url from host " +
                        CIRRUS_DEFAULT_URL + "/cirrus.info file");
            throw new Exception("Failed to resolve cirrus MyE911 UI url from empty host address");
        }

        public static string GetCirrusDefaultUrl()
        {
            return CIRRUS_DEFAULT_URL;
        }

        /// <summary>
        /// A null value clears the domain and logs the error, so the resets in ResolveUrls leave
        /// nothing of an earlier host; the getters then resolve it again.
        /// </summary>
        public static void SetCirrusApiDomain(string? value)
        {
            if (value != null)
            {
                CIRRUS_API_DOMAIN = value.TrimEnd('/');
            }
            else
            {
                CIRRUS_API_DOMAIN = null;
                log.Error("CIRRUS_API_DOMAIN not configured");
            }
        }

        public static void SetCirrusMye911UiDomain(string? value)
        {
            if (value != null)
            {
                CIRRUS_MYE911_UI_DOMAIN = value.TrimEnd('/');
            }
            else
            {
                CIRRUS_MYE911_UI_DOMAIN = null;
                log.Error("CIRRUS_MYE911_UI_DOMAIN not configured");
            }
        }

        /// <summary>
        /// Strips trailing slashes so that ResolveUrls can append /cirrus.info with a single slash;
        /// for example, host:8080/ becomes host:8080. The value is trimmed without a null check, so
        /// a null value throws.
        /// </summary>
        public static void SetCirrusDefaultUrl(string? value)
        {
            CIRRUS_DEFAULT_URL = value.TrimEnd('/');
        }
    }

    /// <summary>
    /// IsLldpEnabled needs both flags. LLDP_IS_INSTALLED starts true and CheckLldpStatus only ever
    /// sets it to true, so the result follows LLDP_ENABLED. That flag starts false and changes only
    /// through SetLldpEnabled.
    /// </summary>
    public static class LLDP_CONFIGS
    {
        public const int MAX_NUMBER_OF_LLDP_PACKETS_PER_INTERFACE = 100;
        private static bool LLDP_ENABLED = false;
        public static bool LLDP_DRIVER_IS_RUNNING = true;
        private static bool LLDP_IS_INSTALLED = true;

        public static void CheckLldpStatus()
        {
            log.Information("LLDP is monitored by NetworkCapture");
            LLDP_IS_INSTALLED = true;
        }

        public static bool IsLldpEnabled()
        {
            return LLDP_IS_INSTALLED && LLDP_ENABLED;
        }

        public static int GetLldpListenerTimeout()
        {
            return LLDP_LISTENER_TIMEOUT;
        }

        public static void SetLldpListenerTimeout(int lldpListenerTimeout)
        {
            LLDP_LISTENER_TIMEOUT = lldpListenerTimeout;
        }

        public static void SetLldpEnabled(bool lldpEnabled)
        {
            LLDP_ENABLED = lldpEnabled;
        }
    }

    /// <summary>
    /// Applies each recognised key to its static setting. Keys must already be lower case, as
    /// ConvertAppArgs produces them. A help key only logs usage and returns before any other key is
    /// applied. Unknown keys are logged and skipped, and override is accepted and ignored.
    /// </summary>
    public static void SetAppArgs(Dictionary<string, string> appArgs)
    {
        if (appArgs == null || appArgs.Count == 0)
        {
            return;
        }

        if (appArgs.ContainsKey(AppProps.HELP))
        {
            log.Information("\nList of valid arguments (to override default params): " +
                            " \n \n" +
                            "--" + AppProps.API + " <host>  -  Hostname of BrisaLin Cirrus Cloud (ex. localhost:8080 or 192.168.20.20) " +
                            " \n" +
                            "--" + AppProps.LLDP + " <boolean>  -  Disable LLDP (enabled by default) " +
                            " \n" +
                            "--" + AppProps.LLDP_TIMEOUT + " <number>  -  LLDP listener timeout in sec " +
                            " \n" +
                            "--" + AppProps.FREQ + " <number>  -  Frequency of monitoring in sec " +
                            " \n" +
                            "--" + AppProps.DEBUG + " <boolean>  -  Run Client in debug mode " +
                            " \n" +
                            "--" + AppProps.LOGGING + " <string>  -  Enable logging for debugging purposes (disabled by default) " +
                            " \n" +
                            "--" + AppProps.HELP + " - Show this message " +
                            " \n");

            return;
        }

        foreach (string key in appArgs.Keys)
        {
            switch (key)
            {
                case AppProps.LLDP:
                    LLDP_CONFIGS.SetLldpEnabled(appArgs[key].ToBoolean());
                    break;
                case AppProps.LLDP_TIMEOUT:
                    try
                    {
                        // An unparsable value keeps the current timeout; for example, abc leaves
                        // 15 in place.
                        var timeout = LLDP_LISTENER_TIMEOUT;
                        if (int.TryParse(appArgs[key], out var intTimeout))
                        {
                            timeout = intTimeout;
                        }
                        LLDP_CONFIGS.SetLldpListenerTimeout(timeout);
                    }
                    catch (Exception ex)
                    {
                        log.Error(
                            $"Couldn't set LLDP_LISTENER_TIMEOUT to {appArgs[key]}, leaving default value: {LLDP_CONFIGS.GetLldpListenerTimeout()} minutes. Error: {ex}");
                    }
                    break;
                case AppProps.API:
                    var host = FixHttpPrefix(appArgs[key]);
                    URL_PATHS.SetCirrusDefaultUrl(host);
                    try
                    {
                        ResolveUrls(host);
                    }
                    catch (Exception ex)
                    {
                        log.Error(
                            $"Unable to resolve Urls for {appArgs[key]} Error: {ex}");
                    }

                    break;
                case AppProps.FREQ:
                    try
                    {
                        // Unlike the timeout and dwelling cases, a value that fails to parse
                        // resets the frequency to 10 rather than keeping the current one.
                        var monitorFreq = 10;
                        if (int.TryParse(appArgs[key], out var intMonitorFreq))
                        {
                            monitorFreq = intMonitorFreq;
                        }
                        CLIENT_CONFIGS.SetMonitorFrequency(monitorFreq);
                    }
                    catch (Exception ex)
                    {
                        log.Error(
                            $"Couldn't set MONITOR_FREQUENCY to {appArgs[key]}, leaving default value: {CLIENT_CONFIGS.GetMonitorFrequency()} sec. Error: {ex}");
                    }

                    break;
                case AppProps.DEBUG:
                    // Only the text true, in any case, turns debug mode on. Any other value leaves
                    // the current mode unchanged rather than turning it off.
                    if ("true".Equals(appArgs[key], StringComparison.OrdinalIgnoreCase))
                    {
                        CLIENT_CONFIGS.SetDebugMode(true);
                    }
                    break;
                case AppProps.DWELLING:
                    try
                    {
                        // Unparsable input, such as the blank of a start without arguments whose
                        // file lacks the key, keeps the current dwelling time.
                        var dwellingTime = CLIENT_CONFIGS.GetDwellingTime();
                        if (int.TryParse(appArgs[key], out var intDwellingTime))
                        {
                            dwellingTime = intDwellingTime;
                        }
                        CLIENT_CONFIGS.SetDwellingTime(dwellingTime);
                    }
                    catch (Exception ex)
                    {
                        log.Error(
                            $"Couldn't set DWELLING_TIME to {appArgs[key]}, leaving default value: {CLIENT_CONFIGS.GetDwellingTime()} sec. Error: {ex}");
                    }
                    break;
                case AppProps.DWELLING_THRESHOLD:
                    try
                    {
                        // Unparsable input, such as the blank of a start without arguments whose
                        // file lacks the key, keeps the current threshold: 0 would cut off every
                        // dwelling period.
                        var dwellingThresholdTime = CLIENT_CONFIGS.GetDwellingThresholdTime();
                        if (int.TryParse(appArgs[key], out var intDwellingThresholdTime))
                        {
                            dwellingThresholdTime = intDwellingThresholdTime;
                        }
                        CLIENT_CONFIGS.SetDwellingThresholdTime(dwellingThresholdTime);
                    }
                    catch (Exception ex)
                    {
                        log.Error(
                            $"Couldn't set DWELLING_THRESHOLD_TIME to {appArgs[key]}, leaving default value: {CLIENT_CONFIGS.GetDwellingThresholdTime()} mins. Error: {ex}");
                    }
                    break;
                case AppProps.LOGGING:
                    // A missing or empty value stores None.
                    var loggingLevel = "None";
                    if (appArgs.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
                    {
                        loggingLevel = value;
                    }
                    CLIENT_CONFIGS.SetLoggingLevel(loggingLevel);
                    break;
                case AppProps.OVERRIDE:
                    //skip
                    break;
                default:
                    log.Error(key + " - invalid argument");
                    break;
            }
        }
    }

    /// <summary>
    /// Reads args as key/value pairs at even and odd positions. A pair is kept only if the key does
    /// not start with -- and the value is non-blank and not default in any case; keys are
    /// lower-cased. For example, [API, host:8080, freq, default, lldp] gives {api: host:8080}. The
    /// freq pair is skipped as a whole, and the lone lldp is logged and ends the loop.
    /// </summary>
    public static Dictionary<string, string> ConvertAppArgs(params string[] args)
    {
        Dictionary<string, string> argsDictionary = new();
        if (args == null || args.Length == 0)
        {
            return argsDictionary;
        }

        for (int i = 0; i < args.Length; i += 2)
        {
            if (i + 1 < args.Length && !args[i].StartsWith("--") && args[i + 1] is { } &&
                !string.IsNullOrWhiteSpace(args[i + 1]) && !"default".Equals(args[i + 1], StringComparison.OrdinalIgnoreCase))
            {
                // A repeated key takes its last value.
                argsDictionary[args[i].ToLowerInvariant()] = args[i + 1];
            }
            else
            {
                log.Error(args[i] + " - invalid or empty argument");
                if (i + 1 >= args.Length)
                {
                    break;
                }
            }
        }

        return argsDictionary;
    }

    public static string FixHttpPrefix(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return "";
        }

        if (!host.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            host = "https://" + host;
        }

        return host;
    }

    /// <summary>
    /// Throws on null, empty or whitespace input; otherwise returns the host lower-cased with the
    /// current culture and trimmed, so " Host " becomes "host".
    /// </summary>
    public static string HostSanityCheck(string? toCheck)
    {
        if (string.IsNullOrWhiteSpace(toCheck))
        {
            throw new Exception("Host cannot be empty");
        }

        toCheck = toCheck.ToLower().Trim();
        return toCheck;
    }

    /// <summary>
    /// Applies the new parameters, then persists them. SetAppArgs already resolves the domains for
    /// an api key, so the later UpdateApiClientsUrl call rebuilds the clients against them; a
    /// failure there is logged, not thrown. Because SetAppArgs returns early on help, the other
    /// keys are then persisted without being applied.
    /// </summary>
    public static void UpdateParams(Dictionary<string, string>? newParams)
    {
        if (newParams == null || newParams.Count == 0)
        {
            return;
        }

        SetAppArgs(newParams);

        PropertiesService.Instance.UpdateProperties(newParams);
        if (newParams.ContainsKey(AppProps.API))
        {
            try
            {
                ConnectionUtils.Instance.UpdateApiClientsUrl();
            }
            catch (Exception ex)
            {
                log.Error($"Failed to update API client connection to new Cirrus environment. Error: {ex}");
            }
        }
    }

    /// <summary>
    /// Blocks on .Result. It throws when the file can't be fetched; a non-2xx response is logged and,
    /// as a missing key does, clears both domains.
    /// </summary>
    public static void ResolveUrls(string? host)
    {
        log.Information("Resolving cirrus.info file at " + host + " to obtain UI and API urls");

        //retrieve properties info from host/cirrus.info file
        var httpClient = ConnectionUtils.Instance.GetHttpClient();
        try
        {
            // The path is appended directly to the host, which is why the setters strip trailing
            // slashes from it.
            using var request = new HttpRequestMessage(HttpMethod.Get, host + "/cirrus.info");
            using HttpResponseMessage response = httpClient.SendAsync(request).Result;
            // A non-2xx response clears both domains without throwing. The caller sees success,
            // and the URL_PATHS getters throw later when they find the domains unset.
            if (response.IsSuccessStatusCode == false)
            {
                log.Error("Received an unsuccessful response status: " + response.StatusCode.ToString());
                URL_PATHS.SetCirrusMye911UiDomain(null);
                URL_PATHS.SetCirrusApiDomain(null);
            }
            else
            {
                // These flags record whether each key appeared in this response; the checks after
                // the loop need both to be true.
                var apiUrlResolved = false;
                var myE911UiUrlResolved = false;

                if (response != null && response.IsSuccessStatusCode)
                {
                    // Each line gives its key and value, split at the first '=', so "a=x\r\nb=y"
                    // becomes [a,x,b,y] and keys sit at even indexes. A line without '=', such as
                    // a comment, gives none.
                    var propStrArr = response.Content.ReadAsStringAsync().Result.Split('\n')
                        .Select(line => line.Trim().Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2)
                        .SelectMany(pair => pair).ToArray();

                    if (propStrArr != null)
                    {
                        // Keys sit at even indexes, so i + 1 is always in range. A repeated key
                        // overwrites the earlier value, and values pass through the setters, which
                        // strip trailing slashes.
                        for (int i = 0; i < propStrArr.Length; i += 2)
                        {
                            if (CIRRUS_INFO_API_URL.Equals(propStrArr[i], StringComparison.OrdinalIgnoreCase))
                            {
                                URL_PATHS.SetCirrusApiDomain(propStrArr[i + 1]);
                                apiUrlResolved = true;
                                log.Information("Cirrus services api domain url has been updated to " + propStrArr[i + 1]);
                            }
                            else if (CIRRUS_INFO_MYE911_URL.Equals(propStrArr[i], StringComparison.OrdinalIgnoreCase))
                            {
                                URL_PATHS.SetCirrusMye911UiDomain(propStrArr[i + 1]);
                                myE911UiUrlResolved = true;
                                log.Information("MyE911 UI domain url has been updated to " + propStrArr[i + 1]);
                            }
                        }
                    }
                }

                // Both domains are cleared when either key is missing, so a file with only the API
                // key leaves neither domain set.
                if (!apiUrlResolved)
                {
                    URL_PATHS.SetCirrusMye911UiDomain(null);
                    URL_PATHS.SetCirrusApiDomain(null);
                    log.Warning("Failed to read cirrus services api domain url from remote " + host + "/cirrus.info");
                }

                if (!myE911UiUrlResolved)
                {
                    URL_PATHS.SetCirrusMye911UiDomain(null);
                    URL_PATHS.SetCirrusApiDomain(null);
                    log.Warning("Failed to read cirrus mye911 ui domain url from remote " + host + "/cirrus.info");
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, including a timeout or an unreachable host surfacing through .Result,
            // clears both domains and shows a tray error. It then throws a new exception that
            // names only the host; the original error appears only in this log entry.
            log.Error($"Failed to connect to {host} to get API and UI urls. Error: {e}");
            URL_PATHS.SetCirrusMye911UiDomain(null);
            URL_PATHS.SetCirrusApiDomain(null);
            TrayIconManager.ShowMessage("MyE911: Oops :(", "I wasn't able to connect.", System.Windows.Forms.ToolTipIcon.Error);
            throw new Exception("Unable to pull cirrus.info from " + host);
        }
    }

    /// <summary>
    /// Creates the app-data directory when it is missing and returns its path unchanged. If the
    /// directory still does not exist afterwards, that is only logged.
    /// </summary>
    public static string GetPathToToken()
    {
        var mainDirectory = Variables.AppDataDirectory;
        var dir = new DirectoryInfo(mainDirectory);

        if (!dir.Exists)
        {
            dir.Create();

            if (!dir.Exists)
            {
                log.Error("Failed to create directories to properties file, client configs will not be saved");
            }
        }

        return mainDirectory;
    }

    /// <summary>
    /// Returns the same directory as GetPathToToken. When the directory is missing, it tries to
    /// create it through CreateSubdirectory with that path and only logs if the result does not
    /// exist.
    /// </summary>
    public static string GetOldPathToToken()
    {
        var mainDirectory = Variables.AppDataDirectory;
        var dir = new DirectoryInfo(mainDirectory);


        if (!dir.Exists)
        {
            if (dir.CreateSubdirectory(mainDirectory).Exists == false)
            {
                log.Error("Failed to create directories to properties file, client configs will not be saved");
            }
        }

        return mainDirectory;
    }
}
