/*
 * Describes the host machine that is sent with a device login.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyE911.Models
{
    public class PlatformInfoTo
    {
        public enum TypeEnum
        {
            [JsonProperty("PC")]
            PC
        }

        public string HostName { get; set; }
        public string MacAddress { get; set; }
        public string Model { get; set; }
        public string Os { get; set; }
        public string OsVersion { get; set; }

        /// <summary>
        /// Type is serialized by name, so PC is written as the text PC rather than as the number 0.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public TypeEnum Type { get; set; }
    }
}
