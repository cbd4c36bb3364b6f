using System;
using System.Net.Http;
using MyE911.Exceptions;
using MyE911.Models;
using Newtonsoft.Json;
using Serilog;

namespace MyE911.Connection;

public class TokenControllerApi
{
    private static readonly ILogger log = Log.ForContext<TokenControllerApi>();
    private readonly string basePath;

    public TokenControllerApi(string basePath)
    {
        this.basePath = basePath;
    }

    /// <summary>
    /// A refused refresh gives null, the error response AuthService.RefreshJwt answers with a
    /// login.
    /// </summary>
    public AuthResultTo AccessTokenRefreshUsingPOSTAsync(string accessToken, Guid refreshTokenId)
    {
        try
        {
            return JsonConvert.DeserializeObject<AuthResultTo>(ConnectionUtils.Instance.Send(HttpMethod.Post,
                basePath + "/token/refresh?refreshTokenId=" + refreshTokenId, null, accessToken));
        }
        catch (UnauthorizedServiceException e)
        {
            log.Warning(e.Message);
            return null;
        }
    }

    /// <summary>
    /// A one-time code that lets the browser open the device's web page.
    /// </summary>
    public string ExchangeTokenUsingGETAsync(string authorization)
    {
        return ConnectionUtils.Instance.Send(HttpMethod.Get, basePath + "/token/exchange", null, authorization);
    }
}
