using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TP.Helpers;
using TP.VisualXML;

namespace TPNetwork
{
    /// <summary>
    /// Client of TP's network service on localhost: one request per connection, the reply read to its end
    /// </summary>
    public class SocketClient(int port)
    {
        /// <summary>
        /// Raised for every reply
        /// </summary>
        public event EventHandler<XmlDocument>? MessageReceived;
        public event EventHandler<Exception>? Error;

        /// <summary>
        /// When set, each document sent and received is saved there
        /// </summary>
        public string? DebugDirectory { get; set; }

        public async Task<XmlDocument?> GetTournamentInfo()
        {
            return await Request(new XElement("VISUALXML", new XAttribute("ACTION", Parser.SENDTOURNAMENTINFO)));
        }

        /// <summary>
        /// Sends a match's result: its played sets, winner, score status, shuttles and duration
        /// </summary>
        public async Task SendUpdate(TP.Match match)
        {
            await Request(new XElement("VISUALXML", new XAttribute("ACTION", Parser.SENDUPDATE),
                new XElement("MATCH",
                    new XAttribute("ID", match.ID),
                    new XAttribute("DRAWID", match.DrawID),
                    new XAttribute("WINNER", (int)match.Winner),
                    new XAttribute("SCORESTATUS", (int)match.ScoreStatus),
                    new XAttribute("SHUTTLES", match.Shuttles),
                    new XAttribute("DURATION", match.Duration),
                    Enumerable.Range(1, 5).Where(set => match.GetScore(set, 1) + match.GetScore(set, 2) > 0)
                        .Select(set => new XElement("SET", new XAttribute("T1", match.GetScore(set, 1)), new XAttribute("T2", match.GetScore(set, 2)))))));
        }

        /// <summary>
        /// Sends the request and reads the reply; raises Error and throws on failure or a RESULT other than 1
        /// </summary>
        private async Task<XmlDocument> Request(XElement request)
        {
            try
            {
                string text = request.ToString();
                // The request is saved before connecting, so it is on file even when the
                // connection fails.
                DebugFile.Save(DebugDirectory, "request", text);

                using TcpClient client = new();
                await client.ConnectAsync("localhost", port);
                NetworkStream stream = client.GetStream();
                await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
                // Closing the send side marks the end of the request for a server that reads to
                // the end. Without it, neither side would finish.
                client.Client.Shutdown(SocketShutdown.Send);

                // The reply is everything the server writes until it closes the connection.
                string answer = await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync();
                DebugFile.Save(DebugDirectory, "reply", answer);

                XmlDocument reply = new();
                reply.LoadXml(answer);
                // Listeners get every parsed reply, refused ones included, because this runs
                // before the RESULT check.
                MessageReceived?.Invoke(this, reply);

                // A reply without a root element counts as refused.
                if (reply.DocumentElement?.GetAttribute("RESULT") != "1")
                    throw new Exception($"TP refused {request.Attribute("ACTION")?.Value}: {reply.DocumentElement?.GetAttribute("MESSAGE")}");
                return reply;
            }
            catch (Exception e)
            {
                // Every failure, including unparsable XML, is reported once to Error and then
                // rethrown to the caller.
                Error?.Invoke(this, e);
                throw;
            }
        }
    }
}
