/*
 * Fetches the list of client builds the server offers. It is a process-wide singleton that sends
 * one authorized GET and turns the returned JSON array into transfer objects.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.Models;
using Newtonsoft.Json;

namespace MyE911.Connection;

public class AdminServiceConnection
{
    private const string CLIENT_DOWNLOADS_URL = "/admin-service/clientDownloads";
    /// <summary>
    /// Lazy builds the single instance on the first read of Instance, and is thread-safe by
    /// default.
    /// </summary>
    private static readonly Lazy<AdminServiceConnection> instance = new(() => new AdminServiceConnection());

    public static AdminServiceConnection Instance => instance.Value;

    /// <summary>
    /// The client builds the server offers.
    /// </summary>
    public IEnumerable<ClientDownloadTo> GetClientDownloads()
    {
        // The GET sends no body and carries the current access token. The API domain is looked up
        // on every call, so a changed host takes effect at once.
        return JsonConvert.DeserializeObject<List<ClientDownloadTo>>(ConnectionUtils.Instance.Send(HttpMethod.Get,
            ClientConfigs.URL_PATHS.GetCirrusApiDomain() + CLIENT_DOWNLOADS_URL, null, RsJwt.Instance.GetJwtAccessToken()));
    }
}
