/*
 * Calls the ScoreboardLive HTTP API. Each public method posts a JSON body to {BaseUrl}/api/{route}
 * through the private Post, which signs the exact serialized body with the device's HMAC when a
 * device is given. On transport or HTTP failures, Post raises the Error event with the failing
 * stage and then throws. On success it deserializes the answer into the requested type. Each
 * instance owns its HttpClient, which carries the configured timeout.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScoreboardLiveApi
{
    public class ApiHelperErrorEventArgs : EventArgs
    {
        public enum ErrorStage
        {
            /// <summary>
            /// The request could not be sent at all
            /// </summary>
            PreRequest,
            /// <summary>
            /// The server answered with an error
            /// </summary>
            Response
        }

        public ApiHelperErrorEventArgs(ApiHelper sender, ErrorStage stage, Exception exception)
        {
            Sender = sender;
            Stage = stage;
            Exception = exception;
        }

        public ApiHelper Sender { get; }
        public ErrorStage Stage { get; }
        public Exception Exception { get; }
    }

    /// <summary>
    /// Client of the ScoreboardLive HTTP API
    /// </summary>
    public class ApiHelper
    {
        /// <summary>
        /// Enums are written in camel case (WalkOver becomes "walkOver"), and the true argument
        /// lets integer values be read as well.
        /// </summary>
        private static readonly JsonSerializerOptions s_options = new() { Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) } };
        private readonly HttpClient m_client;

        public ApiHelper(string baseUrl, int requestTimeout, bool acceptAnyCertificates)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            HttpClientHandler handler = new();
            // When asked, every server certificate is accepted without validation.
            if (acceptAnyCertificates)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            // requestTimeout is in seconds.
            m_client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(requestTimeout) };
        }

        public string BaseUrl { get; }

        public event EventHandler<ApiHelperErrorEventArgs>? Error;

        public async Task<List<Unit>> GetUnits()
        {
            // Sent without a device, so no Authorization header is added.
            return await Post<List<Unit>>("units", new { }, null);
        }

        public async Task<Tournament> GetTournament(int tournamentID, Device device)
        {
            return await Post<Tournament>("tournament", new { tournamentId = tournamentID }, device);
        }

        /// <summary>
        /// True when the server accepts the device, false when it refuses it
        /// </summary>
        public async Task<bool> CheckCredentials(Device device)
        {
            // A 403 makes Post return default, a null JsonElement?, giving false; any other
            // failure throws instead of returning false.
            return await Post<JsonElement?>("check_credentials", new { }, device, HttpStatusCode.Forbidden) != null;
        }

        public async Task<string> GetSocketURL()
        {
            // Throws if the answer has no "url" property.
            return (await Post<JsonElement>("socket_url", new { }, null)).GetProperty("url").GetString()!;
        }

        public async Task<List<Court>> GetCourts(Device device)
        {
            return await Post<List<Court>>("courts", new { }, device);
        }

        public async Task AssignMatchToCourt(Device device, Match match, Court court)
        {
            // The answer is parsed but discarded.
            await Post<JsonElement>("assign_match", new { courtId = court.CourtID, matchId = match.MatchID }, device);
        }

        public async Task ClearCourt(Device device, Court court)
        {
            // Clearing reuses assign_match with match ID 0, the value Court uses for a free court.
            await Post<JsonElement>("assign_match", new { courtId = court.CourtID, matchId = 0 }, device);
        }

        public async Task<List<Match>> FindMatchByTag(Device device, string tag)
        {
            // The elements are deserialized as MatchExtended and copied into a List<Match>, so
            // callers can cast them back.
            return [.. await Post<List<MatchExtended>>("find_matches", new { tag }, device)];
        }

        public async Task<Match> UpdateMatch(Device device, Match match)
        {
            // Post serializes by runtime type, so a MatchExtended passed as Match also sends its
            // result fields.
            return await Post<MatchExtended>("update_match", match, device);
        }

        public async Task<Match> CreateOnTheFlyMatch(Device device, Tournament tournament, MatchExtended match)
        {
            return await Post<MatchExtended>("create_match", new { tournamentId = tournament.TournamentID, match }, device);
        }

        /// <summary>
        /// The signature of a text: {DeviceCode}:{hex HMAC-SHA256 of the text keyed with the device's token}
        /// </summary>
        public static string CalculateHMAC(Device device, string text)
        {
            // The key is the token's UTF-8 bytes and the message is the JSON text itself; the
            // result is the device code, a colon and 64 lowercase hex characters for the 32-byte
            // SHA-256 MAC.
            byte[] hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(device.Token), Encoding.UTF8.GetBytes(text));
            return $"{device.DeviceCode}:{Convert.ToHexStringLower(hash)}";
        }

        /// <summary>
        /// POST the body to a route, signed when a device is given. Answers default when the server answers the refusal status.
        /// </summary>
        private async Task<T> Post<T>(string route, object body, Device? device, HttpStatusCode? refusal = null)
        {
            // This string is both signed and sent, so the signature covers exactly the bytes in
            // the body; re-serializing between the two steps would break the match.
            string json = JsonSerializer.Serialize(body, body.GetType(), s_options);
            HttpResponseMessage response;
            string answer;
            try
            {
                HttpRequestMessage request = new(HttpMethod.Post, $"{BaseUrl}/api/{route}") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                if (device != null)
                    request.Headers.TryAddWithoutValidation("Authorization", CalculateHMAC(device, json));
                response = await m_client.SendAsync(request);
                answer = await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                // Failures before any answer arrives, such as a timeout or connection error, are
                // reported as PreRequest, and the original exception is rethrown.
                Error?.Invoke(this, new ApiHelperErrorEventArgs(this, ApiHelperErrorEventArgs.ErrorStage.PreRequest, e));
                throw;
            }

            // With no refusal status given, this comparison is false for every status, so only
            // CheckCredentials can get default here.
            if (response.StatusCode == refusal)
                return default!;

            if (!response.IsSuccessStatusCode)
            {
                string? message = null;
                // Takes the message from an {"error": "..."} body when the body parses, and
                // otherwise falls back to the raw answer text.
                try { message = JsonDocument.Parse(answer).RootElement.GetProperty("error").GetString(); } catch { }
                // For example: "ScoreboardLive courts failed (401): <server message>".
                Exception error = new($"ScoreboardLive {route} failed ({(int)response.StatusCode}): {message ?? answer}");
                Error?.Invoke(this, new ApiHelperErrorEventArgs(this, ApiHelperErrorEventArgs.ErrorStage.Response, error));
                throw error;
            }

            // A body of JSON null yields null here despite the non-nullable T.
            return JsonSerializer.Deserialize<T>(answer, s_options)!;
        }
    }
}
