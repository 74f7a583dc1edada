/*
 * Wraps a ClientWebSocket. Start returns before the connection is made; once connected, it raises
 * Started and runs a receive loop that joins fragmented frames, turns each text message into a
 * Message through Message.Deserialize and raises MessageReceived. Stop cancels the shared token,
 * which ends that loop. The loop then disposes the socket, clears both fields and raises Stopped.
 * A null m_socket marks the client as idle, so Start works again only after that cleanup. Errors
 * in connecting and receiving are reported through the Error event.
 */
using ScoreboardLiveSocketLib.Exceptions;
using ScoreboardLiveSocketLib.Messages;
using System.Net.WebSockets;
using System.Text;

namespace ScoreboardLiveSocketLib
{
    public class ScoreboardWebsocketClient
    {
        /// <summary>
        /// Shared by the connect call and every ReceiveAsync; cancelling it through Stop ends the
        /// receive loop.
        /// </summary>
        private CancellationTokenSource? m_doCancel;
        /// <summary>
        /// Set by Start and cleared when the connect fails or the loop ends; Start and Send use it
        /// as the running flag.
        /// </summary>
        private ClientWebSocket? m_socket;

        public ScoreboardWebsocketClient(string serverAddress)
        {
            ServerAddress = serverAddress;
        }

        public string ServerAddress { get; set; }

        public event EventHandler? Started;
        public event EventHandler? Stopped;
        public event EventHandler<(string text, Exception error)>? Error;

        public event EventHandler<(Message message, string rawMessage)>? MessageReceived;

        public void Start()
        {
            if (m_socket != null)
            {
                throw new Exception("Socket already running");
            }

            m_doCancel = new();
            m_socket = new ClientWebSocket();

            try
            {
                m_socket.ConnectAsync(new Uri(ServerAddress), m_doCancel.Token).ContinueWith(async started =>
                {
                    // Faulted and cancelled connects both come here. The fields are reset so Start
                    // can run again, and only a fault is reported, using the first inner exception
                    // from the AggregateException.
                    if (!started.IsCompletedSuccessfully)
                    {
                        // The connect failed or was cancelled
                        m_socket?.Dispose();
                        m_socket = null;
                        m_doCancel = null;
                        if (started.IsFaulted)
                            OnServiceError(started.Exception.InnerException!);
                        Stopped?.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    Started?.Invoke(this, EventArgs.Empty);
                    // Runs until a close frame arrives, the token is cancelled or an error occurs;
                    // Receive raises Stopped itself.
                    await Receive();
                });
            }
            catch (Exception error)
            {
                // Only synchronous failures land here, such as a ServerAddress that new Uri cannot
                // parse; asynchronous connect failures are handled in the continuation.
                m_socket = null;
                OnServiceError(error);
            }
        }

        public void Stop(int delayMs = 0)
        {
            // Does nothing when idle; Stop(500) requests cancellation half a second later, so
            // receiving continues until then.
            m_doCancel?.CancelAfter(delayMs);
        }

        /// <summary>
        /// Sends the whole JSON as one text frame; it throws before Start or after Stopped, when no
        /// socket exists.
        /// </summary>
        public async Task Send(Message message)
        {
            if (m_socket == null)
            {
                throw new Exception("Socket not running");
            }

            CancellationTokenSource cancellation = new();

            string rawMessage = message.ToJson();

            var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(rawMessage));
            await m_socket.SendAsync(buffer, WebSocketMessageType.Text, true, cancellation.Token);
        }

        protected async Task Receive()
        {
            // One 2048-byte buffer is reused for every read, so a 5000-byte message needs at least
            // three reads, appended to the stream in order.
            var buffer = new ArraySegment<byte>(new byte[2048]);
            WebSocketReceiveResult result;

            try
            {
                while (true)
                {
                    // A new stream for each message keeps the bytes of one message apart from the
                    // next.
                    using var bufferAsStream = new MemoryStream();

                    do
                    {
                        result = await m_socket!.ReceiveAsync(buffer, m_doCancel!.Token);
                        bufferAsStream.Write(buffer.Array!, buffer.Offset, result.Count);
                    } while (!result.EndOfMessage);

                    // A close frame ends the loop; binary messages match neither branch and are
                    // dropped.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Write left the position at the end, so without this rewind
                        // ReadToEndAsync would return an empty string.
                        bufferAsStream.Seek(0, SeekOrigin.Begin);
                        using (var reader = new StreamReader(bufferAsStream, Encoding.UTF8))
                        {
                            // Handlers run on this loop; an exception from Message.Deserialize or
                            // a handler goes to the general catch and stops receiving.
                            OnMessage(await reader.ReadToEndAsync());
                        }
                    }
                }
            }
            catch (TaskCanceledException) { /* NADA */ }
            catch (Exception e)
            {
                // Reported before the cleanup that every exit path shares, so Error comes before
                // Stopped.
                OnServiceError(e);
            }

            // Clearing the fields lets Start open a new connection, and Stopped is raised last so
            // handlers see an idle client.
            m_socket?.Dispose();
            m_socket = null;
            m_doCancel = null;

            Stopped?.Invoke(this, EventArgs.Empty);
        }

        protected void OnMessage(string rawMessage)
        {
            var message = Message.Deserialize(rawMessage);
            if (message == null)
            {
                // Unrecognized types come back as null and are reported with the raw text instead
                // of being raised as messages.
                OnServiceError(new UnknownMessageException("Unknown message format", rawMessage));
                return;
            }

            MessageReceived?.Invoke(this, (message, rawMessage));
        }

        protected void OnServiceError(Exception error)
        {
            // Every error carries the same generic text; the detail is in the exception.
            Error?.Invoke(this, ("An error occured", error));
        }
    }
}
