/*
 * Accepts TCP connections on port 9902 on every local address and reads each one to its end as one
 * XML document. ONCOURT documents become a list of CourtData raised through OnCourt; all other
 * documents are ignored. Start binds synchronously, so a busy port throws at once. The accept loop
 * and the reading of each connection then run unawaited, and their failures go to ServiceError
 * instead of being thrown. When accepting fails the loop ends, the listener stops and
 * ServiceStopped is raised.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using TP.Data;
using TP.Helpers;

namespace TP
{
    /// <summary>
    /// Listens for TP TV's court pushes: one ONCOURT document per connection on TCP port 9902
    /// </summary>
    public class TPListener
    {
        public const int PORT = 9902;

        public event EventHandler? ServiceStarted;
        public event EventHandler? ServiceStopped;
        public event EventHandler<Exception>? ServiceError;
        public event EventHandler<IEnumerable<CourtData>>? OnCourt;

        public bool IsListening { get; private set; }
        public bool IsCancelling { get; private set; }

        /// <summary>
        /// When set, each received document is saved there
        /// </summary>
        public string? DebugDirectory { get; set; }

        /// <summary>
        /// Listen on all local addresses; raises ServiceError and throws when the port can't be had
        /// </summary>
        public void Start()
        {
            TcpListener listener = new(IPAddress.Any, PORT);
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                ServiceError?.Invoke(this, e);
                throw;
            }

            IsListening = true;
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            // The task is discarded because Listen catches its own exceptions and reports its end
            // through events.
            _ = Listen(listener);
        }

        private async Task Listen(TcpListener listener)
        {
            try
            {
                while (true)
                    _ = Receive(await listener.AcceptTcpClientAsync());
            }
            catch (Exception e)
            {
                ServiceError?.Invoke(this, e);
            }

            // IsCancelling is true only while Stop runs.
            IsCancelling = true;
            listener.Stop();
            IsListening = false;
            IsCancelling = false;
            ServiceStopped?.Invoke(this, EventArgs.Empty);
        }

        private async Task Receive(TcpClient client)
        {
            try
            {
                using (client)
                {
                    // Reading to the end means parsing starts only after the sender closes its
                    // side of the connection.
                    string text = await new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEndAsync();
                    // The text is saved before parsing, so malformed documents are kept too.
                    DebugFile.Save(DebugDirectory, "tv", text);

                    XmlDocument xml = new();
                    xml.LoadXml(text);
                    if (xml.DocumentElement?.GetAttribute("ACTION") != "ONCOURT")
                        return;

                    // Takes COURT elements at any depth under the root; an absent or non-numeric
                    // MATCHID gives 0, the value for a free court.
                    OnCourt?.Invoke(this, [.. xml.DocumentElement.GetElementsByTagName("COURT").Cast<XmlElement>().Select(c => new CourtData()
                    {
                        Name = c.GetAttribute("NAME"),
                        TpMatchID = int.TryParse(c.GetAttribute("MATCHID"), out int id) ? id : 0
                    })]);
                }
            }
            catch (Exception e)
            {
                // Read, parse and handler errors are reported for this one connection, and the
                // accept loop keeps running.
                ServiceError?.Invoke(this, e);
            }
        }
    }
}
