using ScoreboardConnectLib.Helpers;
using System;
using System.Threading.Tasks;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Fetches the current tournament from the TP network communicator every PollingInterval
    /// seconds, counted from the last poll or tournament update.
    /// </summary>
    public class AutoPoller : Worker
    {
        private bool isPolling;
        private Timer? pollingTimer;

        private int pollingInterval = 5; // seconds

        /// <summary>
        /// Polling interval in seconds.
        /// </summary>
        public int PollingInterval
        {
            get
            {
                lock(pollLock)
                    return this.pollingInterval;
            }
            set
            {
                // Values below 1 are rejected. A new interval applies from the next 300 ms tick,
                // without restarting the timer.
                if (value < 1)
                    throw new ArgumentException("Polling interval must be greater than 0.");
                
                lock(pollLock)
                {
                    if(this.pollingInterval == value)
                        return;

                    this.pollingInterval = value;
                }
            }
        }
        /// <summary>
        /// Starts at construction, so the first poll comes one interval later, not at once.
        /// </summary>
        private DateTime lastPollTime = DateTime.Now; // time of last poll
        private readonly Object pollLock = new();

        public event EventHandler<PollingTimes>? PollingComplete;


        public AutoPoller(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);
            InitTimer();

            Manager.Subscribe([typeof(TournamentPlannerNetworkCommunicator)], (status) =>
            {
                if (status == WorkerStatus.Connected)
                {
                    var tp = manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
                    if (tp != null)
                    {
                        // Removing before adding keeps exactly one handler when this callback runs
                        // again after a reconnect.
                        tp.TournamentUpdate -= TPTournamentUpdate;
                        tp.TournamentUpdate += TPTournamentUpdate;
                    }
                }
            });
        }

        private void TPTournamentUpdate(object? sender, TP.Tournament e)
        {
            // Every tournament update, including the ones this poller causes, pushes the next poll
            // back a full interval. With a 5 s interval and updates arriving every 3 s, this
            // poller never polls.
            ResetPollTimer();
        }

        /// <summary>
        /// Restart the pollling timer. Useful if something external already polled the network.
        /// </summary>
        public void ResetPollTimer()
        {
            lock(pollLock)
            {
                lastPollTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Grab the amount of time since the last polling occured.
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetTimeSinceLastPoll()
        {
            lock(pollLock)
            {
                return DateTime.Now - lastPollTime;
            }
        }

        /// <summary>
        /// Calculates the amount of time until the next polling should occur.
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetTimeUntilNextPoll()
        {
            lock(pollLock)
            {
                TimeSpan current = DateTime.Now - lastPollTime;
                // Negative once the interval has passed, for example while a poll is running.
                return TimeSpan.FromSeconds(pollingInterval) - current;
            }
        }


        /// <summary>
        /// Initializes the polling timer.
        /// </summary>
        private void InitTimer()
        {
            // A second call keeps the existing timer.
            if (pollingTimer != null)
                return;

            // Create a timer that ticks every 300 ms
            pollingTimer = new Timer(_ => TimerTick(), null, 300, 300);

            // Mark as connected since we're actively polling
            Status = WorkerStatus.Connected;
        }

        /// <summary>
        /// Timer callback to check if polling should occur.
        /// </summary>
        private void TimerTick()
        {
            bool shouldPoll = false;

            lock(pollLock)
            {
                // The flag is tested and set under the same lock, so overlapping ticks start at
                // most one poll.
                if(isPolling)
                    return; // Skip if already polling

                var now = DateTime.Now;

                if((now - lastPollTime).TotalSeconds >= pollingInterval)
                {
                    shouldPoll = true;
                    isPolling = true;
                }
            }

            if(shouldPoll)
            {
                // Not awaited, so the tick returns while the poll continues in the background.
                DoPoll();
            }
        }

        /// <summary>
        /// Executes the polling call asynchronously.
        /// </summary>
        private async Task DoPoll()
        {
            try
            {
                // Poll asynchronously, but let exceptions bubble
                var worker = this.Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
                
                // Returning here still runs the finally block, so the next attempt waits a full
                // interval. PollingComplete is not raised.
                if (worker == null || worker.Status != WorkerStatus.Connected)
                    return;

                await worker.GetCurrentTournament(true);
            }
            finally
            {
                // Always clear polling flag and update last poll time
                lock(pollLock)
                {
                    // The interval counts from the end of a poll, not from its start.
                    lastPollTime = DateTime.Now;
                    isPolling = false;
                }
            }
            // Reached only after a successful fetch. A throw or an early return skips it.
            OnPollingComplete();
        }

        /// <summary>
        /// Called when a polling cycle completes.
        /// </summary>
        private void OnPollingComplete()
        {
            ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Polling tournament network. Next poll in {PollingInterval} s.");

            EventTaskRunner.SafeRun(() =>
            {
                PollingComplete?.Invoke(this, new PollingTimes()
                {
                    LastPollTime = DateTime.Now,
                    NextPollTime = DateTime.Now.AddSeconds(PollingInterval)
                });
            }, nameof(OnPollingComplete));
        }

        public readonly struct PollingTimes
        {
            public DateTime? LastPollTime { get; init; }
            public DateTime? NextPollTime { get; init; }
        }
    }
}
