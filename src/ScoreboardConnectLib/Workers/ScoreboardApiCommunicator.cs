using ScoreboardConnectLib.Helpers;
using ScoreboardLiveApi;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Worker class for connecting to the ScoreboardLive API
    /// </summary>
    public class ScoreboardApiCommunicator : Worker, IDisposable
    {
        /// <summary>
        /// Guards the connection flags, the stored settings and the ApiSetup swap during Connect.
        /// </summary>
        private readonly object m_lock = new();
        private bool m_isRegisteredForConfigChanges = false;
        private int m_tournamentID = 0;
        // Network URL
        private string m_url = string.Empty;
        // The currently authenticated device
        private Device? m_device;
        // The current courts
        private IEnumerable<Court> m_currentCourts = [];
        // When an API request is in progress, don't allow another one
        private bool m_isApiConnecting = false;
        // Settings that changed while connecting are connected with once that is done
        private bool m_isConfigChangedWhileConnecting = false;
        private System.Threading.Timer? m_checkConnectionTimer;
        private static readonly int RECONNECT_INTERVAL = 10000; // 10 seconds
        private static readonly int CHECK_CONNECTION_INTERVAL = 30000; // 30 seconds
        private System.Threading.Timer? m_reconnectTimer;


        public event EventHandler<IEnumerable<Court>>? CourtsChanged;

        /// <summary>
        /// Null whenever not connected. It is set only after every connection step succeeds and the
        /// settings did not change during the attempt.
        /// </summary>
        public ScoreboardSetup? ApiSetup { get; private set; }


        public ScoreboardApiCommunicator(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);

            RegisterForConfigChanges();
            // Both timers start at construction, before any settings exist; each of them does
            // nothing useful until the settings are complete.
            BeginCheckConnectionTimer();
            BeginReconnectTimer();
        }

        public async Task<Court[]> GetCurrentCourts(bool forceReload = false)
        {
            if(forceReload)
                await ReloadCourts();

            // Returns a copy, so callers cannot change the stored court list.
            Court[] current = [];
            lock (m_currentCourts)
                current = [..m_currentCourts];

            return current;
        }

        /// <summary>
        /// Send a request to ScoreboardAPI to clear the specified court
        /// </summary>
        public async Task ClearCourt(Court court)
        {
            if (ApiSetup == null)
                throw new Exception("Scoreboard API not connected; cannot clear court.");

            // Send the clear event
            await ApiSetup.Helper.ClearCourt(ApiSetup.Device, court);
        }

        /// <summary>
        /// Get the ScoreboardAPI under the specified tag.
        /// Returns null if not found, throws an exception is too many found
        /// </summary>
        public async Task<Match?> GetMatch(string tag)
        {
            if (ApiSetup == null)
                throw new Exception("Scoreboard API not connected; cannot get match.");

            var matches = await ApiSetup.Helper.FindMatchByTag(ApiSetup.Device, tag);
            if (matches.Count == 0)
                return null; // not found

            if (matches.Count > 1)
                throw new Exception("Multiple scoreboard matches found for TP match tag " + tag);

            return matches[0];
        }

        /// <summary>
        /// Send a request to ScoreboardAPI to update a match
        /// </summary>
        public async Task<Match> UpdateMatch(Match updatedMatch)
        {
            if (ApiSetup == null)
                throw new Exception("Scoreboard API not connected; cannot update match.");

            return await ApiSetup.Helper.UpdateMatch(ApiSetup.Device, updatedMatch);
        }

        /// <summary>
        /// Send a request to ScoreboardAPI to assign a match to a court
        /// </summary>
        public async Task AssignMatchToCourt(Match match, Court court)
        {
            if (ApiSetup == null)
                throw new Exception("Scoreboard API not connected; cannot assign match to court.");

            await ApiSetup.Helper.AssignMatchToCourt(ApiSetup.Device, match, court);
        }

        /// <summary>
        /// Create an on the fly match in the Scoreboard API
        /// </summary>
        public async Task<Match> CreateOnTheFlyMatch(MatchExtended newMatch)
        {
            if (ApiSetup == null)
                throw new Exception("Scoreboard API not connected; cannot create on-the-fly match.");

            return await ApiSetup.Helper.CreateOnTheFlyMatch(ApiSetup.Device, ApiSetup.Tournament, newMatch);
        }


        private void RegisterForConfigChanges()
        {
            // Subscribe to the configuration changes
            Manager.Subscribe([typeof(ConfigurationHandler)], (status) =>
            {
                // Do nothing if the configuration handler is not available
                var config = Manager.GetWorkerInstance<ConfigurationHandler>();
                if (config == null)
                    return;

                // Only do this once
                lock (m_lock)
                {
                    if (m_isRegisteredForConfigChanges)
                        return;
                    m_isRegisteredForConfigChanges = true;
                }

                // Subscribe to any change in values
                config.Device.Observe(device => TryInitialize(config), true);
                config.TournamentID.Observe(tournamentID => TryInitialize(config), true);
                config.URL.Observe(url => TryInitialize(config), true);
            });
        }

        private void TryInitialize(ConfigurationHandler config)
        {
            string url = config.URL.Value;
            Device? device = config.Device.Value;
            int tournamentID = config.TournamentID.Value;

            // Incomplete settings are ignored; a connection waits until the URL, the device and a
            // positive tournament ID are all set.
            if (string.IsNullOrEmpty(url) || device == null || tournamentID <= 0)
                return;

            // Only the URL, the tournament ID and the device code are compared, so changes to
            // other device fields do not cause a reconnect.
            if(url == m_url && tournamentID == m_tournamentID && m_device?.DeviceCode == device.DeviceCode)
                return;

            lock (m_lock)
            {
                m_device = device.DeepCopy();
                m_url = url;
                m_tournamentID = tournamentID;
                // While a connect is running, the new values are only stored, and the running
                // Connect starts over with them when it finishes.
                if (m_isApiConnecting)
                {
                    ConnectLogger.Singleton.Warning("Scoreboard API is busy connecting; connecting with the new settings when done");
                    m_isConfigChangedWhileConnecting = true;
                    return;
                }
            }

            // Read-only config changed, reconnect
            Connect();
        }

        private void BeginCheckConnectionTimer()
        {
            // Periodically check the connection status (if we are connected)
            if (m_checkConnectionTimer != null)
                return;

            // Every 30 s the court list is fetched again. With no ApiSetup the courts are reported
            // as empty.
            m_checkConnectionTimer = new System.Threading.Timer(state =>
            {
                try
                {
                    ReloadCourts();
                }
                catch
                {
                    return;
                }
            }, null, CHECK_CONNECTION_INTERVAL, CHECK_CONNECTION_INTERVAL);
        }

        private void BeginReconnectTimer()
        {
            // Periodically retry to connect if connections fails (sometimes primary connection fails but secondary works if connected over 4g)
            if (m_reconnectTimer != null)
                return;

            // Every 10 s this retries, but only when no connect is running, there is no ApiSetup
            // and all settings are present.
            m_reconnectTimer = new System.Threading.Timer(state =>
            {
                lock (m_lock)
                {
                    if (m_isApiConnecting || ApiSetup != null)
                        return;
                }

                if (m_device != null && !string.IsNullOrEmpty(m_url) && m_tournamentID > 0)
                    _ = Connect();

            }, null, RECONNECT_INTERVAL, RECONNECT_INTERVAL);
        }

        private async Task ReloadCourts()
        {
            if(ApiSetup == null)
            {
                // Reporting an empty list clears the courts for subscribers while disconnected.
                OnCourtsChanged([]);
                return;
            }

            await ApiSetup.Helper.GetCourts(ApiSetup.Device).ContinueWith(courts =>
            {
                OnCourtsChanged(courts.Result);
            });
        }

        /// <summary>
        /// Connect to the API
        /// </summary>
        private async Task Connect()
        {
            if (string.IsNullOrEmpty(m_url) || m_tournamentID < 1 || m_device == null)
            {
                ConnectLogger.Singleton.Error("Unit, Device and URL must be set before connecting");
                return;
            }

            lock (m_lock)
            {
                // Only one Connect runs at a time. ApiSetup is cleared so other callers see the
                // worker as not connected during the attempt.
                if (m_isApiConnecting)
                    return;
                m_isApiConnecting = true;
                m_isConfigChangedWhileConnecting = false;
                ApiSetup = null;
            }

            Status = WorkerStatus.Pending;

            // Create a new helper
            var api = new ApiHelper(m_url, 30, true);
            api.Error += OnApiError;

            ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Info, $"Connecting to {api.BaseUrl}");

            // Fetch the units for the club (implicitely check if we can connect to the API)
            Unit? unit = null;
            try
            {
                // The unit lookup also checks that the API can be reached; any exception counts as
                // "unit not found".
                unit = (await api.GetUnits()).Find(u => u.UnitID == m_device.UnitID);
            }
            catch { }

            if (unit == null)
            {
                // Every failure path resets m_isApiConnecting before returning, so the reconnect
                // timer or a settings change can start a new attempt.
                lock (m_lock)
                    m_isApiConnecting = false;

                Status = WorkerStatus.Disconnected;
                ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Warning, $"Could not connect to the ScoreboardLive network: unit {m_device.UnitID} not found. Check the settings and select another club.");

                // Do not throw, just wait for new settings/retry
                return;
            }

            // Fetch the tournament
            Tournament? tournament = null;
            try
            {
                tournament = await api.GetTournament(m_tournamentID, m_device);
            }
            catch { }

            if (tournament == null)
            {
                lock (m_lock)
                    m_isApiConnecting = false;

                Status = WorkerStatus.Disconnected;
                ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Warning, "Could not connect to the ScoreboardLive network: Tournament not found. Check the settings and select another tournament.");

                // Do not throw, just wait for new settings
                return;
            }

            // Check credentials but not locally stored (if it expired it would show as connected but not work).
            try
            {
                // The server is asked every time, so an expired activation code shows as
                // disconnected rather than connected.
                if (!await api.CheckCredentials(m_device))
                {
                    lock (m_lock)
                        m_isApiConnecting = false;

                    Status = WorkerStatus.Disconnected;
                    ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Warning, "Device activation code has expired. Enter a new activation code.");
                    OnWorkerError(new WorkerException("Device activation code has expired. Enter a new activation code.") { NotifyUser = true, Caption = "Device code expired" });
                    return;
                }
            }
            catch(Exception credentialsCheck)
            {
                lock (m_lock)
                    m_isApiConnecting = false;

                Status = WorkerStatus.Disconnected;
                ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Warning, $"Could not verify activation code, make sure settings{Environment.NewLine}are correct.{Environment.NewLine}{Environment.NewLine}{credentialsCheck.Message}");
                OnWorkerError(new WorkerException($"Could not verify activation code, make sure settings{Environment.NewLine}are correct.{Environment.NewLine}{Environment.NewLine}{credentialsCheck.Message}") { NotifyUser = true, Caption = "Verification error" });
                return;
            }

            // Get the websocket URL
            string? socketURL = null;

            try
            {
                socketURL = await api.GetSocketURL();
            }
            catch { }

            if(string.IsNullOrEmpty(socketURL))
            {
                lock (m_lock)
                    m_isApiConnecting = false;

                Status = WorkerStatus.Disconnected;
                ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Warning, "Could not retrieve websocket URL.");
                return;
            }

            lock (m_lock)
            {
                m_isApiConnecting = false;
                // If the settings changed during the attempt, the result is discarded and ApiSetup
                // stays null.
                if (!m_isConfigChangedWhileConnecting)
                    ApiSetup = new ScoreboardSetup()
                    {
                        Device = m_device.DeepCopy(),
                        Helper = api,
                        Tournament = tournament,
                        Unit = unit,
                        SocketUrl = socketURL,
                    };
            }

            // The settings changed while connecting; connect again with the new ones
            if (ApiSetup == null)
            {
                // Connects again with the latest settings. m_isApiConnecting was reset above, so
                // this call is not rejected as busy.
                await Connect();
                return;
            }

            ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Info, $"API connected to {api.BaseUrl}");

            Status = WorkerStatus.Connected;
            await ReloadCourts();
        }

        /// <summary>
        /// Disconnect from the API
        /// </summary>
        private void Disconnect()
        {
            ApiSetup = null;

            ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Info, $"Disconnected from the ScoreboardLive network.");
            Status = WorkerStatus.Disconnected;
            ReloadCourts();
        }

        private void OnCourtsChanged(IEnumerable<Court> courts)
        {
            // Check if the two lists are different (don't compare all data, only if the court list is different)
            var current = courts.Select(c => c.CourtID).Order();
            IEnumerable<int> existing = [-1];
            lock (m_currentCourts)
            {
                existing = [.. m_currentCourts.Select(c => c.CourtID).Order()];
            }

            // Only the sorted sets of court IDs are compared, so a changed name on an existing
            // court ID raises no event.
            if (current.SequenceEqual(existing))
                return;

            lock (m_currentCourts)
                m_currentCourts = courts.Select(c => c.DeepCopy()).ToArray();

            // Subscribers receive the incoming list, not the stored copies.
            EventTaskRunner.SafeRun(() => CourtsChanged?.Invoke(this, courts), "OnCourtsChange");
        }

        private void OnApiError(object? sender, ApiHelperErrorEventArgs e)
        {
            // Errors from a helper that is no longer the current one are ignored.
            if (e.Sender != ApiSetup?.Helper)
                return;
            // Only a PreRequest error disconnects; errors at other stages are just reported.
            if (e.Stage == ApiHelperErrorEventArgs.ErrorStage.PreRequest)
                Disconnect();
            OnWorkerError(new WorkerException(e.Exception.Message, e.Exception));
        }

        public void Dispose()
        {
            m_checkConnectionTimer?.Dispose();
            m_reconnectTimer?.Dispose();
        }
    }
}
