/*
 * Reads the JSON settings and wires the library's workers into a console process. Every worker's
 * status changes and errors are printed. The settings are pushed into the shared configuration
 * handler. Court lists from ScoreboardLive are matched to TP courts through the settings' court
 * map. The URL, tournament ID and device are written last, after the handlers and options are in
 * place, and Main then blocks its thread so the event-driven workers keep running.
 */
using ScoreboardConnectLib;
using ScoreboardLiveApi;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScoreboardConnect
{
    /// <summary>
    /// The settings file
    /// </summary>
    public class Settings
    {
        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("tournamentId")]
        public int TournamentID { get; set; }

        [JsonPropertyName("device")]
        public Device? Device { get; set; }

        [JsonPropertyName("showCountryFlags")]
        public bool ShowCountryFlags { get; set; }

        [JsonPropertyName("useCountryInsteadOfClub")]
        public bool UseCountryInsteadOfClub { get; set; }

        /// <summary>
        /// ScoreboardLive court ID to TP court ID
        /// </summary>
        [JsonPropertyName("courts")]
        public Dictionary<int, int> Courts { get; set; } = [];

        [JsonPropertyName("courtSync")]
        public bool CourtSync { get; set; }

        [JsonPropertyName("matchUpdates")]
        public bool MatchUpdates { get; set; }

        [JsonPropertyName("debugDirectory")]
        public string? DebugDirectory { get; set; }
    }

    public class Program
    {
        /// <summary>
        /// Runs with the settings file given (else settings.json beside the program) until Ctrl+C
        /// </summary>
        public static void Main(string[] args)
        {
            // With no argument, settings.json is looked for next to the program's binaries, not in
            // the current working directory.
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
            // A missing file or malformed JSON throws here and ends the process; a file holding
            // JSON null gets past the null-forgiving operator and fails in Setup when it first
            // reads a setting.
            Setup(JsonSerializer.Deserialize<Settings>(File.ReadAllText(file))!);
            // The main thread only sleeps, so the process runs until it is stopped from outside.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Creates and configures the workers, printing their status changes and errors
        /// </summary>
        public static WorkerFactory Setup(Settings settings)
        {
            var factory = new WorkerFactory();
            // Subscribing before any configuration value is set means the status changes caused by
            // the writes further down are printed too.
            foreach (var worker in factory.Manager.GetAllWorkers())
            {
                worker.StatusChanged += (sender, status) => Console.WriteLine($"{sender!.GetType().Name}: {status}");
                Console.WriteLine($"{worker.GetType().Name}: {worker.Status}");
            }
            factory.Manager.SubscribeToErrors((worker, e) => Console.WriteLine($"{worker.GetType().Name} error: {e.Caption} {e.Message}"));

            var config = factory.ConfigurationHandler;
            config.CurrentCourtSetup.Value = settings.Courts;
            config.ShowCountryFlags.Value = settings.ShowCountryFlags;
            config.UseCountryInsteadOfClub.Value = settings.UseCountryInsteadOfClub;
            // The court map is read from CurrentCourtSetup each time the event fires, so a later
            // change to that value applies to the next court list. Courts missing from the map are
            // left without a correlation.
            factory.ApiCommunicator.CourtsChanged += (sender, courts) =>
            {
                foreach (var court in courts)
                {
                    // Keys are ScoreboardLive court IDs and values are TP court IDs. For example,
                    // the entry 12 → 3 correlates ScoreboardLive court 12 with a TP court whose
                    // only set field is ID 3.
                    if (config.CurrentCourtSetup.Value.TryGetValue(court.CourtID, out int tpCourtID))
                        factory.CourtCorrelator.SetCorrelation(court, new TP.Court() { ID = tpCourtID });
                }
            };

            factory.CourtSyncHandler.EnableSync = settings.CourtSync;
            if (settings.MatchUpdates)
                factory.MatchUpdateHandler.Enable();
            // Both TP communicators share the same directory; an empty or absent value leaves
            // debug saving off.
            if (!string.IsNullOrEmpty(settings.DebugDirectory))
            {
                factory.TournamentPlannerCommunicator.SetDebugDirectory(settings.DebugDirectory);
                factory.TournamentTVCommunicator.SetDebugDirectory(settings.DebugDirectory);
            }

            // ScoreboardLive connects once all three are set
            config.URL.Value = settings.Url;
            config.TournamentID.Value = settings.TournamentID;
            config.Device.Value = settings.Device;
            return factory;
        }
    }
}
