/*
 * Starts the tray application. It sets up logging and properties, keeps a single running instance,
 * listens for session changes and drives network monitoring through a repeating timer. Main
 * captures the UI SynchronizationContext for the tray, then runs the Windows Forms message loop
 * without a form, so the process lives until that loop ends or exit is called. A static running
 * flag is shared by StartMonitoring, StopMonitoring, ResetMonitoring and TriggerNetDisco, which
 * the session listener also calls from other threads. On process exit, monitoring stops and the
 * watcher's schedulers are disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using MyE911.Authorization;
using MyE911.Configs;
using MyE911.NetworkWatcher;
using MyE911.Tray;
using MyE911.Utilities;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Timer = System.Timers.Timer;

namespace MyE911;

public class Program {
    private static Timer timer;
    private static NetworkWatcherTask networkWatcherTask;

    /// <summary>
    /// A property rather than a cached field, so each use asks Log for a new context logger and
    /// picks up any Log.Logger that ConfigureLogging sets later.
    /// </summary>
    public static ILogger log => Log.ForContext<Program>();

    private static Mutex mutex;
    private static EventWaitHandle eventWaitHandle;

    private static bool monitorRunning = false;
    /// <summary>
    /// The file logger reads its minimum level from this shared switch, so the level can change at
    /// runtime without rebuilding the logger. It stays at Information until ConfigureLogging sets
    /// it.
    /// </summary>
    public static readonly LoggingLevelSwitch LevelSwitch = new(LogEventLevel.Information);
    private static SynchronizationContext uiContext;
    private static TrayIconManager trayIconManager;

    /*
    Init application.
    Take care that the main method will be executed on the UI thread 
    */
    [STAThread]
    public static void Main(string[] args) {
        // Without arguments, logging is configured at once; with arguments, it waits until
        // SetupProperties has taken them.
        if (args.Length == 0) {
            ConfigureLogging();
        }
        
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        
        // Creating a Form installs the Windows Forms SynchronizationContext on this thread; the
        // form is disposed, but the context stays current and is kept for the tray.
        using (var form = new System.Windows.Forms.Form()) {
            uiContext = SynchronizationContext.Current; 
        }
        trayIconManager = TrayIconManager.Initialize(uiContext);

        _ = trayIconManager;
        // Runs before properties are read, so a second launch exits here.
        StartListeningForDuplicateRunningEvent();
        try {
            PropertiesService.Instance.SetupProperties(args);
            if (args.Length != 0) {
                ConfigureLogging();
            }
        } catch (IOException e) {
            // A missing credentials file is logged and shown in the tray, but startup continues.
            log.Debug("Couldn't create token for user" + e);
            TrayIconManager.ShowMessage("MyE911 failed to start:", "Unable to locate server credentials on your computer", System.Windows.Forms.ToolTipIcon.Error);
        }

        // The listener subscribes to session events in its constructor, on this separate thread.
        new Thread(() => {
            new WindowsEventsListener();
        }).Start();

        ClientConfigs.LLDP_CONFIGS.CheckLldpStatus();
        StartMonitoring();

        // We start the tray on the main UI thread without being an observer
        System.Windows.Forms.Application.Run();
    }

    private static void OnProcessExit(object sender, EventArgs e) {
        StopMonitoring();
        NetworkWatcherTask.Instance.dwellingScheduler?.Dispose();
        NetworkWatcherTask.Instance.dwellingThresholdScheduler?.Dispose();
    }
    
    public static string GetAppVersion() => MyE911.Models.Variables.AssemblyVersion.Split('+')[0];

    /*
    Starts the network watcher task on a timer,
    running it at the configured monitor frequency.
    */
    public static void StartMonitoring() {
        if (!monitorRunning) {
            log.Verbose("Starting monitoring for network environment changes");
            monitorRunning = true;
            timer = new Timer();
            networkWatcherTask = NetworkWatcherTask.Instance;

            // Frequency is in seconds, so 30 gives an Interval of 30000 ms; the timer repeats and
            // calls Run on a thread-pool thread at each tick.
            timer.Interval = TimeSpan.FromSeconds(ClientConfigs.CLIENT_CONFIGS.GetMonitorFrequency()).TotalMilliseconds;
            timer.Elapsed += (sender, e) => networkWatcherTask.Run();
            timer.Start();
        }
    }

    public static void StopMonitoring() {
        if (monitorRunning) {
            log.Verbose("Stopping monitor for network environment changes");
            monitorRunning = false;
            // Stops any discovery in progress before halting the timer.
            NetworkWatcherTask.Instance.StopNetDisco();
            timer.Stop();
        }
    }

    public static void ResetMonitoring() {
        log.Information("Network Monitoring was reset - a new discovery request will be made");
        // Clears cached network data. If monitoring is already running, StartMonitoring does
        // nothing and the next timer tick works from the cleared data.
        NetworkWatcherTask.Instance.ClearCurrentNetworkData();
        StartMonitoring();
    }
    
    private static void StartListeningForDuplicateRunningEvent(){

        string assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        
        // Named mutex owned from creation; isNewInstance is false when another process of this
        // assembly already holds the name. It is kept in a static field for the life of the
        // process.
        mutex = new Mutex(true, assemblyName, out bool isNewInstance);

        if (!isNewInstance) {
            
            // Opens the first instance's event, or makes it if that instance has not yet done so.
            var eventWait = new EventWaitHandle(false, EventResetMode.AutoReset, "MyE911_DuplicateRunning");
            // Inform the previous instance
            eventWait.Set();

            //Exit application
            Environment.Exit(0);
        }

        // Background thread, so it doesn't hold the process open. The auto-reset event wakes
        // WaitOne once per Set, giving one tray message per duplicate launch.
        new Thread(() => {
            eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "MyE911_DuplicateRunning");
            while (true) {
                eventWaitHandle.WaitOne();
                TrayIconManager.ShowMessage("MyE911: \nI'm already running!", "Did you forget about me?",
                    System.Windows.Forms.ToolTipIcon.Error);
            }
        }) {
            IsBackground = true
        }.Start();
    }

    public static void ConfigureLogging() {
        LogEventLevel? minimumLogLevel = GetLogLevelFromPropertiesFile();
        // A null level ("none" or unknown text) leaves Log.Logger as it was, so no file is
        // written.
        if (minimumLogLevel != null) {
            LevelSwitch.MinimumLevel = (LogEventLevel)minimumLogLevel;
            // Writes a daily rolling file under the token path's Logs folder; each file is capped
            // at 1 GiB (1,073,741,824 bytes) and the newest ten are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LevelSwitch)
                .WriteTo.File(
                    // Rolling by day
                    ClientConfigs.GetPathToToken() +
                    @"Logs\MyE911-Logs.txt",
                    outputTemplate:
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1 * 1024 * 1024 * 1024, // Max 1GB
                    retainedFileCountLimit: 10)
                .CreateLogger();
        }
    }
    
    public static LogEventLevel? GetLogLevelFromPropertiesFile() {

        // Matching ignores case because of ToLower, so "Debug" gives Debug.
        switch (ClientConfigs.CLIENT_CONFIGS.GetLoggingLevel().ToLower()) {
            case "none":
                return null;
            case "verbose":
                return LogEventLevel.Verbose;
            case "debug":
                return LogEventLevel.Debug;
            case "information":
                return LogEventLevel.Information;
            case "warning":
                return LogEventLevel.Warning;
            case "error":
                return LogEventLevel.Error;
            case "fatal":
                return LogEventLevel.Fatal;
            default:
                return null;
        }
    }
    /// <summary>
    /// Forwarded only while monitoring runs; otherwise ignored.
    /// </summary>
    public static void TriggerNetDisco() {
        if (monitorRunning) {
            NetworkWatcherTask.Instance.TriggerNetDisco();
        }
    }
    
}
