using System;
using System.Net.Http;
using System.Windows.Forms;
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.Enums;
using MyE911.Exceptions;
using MyE911.Models;
using MyE911.Tray;
using Newtonsoft.Json;
using Serilog;

namespace MyE911.Connection;

/// <summary>
/// Asks the server for the device's location and tells the user what it answered.
/// </summary>
public class LocationConnection
{
    private static readonly ILogger log = Log.ForContext<LocationConnection>();

    public void SendNetDiscoRequest(NetMonitorLocationRequestTo request)
    {
        SendLocationRequest(RequestType.NETDISCO, request);
    }

    /// <summary>
    /// Ends with RegularIcon, the pair of the ProcessingIcon that ShowStatus set.
    /// </summary>
    public void SendCurrentLocationRequest()
    {
        try
        {
            SendLocationRequest(RequestType.CURRENT_LOCATION, null);
        }
        finally
        {
            TrayIconManager.RegularIcon();
        }
    }

    /// <summary>
    /// Signs in first when there is no access token or it has expired, and refreshes once and
    /// retries after a 401. A device the server doesn't know gets the registration dialog.
    /// </summary>
    private void SendLocationRequest(RequestType requestType, NetMonitorLocationRequestTo request)
    {
        try
        {
            if (RsJwt.Instance.IsAccessTokenExpired() && !AuthService.Instance.RefreshJwt())
            {
                TrayIconManager.OpenRegistrationDialogWithSnoozeCheck();
                return;
            }

            AddressResponseTo addressResponseTo;
            try
            {
                addressResponseTo = Send(requestType, request);
            }
            catch (UnauthorizedServiceException)
            {
                log.Warning("Location request was refused, refreshing jwt and trying again");
                AuthService.Instance.RefreshJwt();
                addressResponseTo = Send(requestType, request);
            }

            ShowLocation(requestType, addressResponseTo);
        }
        catch (UnauthorizedServiceException)
        {
            TrayIconManager.OpenRegistrationDialogWithSnoozeCheck();
        }
        catch (Exception e)
        {
            log.Error($"Location request {requestType} failed: {e}");
            TrayIconManager.ShowMessage("MyE911: Oops :(", "I wasn't able to connect.", ToolTipIcon.Error);
        }
    }

    private AddressResponseTo Send(RequestType requestType, NetMonitorLocationRequestTo request)
    {
        bool discovery = requestType == RequestType.NETDISCO;
        string url = ClientConfigs.URL_PATHS.GetCirrusApiDomain() + (discovery
            ? ClientConfigs.URL_PATHS.MYE911_SERVICE_DISCOVER_LOCATION_REQUEST_URL
            : string.Format(ClientConfigs.URL_PATHS.MYE911_SERVICE_GET_CURRENT_LOCATION_URL, PropertiesService.Instance.GetToken()));
        return JsonConvert.DeserializeObject<AddressResponseTo>(ConnectionUtils.Instance.Send(
            discovery ? HttpMethod.Post : HttpMethod.Get, url, request, RsJwt.Instance.GetJwtAccessToken()));
    }

    /// <summary>
    /// A found address is shown, for a discovery only while informational popups are enabled;
    /// an unknown location opens the page where the user enters it.
    /// </summary>
    private void ShowLocation(RequestType requestType, AddressResponseTo addressResponseTo)
    {
        string address = addressResponseTo?.NormalizedAddress;
        log.Information($"Location request {requestType} answered: {address}");
        if (address != null)
        {
            if (requestType == RequestType.CURRENT_LOCATION || !ClientConfigs.CLIENT_CONFIGS.IsNetDiscoPopupDisabled())
            {
                TrayIconManager.ShowMessage("MyE911: \r\nYour current location", address, ToolTipIcon.Info);
            }
        }
        else
        {
            TrayIconManager.ShowMessage("MyE911: \r\nI couldn't find you  :(", "Please enter your location.", ToolTipIcon.Warning);
            TrayIconManager.OpenAuthorizedUIPageWithSnoozeCheck(TrayIconManager.MYE911_UI_LOCATION_INPUT_URL);
        }
    }
}
