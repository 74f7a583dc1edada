/*
 * Keeps a ScoreboardLive websocket connected and turns finished-match updates into a MatchComplete
 * event. The socket address is not known up front. Once the ScoreboardApiCommunicator worker
 * reports Connected, its SocketUrl is passed to SetSocketURL, which starts the client. After that,
 * the client's Started and Stopped events drive this worker's Status, and each received message is
 * checked for a match whose status marks it as won.
 */
using ScoreboardConnectLib.Helpers;
using ScoreboardLiveApi;
using ScoreboardLiveSocketLib.Messages;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Worker class for sending and receiving data to and from a ScoreboardLive websocket.
    /// </summary>
    public class ScoreboardWebsocketCommunicator : Worker
    {
        /// <summary>
        /// A MatchUpdate counts as finished only when its match status exactly equals one of these
        /// two strings; every other status is ignored.
        /// </summary>
        private static readonly string[] finishedMatchStatus = ["team1won", "team2won"];
        private readonly ScoreboardLiveSocketLib.ScoreboardWebsocketClient webSocket = new(string.Empty);

        public event EventHandler<MatchExtended>? MatchComplete;

        public ScoreboardWebsocketCommunicator(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
        {
            manager.RegisterWorker(this);

            manager.Subscribe([typeof(ScoreboardApiCommunicator)], status =>
            {
                // Set socket url when ScoreboardApiCommunicator reports it's connected
                if (status == WorkerStatus.Connected)
                {
                    // Get websocket url
                    var socketURL = manager.GetWorkerInstance<ScoreboardApiCommunicator>()?.ApiSetup?.SocketUrl;

                    if(!string.IsNullOrEmpty(socketURL))
                        SetSocketURL(socketURL);
                }
            });

            // Register events
            webSocket.Started += (sender, e) => Status = WorkerStatus.Connected;
            webSocket.Stopped += (sender, e) => Status = WorkerStatus.Disconnected;
            webSocket.MessageReceived += SocketMessageReceived;
            webSocket.Error += SocketError;
        }

        /// <summary>
        /// Set (or change) the url of the websocket
        /// </summary>
        /// <param name="url">Url of the websocket</param>
        public void SetSocketURL(string url)
        {
            // The same address while Connected or Pending returns early, but the same address
            // while Disconnected starts the socket again, so a repeated API Connected notice can
            // revive a stopped socket.
            if (url == webSocket.ServerAddress && Status != WorkerStatus.Disconnected)
                return; // no change

            webSocket.ServerAddress = url;
            // Pending lasts until the client's Started event sets Connected.
            Status = WorkerStatus.Pending;
            webSocket.Start();
        }


        private void SocketError(object? sender, (string text, Exception error) e)
        {
            OnWorkerError(new WorkerException("WebSocket error", e.error));
        }

        private void SocketMessageReceived(object? sender, (Message message, string rawMessage) e)
        {
            if(e.message is MatchUpdate update && update.Match != null && finishedMatchStatus.Contains(update.Match.Status))
                OnMatchComplete(update.Match);
        }

        private void OnMatchComplete(MatchExtended match)
        {
            EventTaskRunner.SafeRun(() => MatchComplete?.Invoke(this, match), "OnMatchComplete");
        }
    }
}
