/*
 * Runs a TP TV listener, reports its state as the worker Status and records when court data last
 * arrived. The constructor starts the listener once, and a timer retries every ten seconds while
 * Status is Disconnected. The listener's own events move Status to Connected on start and back to
 * Disconnected on stop, where a restart is tried immediately. GetLastUpdate exposes the time of
 * the latest OnCourt event so callers can judge whether TV data is still flowing.
 */
using ScoreboardConnectLib.Helpers;
using TP;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Worker for listening to TP TV.
    /// </summary>
    public class TournamentTVCommunicator : Worker
    {
        private static readonly int CONNECTION_RETRY_INTERVAL = 10000; // 10 seconds
        // When the last update was, for determining if connected
        DateTime? m_lastUpdate = null;
        System.Threading.Timer? m_retryTimer;
        public TP.TPListener Listener { get; private set; } = new();
        /// <summary>
        /// Guards m_lastUpdate, which the OnCourt handler writes and GetLastUpdate reads.
        /// </summary>
        private readonly object m_lock = new();


        public TournamentTVCommunicator(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);

            // register events
            Listener.OnCourt += ListenerOnCourt;
            Listener.ServiceStarted += ListenerServiceStarted;
            Listener.ServiceStopped += ListenerServiceStopped;
            Listener.ServiceError += ListenerServiceError;

            // start (try to start) the TV listener
            StartListening();
            BeginRetryTimer();
        }

        public void SetDebugDirectory(string debugDirectory)
        {
            Listener.DebugDirectory = debugDirectory;
        }

        /// <summary>
        /// Get the time the last update was received or null
        /// </summary>
        public DateTime? GetLastUpdate()
        {
            DateTime? lastUpdate = null;
            lock (m_lock)
                lastUpdate = m_lastUpdate;
            return lastUpdate;
        }

        private void StartListening()
        {
            // Does nothing while the listener is listening or still cancelling, so a call from the
            // retry timer or the stop handler at that time is a no-op; a start that throws reports
            // a worker error and returns the status to Disconnected.
            if (!Listener.IsListening && !Listener.IsCancelling)
            {
                Status = WorkerStatus.Pending;
                try
                {
                    Listener.Start();
                }
                catch (Exception e)
                {
                    OnWorkerError(new WorkerException("Could not start Tournament TV listener", e));
                    Status = WorkerStatus.Disconnected;
                }
            }
        }

        private void BeginRetryTimer()
        {
            // Periodically retry to start the TV listener while it is disconnected
            if (m_retryTimer != null)
                return;

            m_retryTimer = new System.Threading.Timer(state =>
            {
                // Pending and Connected both skip the retry, so a start still in progress is not
                // repeated.
                if (Status != WorkerStatus.Disconnected)
                    return; // do not retry if not disconnected

                try
                {
                    StartListening();
                }
                catch
                {
                    Status = WorkerStatus.Disconnected;
                    return;
                }
            }, null, CONNECTION_RETRY_INTERVAL, CONNECTION_RETRY_INTERVAL);
        }


        private void ListenerServiceError(object? sender, Exception e)
        {
            OnWorkerError(new WorkerException(e.Message, e));
        }

        private void ListenerServiceStopped(object? sender, EventArgs e)
        {
            Status = WorkerStatus.Disconnected;
            StartListening();
        }

        private void ListenerServiceStarted(object? sender, EventArgs e)
        {
            Status = WorkerStatus.Connected;
        }

        /// <summary>
        /// Only the arrival time is kept; the court data itself is not read here.
        /// </summary>
        private void ListenerOnCourt(object? sender, IEnumerable<TP.Data.CourtData> e)
        {
            lock (m_lock)
                m_lastUpdate = DateTime.Now;
        }
    }
}
