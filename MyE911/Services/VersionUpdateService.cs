/*
 * Checks whether a newer client build is published and remembers its download link for the tray.
 * IsNewVersionAvailable runs RequestCurrentVersion under a one-slot semaphore and stores the
 * answer in a static flag that GetNewVersionStatus reads. Versions are split at '-' into a dotted
 * numeric part and a build number. The dotted parts are compared component by component, and the
 * build number decides only when they match exactly. AddDownloadUpdateButton relies on the link
 * recorded by an earlier check that found a newer version.
 */
using MyE911.Configs;
using MyE911.Models;
using MyE911.Tray;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Net.Http;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace MyE911.Services
{
    public class VersionUpdateService
    {
        private readonly ILogger log = Log.ForContext<VersionUpdateService>();
        /// <summary>
        /// Allows one version check at a time; Release sits in finally, so a failed check cannot
        /// leave the slot taken.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        protected Connection.AdminServiceConnection AdminServiceConnection = Connection.AdminServiceConnection.Instance;

        /// <summary>
        /// Lazy creates the single instance on the first access to Instance.
        /// </summary>
        private static readonly Lazy<VersionUpdateService> instance = new Lazy<VersionUpdateService>(() => new VersionUpdateService());
        private static readonly object lockObj = new object();
        /// <summary>
        /// Static, so every caller sees the latest check's outcome; the link stays null until some
        /// check finds a newer version.
        /// </summary>
        private static bool newVersionStatus = false;
        private static string newVersionUrl = null;

        public static VersionUpdateService Instance => instance.Value;

        public static bool GetNewVersionStatus()
        {
            lock (lockObj)
            {
                return newVersionStatus;
            }
        }

        public bool IsNewVersionAvailable()
        {
            semaphoreSlim.Wait();
            try
            {
                newVersionStatus = RequestCurrentVersion();
                return newVersionStatus;
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Each download entry is compared with the running version, and the first entry that
        /// decides returns. A later entry is reached only when the dotted parts differ as text but
        /// not by value, such as 01.2 against 1.2.
        /// </summary>
        public bool RequestCurrentVersion()
        {
            try
            {
                var clientDownloadTos = AdminServiceConnection.GetClientDownloads();
                log.Information("Received service client versions: {ServerClientVersions}", clientDownloadTos);
                foreach (ClientDownloadTo clientDownloads in clientDownloadTos)
                {
                    string semVersionString = clientDownloads.GetClientBuildNumber();
                    string[] semVersionStrings = semVersionString.Split("-");
                    string[] serverVersions = semVersionStrings[0].Split(".");
                    string semClientVersion = Program.GetAppVersion();
                    string[] semClientVersions = semClientVersion.Split("-");
                    string[] numericVersions = semClientVersions[0].Split(".");
                    log.Information("Client build version: {ClientBuildVersion}", semClientVersion);
                    log.Information("Server client version: {ServerClientVersion}", semVersionString);
                    // When the dotted parts are identical, the build number after '-' decides.
                    // Example: server 2.1.0-57 against client 2.1.0-42 returns true, while
                    // 2.1.0-42 against itself returns false.
                    if (semVersionStrings[0].Equals(semClientVersions[0]))
                    {
                        if (long.Parse(semVersionStrings[1]) > long.Parse(semClientVersions[1]))
                        {
                            newVersionUrl = clientDownloads.GetDownloadLink();
                            log.Information("New version available, same version but updated build number");
                            return true;
                        }
                        else
                        {
                            log.Information("No new version with same main version number match");
                            return false;
                        }
                    }
                    // The comparison is numeric, not textual: server 1.9.5 against client 1.10.0
                    // stops at 9 < 10 and returns false, while 1.4.0 against 1.3.9 returns true at
                    // the second part.
                    for (int i = 0; i < numericVersions.Length; i++)
                    {
                        if (long.Parse(serverVersions[i]) > long.Parse(numericVersions[i]))
                        {
                            newVersionUrl = clientDownloads.GetDownloadLink();
                            log.Information("New version available by main version");
                            return true;
                        }
                        else if (long.Parse(serverVersions[i]) < long.Parse(numericVersions[i]))
                        {
                            log.Information("No new version");
                            return false;
                        }
                    };
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as no update. This covers a failed download
                // query, a non-numeric part, a missing build suffix when the dotted parts match,
                // or a server version with fewer parts than the client's.
                log.Error(e, "Could not retrieve latest version number");
                return false;
            }
            return false;
        }

        public void DisplayUpdateAvailable()
        {
            // The balloon is shown once after 10 seconds; the handler stops and disposes the timer
            // on its first tick.
            var timer = new System.Timers.Timer(10000);
            timer.Elapsed += (sender, e) => DisplayUpdateAvailableProper(sender, e, timer);
            timer.Start();
        }

        /// <summary>
        /// The lambda passes the timer in, so this static handler can stop and dispose the exact
        /// instance that raised it.
        /// </summary>
        private static void DisplayUpdateAvailableProper(object sender, ElapsedEventArgs e, System.Timers.Timer timer)
        {
            TrayIconManager.ShowMessage("Update Available", "A new version of MyE911 is available", ToolTipIcon.Info);
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>
        /// Uses the link from the last check that found a newer version; if no check has found one,
        /// it passes null.
        /// </summary>
        public void AddDownloadUpdateButton()
        {
            TrayIconManager.CreateDownloadButton(newVersionUrl);
        }
    }
}
