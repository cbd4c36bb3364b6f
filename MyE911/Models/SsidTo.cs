using System.Collections.Generic;

namespace MyE911.Models
{
    /// <summary>
    /// A Wi-Fi network in range, with the signal strength in percent of each of its BSSIDs.
    /// </summary>
    public class SsidTo
    {
        public string SsidName { get; set; }
        public Dictionary<string, int> BssidsAndSignalStrength { get; set; }
    }
}
