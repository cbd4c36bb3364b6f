/*
 * A process-wide singleton that forwards registration, login, token refresh and token exchange
 * requests to the server's API clients, logging each request first. It holds no request state.
 * Each call fetches its API client from ConnectionUtils at call time, and only GetExchangeToken
 * reads the stored JWT.
 */
using System;
using MyE911.Connection;
using MyE911.Models;
using Serilog;

namespace MyE911.Authorization;

public class AuthConnection
{
    /// <summary>
    /// Lazy creates the instance on the first read of Instance, and only once even when threads
    /// race for it.
    /// </summary>
    private static readonly Lazy<AuthConnection> instance = new(() => new AuthConnection());

    private RsJwt rsJwt = RsJwt.Instance;

    private static readonly ILogger log = Log.ForContext<AuthConnection>();
    private static ConnectionUtils connectionUtils = ConnectionUtils.Instance;

    public static AuthConnection Instance => instance.Value;

    public void VerifyRegistration(string verificationKey, string userEmail)
    {
        log.Information("Sending verify registration request with verification code: " + verificationKey + " and user email: " + userEmail);
        connectionUtils.GetRegistrationControllerApi().VerifyDeviceUserUsingGETAsync(verificationKey,
            userEmail);
    }

    public void Register(RegistrationRequestTo registrationRequestTo)
    {
        log.Information($"Sending registration request: {registrationRequestTo}");
        connectionUtils.GetRegistrationControllerApi().RegisterDeviceUserV2UsingPOSTAsync(registrationRequestTo);
    }

    public AuthResultTo Login(DeviceLoginTo deviceLoginTo)
    {
        log.Information("Sending login request");
        // Returns the method's result directly as AuthResultTo; despite its name, the call is
        // synchronous.
        return connectionUtils.GetLoginControllerApi()
            .DeviceLoginUsingPOSTAsync(deviceLoginTo);
    }

    public AuthResultTo RefreshJwtToken(string accessToken, Guid refreshTokenId)
    {
        log.Information("Sending refresh jwt token request");
        // The caller supplies the current access token and refresh id; the new token pair is
        // returned to the caller and not stored here.
        return connectionUtils.GetTokenControllerApi()
            .AccessTokenRefreshUsingPOSTAsync(accessToken, refreshTokenId);
    }

    public string GetExchangeToken()
    {
        log.Information("Sending exchange token request");
        // When no access token is stored, an empty string is sent in its place rather than null.
        return connectionUtils.GetTokenControllerApi().ExchangeTokenUsingGETAsync(
            rsJwt.GetJwtAccessToken() ?? "");
    }
}
