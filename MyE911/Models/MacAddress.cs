using System;
using System.Linq;

namespace MyE911.Models
{
    /// <summary>
    /// A hardware address, written as "00-1A-2B-3C-4D-5E". Equal addresses are equal dictionary
    /// keys, and the text of a key is the address.
    /// </summary>
    public class MacAddress
    {
        public string AddressString { get; }

        private MacAddress(string addressString)
        {
            AddressString = addressString;
        }

        public static MacAddress GetByBytes(byte[] bytes)
        {
            return new MacAddress(BitConverter.ToString(bytes));
        }

        /// <summary>
        /// Takes hex bytes separated by ':' or '-', e.g. "00:1a:2b:3c:4d:5e".
        /// </summary>
        public static MacAddress GetByString(string address)
        {
            return GetByBytes(address.Split(':', '-').Select(b => Convert.ToByte(b, 16)).ToArray());
        }

        public override bool Equals(object obj) => obj is MacAddress other && other.AddressString == AddressString;

        public override int GetHashCode() => AddressString.GetHashCode();

        public override string ToString() => AddressString;
    }
}
