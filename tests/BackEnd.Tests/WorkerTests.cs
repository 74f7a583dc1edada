/*
 * Integration tests that drive the running workers against a Scoreboard Live server at
 * hosts.ScoreboardUrl and a TP tournament file that tests change through hosts.Edit. Most tests
 * use the fixture's shared factory, so courts and match assignments carry over between tests, and
 * tests that change a court put it back. Results from worker threads are collected in concurrent
 * queues or TaskCompletionSources and awaited with a 10 second timeout or StandIns.Eventually. A
 * few tests build their own factory with Program.Setup so that they can start from changed
 * settings.
 */
using ScoreboardConnect;
using ScoreboardConnectLib;
using ScoreboardConnectLib.Workers;
using ScoreboardLiveApi;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Xml.Linq;
using static ScoreboardConnectLib.Worker;

namespace BackEnd.Tests
{
    /// <summary>
    /// In xUnit, tests in one collection share the HostsFixture and do not run in parallel with
    /// each other, which the shared worker state needs.
    /// </summary>
    [Collection("Hosts")]
    public class WorkerTests(HostsFixture hosts)
    {
        private readonly WorkerFactory m_factory = hosts.Factory;
        /// <summary>
        /// A separate client to the Scoreboard Live server, used to read courts and matches and to
        /// change a match without going through the workers.
        /// </summary>
        private readonly ApiHelper m_scoreboard = new(hosts.ScoreboardUrl, 10, false);

        [Fact]
        public async Task StatusSubscribersHearTheCombinedStatusOfTheirWorkers()
        {
            // Concurrent queues are used because status callbacks can come from worker threads
            // while the test reads them.
            ConcurrentQueue<WorkerStatus> all = new(), group = new();
            m_factory.Manager.SubscribeToAll(all.Enqueue);
            m_factory.Manager.Subscribe([typeof(ScoreboardApiCommunicator), typeof(ScoreboardWebsocketCommunicator)], group.Enqueue);
            // A type that is not a worker is rejected with an ArgumentException.
            Assert.Throws<ArgumentException>(() => m_factory.Manager.Subscribe([typeof(string)], status => { }));

            // Turning the match update handler off and on moves the combined status of all workers
            // to Disconnected and back.
            m_factory.MatchUpdateHandler.Disable();
            await StandIns.Eventually(() => all.Last() == WorkerStatus.Disconnected);
            m_factory.MatchUpdateHandler.Enable();
            await StandIns.Eventually(() => all.Last() == WorkerStatus.Connected);

            // The first Connected in all is heard before the disable. group keeps its single
            // Connected because the handler that was toggled is not in its type list.
            Assert.Equal([WorkerStatus.Connected, WorkerStatus.Disconnected, WorkerStatus.Connected], all);
            Assert.Equal([WorkerStatus.Connected], group);
        }

        [Fact]
        public async Task RefusedDeviceGivesAWorkerErrorForTheUser()
        {
            // This test uses its own factory, so the bad token does not affect the shared workers.
            var settings = hosts.LoadSettings();
            settings.Device!.Token = "wrong";
            var factory = Program.Setup(settings);
            TaskCompletionSource<(Worker, WorkerException)> error = new();
            // Only errors flagged for the user complete the task, and TrySetResult keeps the first
            // one.
            factory.Manager.SubscribeToErrors((worker, e) =>
            {
                if (e.NotifyUser)
                    error.TrySetResult((worker, e));
            });

            var (sender, exception) = await error.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Same(factory.ApiCommunicator, sender);
            Assert.Equal("Device code expired", exception.Caption);
            Assert.Equal(WorkerStatus.Disconnected, factory.ApiCommunicator.Status);
        }

