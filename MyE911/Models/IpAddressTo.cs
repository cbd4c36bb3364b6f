namespace MyE911.Models
{
    public class IpAddressTo
    {
        public string Ip { get; set; }

        /// <summary>
        /// "V4" or "V6".
        /// </summary>
        public string Version { get; set; }
    }
}
