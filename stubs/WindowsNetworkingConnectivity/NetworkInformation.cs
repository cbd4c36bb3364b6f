// Stand-in for WinRT's Windows.Networking.Connectivity, which has no runtime off Windows.
// Windows collects the LAN identifiers a switch announces by LLDP; here they are read from the
// text file that the environment variable LAN_IDENTIFIERS_FILE names, one LAN identifier a line:
//   <chassis subtype> <chassis bytes> <port subtype> <port bytes>
// with the bytes in hex, separated by '-' or ':', e.g. "4 00-1a-2b-3c-4d-5e 5 47-69-31-2f-30".
// No file, no identifiers. Only the members NetworkCapture uses are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows.Networking.Connectivity
{
    public static class NetworkInformation
    {
        public static IReadOnlyList<LanIdentifier> GetLanIdentifiers()
        {
            string path = Environment.GetEnvironmentVariable("LAN_IDENTIFIERS_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<LanIdentifier>();
            }

            return File.ReadAllLines(path)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 4)
                .Select(fields => new LanIdentifier
                {
                    InfrastructureId = new LanIdentifierData(fields[0], fields[1]),
                    PortId = new LanIdentifierData(fields[2], fields[3])
                })
                .ToList();
        }
    }

    public class LanIdentifier
    {
        public LanIdentifierData InfrastructureId { get; internal set; }
        public LanIdentifierData PortId { get; internal set; }
    }

    public class LanIdentifierData
    {
        internal LanIdentifierData(string type, string bytes)
        {
            Type = uint.Parse(type);
            Value = bytes.Split('-', ':').Select(b => Convert.ToByte(b, 16)).ToList();
        }

        public uint Type { get; }
        public IReadOnlyList<byte> Value { get; }
    }
}