        [Fact]
        public async Task ApiCommunicatorConnectsWithSettingsChangedWhileItConnects()
        {
            var (other, otherUrl) = await StandIns.StartScoreboardServer();
            var factory = Program.Setup(hosts.LoadSettings());
            // The URL changes right after Setup, while the communicator is still connecting to the
            // first server.
            factory.ConfigurationHandler.URL.Value = otherUrl;

            // The test waits for both conditions together, so it only passes once the connection
            // is made with the new URL and not the old one.
            await StandIns.Eventually(() => factory.ApiCommunicator.Status == WorkerStatus.Connected && factory.ApiCommunicator.ApiSetup?.Helper.BaseUrl == otherUrl);
            await other.StopAsync(new CancellationToken(true));
        }

        [Fact]
        public async Task ApiCommunicatorReportsTheCourtsOfTheDevicesUnit()
        {
            // Tournament 7 and courts 11 to 13 come from the fixture's data. The courts are sorted
            // because their order is not checked.
            Assert.Equal(7, m_factory.ApiCommunicator.ApiSetup!.Tournament.TournamentID);
            Assert.Equal([11, 12, 13], (await m_factory.ApiCommunicator.GetCurrentCourts(true)).Select(c => c.CourtID).Order());
        }

        [Fact]
        public async Task TPCommunicatorCachesAndReportsTheTournament()
        {
            var tp = m_factory.TournamentPlannerCommunicator;
            TaskCompletionSource<TP.Tournament> update = new();
            // TrySetResult is used because TournamentUpdate fires again on every later fetch.
            tp.TournamentUpdate += (sender, tournament) => update.TrySetResult(tournament);

            var cached = await tp.GetCurrentTournament();
            // Without an argument the cached object is returned again, while passing true fetches
            // a new one.
            Assert.Same(cached, await tp.GetCurrentTournament());
            Assert.NotSame(cached, await tp.GetCurrentTournament(true));
            Assert.Equal("Sample Open", (await update.Task.WaitAsync(TimeSpan.FromSeconds(10))).TournamentSettings.TournamentName);
            Assert.Equal(WorkerStatus.Connected, tp.Status);
        }

        [Fact]
        public async Task AssignmentHandlerFollowsCourtsAndKeepsADelayedMatchOnItsCourt()
        {
            var handler = m_factory.CourtMatchAssignmentHandler;
            TP.Court court4 = new() { ID = 4, Name = "Court 4" };
            ConcurrentQueue<(int court, int? match)> events = new();
            // Each event is expected to carry exactly one court, so Single fails if several courts
            // come in one event.
            handler.CourtsAdded += (sender, courts) => events.Enqueue(courts.Select(c => (c.Court.ID, c.Match?.ID)).Single());
            handler.CourtsUpdated += (sender, courts) => events.Enqueue(courts.Select(c => (c.Court.ID, c.Match?.ID)).Single());
            handler.CourtsRemoved += (sender, courts) => events.Enqueue((courts.Single().ID, null));

            await EditAndRefresh(t => t.Add(new XElement("COURT", new XAttribute("ID", 4), new XAttribute("NAME", "Court 4"), new XAttribute("MATCHID", 4))), t => t.FindCourtByID(4) != null);
            Assert.Equal(4, handler.GetCurrentCourtAssignedMatchID(court4));

            // With a delay set on match 4, clearing the court's MATCHID leaves match 4 assigned
            // and raises no event.
            handler.AddMatchDelay(4);
            await EditAndRefresh(t => Court(t, 4).SetAttributeValue("MATCHID", 0), t => t.FindCourtByID(4)?.TpMatchID == 0);
            Assert.Equal(4, handler.GetCurrentCourtAssignedMatchID(court4));

            // A new match replaces the delayed one. When the court is cleared again with no delay,
            // the assignment drops to 0.
            await EditAndRefresh(t => Court(t, 4).SetAttributeValue("MATCHID", 2), t => t.FindCourtByID(4)?.TpMatchID == 2);
            Assert.Equal(2, handler.GetCurrentCourtAssignedMatchID(court4));
            await EditAndRefresh(t => Court(t, 4).SetAttributeValue("MATCHID", 0), t => t.FindCourtByID(4)?.TpMatchID == 0);
            Assert.Equal(0, handler.GetCurrentCourtAssignedMatchID(court4));

            await EditAndRefresh(t => Court(t, 4).Remove(), t => t.FindCourtByID(4) == null);
            // The four expected events are the add (4,4), the update to match 2, the update to no
            // match, and the removal. The delayed clear adds none.
            await StandIns.Eventually(() => events.Count == 4);
            Assert.Equal([(4, 4), (4, 2), (4, null), (4, null)], events);
        }

