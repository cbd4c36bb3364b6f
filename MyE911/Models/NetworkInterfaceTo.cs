/*
 * Describes one adapter for a location request: its name, addresses, wireless BSSID and LLDP data.
 */
using System.Collections.Generic;

namespace MyE911.Models
{
    public class NetworkInterfaceTo
    {
        public string Name { get; set; }
        /// <summary>
        /// Both address lists start empty, while LldpSet stays null until it is assigned.
        /// </summary>
        public List<IpAddressTo> IpList { get; set; } = new();
        public List<string> MacList { get; set; } = new();
        public string Bssid { get; set; }
        public HashSet<LldpTo> LldpSet { get; set; }
    }
}
