/*
 * Collects this PC's details for a lazily created shared instance. The constructor runs systeminfo
 * through cmd and parses OS name, OS version, manufacturer and model, then reads the MAC address
 * from IPUtility and the host name from DNS. GetPlatformInfo copies these values into one
 * PlatformInfoTo object held by the collector and returns it, so every caller gets the same
 * object, refreshed on each call. The constructor is public, so separate instances can also be
 * made, and each one runs the commands again.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using MyE911.Models;

namespace MyE911.Utilities;

public class DeviceInfoCollector {
    private string Os { get; set; }
    private string OsVersion { get; set; }
    private string MacAddress { get; set; }
    private string HostName { get; set; }
    private string Model { get; set; }
    private string Type { get; set; }

    private static readonly ILogger log = Log.ForContext<DeviceInfoCollector>();
    private PlatformInfoTo PlatformInfo = new PlatformInfoTo();

    /// <summary>
    /// The first Instance access builds the collector and blocks while systeminfo runs.
    /// </summary>
    private static readonly Lazy<DeviceInfoCollector> instance = new(() => new DeviceInfoCollector());
    public DeviceInfoCollector() {
        SetupPCParameters();
    }

    public static DeviceInfoCollector Instance => instance.Value;

    public override string ToString()
    {
        return $"Device info: {{ os='{Os}', osVersion='{OsVersion}', macAddress='{MacAddress}', hostName='{HostName}', model='{Model}', type='{Type}' }}";
    }

    public void SetupPCParameters() {
        SetPCVersionAndModelWin();
        string macAddress = null;
        try {
            // Left null when no Ethernet interface is up, and after any exception, which is
            // logged.
            macAddress = IPUtility.GetMacAddress();
            if (macAddress == null) {
                log.Warning("Could not determine MAC address: the address doesn't exist, is not accessible or a security manager is set and our client does not have the permission NetPermission");
            }
        } catch (System.Net.Sockets.SocketException exception) {
            log.Error("Could not determine MAC address due to " + exception.GetType().Name, exception);
        } catch (Exception exception) {
            log.Error("Could not determine MAC address due to " + exception.GetType().Name, exception);
        }
        MacAddress = macAddress;
        HostName = GetPCName();
        // Type holds the JSON name of PC for ToString; GetPlatformInfo sets the enum itself.
        Type = GetJsonPropertyValue(PlatformInfoTo.TypeEnum.PC);
    }

    /// <summary>
    /// Gets Platform info.
    /// </summary>
    /// <returns>Platform Info</returns>
    public PlatformInfoTo GetPlatformInfo() {
        PlatformInfo.HostName = HostName;
        PlatformInfo.MacAddress = MacAddress;
        PlatformInfo.Model = Model;
        PlatformInfo.Os = Os;
        PlatformInfo.OsVersion = OsVersion;
        PlatformInfo.Type = PlatformInfoTo.TypeEnum.PC;
        return PlatformInfo;
    }

    // Get the "JsonPropertyAttribute" value given an enum - usage: string JsonType = GetJsonPropertyValue(PlatformInfoTo.TypeEnum.PC)
    public static string GetJsonPropertyValue(System.Enum value) {
        Type type = value.GetType();
        // GetName returns null for a value with no named member, such as a cast number. Null is
        // then returned, as it is when the field has no JsonProperty attribute.
        string name = System.Enum.GetName(type, value);
        if (name != null) {
            FieldInfo field = type.GetField(name);
            if (field != null) {
                JsonPropertyAttribute attr =
                       Attribute.GetCustomAttribute(field, typeof(JsonPropertyAttribute)) as JsonPropertyAttribute;
                if (attr != null) {
                    return attr.PropertyName;
                }
            }
        }
        return null;
    }

    private static string GetPCName() {
        try {
            // Resolves the DNS host entry to get a fully qualified name; on a SocketException the
            // user name is returned instead.
            return Dns.GetHostEntry(Dns.GetHostName()).HostName;
        } catch (System.Net.Sockets.SocketException exception) {
            Log.Error($"GetPCName() --> Host name unknown due to: {exception}");
            return Environment.UserName;
        }
    }

    private void SetPCVersionAndModelWin() {
        string result = RunCommand("systeminfo");
        // "OS Version" is matched at a line's start only, so "BIOS Version" is not taken for it.
        string pattern = @"OS Name:\s*(.*)|System Manufacturer:\s*(.*)|System Model:\s*(.*)|(?m:^OS Version:\s*(.*))";
        // Each match fills only one group. A manufacturer match sets Model and a later model match
        // appends to it, so "Maker" then "M1" gives "Maker, M1"; a model match with no
        // manufacturer before it gives ", M1".
        foreach (Match match in Regex.Matches(result, pattern)) {
            if (!String.IsNullOrEmpty(match.Groups[1].Value)) {
                Os = match.Groups[1].Value.Trim();
            } else if (!String.IsNullOrEmpty(match.Groups[4].Value)) {
                OsVersion = match.Groups[4].Value.Trim();
            } else if (!String.IsNullOrEmpty(match.Groups[2].Value)) {
                Model = match.Groups[2].Value.Trim();
            } else {
                Model = Model + ", " + match.Groups[3].Value.Trim();
            }
        }
    }

    /// <summary>
    /// Failures return an empty string, so no pattern matches and the fields stay null.
    /// </summary>
    private string RunCommand(string command) {
        string result = "";
        try {
            Process process = new Process {
                StartInfo = new ProcessStartInfo {
                    FileName = "cmd.exe", Arguments = "/C " + command,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                }
            };
            using (process) {
                process.Start();
                result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            return result;
        } catch (Exception e) {
            Log.Error($"Error executing command '{command}' --> {e}");
            return "";
        }
    }
}
