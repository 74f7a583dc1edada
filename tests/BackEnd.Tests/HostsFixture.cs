using Microsoft.AspNetCore.Builder;
using ScoreboardConnect;
using ScoreboardConnectLib;
using System.Text.Json;
using System.Xml.Linq;
using TP;

namespace BackEnd.Tests
{
    /// <summary>
    /// Both stand-ins, the TP one on a copy of its sample, and the workers as the start program joins them
    /// (the only ones that can have TP TV's port)
    /// </summary>
    public class HostsFixture : IAsyncLifetime
    {
        private readonly CancellationTokenSource m_stop = new();
        private Task m_tournamentPlanner = Task.CompletedTask;
        private WebApplication? m_scoreboard;

        /// <summary>
        /// Each fixture gets its own temporary directory, so SENDUPDATE writes into the copy and
        /// never into the sample.
        /// </summary>
        public string TournamentFile { get; } = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tournament.xml");
        public string ScoreboardUrl { get; private set; } = string.Empty;
        public WorkerFactory Factory { get; private set; } = null!;
        public TPListener Listener => Factory.TournamentTVCommunicator.Listener;

        public async Task InitializeAsync()
        {
            (m_scoreboard, ScoreboardUrl) = await StandIns.StartScoreboardServer();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.xml"), TournamentFile);
            // This is not awaited. Run starts its listener before its first await, so the port is
            // already bound when the workers below connect.
            m_tournamentPlanner = TournamentPlanner.Program.Run(TournamentFile, m_stop.Token);

            Factory = Program.Setup(LoadSettings());
            // Tests begin only after every worker reports Connected.
            await StandIns.Eventually(() => Factory.Manager.GetAllWorkers().All(w => w.Status == Worker.WorkerStatus.Connected));
        }

        public async Task DisposeAsync()
        {
            // Cancelling ends the accept loop, and awaiting Run lets it stop the listener before
            // the scoreboard server goes down.
            m_stop.Cancel();
            await m_tournamentPlanner;
            await m_scoreboard!.StopAsync();
        }

        /// <summary>
        /// The start's example settings, pointed at this ScoreboardLive stand-in
        /// </summary>
        public Settings LoadSettings()
        {
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")))!;
            settings.Url = ScoreboardUrl;
            return settings;
        }

        /// <summary>
        /// Changes the tournament as a user does in TP
        /// </summary>
        public void Edit(Action<XElement> edit)
        {
            XDocument tournament = XDocument.Load(TournamentFile);
            edit(tournament.Root!);
            tournament.Save(TournamentFile);
        }
    }

    [CollectionDefinition("Hosts")]
    public class HostsCollection : ICollectionFixture<HostsFixture> { }
}
