/*
 * Tests the TP socket client, the listener for pushed courts and the match converter against the
 * shared Hosts fixture: a TP server on port 9901 serving a copy of sample.xml and the workers
 * listening for its ONCOURT pushes. The collection shares one fixture, so the tournament file
 * written by the update test stays changed for the rest; the reading test checks only court 1 and
 * matches 1 and 3, which that update leaves alone. The converter test uses no hosts at all.
 */
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;
using TP;
using TP.Data;
using TP.VisualXML;
using TPNetwork;

namespace BackEnd.Tests
{
    [Collection("Hosts")]
    public class TournamentPlannerTests(HostsFixture hosts)
    {
        [Fact]
        public async Task SocketClientReadsTheSampleTournament()
        {
            // 9901 is the port the fixture's TP server listens on.
            var client = new SocketClient(9901);
            XmlDocument? received = null;
            client.MessageReceived += (sender, xml) => received = xml;

            var reply = await client.GetTournamentInfo();
            // Request raises MessageReceived with the same XmlDocument it returns, so the reply
            // and the event's argument are one object.
            Assert.Same(reply, received);
            Assert.True(Parser.IsVisualXMLReply(reply!, Parser.SENDTOURNAMENTINFO));
            // The server sets REPLYTO to the request's ACTION; the test expects this reply to be
            // recognised only as an answer to SENDTOURNAMENTINFO.
            Assert.False(Parser.IsVisualXMLReply(reply!, Parser.SENDUPDATE));

            var tournament = await Parser.ParseTournamentInfo(reply!);
            Assert.Equal("Sample Open", tournament.TournamentSettings.TournamentName);
            Assert.Equal(1, tournament.FindCourtByID(1)!.TpMatchID);
            var doubles = tournament.FindMatchByID(3)!;
            Assert.Equal(["Erik Falk Oakwood BC", "Frida Gran Oakwood BC", "George Hill Riverside BC", "Hannah Irwin Riverside BC"],
                new[] { doubles.Entries.Item1!.Player1, doubles.Entries.Item1.Player2, doubles.Entries.Item2!.Player1, doubles.Entries.Item2.Player2 }.Select(p => $"{p!.FirstName} {p.LastName} {p.Club}"));
            // Match 1 in the sample has an umpire but, as expected here, no service judge.
            Assert.Equal("Lund", tournament.FindMatchByID(1)!.Umpire!.LastName);
            Assert.Null(tournament.FindMatchByID(1)!.ServiceJudge);
        }

        [Fact]
        public async Task SendUpdateWritesTheResultIntoTPAndAFailureThrows()
        {
            var client = new SocketClient(9901);
            List<Exception> errors = [];
            client.Error += (sender, e) => errors.Add(e);

            // Match 2 in draw 1 is the one the sample holds; Winner and ScoreStatus go over the
            // wire as their int values, which is why both read "2" below.
            var match = new TP.Match() { ID = 2, DrawID = 1, Winner = PlayerMatchData.Winners.Team2, ScoreStatus = PlayerMatchData.ScoreStatusValue.Retried, Shuttles = 4, Duration = 31 };
            // Only sets 1 and 2 get points, and SendUpdate sends only sets whose two scores add to
            // more than 0, so sets 3 to 5 are left out.
            match.SetScore(1, 1, 21);
            match.SetScore(1, 2, 17);
            match.SetScore(2, 1, 3);
            match.SetScore(2, 2, 11);
            await client.SendUpdate(match);

            // The server saves the file before it writes the reply, so the result is on disk once
            // SendUpdate returns.
            var written = XDocument.Load(hosts.TournamentFile).Root!.Elements("MATCH").Single(m => (int)m.Attribute("ID")! == 2);
            Assert.Equal(["2", "2", "4", "31"], new[] { "WINNER", "SCORESTATUS", "SHUTTLES", "DURATION" }.Select(a => written.Attribute(a)!.Value));
            // The server replaces the match's SET elements with the ones sent, so exactly two sets
            // remain.
            Assert.Equal(["21-17", "3-11"], written.Elements("SET").Select(s => $"{s.Attribute("T1")!.Value}-{s.Attribute("T2")!.Value}"));

            // No match 99 exists, so the server answers RESULT 0 with its exception message, and
            // SendUpdate raises Error once and throws an exception naming it.
            match.ID = 99;
            await Assert.ThrowsAnyAsync<Exception>(() => client.SendUpdate(match));
            Assert.Contains("No match 99", Assert.Single(errors).Message);
        }

