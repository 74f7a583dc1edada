// Stand-in for the ScoreboardLive server: a small in-memory version of its HTTP API and its websocket,
// as shared/PROTOCOLS.md designs them, so that Back end can be run and tested without the real service.
// Units, devices, tournaments and courts come from a JSON file (--data, else data.json beside it);
// matches live in memory. POST /api/score stands for a scoreboard scoring a match.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ScoreboardLiveServer
{
    public class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>
        /// Builds the server; its address comes from --urls
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            string dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            Server server = new(JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject());

            var app = builder.Build();
            app.UseWebSockets();
            app.Map("/socket", server.Socket);
            app.MapPost("/api/{route}", server.Api);
            return app;
        }
    }

    public class Server(JsonObject data)
    {
        // Answered whatever the signature: the tournament too, so that a refused device reaches check_credentials
        // in the client's connect sequence (units, tournament, check_credentials)
        private static readonly string[] s_unsigned = ["units", "socket_url", "score", "tournament"];
        private readonly object m_lock = new();
        private readonly Dictionary<int, JsonObject> m_matches = [];
        private readonly Dictionary<WebSocket, SemaphoreSlim> m_sockets = [];

        public async Task<IResult> Api(HttpContext context, string route)
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            JsonObject request = JsonNode.Parse(body)!.AsObject();
            JsonObject? device = FindDevice(context.Request.Headers.Authorization, body);
            if (device == null && !s_unsigned.Contains(route))
                return Error(403, "The signature is no registered device's");

            JsonObject? changed = null;
            IResult result;
            lock (m_lock)
                result = Handle(route, request, device, context.Request.Host.Value!, ref changed);

            if (changed != null)
                await Broadcast("MatchUpdate", new JsonObject { ["match"] = changed.DeepClone() });
            return result;
        }

        private IResult Handle(string route, JsonObject request, JsonObject? device, string host, ref JsonObject? changed)
        {
            var courts = data["courts"]!.AsArray().Select(c => c!.AsObject()).Where(c => (int?)c["unitId"] == (int?)device?["unitId"]);
            switch (route)
            {
                case "units":
                    return Results.Json(data["units"]);
                case "socket_url":
                    return Results.Json(new { url = $"ws://{host}/socket" });
                case "check_credentials":
                    return Results.Json(new { });
                case "tournament":
                    var tournament = data["tournaments"]!.AsArray().FirstOrDefault(t => (int?)t!["tournamentId"] == (int?)request["tournamentId"]);
                    return tournament == null ? Error(404, "No such tournament") : Results.Json(tournament);
                case "courts":
                    return Results.Json(new JsonArray([.. courts.Select(c => { var court = c.DeepClone(); court["matchId"] ??= 0; return court; })]));
                case "assign_match":
                    var court = courts.FirstOrDefault(c => (int?)c["courtId"] == (int?)request["courtId"]);
                    int matchID = (int?)request["matchId"] ?? 0;
                    if (court == null || (matchID != 0 && !m_matches.ContainsKey(matchID)))
                        return Error(404, "No such court or match");
                    court["matchId"] = matchID;
                    Console.WriteLine(matchID == 0 ? $"{court["name"]}: free" : $"{court["name"]}: match {matchID} ({m_matches[matchID]["tag"]})");
                    return Results.Json(new { });
                case "find_matches":
                    return Results.Json(new JsonArray([.. m_matches.Values.Where(m => (string?)m["tag"] == (string?)request["tag"]).Select(m => m.DeepClone())]));
                case "create_match":
                    changed = request["match"]!.DeepClone().AsObject();
                    changed["matchId"] = m_matches.Count + 1;
                    m_matches[m_matches.Count + 1] = changed;
                    Console.WriteLine($"Match {changed["matchId"]} created: {Describe(changed)}");
                    return Results.Json(changed.DeepClone());
                case "update_match":
                case "score":
                    if (!m_matches.TryGetValue((int?)request["matchId"] ?? 0, out changed))
                        return Error(404, "No such match");
                    foreach (var (name, value) in request)
                        changed[name] = value?.DeepClone();
                    Console.WriteLine($"Match {changed["matchId"]} {(route == "score" ? "scored" : "updated")}: {Describe(changed)}");
                    return Results.Json(changed.DeepClone());
            }
            return Error(404, $"No route {route}");
        }

        private static string Describe(JsonObject match)
        {
            return $"{match["tag"]} {match["team1Player1Name"]} - {match["team2Player1Name"]} sets {match["sets"]?.ToJsonString()} {match["status"]} {match["special"]}";
        }

        private static IResult Error(int status, string message)
        {
            return Results.Json(new { error = message }, statusCode: status);
        }

        /// <summary>
        /// The registered device whose signature ({deviceCode}:{hex HMAC-SHA256 keyed with its token}) the text carries, else null
        /// </summary>
        private JsonObject? FindDevice(string? signature, string text)
        {
            string code = signature?.Split(':')[0] ?? string.Empty;
            var device = data["devices"]!.AsArray().FirstOrDefault(d => (string?)d!["deviceCode"] == code);
            if (device == null)
                return null;

            byte[] hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes((string)device["token"]!), Encoding.UTF8.GetBytes(text));
            return signature == $"{code}:{Convert.ToHexStringLower(hash)}" ? device.AsObject() : null;
        }

        public async Task Socket(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }

            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            lock (m_lock)
                m_sockets[socket] = new SemaphoreSlim(1, 1);
            try
            {
                byte[] buffer = new byte[4096];
                while (true)
                {
                    using MemoryStream received = new();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                        received.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                        break;

                    JsonNode container = JsonNode.Parse(received.ToArray())!;
                    string payload = (string)container["payload"]!;
                    switch ((string?)container["type"])
                    {
                        case "Ping":
                            await Send(socket, "Pong", new JsonObject());
                            break;
                        case "Authenticate":
                        case "CheckCredentials":
                            await Send(socket, "AuthenticationResult", new JsonObject { ["success"] = FindDevice((string?)container["hmac"], payload) != null });
                            break;
                    }
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                lock (m_lock)
                    m_sockets.Remove(socket);
            }
        }

        private async Task Broadcast(string type, JsonObject payload)
        {
            WebSocket[] sockets;
            lock (m_lock)
                sockets = [.. m_sockets.Keys];

            foreach (var socket in sockets)
            {
                try
                {
                    await Send(socket, type, payload);
                }
                catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
            }
        }

        private async Task Send(WebSocket socket, string type, JsonObject payload)
        {
            SemaphoreSlim? sending;
            lock (m_lock)
                if (!m_sockets.TryGetValue(socket, out sending))
                    return;

            string text = new JsonObject { ["type"] = type, ["payload"] = payload.ToJsonString() }.ToJsonString();
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
        }
    }
}
