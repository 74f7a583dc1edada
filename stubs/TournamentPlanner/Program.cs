// Stand-in for Tournament Planner (TP), the Windows tournament program, which doesn't run here. It serves
// TP's network service on 127.0.0.1:9901 from a tournament XML file (read at every request, so that editing
// the file is working in TP), writes the results it receives into that file, and pushes TP TV's ONCOURT
// to 127.0.0.1:9902 whenever the file changes. The formats are those of shared/PROTOCOLS.md.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace TournamentPlanner
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            using CancellationTokenSource stop = new();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };
            await Run(args[0], stop.Token);
        }

        /// <summary>
        /// Serves the tournament file until cancelled; listens before it returns its task
        /// </summary>
        public static async Task Run(string file, CancellationToken cancel)
        {
            file = Path.GetFullPath(file);
            using FileSystemWatcher watcher = new(Path.GetDirectoryName(file)!, Path.GetFileName(file)) { EnableRaisingEvents = true };
            watcher.Changed += (sender, e) => _ = PushOnCourt(file);
            watcher.Renamed += (sender, e) => _ = PushOnCourt(file); // editors that save by renaming

            TcpListener listener = new(IPAddress.Loopback, 9901);
            listener.Start();
            Console.WriteLine($"TP stand-in serving {file} on 127.0.0.1:9901");
            try
            {
                while (true)
                {
                    using TcpClient client = await listener.AcceptTcpClientAsync(cancel);
                    await Answer(client.GetStream(), file);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                listener.Stop();
            }
        }

        private static async Task Answer(NetworkStream stream, string file)
        {
            XElement reply = new("VISUALXML", new XAttribute("ACTION", "REPLY"));
            try
            {
                XElement request = XElement.Parse(await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync());
                string action = (string?)request.Attribute("ACTION") ?? string.Empty;
                reply.Add(new XAttribute("REPLYTO", action), new XAttribute("RESULT", 1));

                XDocument tournament = XDocument.Load(file);
                if (action == "SENDTOURNAMENTINFO")
                {
                    reply.Add(tournament.Root);
                }
                else if (action == "SENDUPDATE")
                {
                    Update(tournament, request.Element("MATCH")!);
                    tournament.Save(file);
                }
                else
                {
                    throw new Exception($"Unknown action {action}");
                }
            }
            catch (Exception e)
            {
                reply.SetAttributeValue("RESULT", 0);
                reply.SetAttributeValue("MESSAGE", e.Message);
            }
            await stream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToString()));
        }

        private static void Update(XDocument tournament, XElement update)
        {
            string? id = (string?)update.Attribute("ID");
            XElement match = tournament.Root!.Elements("MATCH").FirstOrDefault(m => (string?)m.Attribute("ID") == id) ?? throw new Exception($"No match {id}");
            foreach (string name in new[] { "WINNER", "SCORESTATUS", "SHUTTLES", "DURATION" })
                match.SetAttributeValue(name, (string?)update.Attribute(name));
            match.Elements("SET").Remove();
            match.Add(update.Elements("SET"));

            string sets = string.Join(", ", update.Elements("SET").Select(s => $"{s.Attribute("T1")?.Value}-{s.Attribute("T2")?.Value}"));
            Console.WriteLine($"Match {id} updated: sets {sets}, winner {update.Attribute("WINNER")?.Value}, score status {update.Attribute("SCORESTATUS")?.Value}, shuttles {update.Attribute("SHUTTLES")?.Value}, duration {update.Attribute("DURATION")?.Value} min");
        }

        private static async Task PushOnCourt(string file)
        {
            try
            {
                await Task.Delay(200); // let the writer finish
                var courts = XDocument.Load(file).Root!.Elements("COURT").Where(c => (int?)c.Attribute("MATCHID") > 0);
                using TcpClient client = new();
                await client.ConnectAsync(IPAddress.Loopback, 9902);
                XElement push = new("VISUALXML", new XAttribute("ACTION", "ONCOURT"), courts.Select(c => new XElement("COURT", c.Attribute("NAME"), c.Attribute("MATCHID"))));
                await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(push.ToString()));
                Console.WriteLine($"ONCOURT pushed: {string.Join(", ", courts.Select(c => $"{c.Attribute("NAME")?.Value} match {c.Attribute("MATCHID")?.Value}"))}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"ONCOURT push failed: {e.Message}");
            }
        }
    }
}
