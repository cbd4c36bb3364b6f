/*
 * Network helpers: the MAC of the first Ethernet interface that is up, the IP version of an
 * address string, and the MAC that follows a given IP in command output.
 */
using Serilog;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace MyE911.Utilities;

public class IPUtility {

    private static readonly ILogger log = Log.ForContext<IPUtility>();

    public static String GetMacAddress() {
        
        foreach (NetworkInterface net in NetworkInterface.GetAllNetworkInterfaces()) {
            if (net.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                net.OperationalStatus == OperationalStatus.Up) {
                
                // BitConverter gives dash-separated hex, such as "00-1A-2B-3C-4D-5E". Other
                // interface types, such as wireless, are skipped, and null means none matched.
                return BitConverter.ToString(net.GetPhysicalAddress().GetAddressBytes());
            }
        }

        return null;
    }


    public static int FindVersion(string ip) {
        if (String.IsNullOrWhiteSpace(ip)) {
            return -1;    // return default
        }
        try {
            IPAddress address = IPAddress.Parse(ip);
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                return 4;
            }

            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) {
                return 6;
            }
        } catch (Exception e) {
            log.Warning($"Cannot cast IP to either v4 or v6: {e.Message} Exception: {e}");
        }
        return -1;      // return default
    }

    public static string FindMacInOutput(string ip, string output) {
        string result = null;
        // The IP is matched as it is written, and not as the end of a longer address.
        string pattern = @"(?<![\w.:])" + Regex.Escape(ip ?? "") + @"[\s]*((?:[0-9A-Fa-f]{1,2}[:-]){5}[0-9A-Fa-f]{1,2})";
        // The pattern is built before this check and uses "" in place of null, so Escape gets no
        // null.
        if (String.IsNullOrWhiteSpace(ip)) {
            return result;
        }

        if (FindVersion(ip) == 4) {
            pattern += @"[\s]*dynamic";
        }

        try {
            Regex regex = new Regex(pattern);
            Match match = regex.Match(output);
            if (match.Success) {
                result = match.Groups[1].Value;
            }
        } catch (Exception e) {
            Log.Error("Cannot get information about Gateway MAC. Error: {Error}", e);
        }
        Log.Debug("Found MAC " + result + " for IP " + ip);
        return result;
    }
}