        [Fact]
        public void CorrelatorJoinsTheConfiguredCourts()
        {
            var correlator = m_factory.CourtCorrelator;
            // The configured pairs join Scoreboard Live courts 11, 12 and 13 with TP courts 1, 2
            // and 3. Court 14 is not in them, so its lookup gives null.
            Assert.Equal([(11, 1), (12, 2), (13, 3)], correlator.GetSnapshot().Select(c => (c.Key.CourtID, c.Value.ID)).Order());
            Assert.Equal(2, correlator.GetTPCourtFromScoreboardCourt(new Court() { CourtID = 12 })!.ID);
            Assert.Null(correlator.GetTPCourtFromScoreboardCourt(new Court() { CourtID = 14 }));
            Assert.Equal(13, correlator.GetScoreboardCourtsFromTPCourt(new TP.Court() { ID = 3 }).Single().CourtID);
        }

        [Fact]
        public async Task CourtSyncPutsTPsMatchesOnScoreboardLivesCourts()
        {
            var device = StandIns.SampleDevice;
            // At the start, TP court 1's match is already shown on Scoreboard Live court 11.
            Assert.Equal((await FindMatch("1-7-1-1")).MatchID, await CourtMatchID(11)); // the start state

            hosts.Edit(t => Court(t, 2).SetAttributeValue("MATCHID", 3));
            // The test waits for any match on court 12 before it checks which one is there.
            await StandIns.Eventually(async () => await CourtMatchID(12) != 0);
            var match = await FindMatch("3-7-2-2");
            Assert.Equal(match.MatchID, await CourtMatchID(12));
            Assert.Equal("xd", match.Category);
            Assert.Equal(["Erik Falk", "Oakwood BC", "Frida Gran", "Oakwood BC", "George Hill", "Riverside BC", "Hannah Irwin", "Riverside BC"],
                [match.Team1Player1Name, match.Team1Player1Team, match.Team1Player2Name, match.Team1Player2Team, match.Team2Player1Name, match.Team2Player1Team, match.Team2Player2Name, match.Team2Player2Team]);

            hosts.Edit(t => Court(t, 2).SetAttributeValue("MATCHID", 0));
            await StandIns.Eventually(async () => await CourtMatchID(12) == 0);

            // The name is changed directly on Scoreboard Live. When the match is put on the court
            // again, the sync writes TP's name back, which the assertion below checks.
            match.Team1Player1Name = "Someone Else";
            await m_scoreboard.UpdateMatch(device, match);
            hosts.Edit(t => Court(t, 2).SetAttributeValue("MATCHID", 3));
            await StandIns.Eventually(async () => await CourtMatchID(12) == match.MatchID);
            Assert.Equal("Erik Falk", (await FindMatch("3-7-2-2")).Team1Player1Name);
            // Court 2 is emptied again so that later tests find it as they expect.
            hosts.Edit(t => Court(t, 2).SetAttributeValue("MATCHID", 0));
            await StandIns.Eventually(async () => await CourtMatchID(12) == 0);
        }

