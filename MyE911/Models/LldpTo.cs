/*
 * Holds the LLDP chassis and port identifiers reported for an adapter.
 */
namespace MyE911.Models
{
    public class LldpTo
    {
        public string ChassisID { get; set; }
        public string PortID { get; set; }
    }
}
