/*
 * Inspects the machine's network adapters and gathers IP, MAC, gateway, LLDP and Wi-Fi BSSID
 * details. GetValidIpMacDevices groups usable unicast addresses by adapter MAC and records a
 * primary Ethernet MAC on GetLldpNetworkDevice. GetValidLldpInterfaces takes that device list and
 * keeps the LLDP interfaces whose MAC equals a device's first MAC. FindGatewayMac chains
 * FindDefaultGatewayIp and SortGatewayIps, then looks up each gateway in arp or netsh neighbor
 * output. GetCurrentBSSID reads netsh wlan output separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Serilog;
using MyE911.Utilities;
using MyE911.Models;
using MyE911.Configs;
using MyE911.Enums;

namespace MyE911.NetworkWatcher;

public class RsNetworkInterface
{
    private static readonly ILogger log = Log.ForContext<RsNetworkInterface>();

    /// <summary>
    /// Static and shared across calls: each GetValidLldpInterfaces call clears and refills this
    /// same list and returns it, so a caller's earlier result changes on the next call.
    /// </summary>
    private static List<LldpNetworkInterface> validInterfaces = new List<LldpNetworkInterface>();

    private static readonly object lockObject = new object();

    public static List<NetworkInterfaceTo> GetValidIpMacDevices()
    {
        // Only GetValidIpMacDevices takes this lock, so concurrent device scans run one at a time.
        lock (lockObject)
        {
            var list = new List<NetworkInterfaceTo>();

            try
            {
                var nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in nics)
                {
                    var ipProps = nic.GetIPProperties();
                    // Only Ethernet and Wi-Fi adapters are considered, and only when their
                    // hardware address has at least six bytes.
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        var phAddress = nic.GetPhysicalAddress();
                        if (phAddress != null && phAddress.GetAddressBytes().Length >= 6)
                        {
                            foreach (var ip in nic.GetIPProperties().UnicastAddresses.Select(ua => ua.Address))
                            {
                                if (IsValidInetAddress(ip))
                                {
                                    var macAddress = MacAddress.GetByBytes(phAddress.GetAddressBytes());
                                    var device = FindDeviceByMac(list, macAddress.AddressString);

                                    // Runs once per valid address, so among several qualifying
                                    // adapters the one enumerated last sets the primary MAC.
                                    if (ipProps.GatewayAddresses.Any(g => g.Address.ToString() != "0.0.0.0")
                                        && nic.OperationalStatus == OperationalStatus.Up
                                        && nic.Speed > 0
                                        && nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                                    {
                                        GetLldpNetworkDevice.primaryEthernetMacAddress = macAddress.AddressString;
                                    }

                                    // Addresses of one adapter are merged into a single entry
                                    // keyed by MAC, found case-insensitively.
                                    if (device != null)
                                    {
                                        device.IpList.Add(new IpAddressTo
                                        {
                                            Ip = ip.ToString(),
                                            Version = GetIpVersionEnum(ip).Value.ToString()
                                        });
                                    }
                                    else
                                    {
                                        NetworkInterfaceTo nit = new NetworkInterfaceTo();
                                        nit.Name = nic.Description;
                                        nit.MacList.Add(macAddress.AddressString);
                                        nit.IpList.Add(new IpAddressTo
                                        {
                                            Ip = ip.ToString(),
                                            Version = GetIpVersionEnum(ip).Value.ToString()
                                        });
                                        list.Add(nit);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (SocketException e)
            {
                log.Error(e.Message);
            }
            // On a SocketException the entries gathered so far are still reversed and returned
            // rather than an empty list.
            list.Reverse();
            return list;
        }
    }

    private static bool IsValidInetAddress(IPAddress address)
    {
        var ipStartByte = address.GetAddressBytes();
        // Drops loopback, IPv6 link-local and any address whose first byte is 224 to 239. The byte
        // test applies to IPv6 too: an address starting with byte 0xFE passes it, one starting
        // with 0xE0 does not.
        return !IPAddress.IsLoopback(address) && (ipStartByte[0] < 224 || ipStartByte[0] > 239) && !address.IsIPv6LinkLocal;
    }

    /// <summary>
    /// Returns null when either argument is null or no device lists the MAC; the comparison ignores
    /// case.
    /// </summary>
    public static NetworkInterfaceTo? FindDeviceByMac(List<NetworkInterfaceTo> devices, string mac)
    {
        if (devices == null || mac == null)
        {
            return null;
        }
        return devices.FirstOrDefault(d => d.MacList.Any(m => string.Equals(m, mac, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Returns null for any family other than IPv4 or IPv6.
    /// </summary>
    static IpVersionTo? GetIpVersionEnum(IPAddress address)
    {
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return IpVersionTo.V4;
        }
        else if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            return IpVersionTo.V6;
        }
        return null;
    }

    public static string? FindGatewayMac()
    {
        // Each command's output is captured at most once and reused for every later gateway of the
        // same IP version.
        string? output4 = null, output6 = null;
        var gatewayIps = FindDefaultGatewayIp();
        // This undoes the reversal done by SortGatewayIps. Gateways g1, g2 found in adapter order
        // become g2, g1 after sorting and g1, g2 here, so they are tried in discovery order.
        gatewayIps.Reverse();
        foreach (var ip in gatewayIps)
        {
            var ipVersion = IPUtility.FindVersion(ip);
            string? foundMac = null;
            if (ipVersion == 4)
            {
                if (output4 == null)
                {
                    output4 = CommandUtilities.CaptureCommandOutput("arp", "-a");
                }
                foundMac = IPUtility.FindMacInOutput(ip, output4);
            }
            if (ipVersion == 6)
            {
                if (output6 == null)
                {
                    output6 = CommandUtilities.CaptureCommandOutput("netsh", "interface", "ipv6", "show", "neighbors");
                }
                foundMac = IPUtility.FindMacInOutput(ip, output6);
            }
            // The first gateway whose MAC is found wins; null means no gateway appeared in the
            // command output.
            if (foundMac != null)
            {
                return foundMac;
            }
        }
        return null;
    }

    public static List<string> FindDefaultGatewayIp()
    {
        List<string> gateways = new List<string>();
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

        foreach (NetworkInterface netInterface in interfaces)
        {
            // Only adapters that are up and of a physical type contribute, and only their IPv4
            // gateways are kept.
            if (netInterface.OperationalStatus == OperationalStatus.Up && IsPhysicalInterface(netInterface))
            {
                var gatewayIps = netInterface.GetIPProperties().GatewayAddresses;

                foreach (GatewayIPAddressInformation gateway in gatewayIps)
                {
                    if (gateway.Address != null && gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        gateways.Add(gateway.Address.ToString());
                    }
                }
            }
        }
        return SortGatewayIps(gateways);
    }

    /// <summary>
    /// Wider than the Ethernet or Wi-Fi filter in GetValidIpMacDevices, because it also admits
    /// gigabit and fast Ethernet types.
    /// </summary>
    private static bool IsPhysicalInterface(NetworkInterface networkInterface)
    {
        NetworkInterfaceType[] physicalTypes = {
            NetworkInterfaceType.Ethernet,
            NetworkInterfaceType.GigabitEthernet,
            NetworkInterfaceType.Wireless80211,
            NetworkInterfaceType.FastEthernetFx,
            NetworkInterfaceType.FastEthernetT
        };
        return physicalTypes.Contains(networkInterface.NetworkInterfaceType);
    }

    public static List<string> SortGatewayIps(List<string> ipList)
    {
        List<string> sortedGatewayIps = new List<string>();

        foreach (var ipString in ipList)
        {
            if (IPAddress.TryParse(ipString, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                sortedGatewayIps.Insert(0, ipString);
            }
            else
            {
                // Anything that isn't IPv4 keeps its input order after the IPv4 block, and empty
                // strings are discarded.
                if (ipString != "")
                    sortedGatewayIps.Add(ipString);
            }
        }
        return sortedGatewayIps;
    }

    public static List<LldpNetworkInterface> GetValidLldpInterfaces(List<NetworkInterfaceTo> networkDevices)
    {
        var lldpInterfaces = new List<LldpNetworkInterface>();

        // Cleared first, so every early return yields an empty list.
        validInterfaces.Clear();
        try
        {
            lldpInterfaces = GetLldpNetworkDevice.GetLldpAddresses();
        }
        catch (Exception ex)
        {
            log.Debug($"Can't get information about interfaces to listen LLDP packets on. Error: {ex}");
            // A failed lookup triggers a status check on the LLDP configuration before the empty
            // list is returned.
            ClientConfigs.LLDP_CONFIGS.CheckLldpStatus();
            return validInterfaces;
        }
        if (lldpInterfaces == null)
            return validInterfaces;

        if (lldpInterfaces.Count > 0)
        {
            foreach (var item in networkDevices)
            {
                foreach (var mac in lldpInterfaces)
                {
                    var macAddress = mac.MacAddress;
                    if (!String.IsNullOrEmpty(macAddress))
                    {
                        // Only each device's first MAC is compared, case-sensitively. An LLDP
                        // interface is added once for every device whose first MAC matches it.
                        if (item.MacList[0]?.Equals(macAddress) ?? false)
                        {
                            validInterfaces.Add(mac);
                        }
                    }
                }
            }
        }
        // Reset only on this path; the early returns above leave the flag unchanged.
        GetLldpNetworkDevice.primaryEthernetMacAddressFound = false;
        return validInterfaces;
    }

    /// <summary>
    /// Returns current MAC address+BSSID pair
    /// This works only for WiFi connection
    /// </summary>
    public static Dictionary<MacAddress, string> GetCurrentBSSID()
    {
        Dictionary<MacAddress, string> macBSSID = new Dictionary<MacAddress, string>();

        // Matches six hex pairs separated by colons or hyphens; group 1 of the patterns below
        // captures the whole MAC.
        string macRegexExpression = @"([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})";

        string currentBSSIDOutput = CommandUtilities.CaptureCommandOutput("netsh", "wlan", "show", "interfaces");

        log.Debug("BSSID command output:\n" + currentBSSIDOutput);

        // Extract the BSSIDs using regular expressions
        // The first BSSID in output belongs to current connection
        Regex regex = new Regex(@"BSSID" + @"[\s]*:[\s]*(" + macRegexExpression + ")");
        var bssid = regex.Match(currentBSSIDOutput);

        // Takes the first physical address in the output, to pair with the first BSSID.
        Regex regexAdapter = new Regex(@"Physical address" + @"[\s]*:[\s]*(" + macRegexExpression + ")");
        var physicalAddress = regexAdapter.Match(currentBSSIDOutput);

        // If either value is missing the dictionary stays empty; otherwise it holds exactly one
        // adapter-to-BSSID entry.
        if (bssid.Success && physicalAddress.Success)
        {
            string physicalAddressValue = physicalAddress.Groups[1].Value;
            string bssidValue = bssid.Groups[1].Value;

            macBSSID.Add(MacAddress.GetByString(physicalAddressValue), bssidValue);
        }

        return macBSSID;
    }
}
