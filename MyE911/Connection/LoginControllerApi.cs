/*
 * Posts a device login to an endpoint under the given base path and parses the reply.
 */
using System.Net.Http;
using MyE911.Models;
using Newtonsoft.Json;

namespace MyE911.Connection;

public class LoginControllerApi
{
    private readonly string basePath;

    public LoginControllerApi(string basePath)
    {
        this.basePath = basePath;
    }

    /// <summary>
    /// Blocks until the reply arrives and sends the login object as the request body.
    /// </summary>
    public AuthResultTo DeviceLoginUsingPOSTAsync(DeviceLoginTo deviceLoginTo)
    {
        return JsonConvert.DeserializeObject<AuthResultTo>(
            ConnectionUtils.Instance.Send(HttpMethod.Post, basePath + "/login/device", deviceLoginTo));
    }
}
