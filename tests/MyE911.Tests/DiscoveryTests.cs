/*
 * Exercises network discovery and location reporting. It covers how the watcher builds a location
 * request from adapters, Wi-Fi scan data and LLDP, when a change is sent, and how the tray and the
 * location page respond. Helpers write the Wi-Fi and LLDP input files, start a registered client
 * against a CirrusServer, and observe the outcome through the log, the balloons and the record of
 * opened pages. Static settings such as the LLDP options are set in each test, and snooze is
 * cleared again in a finally block.
 */
using System.Net.Http;
using System.Reflection;
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.Connection;
using MyE911.Models;
using MyE911.NetworkWatcher;
using MyE911.Tray;
using static MyE911.Tests.TestEnvironment;

namespace MyE911.Tests;

/// <summary>
/// Network discovery and the location, against the Cirrus server replacement and the stand-ins.
/// </summary>
public class DiscoveryTests
{
    public DiscoveryTests() => TestEnvironment.Prepare();

    /// <summary>
    /// The MAC of the first valid adapter, to which the written Wi-Fi and LLDP data are tied.
    /// </summary>
    private static string AdapterMac => RsNetworkInterface.GetValidIpMacDevices().First().MacList[0];

    /// <summary>
    /// Sends a discovery for the current network, which the server doesn't know, and saves the
    /// address on the location page it opens, as the user does in the browser.
    /// </summary>
    private static void SaveLocation(string address)
    {
        // Clearing the record first lets the wait below see exactly the location page.
        File.Delete(OpenedPages);
        NetworkWatcherTask.Instance.HandleNetworkChanges();
        Assert.True(WaitFor(() => PagesOpened().Length == 1));
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["address"] = address });
        // Substring(5) drops the "open " prefix to get the page URL. Posting the address to that
        // page stores it as the location on the server.
        Assert.True(new HttpClient().PostAsync(PagesOpened()[0].Substring(5), form).Result.IsSuccessStatusCode);
    }

    private static void StartRegistered(CirrusServer server, params string[] args)
    {
        // The adapter is connected to the BSSID ending in 01. The scan lists three BSSIDs with
        // their signal strengths, two of them under the same SSID.
        WriteWlan(AdapterMac, "aa:bb:cc:dd:ee:01", "Office aa:bb:cc:dd:ee:01 80", "Office aa:bb:cc:dd:ee:02 35", "Cafe 11:22:33:44:55:66 20");
        // LLDP is off here; tests that need it turn it on through their arguments.
        ClientConfigs.LLDP_CONFIGS.SetLldpEnabled(false);
        Start(server, args);
        Register(server);
        // Clearing and then re-reading the adapters and BSSID makes the written network the
        // watcher's current one before a test changes it.
        NetworkWatcherTask.Instance.ClearCurrentNetworkData();
        NetworkWatcherTask.Instance.MonitorIpMacDevices();
        NetworkWatcherTask.Instance.MonitorBssid();
    }

    [Fact]
    public void TheRequestCarriesTheAdaptersGatewayWifiAndLldp()
    {
        using var server = new CirrusServer();
        StartRegistered(server, "lldp", "true", "lldp-timeout", "0");
        // The line holds two pairs, each a number followed by dash-separated bytes, and these
        // become the chassis and port checked below.
        File.WriteAllText(LanIdentifiers, "4 00-1a-2b-3c-4d-5e 5 47-69-31-2f-30-2f-32\n");
        // This machine's Ethernet adapter reports no speed, so it is named the primary one here.
        GetLldpNetworkDevice.primaryEthernetMacAddress = AdapterMac;

        // Builds the request from the current adapters, the scan data and the LLDP capture.
        NetMonitorLocationRequestTo request = NetworkWatcherTask.Instance.SetRequestParams();

        Assert.Equal(PropertiesService.Instance.GetToken(), request.DeviceId);
        Assert.Matches(AppProps.MAC_PATTERN, request.GatewayMac);
        NetworkInterfaceTo adapter = request.Device.Single(device => device.MacList.Contains(AdapterMac));
        Assert.NotEmpty(adapter.IpList);
        Assert.Equal("aa:bb:cc:dd:ee:01", adapter.Bssid);
        var lldp = Assert.Single(adapter.LldpSet);
        Assert.Equal(("AgcEABorPE1e", "BAgFR2kxLzAvMg=="), (lldp.ChassisID, lldp.PortID));
        // The three scan lines become two SSIDs in first-seen order. The Office entry maps each of
        // its BSSIDs to its signal.
        Assert.Equal(["Office", "Cafe"], request.SsidList.Select(ssid => ssid.SsidName));
        Assert.Equal(new Dictionary<string, int> { ["aa:bb:cc:dd:ee:01"] = 80, ["aa:bb:cc:dd:ee:02"] = 35 }, request.SsidList[0].BssidsAndSignalStrength);
    }

    [Fact]
    public void AChangeIsSentAfterDwellingUnlessItRevertsOrTheTrayIsSnoozed()
    {
        using var server = new CirrusServer();
        // A dwelling of 1 keeps the wait after a change short.
        StartRegistered(server, "dwelling", "1");
        NetworkWatcherTask.Instance.ClearCurrentNetworkData();
        ClearLog();
        // After the network data is cleared, Run treats the current network as new and sends a
        // location request.
        NetworkWatcherTask.Instance.Run();
        Assert.True(WaitFor(() => Logged("Location request NETDISCO answered")));

        ClearLog();
        // The BSSID switches to 02 and back to 01 before dwelling ends. Dwelling then expires
        // without a change being reported.
        WriteWlan(AdapterMac, "aa:bb:cc:dd:ee:02");
        NetworkWatcherTask.Instance.Run();
        WriteWlan(AdapterMac, "aa:bb:cc:dd:ee:01");
        Assert.True(WaitFor(() => Logged("Dwelling expired")));
        // The pause gives a late change message time to appear before its absence is checked.
        Thread.Sleep(500);
        Assert.False(Logged("Network environment has been changed"));

        // Snooze is static tray state, so the finally block clears it even when an assertion
        // fails.
        TrayIconManager.SetSnoozed(true);
        try
        {
            ClearLog();
            WriteWlan(AdapterMac, "aa:bb:cc:dd:ee:03");
            // While snoozed, a change is still detected, but Dwelling expired is not logged within
            // two seconds.
            NetworkWatcherTask.Instance.Run();
            Assert.True(Logged("Network change detected"));
            Thread.Sleep(2000);
            Assert.False(Logged("Dwelling expired"));
        }
        finally
        {
            TrayIconManager.SetSnoozed(false);
        }
    }

    [Theory]
    [InlineData("false")]
    [InlineData("true")]
    public void AnUnknownLocationOpensTheLocationPageAndTheAddressSavedThereIsShownNextTime(string notificationsDisabled)
    {
        // The server's notification setting changes only the last balloon, not the prompt to enter
        // a location.
        using var server = new CirrusServer("--disable-notifications", notificationsDisabled);
        StartRegistered(server);
        CloseBalloons();

        SaveLocation("1 Main St, Springfield");
        Assert.Equal("Please enter your location.", LastBalloon());

        CloseBalloons();
        ClearLog();
        NetworkWatcherTask.Instance.HandleNetworkChanges();
        Assert.True(WaitFor(() => Logged("Location request NETDISCO answered: 1 Main St, Springfield")));
        Assert.True(WaitFor(() => !NetworkWatcherTask.Instance.IsNetworkDiscoveryInProgress()));
        // With notifications disabled, no balloon follows CloseBalloons, so LastBalloon is null.
        Assert.Equal(notificationsDisabled == "true" ? null : "1 Main St, Springfield", LastBalloon());
    }

    [Fact]
    public void TheTrayIconsLeftClickShowsTheCurrentLocationOrThatADiscoveryIsInProgress()
    {
        using var server = new CirrusServer();
        StartRegistered(server);
        SaveLocation("2 Side St");
        // ShowStatus and processing are private statics, reached by reflection to simulate the
        // left click and to watch its pending work.
        MethodInfo showStatus = typeof(TrayIconManager).GetMethod("ShowStatus", BindingFlags.NonPublic | BindingFlags.Static);
        var processing = (List<bool>)typeof(TrayIconManager).GetField("processing", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        showStatus.Invoke(null, null);
        Assert.True(WaitFor(() => LastBalloon() == "2 Side St"));
        // Waiting for an empty processing list keeps the first click from overlapping the next
        // check.
        Assert.True(WaitFor(() => processing.Count == 0));

        // NetworkCapture waits out the LLDP timeout while the discovery is under way.
        File.WriteAllText(LanIdentifiers, "");
        GetLldpNetworkDevice.primaryEthernetMacAddress = AdapterMac;
        // LLDP is turned on with a timeout of 3, so the discovery started next stays under way
        // during the status check.
        ClientConfigs.SetAppArgs(new Dictionary<string, string> { ["lldp"] = "true", ["lldp-timeout"] = "3" });
        NetworkWatcherTask.Instance.HandleNetworkChanges();
        Thread.Sleep(500);
        showStatus.Invoke(null, null);
        // A click during a discovery shows a waiting message instead of the location.
        Assert.Equal("please wait", LastBalloon());

        // A second discovery cancels the first one's send and is sent itself while the first
        // still waits for LLDP, which counts as under way until it ends.
        ClearLog();
        NetworkWatcherTask.Instance.HandleNetworkChanges();
        Assert.True(WaitFor(() => Logged("Location request NETDISCO answered"), 2));
        Assert.True(NetworkWatcherTask.Instance.IsNetworkDiscoveryInProgress());
        Assert.True(WaitFor(() => !NetworkWatcherTask.Instance.IsNetworkDiscoveryInProgress()));
    }

    [Fact]
    public void ADeviceTheServerDoesNotKnowGetsTheRegistrationDialog()
    {
        using var server = new CirrusServer();
        Start(server);

        // A started but unregistered device gets the registration dialog in answer to its location
        // request, and the test closes it.
        Form dialog = ShowDialog(new LocationConnection().SendCurrentLocationRequest, "Device registration");
        dialog.Invoke(dialog.Close);
        Program.StopMonitoring();
    }

    [Fact]
    public void ARefusedRequestIsRetriedOnceAfterSigningInAgain()
    {
        using var server = new CirrusServer();
        StartRegistered(server);
        SaveLocation("3 Back Lane");
        // Spending the client's refresh token makes the next location request be refused.
        ConnectionTests.SpendRefreshToken(server);
        CloseBalloons();
        ClearLog();

        new LocationConnection().SendCurrentLocationRequest();

        Assert.True(Logged("Location request was refused"));
        Assert.True(Logged("Successfully logged in."));
        // The retried request's answer shows the saved address.
        Assert.Equal("3 Back Lane", LastBalloon());
    }

    [Fact]
    public void NetworkCapturesLineGivesThePrimaryAdaptersChassisAndPortAndItsErrorLinesNone()
    {
        GetLldpNetworkDevice.primaryEthernetMacAddress = AdapterMac;
        // A timeout of zero keeps the capture from waiting.
        ClientConfigs.LLDP_CONFIGS.SetLldpListenerTimeout(0);
        File.WriteAllText(LanIdentifiers, "4 00-1a-2b-3c-4d-5e 5 47-69\n");
        LldpNetworkInterface lldp = Assert.Single(GetLldpNetworkDevice.GetLldpAddresses());
        // Both the chassis and the port text come from the line. The chassis matches the one in
        // the request test, while the shorter port bytes give a shorter port text.
        Assert.Equal((AdapterMac, "AgcEABorPE1e", "BAMFR2k="), (lldp.MacAddress, lldp.ChassisID, lldp.PortID));

        // With 8 instead of 4 as the first number, and likewise with no file at all, no adapter
        // gets LLDP data.
        File.WriteAllText(LanIdentifiers, "8 00-1a-2b-3c-4d-5e 5 47-69\n");
        Assert.Empty(GetLldpNetworkDevice.GetLldpAddresses());
        File.Delete(LanIdentifiers);
        Assert.Empty(GetLldpNetworkDevice.GetLldpAddresses());
    }

    [Fact]
    public void AMacAddressIsTheSameKeyWhateverItsWriting()
    {
        // A key built from colon-separated text is found by a lookup built from the same six
        // bytes.
        var bssids = new Dictionary<MacAddress, string> { [MacAddress.GetByString("0a:1b:2c:3d:4e:5f")] = "x" };
        Assert.True(bssids.ContainsKey(MacAddress.GetByBytes([0x0a, 0x1b, 0x2c, 0x3d, 0x4e, 0x5f])));
        // AddressString is uppercase and dash-separated, whatever the case of the input.
        Assert.Equal("0A-1B-2C-3D-4E-5F", MacAddress.GetByString("0A-1b-2C-3d-4E-5f").AddressString);
    }
}
