/*
 * Exercises sign-in, token refresh, registration, update checks and host changes end to end
 * against CirrusServer instances. Each test starts the client through TestEnvironment helpers and
 * drives the tray and dialogs on the UI thread. It checks the results through the log, the
 * balloons, the record of opened pages and the stored settings. Several tests end with
 * Program.StopMonitoring, because monitorRunning is static and outlives a test.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.Models;
using MyE911.Services;
using MyE911.Tray;
using MyE911.Utilities;
using static MyE911.Tests.TestEnvironment;

namespace MyE911.Tests;

/// <summary>
/// Sign-in and the connection layer, against the Cirrus server replacement.
/// </summary>
public class ConnectionTests
{
    public ConnectionTests() => TestEnvironment.Prepare();

    [Fact]
    public void StartResolvesTheDomainsFromCirrusInfoLineByLineAndDropsThemWhenTheHostDoesNotAnswer()
    {
        using var server = new CirrusServer();
        Start(server);
        // Start resolves both domains to the server's own URL.
        Assert.Equal(server.Url, ClientConfigs.URL_PATHS.GetCirrusApiDomain());
        Assert.Equal(server.Url, ClientConfigs.URL_PATHS.GetCirrusMye911UiDomain());

        // The served text has a comment line, CRLF endings and a value that itself contains =. The
        // expected api domain keeps that value whole, so a line is split at its first =.
        ClientConfigs.ResolveUrls(ServeText("# domains\r\ncirrus.api.url=http://api.example/?env=test\r\ncirrus.mye911.ui.url=http://ui.example\r\n"));
        Assert.Equal(("http://api.example/?env=test", "http://ui.example"), (ClientConfigs.URL_PATHS.GetCirrusApiDomain(), ClientConfigs.URL_PATHS.GetCirrusMye911UiDomain()));

        CloseBalloons();
        // An unreachable api with override makes the start report failure in a balloon and leaves
        // no API domain. The getter then throws a plain Exception, which is the exact type
        // Assert.Throws requires.
        PropertiesService.Instance.SetupProperties("api", UnusedUrl(), "override", "true");
        Assert.Equal("I wasn't able to connect.", LastBalloon());
        Assert.Throws<Exception>(() => ClientConfigs.URL_PATHS.GetCirrusApiDomain());
    }

    [Fact]
    public void RegistrationDialogRefusesABadEmailThenSavesTheHostRegistersAndVerifies()
    {
        using var server = new CirrusServer();
        Start(server);
        // The stored api first points at an unused URL, so the later equality shows that the
        // dialog's host box was saved.
        PropertiesService.Instance.UpdateProperties(new Dictionary<string, string> { ["api"] = UnusedUrl() });
        Form dialog = ShowDialog(TrayIconManager.OpenRegistrationDialog, "Device registration");
        TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
        // The error label is the only label with empty text when the dialog opens; Single fails
        // otherwise.
        Label error = dialog.Controls.OfType<Label>().Single(label => label.Text == "");

        // Controls are changed and clicked through Invoke, on the dialog's own thread.
        dialog.Invoke(() =>
        {
            boxes[0].Text = "not an email";
            boxes[1].Text = server.Url;
            Control<Button>(dialog, "Send").PerformClick();
        });
        Assert.Equal("Please enter a valid email address", error.Text);

        dialog.Invoke(() =>
        {
            boxes[0].Text = "dialog@example.com";
            Control<Button>(dialog, "Send").PerformClick();
        });
        Assert.Equal(server.Url, PropertiesService.Instance.GetProperty("api"));
        // The server hands out the code it made for that email, and the same first box then takes
        // the code.
        string code = server.VerificationCode("dialog@example.com");
        dialog.Invoke(() =>
        {
            boxes[0].Text = code;
            Control<Button>(dialog, "Verify").PerformClick();
        });

        Assert.True(WaitFor(() => OpenForm("Device registration") == null));
        Program.StopMonitoring();
        // WaitFor retries the login until the now registered device gets a result.
        Assert.True(WaitFor(() => AuthService.Instance.Login() != null));
    }

    [Fact]
    public void RefreshJwtLogsInRefreshesAnExpiredTokenAndFallsBackToLoginWhenTheRefreshIsRefused()
    {
        // A lifetime of 1 lets the access token expire within the test's wait below.
        using var server = new CirrusServer("--token-lifetime", "1");
        Start(server);
        Register(server);

        OnUi(() =>
        {
            // ToList copies the matching items first, because removing from the collection while
            // enumerating it would throw.
            foreach (ToolStripItem item in TrayIcon().ContextMenuStrip.Items.Cast<ToolStripItem>().Where(item => item.Text is "Open" or "Snooze").ToList())
            {
                TrayIcon().ContextMenuStrip.Items.Remove(item);
            }
        });

        // With no token yet, RefreshJwt logs in, and Open and Snooze then come back on the menu.
        Assert.True(AuthService.Instance.RefreshJwt());
        Assert.True(WaitFor(() => MenuItems().Contains("Open") && MenuItems().Contains("Snooze")));
        string loggedIn = RsJwt.Instance.GetJwtAccessToken();

        PlatformInfoTo platform = DeviceInfoCollector.Instance.GetPlatformInfo();
        // Substring(12) skips the PRETTY_NAME= prefix, and the surrounding quotes are trimmed from
        // the value.
        string osName = File.ReadAllLines("/etc/os-release").First(line => line.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"');
        Assert.Equal((osName, File.ReadAllText("/proc/sys/kernel/osrelease").Trim()), (platform.Os, platform.OsVersion));

        Assert.True(WaitFor(RsJwt.Instance.IsAccessTokenExpired, 5));
        ClearLog();
        Assert.True(AuthService.Instance.RefreshJwt());
        Assert.True(Logged("Successfully refreshed jwt refresh token"));
        Assert.NotEqual(loggedIn, RsJwt.Instance.GetJwtAccessToken());

        // Once the tokens are spent, the refresh is refused and RefreshJwt still succeeds by
        // logging in again.
        SpendRefreshToken(server);
        ClearLog();
        Assert.True(AuthService.Instance.RefreshJwt());
        Assert.True(Logged("Got error response on jwt refresh"));
        Assert.True(Logged("Successfully logged in."));
    }

    /// <summary>
    /// Refreshes the client's tokens behind its back, so the server no longer knows the pair it holds.
    /// </summary>
    public static void SpendRefreshToken(CirrusServer server)
    {
        // The current refresh token id goes in the query and the raw access token in the
        // Authorization header. TryAddWithoutValidation keeps the header from being parsed as a
        // scheme and a value.
        var request = new HttpRequestMessage(HttpMethod.Post, $"{server.Url}/auth-service/token/refresh?refreshTokenId={RsJwt.Instance.GetRefreshTokenId()}");
        request.Headers.TryAddWithoutValidation("Authorization", RsJwt.Instance.GetJwtAccessToken());
        // Result blocks until the server answers; success means the pair the client holds is now
        // stale.
        Assert.True(new HttpClient().SendAsync(request).Result.IsSuccessStatusCode);
    }

    [Fact]
    public void OpenFetchesAnExchangeTokenForTheLocationPageAndOffersRegistrationWhenSignInFails()
    {
        using var server = new CirrusServer();
        Start(server);
        Register(server);
        // Deleting the record of opened pages leaves PagesOpened holding only this test's page.
        File.Delete(OpenedPages);

        // No access token yet: the exchange is refused, one refresh logs in, and the page opens.
        TrayIconManager.OpenAuthorizedUIPage(TrayIconManager.MYE911_UI_LOCATION_INPUT_URL);
        string page = PagesOpened().Single();
        // Each record is the word open plus the URL, which holds the device id in the path, an
        // exchange token and a True or False update flag.
        Assert.Matches($@"^open {Regex.Escape(server.Url)}/login/{PropertiesService.Instance.GetToken()}\?exToken=\w+&versionUpdate=(True|False)$", page);
        // Substring(5) drops the "open " prefix so that the page itself can be fetched.
        Assert.Contains("<form", new HttpClient().GetStringAsync(page.Substring(5)).Result);

        using var stranger = new CirrusServer();
        // The device is not registered on this second server, so the same call ends in the
        // registration dialog.
        Start(stranger);
        Form dialog = ShowDialog(() => TrayIconManager.OpenAuthorizedUIPage(TrayIconManager.MYE911_UI_LOCATION_INPUT_URL), "Device registration");
        dialog.Invoke(dialog.Close);
        Program.StopMonitoring();
    }

    [Fact]
    public void FirstLoginOffersANewerBuildWithABalloonAndADownloadItemThatOpensItsLink()
    {
        using var server = new CirrusServer("--build", "1.0.0-2");
        Start(server);
        Register(server);
        // Items added by earlier logins are counted first, so exactly one more item is expected.
        int downloadItems = MenuItems().Count(item => item == "Download Update");

        Assert.True(AuthService.Instance.RefreshJwt());
        Assert.True(WaitFor(() => MenuItems().Count(item => item == "Download Update") == downloadItems + 1));
        Assert.True(WaitFor(() => LastBalloon() == "A new version of MyE911 is available", 15));

        File.Delete(OpenedPages);
        OnUi(() => TrayIcon().ContextMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == "Download Update")).PerformClick();
        // The item opens the server's download link, which is named after the offered build.
        Assert.Equal([$"open {server.Url}/downloads/MyE911-1.0.0-2.zip"], PagesOpened());
    }

    /// <summary>
    /// The cases place this client's build. 1.0.0-1 is not newer but 1.0.0-2 is, so the part after
    /// the dash counts. 0.9.9-7 is not newer despite its larger last number, so the version parts
    /// are compared first.
    /// </summary>
    [Theory]
    [InlineData("1.0.0-2", true)]
    [InlineData("1.0.0-1", false)]
    [InlineData("1.1.0-0", true)]
    [InlineData("0.9.9-7", false)]
    public void UpdateCheckComparesTheServersBuildWithThisOne(string build, bool newer)
    {
        using var server = new CirrusServer("--build", build);
        Start(server);
        Register(server);
        // A direct login stores the token that the update check sends, without going through
        // RefreshJwt.
        RsJwt.Instance.SetJwt(AuthService.Instance.Login());

        Assert.Equal(newer, VersionUpdateService.Instance.IsNewVersionAvailable());
    }

    [Fact]
    public void SettingsSavesANewHostResolvesItAndPointsTheApiClientsAtItAndClosingTheWindowResumesMonitoring()
    {
        using var first = new CirrusServer();
        using var second = new CirrusServer();
        // logging=none is passed at start so the test can check that it survives the settings
        // save.
        Start(first, "logging", "none");

        Form settings = ShowDialog(TrayIconManager.ShowSettingsDialog, "Settings");
        settings.Invoke(() =>
        {
            // The surrounding spaces are trimmed before saving, as the exact api line checked
            // below shows.
            settings.Controls.OfType<TextBox>().First().Text = " " + second.Url + " ";
            Control<Button>(settings, "Save").PerformClick();
        });
        Assert.True(WaitFor(() => OpenForm("Settings") == null));
        Program.StopMonitoring();

        Assert.Contains("api=" + second.Url, File.ReadAllLines(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH));
        Assert.Contains("logging=none", File.ReadAllLines(ClientConfigs.CLIENT_CONFIGS.TOKEN_FILE_PATH));
        // Changing the host brings up no restart prompt, and the new domain is already resolved.
        Assert.Null(OpenForm("Restart Required"));
        Assert.Equal(second.Url, ClientConfigs.URL_PATHS.GetCirrusApiDomain());
        Register(second);

        settings = ShowDialog(TrayIconManager.ShowSettingsDialog, "Settings");
        settings.Invoke(settings.Close);
        Assert.True(WaitFor(() => OpenForm("Settings") == null));
        // monitorRunning is private, so reflection reads it to show that closing the window
        // resumed monitoring.
        Assert.True((bool)typeof(Program).GetField("monitorRunning", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        Program.StopMonitoring();
    }
}
