using System;
using System.Collections.Generic;

namespace MyE911.Models
{
    /// <summary>
    /// The network a discovery request describes, for the server to find the location by.
    /// </summary>
    public class NetMonitorLocationRequestTo
    {
        public Guid DeviceId { get; set; }
        public string GatewayMac { get; set; }
        public List<SsidTo> SsidList { get; set; }
        public List<NetworkInterfaceTo> Device { get; set; }
    }
}
