/*
 * Holds the current login result as a lazily created singleton. SetJwt unpacks the issue and
 * expiry times, the refresh token id, the username and the raw access token from an AuthResultTo.
 * It also hands the username to the tray icon and the notification flag to ClientConfigs.
 * IsAccessTokenExpired compares the stored expiry with the clock delegate, and both methods hold
 * lockObject. Passing null, directly or through ClearJwt, resets every field.
 */
using Serilog;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using MyE911.Models;
using MyE911.Configs;
using MyE911.Utilities;
using MyE911.Tray;

namespace MyE911.Authorization
{
    public class RsJwt
    {
        private static readonly ILogger log = Log.ForContext<RsJwt>();
        static readonly Lazy<RsJwt> instance = new(() => { return new(); });
        private static readonly object lockObject = new();

        public static RsJwt Instance
        {
            get { return instance.Value; }
        }

        // JWT object info
        private AuthResultTo authResultTo;
        private long? refreshTokenIatTime;
        private long? refreshTokenExpTime;
        private Guid refreshTokenId;
        private long? accessTokenIatTime;
        private long? accessTokenExpTime;
        
        // JWT access token
        private string jwtAccessToken;

        private string deviceUser = "";
        /// <summary>
        /// The private constructor leaves Instance as the only way to get an object.
        /// </summary>
        private RsJwt()
        { }
        
        /// <summary>
        /// The clock is a delegate from NewDateUtilFactory, so expiry checks read the time through
        /// it rather than from DateTime directly.
        /// </summary>
        private NewDateUtil newDateUtil = NewDateUtilFactory.Init();

        public string GetJwtAccessToken()
        {
            // Null rather than an empty header when no token is held, so callers can test for a
            // missing login.
            return string.IsNullOrEmpty(jwtAccessToken) ? null : "Bearer " + jwtAccessToken;
        }

        public Guid GetRefreshTokenId()
        {
            return refreshTokenId;
        }

        public void SetJwt(AuthResultTo authResultTo)
        {
            lock (lockObject)
            {
                if (authResultTo == null)
                {
                    this.refreshTokenIatTime = null;
                    this.refreshTokenExpTime = null;
                    this.accessTokenIatTime = null;
                    this.accessTokenExpTime = null;
                    this.jwtAccessToken = null;
                    this.authResultTo = null;
                    this.refreshTokenId = Guid.Empty;
                    this.deviceUser = "";
                    return;
                }

                try
                {
                    // If the info is not a JObject, this block is skipped and the refresh fields
                    // keep their values from the previous result.
                    JObject refreshTokenInfo = authResultTo.GetRefreshTokenInfo() as JObject;
                    if (refreshTokenInfo != null)
                    {
                        // A missing claim gives null, and a null access expiry makes
                        // IsAccessTokenExpired report expired.
                        this.refreshTokenIatTime = refreshTokenInfo["iat"]?.Value<long>();
                        this.refreshTokenExpTime = refreshTokenInfo["exp"]?.Value<long>();
                        // A refresh token without an id leaves an empty id, which the server refuses
                        // on refresh, so the client logs in again.
                        Guid.TryParse(refreshTokenInfo["id"]?.Value<string>(), out this.refreshTokenId);
                    }

                    JObject accessTokenInfo = authResultTo.GetClaims() as JObject;
                    if (accessTokenInfo != null)
                    {
                        this.accessTokenIatTime = accessTokenInfo["iat"]?.Value<long>();
                        this.accessTokenExpTime = accessTokenInfo["exp"]?.Value<long>();
                        // The username becomes null when the claim is absent, and the tray icon
                        // receives that same value.
                        this.deviceUser = accessTokenInfo["username"]?.Value<string>();
                        TrayIconManager.userName = this.deviceUser;
                    }

                    this.jwtAccessToken = authResultTo.GetAccessToken();
                    
                    
                    Dictionary<string, string> additionalProperties = authResultTo.GetAdditionalProperties();

                    // Extra properties without the notification flag leave the setting as it is.
                    if (additionalProperties.Count > 0 && additionalProperties.TryGetValue("MYE911_DISABLE_INFORMATIONAL_NOTIFICATIONS", out string popupDisabled))
                    {
                        // Convert.ToBoolean accepts "true" or "false" in any case. Other text
                        // throws, and the catch below logs it, so authResultTo keeps its previous
                        // object while the fields set above keep their new values.
                        ClientConfigs.CLIENT_CONFIGS.SetNetDiscoPopupDisabled(Convert.ToBoolean(popupDisabled));
                    }

                    this.authResultTo = authResultTo;
                }
                catch (Exception ex)
                {
                    log.Error($"Was unable to process jwt authentication response. Error message: {ex.Message}");
                }
            }
        
        }

        public bool IsAccessTokenExpired()
        {
            lock(lockObject)
            {
                DateTime now = newDateUtil();
                // With no expiry stored, the token always counts as expired, which prompts a new
                // login or refresh.
                return this.accessTokenExpTime == null || now > new DateTime(this.accessTokenExpTime.Value - 10000);
            }
        }

        /// <summary>
        /// Goes through SetJwt(null), so clearing takes the same lock as every other update.
        /// </summary>
        public static void ClearJwt()
        {
            Instance.SetJwt(null);
        }
    }
}