        [Fact]
        public async Task MatchFinishedOnScoreboardLiveReachesTP()
        {
            var match = await FindMatch("1-7-1-1");
            // The score is posted directly to the server's score API with a retired team1 win, 5
            // shuttles and 20 min 30 s between the first and last point.
            await new HttpClient().PostAsJsonAsync($"{hosts.ScoreboardUrl}/api/score", new
            {
                matchId = match.MatchID,
                sets = new[] { new[] { 21, 12 }, new[] { 5, 2 } },
                status = "team1won",
                special = "retired",
                ballCount = 5,
                firstPoint = "2026-12-10T10:00:00Z",
                lastPoint = "2026-12-10T10:20:30Z"
            });

            XElement written = null!;
            // written is assigned inside the lambda so that the element read on the passing check
            // can be inspected afterwards.
            await StandIns.Eventually(() => (written = Match(XDocument.Load(hosts.TournamentFile).Root!, 1)).Attribute("WINNER")!.Value == "1");
            // The test expects SHUTTLES to take ballCount and the 20 min 30 s span to be written
            // as 21.
            Assert.Equal(["2", "5", "21"], new[] { "SCORESTATUS", "SHUTTLES", "DURATION" }.Select(a => written.Attribute(a)!.Value));
            // Each SET element is expected to hold one posted pair, with T1 from its first value
            // and T2 from its second.
            Assert.Equal(["21-12", "5-2"], written.Elements("SET").Select(s => $"{s.Attribute("T1")!.Value}-{s.Attribute("T2")!.Value}"));
        }

        [Fact]
        public async Task AutoPollerPollsTP()
        {
            TaskCompletionSource<AutoPoller.PollingTimes> polled = new();
            m_factory.AutoPoller.PollingComplete += (sender, times) => polled.TrySetResult(times);
            var times = await polled.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The next poll must be scheduled after the poll that just finished.
            Assert.True(times.NextPollTime > times.LastPollTime);
        }

        [Fact]
        public async Task DebugDirectoryKeepsTPTraffic()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            m_factory.TournamentPlannerCommunicator.SetDebugDirectory(directory);
            m_factory.TournamentTVCommunicator.SetDebugDirectory(directory);
            // A forced fetch makes request and reply traffic. The edit touches the tournament file
            // so that the TV communicator writes as well.
            await m_factory.TournamentPlannerCommunicator.GetCurrentTournament(true);
            hosts.Edit(t => { });

            // File names are compared by the text after the last hyphen, so any prefix is ignored
            // and only the three kinds of file must be present.
            await StandIns.Eventually(() => Directory.GetFiles(directory).Select(f => f.Split('-').Last()).Distinct().Order().SequenceEqual(["reply.xml", "request.xml", "tv.xml"]));
            Assert.Contains(Directory.GetFiles(directory, "*-reply.xml"), f => File.ReadAllText(f).Contains("Sample Open"));
        }

        /// <summary>
        /// Single throws if the device has no court with this ID.
        /// </summary>
        private async Task<int> CourtMatchID(int courtID) => (await m_scoreboard.GetCourts(StandIns.SampleDevice)).Single(c => c.CourtID == courtID).MatchID;
        /// <summary>
        /// Assert.Single fails unless exactly one match has the tag.
        /// </summary>
        private async Task<ScoreboardLiveApi.Match> FindMatch(string tag) => Assert.Single(await m_scoreboard.FindMatchByTag(StandIns.SampleDevice, tag));

        /// <summary>
        /// Edits the TP file and waits until the assignment handler has seen the edit
        /// </summary>
        private async Task EditAndRefresh(Action<XElement> edit, Func<TP.Tournament, bool> shows)
        {
            TaskCompletionSource seen = new();
            EventHandler<TP.Tournament> handler = (sender, tournament) =>
            {
                if (shows(tournament))
                    seen.TrySetResult();
            };
            // The handler is added before the edit, so an update that comes in quickly is not
            // missed.
            m_factory.TournamentPlannerCommunicator.TournamentUpdate += handler;
            hosts.Edit(edit);
            await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
            m_factory.TournamentPlannerCommunicator.TournamentUpdate -= handler;
        }

        /// <summary>
        /// The ID attribute is cast to int. Single throws if no court or more than one court has
        /// the ID.
        /// </summary>
        private static XElement Court(XElement tournament, int id) => tournament.Elements("COURT").Single(c => (int)c.Attribute("ID")! == id);
        private static XElement Match(XElement tournament, int id) => tournament.Elements("MATCH").Single(m => (int)m.Attribute("ID")! == id);
    }
}
