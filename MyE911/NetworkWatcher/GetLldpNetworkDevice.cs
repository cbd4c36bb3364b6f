using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using MyE911.Configs;
using MyE911.Models;
using MyE911.Utilities;
using Serilog;

namespace MyE911.NetworkWatcher;

public class GetLldpNetworkDevice
{
    private static readonly ILogger log = Log.ForContext<GetLldpNetworkDevice>();

    /// <summary>
    /// The MAC of the Ethernet adapter with a gateway, the one LLDP is read for.
    /// </summary>
    public static string primaryEthernetMacAddress;
    public static bool primaryEthernetMacAddressFound;

    /// <summary>
    /// Runs NetworkCapture.exe, which lies beside MyE911.exe, with the LLDP timeout. Its line holds
    /// the port and chassis TLVs in base64, then their descriptions; its "Undefined", "No lan
    /// identifiers found" and "Unknown error" lines give no address.
    /// </summary>
    public static List<LldpNetworkInterface> GetLldpAddresses()
    {
        var lldpAddresses = new List<LldpNetworkInterface>();
        primaryEthernetMacAddressFound = !string.IsNullOrEmpty(primaryEthernetMacAddress);
        if (!primaryEthernetMacAddressFound)
        {
            log.Warning("No primary Ethernet adapter to read LLDP for");
            return lldpAddresses;
        }

        string output = CommandUtilities.CaptureCommandOutput(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetworkCapture.exe"),
            ClientConfigs.LLDP_CONFIGS.GetLldpListenerTimeout().ToString());
        log.Debug("NetworkCapture output: " + output);
        string[] fields = output.Split(',');
        if (fields.Length < 2 || fields[0] is "" or "Undefined" or "No lan identifiers found" or "Unknown error")
        {
            return lldpAddresses;
        }

        lldpAddresses.Add(new LldpNetworkInterface { MacAddress = primaryEthernetMacAddress, PortID = fields[0], ChassisID = fields[1] });
        return lldpAddresses;
    }

    /// <summary>
    /// The Wi-Fi networks in range, read from `netsh wlan show networks mode=bssid`: each "SSID n"
    /// line starts a network, and each of its "BSSID n" lines is followed by the "Signal" line.
    /// </summary>
    public static List<SsidTo> GetWindowsSSIDNames()
    {
        var ssids = new List<SsidTo>();
        string output = CommandUtilities.CaptureCommandOutput("netsh", "wlan", "show", "networks", "mode=bssid");
        SsidTo ssid = null;
        string bssid = null;
        foreach (string line in output.Split('\n'))
        {
            Match match;
            if ((match = Regex.Match(line, @"^SSID \d+\s*:\s*(.*?)\s*$")).Success)
            {
                ssid = new SsidTo { SsidName = match.Groups[1].Value, BssidsAndSignalStrength = new Dictionary<string, int>() };
                ssids.Add(ssid);
                bssid = null;
            }
            else if (ssid != null && (match = Regex.Match(line, @"^\s*BSSID \d+\s*:\s*(" + AppProps.MAC_PATTERN + ")")).Success)
            {
                bssid = match.Groups[1].Value;
                ssid.BssidsAndSignalStrength[bssid] = 0;
            }
            else if (bssid != null && (match = Regex.Match(line, @"^\s*Signal\s*:\s*(\d+)%")).Success)
            {
                ssid.BssidsAndSignalStrength[bssid] = int.Parse(match.Groups[1].Value);
            }
        }

        return ssids;
    }
}
