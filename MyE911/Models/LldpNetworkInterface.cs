namespace MyE911.Models
{
    /// <summary>
    /// The LLDP chassis and port that the switch announced to the adapter with this MAC address.
    /// </summary>
    public class LldpNetworkInterface
    {
        public string MacAddress { get; set; }
        public string ChassisID { get; set; }
        public string PortID { get; set; }
    }
}
