/*
 * Ties network monitoring to the Windows session: lock and console disconnect stop it, unlock and
 * console connect start it again, and logon, logoff and other reasons are only logged. Program's
 * start and stop each check the running flag, so repeated events of one kind do nothing extra.
 */
using Microsoft.Win32;
using Serilog;
using System;

namespace MyE911.Utilities;

public class WindowsEventsListener {

    private static readonly ILogger log = Log.ForContext<WindowsEventsListener>();

    public WindowsEventsListener() {
        Subscribe();
    }

    public void Subscribe() {
        // SystemEvents holds this handler through a static event, which keeps the instance
        // reachable after the constructor returns.
        SystemEvents.SessionSwitch += new SessionSwitchEventHandler(OnSessionSwitch);

        log.Information("Successfully subscribed to Windows events");
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e) {
        log.Debug("New Windows Event");
        switch (e.Reason) {
            case SessionSwitchReason.ConsoleConnect:
                log.Debug("Console Connect");
                Program.StartMonitoring();
                break;
            case SessionSwitchReason.ConsoleDisconnect:
                log.Debug("Console Disconnect");
                Program.StopMonitoring();
                break;
            case SessionSwitchReason.SessionLogon:
                log.Debug("Machine Logon");
                break;
            case SessionSwitchReason.SessionLogoff:
                log.Debug("Machine Logoff");
                break;
            case SessionSwitchReason.SessionLock:
                log.Debug("Machine Locked");
                Program.StopMonitoring();
                break;
            case SessionSwitchReason.SessionUnlock:
                log.Debug("Machine Unlocked");
                Program.StartMonitoring();
                break;
            default:
                log.Debug("Some other kind of event happened");
                break;
        }
    }
}
