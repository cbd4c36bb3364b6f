using System;
using System.Net;
using System.Net.Http;
using System.Text;
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MyE911.Connection;

/// <summary>
/// Lazy singleton holding the one HttpClient and the auth-service API clients.
/// </summary>
public class ConnectionUtils
{
    private static readonly Lazy<ConnectionUtils> instance = new(() => new ConnectionUtils());

    // Bodies go out in camelCase; dictionary keys such as BSSIDs stay as they are.
    private static readonly JsonSerializerSettings jsonSettings = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
    };

    private readonly HttpClient httpClient;
    private RegistrationControllerApi registrationControllerApi;
    private LoginControllerApi loginControllerApi;
    private TokenControllerApi tokenControllerApi;

    public static ConnectionUtils Instance => instance.Value;

    /// <summary>
    /// With proxy-host stored, HTTP goes through that proxy (proxy-protocol, by default http, and
    /// proxy-port).
    /// </summary>
    private ConnectionUtils()
    {
        var handler = new HttpClientHandler();
        string proxyHost = PropertiesService.Instance.GetProperty(AppProps.PROXY_HOST);
        if (!string.IsNullOrWhiteSpace(proxyHost))
        {
            string proxyProtocol = PropertiesService.Instance.GetProperty(AppProps.PROXY_PROTOCOL);
            int proxyPort = int.TryParse(PropertiesService.Instance.GetProperty(AppProps.PROXY_PORT), out var port) ? port : -1;
            handler.Proxy = new WebProxy(new UriBuilder(string.IsNullOrWhiteSpace(proxyProtocol) ? "http" : proxyProtocol, proxyHost, proxyPort).Uri);
            handler.UseProxy = true;
        }

        httpClient = new HttpClient(handler);
    }

    public HttpClient GetHttpClient()
    {
        return httpClient;
    }

    /// <summary>
    /// Points the API clients at the API domain plus the auth-service path.
    /// </summary>
    public void UpdateApiClientsUrl()
    {
        string basePath = ClientConfigs.URL_PATHS.GetCirrusApiDomain() + ClientConfigs.URL_PATHS.AUTH_SERVICE_API_URL;
        registrationControllerApi = new RegistrationControllerApi(basePath);
        loginControllerApi = new LoginControllerApi(basePath);
        tokenControllerApi = new TokenControllerApi(basePath);
    }

    public RegistrationControllerApi GetRegistrationControllerApi()
    {
        if (registrationControllerApi == null)
        {
            UpdateApiClientsUrl();
        }

        return registrationControllerApi;
    }

    public LoginControllerApi GetLoginControllerApi()
    {
        if (loginControllerApi == null)
        {
            UpdateApiClientsUrl();
        }

        return loginControllerApi;
    }

    public TokenControllerApi GetTokenControllerApi()
    {
        if (tokenControllerApi == null)
        {
            UpdateApiClientsUrl();
        }

        return tokenControllerApi;
    }

    /// <summary>
    /// Sends the body as JSON and returns the answer's text. A 401 becomes
    /// UnauthorizedServiceException, any other failure status an HttpRequestException.
    /// </summary>
    internal string Send(HttpMethod method, string url, object body = null, string authorization = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body, jsonSettings), Encoding.UTF8, "application/json");
        }

        if (!string.IsNullOrEmpty(authorization))
        {
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }

        HttpResponseMessage response = httpClient.SendAsync(request).Result;
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedServiceException($"{method} {url} was refused as unauthorized");
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().Result;
    }
}
