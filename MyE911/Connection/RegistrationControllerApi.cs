/*
 * Builds the registration and verification requests for a base path. Each request goes to the
 * shared sender on a pool thread, so callers can await it without blocking.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MyE911.Models;

namespace MyE911.Connection;

/// <summary>
/// The auth-service's registration calls; each runs on the thread pool and returns its Task.
/// </summary>
public class RegistrationControllerApi
{
    private readonly string basePath;

    public RegistrationControllerApi(string basePath)
    {
        this.basePath = basePath;
    }

    public Task VerifyDeviceUserUsingGETAsync(string verificationKey, string userEmail)
    {
        string url = basePath + "/registration/verify?verificationKey=" + Uri.EscapeDataString(verificationKey) +
                     "&userEmail=" + Uri.EscapeDataString(userEmail);
        // The reply text is discarded. An exception thrown by Send faults the returned Task rather
        // than reaching the caller directly.
        return Task.Run(() => ConnectionUtils.Instance.Send(HttpMethod.Get, url));
    }

    public Task RegisterDeviceUserV2UsingPOSTAsync(RegistrationRequestTo registrationRequestTo)
    {
        return Task.Run(() => ConnectionUtils.Instance.Send(HttpMethod.Post, basePath + "/registration/v2", registrationRequestTo));
    }
}
