using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.Tray;
using Serilog;
using Serilog.Core;
using Serilog.Events;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyE911.Tests;

/// <summary>
/// What MyE911 runs with, set up once for the whole run, since its classes keep their state in
/// statics: its data folder and the stand-ins' files in a folder of its own, the stand-in commands
/// first on PATH, the tray icon, and a log the tests read.
/// </summary>
public static class TestEnvironment
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mye911-tests-" + Guid.NewGuid())).FullName;
    public static readonly string OpenedPages = Path.Combine(Folder, "opened.txt");
    public static readonly string WlanState = Path.Combine(Folder, "wlan.txt");
    public static readonly string LanIdentifiers = Path.Combine(Folder, "lan.txt");
    private static readonly List<string> log = new();
    private static SynchronizationContext ui;

    static TestEnvironment()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Environment.SetEnvironmentVariable("CREDENTIALS_FILE", Path.Combine(Folder, "credentials"));
        Environment.SetEnvironmentVariable("SHELL_OPEN_FILE", OpenedPages);
        Environment.SetEnvironmentVariable("WLAN_STATE_FILE", WlanState);
        Environment.SetEnvironmentVariable("LAN_IDENTIFIERS_FILE", LanIdentifiers);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "commands") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(new LogSink()).CreateLogger();
        // The tray runs on a UI thread of its own, as Program.Main runs it. That thread touches no
        // field of this class, whose initializer would block it until this one ends. If it can't
        // make a form (no display), its error ends this initializer instead of a wait for good.
        var started = new TaskCompletionSource<SynchronizationContext>();
        new Thread(() =>
        {
            try
            {
                using (new Form()) started.SetResult(SynchronizationContext.Current);
            }
            catch (Exception e)
            {
                started.SetException(e);
                return;
            }
            Application.Run();
        }) { IsBackground = true }.Start();
        var context = started.Task.GetAwaiter().GetResult();
        context.Send(_ => TrayIconManager.Initialize(context), null);
        ui = context;
    }

    /// <summary>
    /// Sets all this up before a test touches MyE911, so that it never reaches the user's own files.
    /// </summary>
    public static void Prepare()
    {
    }

    private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "MyE911.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    private class LogSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            lock (log) log.Add(logEvent.RenderMessage());
        }
    }

    /// <summary>
    /// An address on this machine that nothing listens on.
    /// </summary>
    public static string UnusedUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    /// <summary>
    /// The Wi-Fi state the netsh stand-in reads: the adapter, the BSSID it is connected to, and
    /// the networks in range as "ssid bssid signal".
    /// </summary>
    public static void WriteWlan(string adapterMac, string bssid, params string[] networks)
    {
        File.WriteAllLines(WlanState, new[] { "interface=" + adapterMac, "ssid=Office", "bssid=" + bssid, "signal=80" }
            .Concat(networks.Select(network => "network=" + network)));
    }

    public static NotifyIcon TrayIcon() =>
        (NotifyIcon)typeof(TrayIconManager).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    public static string[] MenuItems() => OnUi(() => TrayIcon().ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray());

    /// <summary>
    /// Runs on the tray's UI thread, where the program changes its menu and shows its balloons.
    /// </summary>
    public static T OnUi<T>(Func<T> run)
    {
        T result = default;
        ui.Send(_ => result = run(), null);
        return result;
    }

    public static void OnUi(Action run) => ui.Send(_ => run(), null);

    public static bool Logged(string text)
    {
        lock (log) return log.Any(line => line.Contains(text));
    }

    public static void ClearLog()
    {
        lock (log) log.Clear();
    }

    public static bool WaitFor(Func<bool> condition, int seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// The text of the last balloon the tray's UI thread showed (Mono shows it as a form, and one
    /// raised on another thread is never drawn), or null, once it has shown those posted to it.
    /// </summary>
    public static string LastBalloon() =>
        OnUi(() => Forms().LastOrDefault(f => f.GetType().Name == "BalloonWindow" && !f.InvokeRequired)?.Text);

    public static void CloseBalloons() => OnUi(() =>
    {
        foreach (Form form in Forms().Where(f => f.GetType().Name == "BalloonWindow")) form.Dispose();
    });

    public static Form OpenForm(string title) => Forms().FirstOrDefault(f => f.Text == title && f.Visible);

    /// <summary>
    /// The open forms, read under the lock that Mono takes when a thread opens or closes one.
    /// </summary>
    private static List<Form> Forms()
    {
        lock (Application.OpenForms) return Application.OpenForms.Cast<Form>().ToList();
    }

    /// <summary>
    /// Runs a dialog of the tray on a thread of its own, as the tray's threads do. The balloons go
    /// first: Mono redraws its one text caret after any paint, so a balloon the UI thread paints
    /// while the dialog's thread frees that caret crashes the run.
    /// </summary>
    public static Form ShowDialog(Action show, string title)
    {
        CloseBalloons();
        new Thread(() => show()) { IsBackground = true }.Start();
        Assert.True(WaitFor(() => OpenForm(title) != null), title + " did not open");
        return OpenForm(title);
    }

    public static T Control<T>(Form form, string text) where T : Control =>
        form.Controls.OfType<T>().First(c => c.Text == text);

    /// <summary>
    /// Serves the text at every path of an address on this machine, as a host serves its cirrus.info.
    /// </summary>
    public static string ServeText(string text)
    {
        string url = UnusedUrl();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = System.Text.Encoding.UTF8.GetBytes(text);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return url;
    }

    public static string[] PagesOpened() => File.Exists(OpenedPages) ? File.ReadAllLines(OpenedPages) : [];

    /// <summary>
    /// Starts MyE911 as Program.Main does, with its arguments, against the given server.
    /// </summary>
    public static void Start(CirrusServer server, params string[] args)
    {
        PropertiesService.Instance.SetupProperties(["api", server.Url, "override", "true", .. args]);
        ClientConfigs.UpdateParams(new Dictionary<string, string> { ["api"] = server.Url });
        RsJwt.ClearJwt();
    }

    /// <summary>
    /// Registers this device with the server through AuthService, with the code from its console.
    /// </summary>
    public static void Register(CirrusServer server, string email = "user@example.com")
    {
        AuthService.Instance.Register(email);
        AuthService.Instance.VerifyRegistration(server.VerificationCode(email), email);
        Assert.True(WaitFor(() => AuthService.Instance.Login() != null), "the device was not verified");
        RsJwt.ClearJwt();
    }
}