        [Fact]
        public async Task ListenerReportsPushedCourtsAndErrsWhenItsPortIsTaken()
        {
            // Taken before the edit, so a last update time at or after it shows the push arrived
            // during this test.
            DateTime start = DateTime.Now;
            TaskCompletionSource<IEnumerable<CourtData>> pushed = new();
            // Subscribed before the edit so the push cannot be missed; TrySetResult ignores
            // further pushes, as the file watcher may report one save more than once.
            hosts.Listener.OnCourt += (sender, courts) => pushed.TrySetResult(courts);
            // An empty edit still saves the file; the server's watcher sees it, waits 200 ms and
            // pushes the courts that have a match to port 9902, where the fixture's listener is.
            hosts.Edit(tournament => { });

            // Court 1 holds match 1 in the sample, so it must be among the pushed courts.
            Assert.Contains(await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10)), court => (court.Name, court.TpMatchID) == ("Court 1", 1));
            Assert.True(hosts.Factory.TournamentTVCommunicator.GetLastUpdate() >= start);

            // A second listener wants the port the fixture's listener already holds, so Start
            // throws a SocketException and raises ServiceError with it.
            var second = new TPListener();
            Exception? error = null;
            second.ServiceError += (sender, e) => error = e;
            Assert.ThrowsAny<SocketException>(second.Start);
            Assert.IsAssignableFrom<SocketException>(error);
        }

        [Fact]
        public void ConverterMakesTagsCategoriesTeamsAndLogos()
        {
            // Team 2 is null and player 2 unset, which the club conversion below expects as empty
            // strings.
            var match = new TP.Match() { ID = 12, Entries = (new Entry() { Player1 = new Player() { FirstName = "Ann", LastName = "Berg", Club = "Oakwood BC", Country = "SWE" } }, null) };
            // The tag is expected to give the match ID 12 back and to change with the tournament
            // ID; a string not made by CreateMatchTag must throw.
            string tag = TournamentConverter.CreateMatchTag(new ScoreboardLiveApi.Tournament() { TournamentID = 7 }, match, new Event() { ID = 2 }, new Draw() { ID = 3 });
            Assert.Equal(12, TournamentConverter.ExtractMatchIDFromTag(tag));
            Assert.NotEqual(tag, TournamentConverter.CreateMatchTag(new ScoreboardLiveApi.Tournament() { TournamentID = 8 }, match, new Event() { ID = 2 }, new Draw() { ID = 3 }));
            Assert.ThrowsAny<Exception>(() => TournamentConverter.ExtractMatchIDFromTag("untagged"));

            // Expected pairs: boys singles and women's singles give ms and ws, men's doubles md,
            // girls doubles wd and mixed doubles xd.
            Assert.Equal(["ms", "ws", "md", "wd", "xd"], new[] { ("boys", false), ("women", false), ("men", true), ("girls", true), ("mixed", true) }
                .Select(e => TournamentConverter.CreateMatchCategoryString(new Event() { Gender = e.Item1, Doubles = e.Item2 })));

            var byClub = new TournamentConverter(new() { BaseUrl = "http://sb" }).ConvertMatch(match, "ms");
            Assert.Equal(("ms", "Ann Berg", "Oakwood BC", "", "", ""), (byClub.Category, byClub.Team1Player1Name, byClub.Team1Player1Team, byClub.Team1Player2Name, byClub.Team2Player1Name, byClub.Logo1));
            // With the country options on, the team shows the country and Logo1 is BaseUrl plus
            // /flags/ and the lower-cased code; team 2, having no entry, gets an empty logo.
            var byCountry = new TournamentConverter(new() { BaseUrl = "http://sb", ShowCountryFlag = true, UseCountryInsteadOfClub = true }).ConvertMatch(match, "ms");
            Assert.Equal(("SWE", "http://sb/flags/swe.png", ""), (byCountry.Team1Player1Team, byCountry.Logo1, byCountry.Logo2));
        }
    }
}
