/*
 * Watches the network environment and, once it settles, sends a location discovery request built
 * from the current interfaces, Wi‑Fi BSSIDs, optional LLDP data and visible SSIDs. Each Monitor
 * pass compares fresh readings with the saved ones by JSON text, saves any change and starts a
 * one-shot dwelling timer. Later changes restart that timer, while a threshold timer started with
 * the first change cancels it if the network never settles. At dwelling expiry the readings are
 * compared with the baseline taken before dwelling began, and only a real difference queues a
 * worker. A generation counter lets a newer change cancel an older worker's send.
 */
using MyE911.Configs;
using MyE911.Connection;
using MyE911.Models;
using MyE911.Tray;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MyE911.Authorization;

namespace MyE911.NetworkWatcher
{
    public class NetworkWatcherTask
    {
        private static readonly ILogger log = Serilog.Log.ForContext<NetworkWatcherTask>();
        /// <summary>
        /// Created eagerly during type initialization; Monitor and the static helpers all go
        /// through this one instance, so its instance fields act as process-wide state.
        /// </summary>
        private static readonly NetworkWatcherTask instance = new NetworkWatcherTask();
        /// <summary>
        /// One-shot timer that ends a dwelling period; each new change replaces it, and the
        /// threshold callback disposes it if the threshold fires first.
        /// </summary>
        public System.Threading.Timer dwellingScheduler;
        /// <summary>
        /// One-shot timer started with the first change of a burst and not restarted by later ones,
        /// so it bounds how long dwelling can keep being pushed back.
        /// </summary>
        public System.Threading.Timer dwellingThresholdScheduler;
        /// <summary>
        /// True from scheduling the dwelling timer until its callback, the threshold callback or
        /// StopDwellingSchedulers clears it; while true, Monitor passes leave the baselines alone.
        /// </summary>
        private bool IsDwellingSchedulerRunning = false;
        private bool IsDwellingThresholdSchedulerRunning = false;
        private LocationConnection locationConnection = new LocationConnection();
        /// <summary>
        /// Maps each worker number to an event that is set when that worker finishes; read by
        /// IsNetworkDiscoveryInProgress and guarded by runningThreadsLock.
        /// </summary>
        private Dictionary<int, ManualResetEvent> runningThreads = new Dictionary<int, ManualResetEvent>();
        private object runningThreadsLock = new object();
        /// <summary>
        /// Raised atomically once per worker, so the first worker gets 1 and two workers never
        /// share a number.
        /// </summary>
        private int lastWorkerId;
        /// <summary>
        /// Raised by StopRequestProcessing to cancel the pending send of an in-flight discovery; a
        /// worker sends only while it still holds the value it started with.
        /// </summary>
        private volatile int requestGeneration;
        private PropertiesService propertiesService = PropertiesService.Instance;

        /// <summary>
        /// Interfaces saved at the last detected change; every access in this class takes
        /// networkDevicesLock.
        /// </summary>
        private static List<NetworkInterfaceTo> networkDevices = new List<NetworkInterfaceTo>();
        private static readonly object bssidLock = new object();
        private static readonly object networkDevicesLock = new object();
        private static readonly object dwellingLock = new object();
        /// <summary>
        /// Set only while GetValidLldpInterfaces runs, so a concurrent SetRequestParams skips LLDP
        /// instead of starting a second capture.
        /// </summary>
        private static bool isLLDPRunning = false;
        /// <summary>
        /// Saved BSSID per interface MAC; SaveBssids and ClearCurrentNetworkData write it under
        /// bssidLock.
        /// </summary>
        private Dictionary<MacAddress, string> bssid = new Dictionary<MacAddress, string>();
        /// <summary>
        /// Baselines for the dwelling comparison, taken on the Monitor pass that starts a dwelling
        /// period; initialNetworkDevices stays null until the first MonitorIpMacDevices pass.
        /// </summary>
        private List<NetworkInterfaceTo> initialNetworkDevices;
        private Dictionary<MacAddress, string> initialBssid = new Dictionary<MacAddress, string>();
        /// <summary>
        /// Counts dwelling periods cut off by the threshold timer. The unstable-connection popup
        /// appears from the second one on, and nothing resets it.
        /// </summary>
        private int connectivityIssue;

