using System.Xml.Linq;
using TP;

namespace BackEnd.Tests
{
    /// <summary>
    /// The TP stand-in on a copy of its sample, and the one listener that TP TV's port allows
    /// </summary>
    public class HostsFixture : IAsyncLifetime
    {
        private readonly CancellationTokenSource m_stop = new();
        private Task m_tournamentPlanner = Task.CompletedTask;

        public string TournamentFile { get; } = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tournament.xml");
        public TPListener Listener { get; } = new();

        public Task InitializeAsync()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.xml"), TournamentFile);
            m_tournamentPlanner = TournamentPlanner.Program.Run(TournamentFile, m_stop.Token);
            Listener.Start();
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            m_stop.Cancel();
            await m_tournamentPlanner;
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
