using ScoreboardConnectLib.Helpers;
using ScoreboardLiveApi;
using ScoreboardLiveSocketLib.Messages;
using static ScoreboardLiveWebSockets.ErrorEventArgs;

namespace ScoreboardConnectLib.Workers
{
    /// <summary>
    /// Worker class for sending and receiving data to and from a ScoreboardLive websocket.
    /// </summary>
    public class ScoreboardWebsocketCommunicator : Worker
    {
        private static readonly string[] finishedMatchStatus = ["team1won", "team2won"];
        private readonly ScoreboardLiveWebSockets.ScoreboardWebSocketClient webSocket = new();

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
            webSocket.StateChanged += SocketStateChanged;
            webSocket.MessageReceived += SocketMessageReceived;
            webSocket.ErrorOccurred += SocketError;
        }

        /// <summary>
        /// Set (or change) the url of the websocket
        /// </summary>
        /// <param name="url">Url of the websocket</param>
        public void SetSocketURL(string url)
        {
            if (url == webSocket.Url)
                return; // no change

            webSocket.Initialize(url);
        }


        private void SocketError(object? sender, ScoreboardLiveWebSockets.ErrorEventArgs e)
        {
            OnWorkerError(new WorkerException("WebSocket error", e.Error));
        }

        private void SocketStateChanged(object? sender, ScoreboardLiveWebSockets.StateEventArgs e)
        {
            Status = e.State switch
            {
                ScoreboardLiveWebSockets.ClientState.Connecting => WorkerStatus.Pending,
                ScoreboardLiveWebSockets.ClientState.Connected => WorkerStatus.Connected,
                _ => WorkerStatus.Disconnected,
            };
        }

        private void SocketMessageReceived(object? sender, ScoreboardLiveWebSockets.MessageEventArgs e)
        {
            if(e.Message is MatchUpdate update && update.Match != null && finishedMatchStatus.Contains(update.Match.Status))
                OnMatchComplete(update.Match);
        }

        private void OnMatchComplete(MatchExtended match)
        {
            EventTaskRunner.SafeRun(() => MatchComplete?.Invoke(this, match), "OnMatchComplete");
        }
    }
}