        public static NetworkWatcherTask Instance => instance;

        public void Run()
        {
            Monitor();
        }

        private static void Monitor()
        {
            log.Information("Monitoring for network environment changes");

            // Both checks run on every pass rather than short-circuiting, so each one saves its
            // own change and refreshes its own baseline.
            bool networkDevicesChanged = instance.MonitorIpMacDevices();
            bool bssidChanged = instance.MonitorBssid();
            

            if (networkDevicesChanged || bssidChanged)
            {
                log.Debug("Network change detected");
                // While snoozed, the change is still saved, so later passes compare against it and
                // will not report it again once the snooze ends.
                if (!TrayIconManager.IsSnoozed())
                {
                    instance.StartDwellingScheduler();
                }
            }
        }

        public bool MonitorIpMacDevices()
        {
            List<NetworkInterfaceTo> currentIpMacDevices = RsNetworkInterface.GetValidIpMacDevices();
            List<NetworkInterfaceTo> savedIpMacDevices;

            lock (networkDevicesLock)
            {
                // The copy lets the comparison and logging below run outside the lock.
                savedIpMacDevices = new List<NetworkInterfaceTo>(networkDevices);

                // The baseline is taken on every pass before a dwelling period, whether the
                // devices or only the BSSID changed. Later changes during dwelling must not move it.
                if (!IsDwellingSchedulerRunning)
                {
                    initialNetworkDevices = savedIpMacDevices.Count == 0 ?
                        new List<NetworkInterfaceTo>() :
                        new List<NetworkInterfaceTo>(savedIpMacDevices);
                }
            }

            // A change is saved at once, so the next pass compares against it even while dwelling
            // is still running.
            if (NetworkInterfacesChanged(savedIpMacDevices, currentIpMacDevices))
            {
                log.Information("Network Interfaces change detected:");
                log.Debug($"Current Network Interfaces: {currentIpMacDevices} | Saved Network Interfaces: {savedIpMacDevices}");

                SaveNetworkInterfaces(currentIpMacDevices);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares by JSON text, so any differing field counts as a change, and so does a
        /// reordering. Example: saved [A, B] against current [B, A] serializes differently and
        /// returns true.
        /// </summary>
        protected bool NetworkInterfacesChanged(List<NetworkInterfaceTo> savedIntfcs, List<NetworkInterfaceTo> currentIntfcs)
        {

            string savedIpMacDevicesJson = JsonConvert.SerializeObject(savedIntfcs);
            string currentIpMacDevicesJson = JsonConvert.SerializeObject(currentIntfcs);
            return !savedIpMacDevicesJson.Equals(currentIpMacDevicesJson);
        }

        /// <summary>
        /// Builds the request from the saved interfaces, not a fresh reading. New
        /// NetworkInterfaceTo objects are made so that Bssid and LldpSet can be filled here without
        /// touching the saved entries.
        /// </summary>
        public NetMonitorLocationRequestTo SetRequestParams()
        {
            log.Information("Setting up Location Request parameters");
            string gateway = RsNetworkInterface.FindGatewayMac();
            List<NetworkInterfaceTo> networkDevicesCopy = new List<NetworkInterfaceTo>();

            lock (networkDevicesLock)
            {
                foreach (NetworkInterfaceTo item in networkDevices)
                {
                    networkDevicesCopy.Add(new NetworkInterfaceTo
                    {
                        Name = item.Name,
                        IpList = item.IpList,
                        MacList = item.MacList,
                        Bssid = null,
                        LldpSet = null,
                    });
                }
            }

            NetMonitorLocationRequestTo result = new NetMonitorLocationRequestTo();
            result.DeviceId = propertiesService.GetToken();
            result.GatewayMac = gateway;
            // Each saved BSSID goes onto the copied interface whose MAC matches its key; a BSSID
            // with no matching interface is dropped.
            lock (bssidLock)
            {
                foreach (KeyValuePair<MacAddress, string> entry in bssid)
                {
                    var device = RsNetworkInterface.FindDeviceByMac(networkDevicesCopy, entry.Key.AddressString);
                    if (device != null)
                    {
                        device.Bssid = entry.Value;
                    }
                }
            }

            // When LLDP is disabled or a capture is already running, the devices go out with
            // LldpSet left null.
            if (ClientConfigs.LLDP_CONFIGS.IsLldpEnabled() && !isLLDPRunning)
            {
                SetLldp(networkDevicesCopy);
            }
            else
            {
                log.Information("LLDP disabled or currently running, skipping");
            }

            // The SSID entries are copied into new SsidTo objects that carry only the name and the
            // BSSID signal data.
            List<SsidTo> ssidToList = new List<SsidTo>();
            foreach (SsidTo nd in GetLldpNetworkDevice.GetWindowsSSIDNames())
            {
                ssidToList.Add(new SsidTo
                {
                    SsidName = nd.SsidName,
                    BssidsAndSignalStrength = nd.BssidsAndSignalStrength
                });
            }
            result.SsidList = ssidToList;
            result.Device = networkDevicesCopy;
            return result;
        }

        /// <summary>
        /// Called by the dwelling callback while it holds dwellingLock. Everything that can block
        /// runs on a thread-pool worker, and this method returns as soon as that worker is
        /// registered and queued.
        /// </summary>
        public void HandleNetworkChanges()
        {
            TrayIconManager.ProcessingIcon();
            log.Information("Network environment has been changed");
            log.Debug("Attempting network discovery");

            // The generation is raised here before being captured below, so an older unfinished
            // worker stops matching while this one matches. Example: worker 1 captures 0; a new
            // change finds it unfinished, raises the value to 1, and worker 2 captures 1; worker 1
            // then sees 1 ≠ 0 and does not send.
            StopRequestProcessing();
            var threadCompletedEvent = new ManualResetEvent(false);
            int workerId = Interlocked.Increment(ref lastWorkerId);
            int generation = requestGeneration;

            lock (runningThreadsLock)
            {
                try
                {
                    // The entry is keyed by the worker's own number and made before it starts, so
                    // the worker removes this entry and no other.
                    runningThreads[workerId] = threadCompletedEvent;
                }
                catch (Exception ex)
                {
                    log.Error($"runningThreadsLock error: {ex}");
                }
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // The generation is checked after this step, so a cancellation that arrives
                    // while parameters are gathered still stops the send.
                    NetMonitorLocationRequestTo requestParameters = SetRequestParams();
                    // A later StopRequestProcessing cancels this send, and not the next worker's.
                    if (generation == requestGeneration)
                    {
                        locationConnection.SendNetDiscoRequest(requestParameters);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error in handle network changes thread: " + ex.Message);
                }
                finally
                {
                    // Set in finally so the worker counts as finished for
                    // IsNetworkDiscoveryInProgress even when building or sending threw.
                    threadCompletedEvent.Set();
                }

                lock (runningThreadsLock)
                {
                    try
                    {
                        // Removal and disposal take the same lock that
                        // IsNetworkDiscoveryInProgress holds while it reads events, so it never
                        // reads a disposed one.
                        runningThreads.Remove(workerId);
                        threadCompletedEvent.Dispose();
                    }
                    catch (Exception e)
                    {

                        log.Error($"Handle Network Changes QueueUserWorkItem lock error: {e}");
                    }
                }
            });
        }

        /// <summary>
        /// Mirrors MonitorIpMacDevices for Wi‑Fi BSSIDs keyed by interface MAC, including the
        /// immediate save on a change.
        /// </summary>
        public bool MonitorBssid()
        {
            Dictionary<MacAddress, string> currentBssid = RsNetworkInterface.GetCurrentBSSID();
            if (!IsDwellingSchedulerRunning)
            {
                // As with devices, the baseline is taken on every pass before a dwelling period.
                initialBssid = bssid == null ?
                    new Dictionary<MacAddress, string>() :
                    new Dictionary<MacAddress, string>(bssid);
            }

            if (BssidChanged(bssid, currentBssid))
            {
                log.Information("BSSID change detected:");
                log.Debug("Current BSSID: " + string.Join(", ", currentBssid.Values) + " | Saved BSSID: " + string.Join(", ", bssid.Values));

                SaveBssids(currentBssid);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same JSON comparison as for interfaces; the same entries enumerated in a
        /// different order can also compare unequal.
        /// </summary>
        private bool BssidChanged(Dictionary<MacAddress, string> savedBssid, Dictionary<MacAddress, string> currentBssid)
        {
            string savedJson = JsonConvert.SerializeObject(savedBssid);
            string currentJson = JsonConvert.SerializeObject(currentBssid);

            return !savedJson.Equals(currentJson);
        }

        /// <summary>
        /// Works only on the copy passed in and on static flags, writing LLDP results into matching
        /// devices of that copy.
        /// </summary>
        private static void SetLldp(List<NetworkInterfaceTo> networkDevicesCopy)
        {
            // The flag covers only the capture call and is cleared before the results are
            // processed.
            isLLDPRunning = true;

            List<LldpNetworkInterface> LldpNetIntfcs = RsNetworkInterface.GetValidLldpInterfaces(networkDevicesCopy);
            isLLDPRunning = false;

            if (LldpNetIntfcs.Count > 0)
            {
                // LLDP_DRIVER_IS_RUNNING records whether the last capture returned any interfaces.
                SetLldpDriverRunning(true);
                if (ClientConfigs.CLIENT_CONFIGS.IsDebugMode())
                {
                    TrayIconManager.ShowMessage("MyE911: " + "\r\nLocation Change Detected",
                        $"Collecting additional information to find you. " +
                        $"\r\nIt will take about {ClientConfigs.LLDP_CONFIGS.GetLldpListenerTimeout()} minutes", ToolTipIcon.Info);
                }

                foreach (LldpNetworkInterface lldpInterface in LldpNetIntfcs)
                {
                    string macAddress = lldpInterface.MacAddress;
                    // Only the first copied device listing this MAC gets the data; no match, or a
                    // missing chassis or port ID, leaves its LldpSet null.
                    NetworkInterfaceTo deviceNetworkInterfaceTo = networkDevicesCopy.FirstOrDefault(device => device.MacList.Contains(macAddress));
                    if (deviceNetworkInterfaceTo != null)
                    {
                        if (lldpInterface.ChassisID != null && lldpInterface.PortID != null)
                        {
                            var lldpTos = new HashSet<LldpTo>
            {
                new LldpTo { ChassisID = lldpInterface.ChassisID, PortID = lldpInterface.PortID }
            };
                            deviceNetworkInterfaceTo.LldpSet = lldpTos;
                        }
                    }
                }
            }
            else
            {
                SetLldpDriverRunning(false);

                log.Warning("Can't process LLDPs, Network Capture returned no lldp information");
            }
        }

        public static void SetLldpDriverRunning(bool lldpDriverIsRunning)
        {
            ClientConfigs.LLDP_CONFIGS.LLDP_DRIVER_IS_RUNNING = lldpDriverIsRunning;
        }

        /// <summary>
        /// Runs on each detected change outside a snooze. Any in-flight discovery is cancelled
        /// first, then the dwelling timer is restarted so the request waits until changes stop.
        /// </summary>
        private void StartDwellingScheduler()
        {
            log.Debug("Starting dwelling scheduler");
            StopRequestProcessing();

            lock (dwellingLock)
            {
                try
                {
                    // A running dwelling timer is discarded, so each change restarts the full wait
                    // instead of adding a second timer.
                    if (IsDwellingSchedulerRunning)
                    {
                        log.Debug("Shutting down previous dwelling scheduler");
                        dwellingScheduler?.Dispose();
                        dwellingScheduler = null;
                    }

                    // Only the first change of a burst starts the threshold timer. dwellingLock is
                    // already held, and C# locks are reentrant on the same thread, so the nested
                    // lock does not block.
                    if (!IsDwellingThresholdSchedulerRunning)
                    {
                        StartDwellingThresholdScheduler();
                    }

                    // The callback takes dwellingLock, so it cannot interleave with a restart or a
                    // threshold expiry. Example: with a dwelling time of 30, changes at 0 s and 20
                    // s move the expiry to 50 s.
                    dwellingScheduler = new System.Threading.Timer(e =>
                    {
                        lock (dwellingLock)
                        {
                            try
                            {
                                log.Debug("Dwelling expired");
                                // Dwelling ended within the threshold, so the threshold timer is
                                // no longer needed.
                                dwellingThresholdScheduler?.Dispose();
                                dwellingThresholdScheduler = null;

                                List<NetworkInterfaceTo> ifcs = RsNetworkInterface.GetValidIpMacDevices();
                                Dictionary<MacAddress, string> bssids = RsNetworkInterface.GetCurrentBSSID();

                                // Comparing with the pre-dwelling baselines means a network that
                                // changed and then returned to its earlier state sends nothing.
                                if (BssidChanged(initialBssid, bssids) || NetworkInterfacesChanged(initialNetworkDevices, ifcs))
                                {
                                    // Saving again records this final reading, which can differ
                                    // from what Monitor saved during dwelling.
                                    SaveBssids(bssids);
                                    SaveNetworkInterfaces(ifcs);

                                    HandleNetworkChanges();
                                }
                            }
                            catch (Exception ex)
                            {

                                log.Error($"Dwelling expired error: {ex}");
                            }
                            finally
                            {
                                // Cleared in finally so that a failed callback still lets the next
                                // change start a new period.
                                IsDwellingThresholdSchedulerRunning = false;
                                IsDwellingSchedulerRunning = false;
                            }
                        }
                    }, null, TimeSpan.FromSeconds(ClientConfigs.CLIENT_CONFIGS.GetDwellingTime()), Timeout.InfiniteTimeSpan);

                    IsDwellingSchedulerRunning = true;
                }
                catch (Exception ex)
                {

                    log.Error($"Start Dwelling Scheduler error: {ex}");
                }
            }
        }

        /// <summary>
        /// Called only from StartDwellingScheduler while dwellingLock is held. The threshold is
        /// measured in minutes, while dwelling is measured in seconds.
        /// </summary>
        private void StartDwellingThresholdScheduler()
        {
            log.Debug("Starting dwelling threshold scheduler");

            lock (dwellingLock)
            {
                try
                {
                    dwellingThresholdScheduler = new System.Threading.Timer(e =>
                    {
                        lock (dwellingLock)
                        {
                            try
                            {
                                log.Debug("Dwelling Threshold expired");
                                // This branch runs only when changes kept restarting dwelling past
                                // the threshold, because a normal dwelling expiry disposes this
                                // timer. The pending change is then dropped without a discovery.
                                // Example: with dwelling 30 s, threshold 2 min and a change every
                                // 20 s, dwelling is cut off at 2 min.
                                if (IsDwellingSchedulerRunning)
                                {
                                    log.Debug("Dwelling is still running, shutting it down");
                                    dwellingScheduler?.Dispose();
                                    dwellingScheduler = null;

                                    connectivityIssue++;
                                    if (connectivityIssue > 1)
                                    {
                                        log.Debug("Unstable connection message popup");
                                        TrayIconManager.ShowMessage("MyE911: " + "\r\nI couldn't find you  :(",
                                            "Your network connectivity seems to be unstable, so we can't automatically detect your location. "
                                            + "Please select one manually.",
                                            ToolTipIcon.Warning);
                                    }

                                    IsDwellingSchedulerRunning = false;
                                    IsDwellingThresholdSchedulerRunning = false;
                                }
                            }
                            catch (Exception ex)
                            {

                                log.Error($"Dwelling Threshold expired error: {ex}");
                            }
                        }
                    }, null, TimeSpan.FromMinutes(ClientConfigs.CLIENT_CONFIGS.GetDwellingThresholdTime()), Timeout.InfiniteTimeSpan);

                    IsDwellingThresholdSchedulerRunning = true;
                }
                catch (Exception ex)
                {

                    log.Error($"Start Dwelling Threshold Scheduler error: {ex}");
                }
            }
        }

        /// <summary>
        /// Forces a fresh discovery by emptying the saved state after stopping timers and workers,
        /// so the next Monitor pass reports every current interface and BSSID as a change. If the
        /// current readings are empty too, both sides serialize alike and nothing is reported.
        /// </summary>
        public void TriggerNetDisco()
        {
            log.Information("Triggering Network Discovery");
            
            StopNetDisco();

            SaveNetworkInterfaces(new List<NetworkInterfaceTo>());
            SaveBssids(new Dictionary<MacAddress, string>());
        }

        /// <summary>
        /// Replaces the contents in place, so the static list remains the object every reader locks
        /// around.
        /// </summary>
        private void SaveNetworkInterfaces(List<NetworkInterfaceTo> interfaces)
        {
            lock (networkDevicesLock)
            {
                try
                {
                    networkDevices.Clear();
                    networkDevices.AddRange(interfaces);
                }
                catch (Exception e)
                {
                    log.Error($"Save Network Interfaces error: {e}");
                }
            }
        }

        /// <summary>
        /// Copies the entries into the existing dictionary, so the caller's dictionary is never
        /// shared as saved state.
        /// </summary>
        private void SaveBssids(Dictionary<MacAddress, string> bssids)
        {
            lock (bssidLock)
            {
                try
                {
                    bssid.Clear();
                    foreach (var entry in bssids)
                    {
                        bssid.TryAdd(entry.Key, entry.Value);
                    }
                }
                catch (Exception e)
                {

                    log.Error($"Save Bssids error: {e}");
                }
            }
        }

        /// <summary>
        /// Cancels both the waiting period and any pending send; the saved network state is left as
        /// it is.
        /// </summary>
        public void StopNetDisco()
        {
            StopDwellingSchedulers();
            StopRequestProcessing();
        }

        /// <summary>
        /// Calling Change before Dispose keeps a stopped timer from firing again; the flags, not
        /// null checks, decide which timers are live.
        /// </summary>
        private void StopDwellingSchedulers()
        {
            lock (dwellingLock)
            {
                if (IsDwellingSchedulerRunning)
                {
                    log.Debug("Canceling Dwelling Scheduler");
                    dwellingScheduler.Change(Timeout.Infinite, Timeout.Infinite);
                    dwellingScheduler.Dispose();
                    IsDwellingSchedulerRunning = false;
                }
                if (IsDwellingThresholdSchedulerRunning)
                {
                    log.Debug("Canceling Dwelling Threshold Scheduler");
                    dwellingThresholdScheduler.Change(Timeout.Infinite, Timeout.Infinite);
                    dwellingThresholdScheduler.Dispose();
                    IsDwellingThresholdSchedulerRunning = false;
                }
            }
        }

        /// <summary>
        /// Raises the generation only when a worker is unfinished, since with none running there is
        /// no send to cancel. The tray icon is reset either way.
        /// </summary>
        public void StopRequestProcessing()
        {
            if (IsNetworkDiscoveryInProgress())
            {
                Interlocked.Increment(ref requestGeneration);
                log.Information("Previous network changes processing interrupted");
            }
            TrayIconManager.RegularIcon();
        }

        /// <summary>
        /// WaitOne(0) tests each worker's event without blocking; one unset event is enough to
        /// return true, and an empty map returns false.
        /// </summary>
        public bool IsNetworkDiscoveryInProgress()
        {
            bool result = false;

            lock (runningThreadsLock)
            {
                try
                {
                    foreach (var workerId in runningThreads.Keys)
                    {
                        if (!runningThreads[workerId].WaitOne(0))
                        {
                            result = true;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {

                    log.Error($"Save Bssids error: {e}");
                }
            }
            return result;
        }

        /// <summary>
        /// Empties the saved state like TriggerNetDisco does, but leaves timers and workers
        /// running.
        /// </summary>
        public void ClearCurrentNetworkData()
        {
            lock (networkDevicesLock)
            {
                try
                {
                    networkDevices.Clear();
                }
                catch (Exception e)
                {
                    log.Error($"Clear Current Network Data error: {e}");
                }
            }
            lock (bssidLock)
            {
                try
                {
                    bssid.Clear();
                }
                catch (Exception e)
                {

                    log.Error($"BSSID Clear error: {e}");
                }
            }
        }
    }
}
