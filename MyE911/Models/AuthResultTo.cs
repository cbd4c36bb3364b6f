using System.Collections.Generic;
using Newtonsoft.Json;

namespace MyE911.Models
{
    /// <summary>
    /// The server's answer to a login or a token refresh.
    /// </summary>
    public class AuthResultTo
    {
        [JsonProperty("accessToken")]
        private string accessToken;

        [JsonProperty("claims")]
        private object claims;

        [JsonProperty("refreshTokenInfo")]
        private object refreshTokenInfo;

        [JsonProperty("additionalProperties")]
        private Dictionary<string, string> additionalProperties = new();

        public string GetAccessToken() => accessToken;

        /// <summary>
        /// A JObject with iat, exp and username.
        /// </summary>
        public object GetClaims() => claims;

        /// <summary>
        /// A JObject with iat, exp and id.
        /// </summary>
        public object GetRefreshTokenInfo() => refreshTokenInfo;

        public Dictionary<string, string> GetAdditionalProperties() => additionalProperties;
    }
}
