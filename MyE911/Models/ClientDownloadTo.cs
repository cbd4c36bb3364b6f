using Newtonsoft.Json;

namespace MyE911.Models
{
    /// <summary>
    /// A client build the server offers for download.
    /// </summary>
    public class ClientDownloadTo
    {
        [JsonProperty("clientBuildNumber")]
        private string clientBuildNumber;

        [JsonProperty("downloadLink")]
        private string downloadLink;

        /// <summary>
        /// "major.minor.patch-build".
        /// </summary>
        public string GetClientBuildNumber() => clientBuildNumber;

        public string GetDownloadLink() => downloadLink;
    }
}
