/*
 * Talks to the TP network over a SocketClient and keeps a cached copy of the current TP
 * tournament. GetCurrentTournament either returns the cache or asks TP for SENDTOURNAMENTINFO data
 * and parses it. SENDTOURNAMENTINFO messages handled in NetworkMessage also refresh the cache,
 * mark the worker Connected and raise TournamentUpdate. A timer forces a reload every ten seconds
 * unless such a message arrived within that time, and a failed reload sets the status to
 * Disconnected.
 */
using ScoreboardConnectLib.Helpers;
using System.Xml;
using TP;
using TP.VisualXML;
using TPNetwork;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Worker for communicating with the TP main network
    /// </summary>
    public class TournamentPlannerNetworkCommunicator : Worker
    {
        private static readonly int CONNECTION_CHECK_INTERVAL = 10000; // 10 seconds
        System.Threading.Timer? m_checkConnectionTimer;

        private readonly object m_checkLock = new();
        /// <summary>
        /// NetworkMessage stamps this after a successful parse; the check timer compares against it
        /// to skip a forced reload when TP sent data recently.
        /// </summary>
        private DateTime m_lastCheck = DateTime.MinValue;

        TP.Tournament? currentTournament = null;
        private readonly object currentTournamentLock = new();
        /// <summary>
        /// Lets only one network request for tournament info run at a time; callers that force a
        /// reload queue on it, while cached reads bypass it.
        /// </summary>
        private readonly SemaphoreSlim getCurrentTournamentSemaphore = new(1, 1);


        public SocketClient Network { get; private set; }

        public event EventHandler<TP.Tournament>? TournamentUpdate;


        public TournamentPlannerNetworkCommunicator(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            Network = new SocketClient(9901);
            Network.MessageReceived += NetworkMessage;
            Network.Error += NetworkError;  

            manager.RegisterWorker(this);

            // The initial fetch below is started but not awaited, so any exception it throws stays
            // in its task and the constructor returns at once.
            BeginCheckConnectionTimer();

            // don't wait for it
            GetCurrentTournament(true);
        }

        /// <summary>
        /// Get the current tournament (cached or request a new one over the network).
        /// </summary>
        /// <param name="forceReload">Enforce a network call (force reload) and don't use the cached version</param>
        public async Task<Tournament> GetCurrentTournament(bool forceReload = false)
        {
            Tournament? t;
            lock (currentTournamentLock)
                t = currentTournament;

            if (!forceReload && t != null)
                return t;

            // With forceReload, or with nothing cached yet, the request goes to TP; a reply that
            // is null or not SENDTOURNAMENTINFO throws before the cache is touched.
            await getCurrentTournamentSemaphore.WaitAsync();
            try
            {
                ConnectLogger.Singleton.Verbose("Requesting tournament info from TP");
                var reply = await Network.GetTournamentInfo();
                if (reply == null || !Parser.IsVisualXMLReply(reply, Parser.SENDTOURNAMENTINFO))
                    throw new Exception("TP returned invalid SENDTOURNAMENTINFO xml data");

                t = await Parser.ParseTournamentInfo(reply);
                ConnectLogger.Singleton.Verbose("TP returned tournament " + t?.TournamentSettings?.TournamentName);
            }
            finally
            {
                getCurrentTournamentSemaphore.Release();
            }

            // The cache is overwritten after every completed parse, even one that returned null,
            // so a null result clears the cached tournament before the throw below.
            lock(currentTournamentLock)
                currentTournament = t;

            if (t == null)
                throw new Exception("Failed to load tournament from TP");

            return t;
        }

        public void SetDebugDirectory(string debugDirectory)
        {
            Network.DebugDirectory = debugDirectory;
        }

        private void BeginCheckConnectionTimer()
        {
            // Periodically check the connection status
            if (m_checkConnectionTimer != null)
                return;

            m_checkConnectionTimer = new System.Threading.Timer(state =>
            {
                if (DateTime.Now - m_lastCheck < TimeSpan.FromMilliseconds(CONNECTION_CHECK_INTERVAL))
                    return;

                try
                {
                    // Waits synchronously on the timer thread; any failure, including the
                    // invalid-reply exceptions in GetCurrentTournament, marks the worker
                    // Disconnected. A success does not set Connected here; only NetworkMessage
                    // does.
                    GetCurrentTournament(true).Wait();
                }
                catch
                {
                    Status = WorkerStatus.Disconnected;
                    return;
                }
            }, null, CONNECTION_CHECK_INTERVAL, CONNECTION_CHECK_INTERVAL);
        }

        private void NetworkError(object? sender, Exception e)
        {
            OnWorkerError(new WorkerException(e.Message, e));
        }

        private async void NetworkMessage(object? sender, XmlDocument xml)
        {
            if (Parser.IsVisualXMLReply(xml, Parser.SENDTOURNAMENTINFO))
            {
                TP.Tournament t;
                try
                {
                    t = await Parser.ParseTournamentInfo(xml);

                    // Cache the single official tournament (only one available anyway)
                    lock (currentTournamentLock)
                        currentTournament = t;
                }
                catch(Exception parsingError)
                {
                    OnWorkerError(new WorkerException("Could not parse XML", parsingError));
                    return;
                }

                lock (m_checkLock)
                    m_lastCheck = DateTime.Now;

                Status = WorkerStatus.Connected;
                OnTournamentUpdate(t);
            }
        }

        private void OnTournamentUpdate(TP.Tournament tournament)
        {
            EventTaskRunner.SafeRun(() => TournamentUpdate?.Invoke(this, tournament), "OnTournamentUpdate");
        }
    }
}