/// <summary>
/// The Cirrus server replacement of stubs/CirrusServer, started on a free port of this machine.
/// </summary>
public sealed class CirrusServer : IDisposable
{
    private readonly Process process;
    private readonly List<string> output = new();
    public readonly string Url;

    public CirrusServer(params string[] options)
    {
        Url = TestEnvironment.UnusedUrl();
        string dll = Path.Combine(TestEnvironment.Root, "stubs", "CirrusServer", "bin", "Debug", "net10.0", "CirrusServer.dll");
        process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} {string.Join(" ", options)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            }
        };
        process.OutputDataReceived += (sender, e) => { lock (output) output.Add(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        Assert.True(TestEnvironment.WaitFor(() => { lock (output) return output.Any(line => line?.Contains("Now listening") == true); }), "the server did not start");
    }

    /// <summary>
    /// The code the server printed for the last registration of this email.
    /// </summary>
    public string VerificationCode(string email)
    {
        string code = null;
        Assert.True(TestEnvironment.WaitFor(() =>
        {
            lock (output) code = output.Select(line => Regex.Match(line ?? "", $@"Verification code for {Regex.Escape(email)} \(device [^)]*\): (\d+)"))
                .LastOrDefault(m => m.Success)?.Groups[1].Value;
            return code != null;
        }));
        return code;
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}
