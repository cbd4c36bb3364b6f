/*
 * Drives the device's sign-in lifecycle on top of AuthConnection, building login and registration
 * requests from stored properties and device info and keeping the JWT held by RsJwt current.
 * RefreshJwt is the entry point. With no access token it logs in; otherwise it refreshes and falls
 * back to a fresh login, storing any result with RsJwt.SetJwt. Login does not store its result, so
 * direct callers must do so. Failures surface as null or false, not as exceptions.
 */
using MyE911.Models;
using Serilog;
using MyE911.Tray;
using MyE911.Utilities;
using System;
using System.Diagnostics;
using MyE911.Services;


namespace MyE911.Authorization;

public class AuthService
{
    /// <summary>
    /// Each singleton is captured once, when this instance is built.
    /// </summary>
    private AuthConnection AuthConnection = AuthConnection.Instance;
    private PropertiesService PropertiesService = PropertiesService.Instance;
    private RsJwt RsJwt = RsJwt.Instance;
    private DeviceInfoCollector DeviceInfoCollector = DeviceInfoCollector.Instance;
    private VersionUpdateService VersionUpdateService = VersionUpdateService.Instance;

    private static readonly Lazy<AuthService> instance = new(() => new AuthService());

    private static readonly ILogger log = Log.ForContext<AuthService>();


    private AuthService()
    {
    }

    public static AuthService Instance
    {
        get { return instance.Value; }
    }

    /// <summary>
    /// Sends the stored device token and secret with platform info and returns the server's result,
    /// or null. Any exception, including one from a missing property, is logged and turned into
    /// null, so callers cannot tell a rejected login from an error.
    /// </summary>
    public AuthResultTo Login()
    {
        try
        {
            RsJwt.SetJwt(null);
            var token = PropertiesService.GetToken();
            var secret = PropertiesService.GetSecret();
            var platformInfoTo = DeviceInfoCollector.GetPlatformInfo();

            // A missing secret or missing platform info is only logged; the request is still sent
            // with whatever values are present.
            if (string.IsNullOrEmpty(secret) || platformInfoTo == null)
            {
                log.Error("Secret, or PlatformInfo is null");
            }

            log.Information($"Attempting to login with device id '{token}'");

            var deviceLoginTo = new DeviceLoginTo
            {
                DeviceId = PropertiesService.GetToken(),
                Secret = PropertiesService.GetSecret(),
                PlatformInfoTo = platformInfoTo
            };

            var authResultTo = AuthConnection.Login(deviceLoginTo);

            if (authResultTo != null)
            {
                log.Information($"Login attempt was successful");
                // Only a non-null result switches the tray to its standard menu.
                TrayIconManager.SetStandardMenu();
                return authResultTo;
            }
            else
            {
                log.Error("Was unable to get jwt token from server");
            }
        }
        catch (Exception e)
        {
            log.Error(e, "An error occurred while attempting to login");
        }
        return null;
    }

    /// <summary>
    /// Returns true once a token pair has been stored. A refresh call that throws, rather than
    /// returning null, goes straight to the catch and skips the login fallback.
    /// </summary>
    public bool RefreshJwt()
    {
        AuthResultTo authResultTo = null;
        try
        {
            if (string.IsNullOrEmpty(RsJwt.GetJwtAccessToken()))
            {
                log.Information("Initial authorization and refresh token empty. Attempting to Login.");
                authResultTo = Login();

                if (authResultTo != null)
                {
                    RsJwt.SetJwt(authResultTo);
                    // The update check runs only on this first-login path, not after a refresh or
                    // the fallback login.
                    if (VersionUpdateService.IsNewVersionAvailable())
                    {
                        VersionUpdateService.DisplayUpdateAvailable();
                        VersionUpdateService.AddDownloadUpdateButton();
                    }
                    return true;
                }
                else
                {
                    log.Error("Error attempting to Login");
                    return false;
                }
            }

            log.Debug("JWT refresh token expired, attempting to refresh token");
            authResultTo = AuthConnection.RefreshJwtToken(RsJwt.GetJwtAccessToken(), RsJwt.GetRefreshTokenId());

            if (authResultTo != null)
            {
                RsJwt.SetJwt(authResultTo);
                log.Information("Successfully refreshed jwt refresh token");
                log.Debug($"Refresh completed");
                return true;
            }

            log.Error("Got error response on jwt refresh, Will attempt to login.");
            authResultTo = Login();
            if (authResultTo != null)
            {
                RsJwt.SetJwt(authResultTo);
                log.Information("Successfully logged in.");
                return true;
            }

            log.Error($"Both the refresh token and login attempt have failed with error");
            return false;
        }
        catch (Exception e)
        {
            log.Error("Both the login and refresh token attempt has failed with error: " + e.Message);
        }

        return false;
    }

    public void VerifyRegistration(string verificationCode, string userEmail)
    {
        AuthConnection.VerifyRegistration(verificationCode, userEmail);
    }

    /// <summary>
    /// Leading and trailing whitespace is removed from the email; a null email throws before any
    /// request is sent.
    /// </summary>
    public void Register(string email)
    {
        var registrationRequestTo = new RegistrationRequestTo
        {
            Email = email.TrimStart().TrimEnd(),
            DeviceId = PropertiesService.GetToken()
        };

        AuthConnection.Register(registrationRequestTo);
    }
}
