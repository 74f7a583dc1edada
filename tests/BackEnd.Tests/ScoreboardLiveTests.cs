/*
 * Drives the ScoreboardLive API helper and websocket client against an in-process server that
 * InitializeAsync starts on a free loopback port before each test and DisposeAsync stops after it.
 * Because that server keeps matches only in memory, every test begins with none, so created match
 * IDs start at 1 and a tag used in one test cannot turn up in another. The websocket tests share
 * Connect, which waits for the client's Started event and queues every received message in a
 * channel, so a test reads replies and broadcasts in the order they arrived. Waits of ten seconds
 * turn a missing reply into a failure instead of a hang.
 */
using Microsoft.AspNetCore.Builder;
using ScoreboardLiveApi;
using ScoreboardLiveSocketLib;
using ScoreboardLiveSocketLib.Messages;
using System.Net.Http.Json;
using System.Threading.Channels;

namespace BackEnd.Tests
{
    public class ScoreboardLiveTests : IAsyncLifetime
    {
        /// <summary>
        /// The token has to be the one the server's data file holds for this device code, since the
        /// server accepts a signature only if it is the HMAC of the body keyed with that token.
        /// </summary>
        private static readonly Device s_device = StandIns.SampleDevice;
        private WebApplication m_server = null!;
        private string m_url = string.Empty;
        private ApiHelper m_api = null!;

        public async Task InitializeAsync()
        {
            (m_server, m_url) = await StandIns.StartScoreboardServer();
            m_api = new ApiHelper(m_url, 10, false);
        }

        public Task DisposeAsync() => m_server.StopAsync();

        [Fact]
        public async Task ConnectSequenceAcceptsTheDeviceAndRefusesAWrongToken()
        {
            // Units and tournament are answered whatever the signature, but check_credentials
            // needs a device whose HMAC matches; with the token changed the server answers 403,
            // which CheckCredentials is expected to report as false rather than throw.
            Assert.Contains(await m_api.GetUnits(), u => u.UnitID == s_device.UnitID);
            Assert.Equal("Sample Open", (await m_api.GetTournament(7, s_device)).Name);
            Assert.True(await m_api.CheckCredentials(s_device));
            Assert.StartsWith("ws://", await m_api.GetSocketURL());

            var wrong = s_device.DeepCopy();
            wrong.Token = "wrong";
            Assert.False(await m_api.CheckCredentials(wrong));
        }

        [Fact]
        public async Task TaggedMatchIsCreatedFoundAssignedUpdatedAndCleared()
        {
            // Courts are filtered to the device's unit and index 1 takes that unit's second court,
            // so the data must give unit 1 at least two courts.
            var court = (await m_api.GetCourts(s_device))[1];
            // create_match stores a copy of the sent match with matchId set to the number of
            // stored matches plus one, so here it gets 1.
            var created = await m_api.CreateOnTheFlyMatch(s_device, new Tournament() { TournamentID = 7 }, new MatchExtended() { Tag = "5-7-1-1", Team1Player1Name = "Ann" });
            var found = Assert.Single(await m_api.FindMatchByTag(s_device, "5-7-1-1"));
            Assert.Equal(created.MatchID, found.MatchID);
            // find_matches compares the whole tag, so a tag that differs only in its first part
            // finds nothing.
            Assert.Empty(await m_api.FindMatchByTag(s_device, "6-7-1-1"));

            await m_api.AssignMatchToCourt(s_device, found, court);
            // assign_match writes matchId onto the court object in the loaded data, so later
            // courts calls see it; courts answers clones and fills a missing matchId with 0.
            Assert.Equal(found.MatchID, (await m_api.GetCourts(s_device)).Single(c => c.CourtID == court.CourtID).MatchID);
            await m_api.ClearCourt(s_device, court);
            // The server takes matchId 0 without looking up a match and stores it, which is how a
            // cleared court reads 0 here.
            Assert.Equal(0, (await m_api.GetCourts(s_device)).Single(c => c.CourtID == court.CourtID).MatchID);

            found.Team1Player1Name = "Bea";
            // update_match copies every top-level field of the request onto the stored match, so
            // the changed name replaces "Ann".
            await m_api.UpdateMatch(s_device, found);
            Assert.Equal("Bea", (await m_api.FindMatchByTag(s_device, "5-7-1-1"))[0].Team1Player1Name);
        }

        [Fact]
        public async Task FailedCallsRaiseErrorWithTheirStageAndThrow()
        {
            // One list collects both helpers' events, so the expected stages below are in call
            // order: nothing listens on port 1, so the first call fails before any response, while
            // tournament 99 gets a 404 response.
            List<ApiHelperErrorEventArgs> errors = [];
            var nowhere = new ApiHelper("http://127.0.0.1:1", 10, false);
            nowhere.Error += (sender, e) => errors.Add(e);
            m_api.Error += (sender, e) => errors.Add(e);

            await Assert.ThrowsAnyAsync<Exception>(nowhere.GetUnits);
            await Assert.ThrowsAnyAsync<Exception>(() => m_api.GetTournament(99, s_device));

            Assert.Equal([ApiHelperErrorEventArgs.ErrorStage.PreRequest, ApiHelperErrorEventArgs.ErrorStage.Response], errors.Select(e => e.Stage));
            // The sender tells the two helpers' events apart.
            Assert.Same(nowhere, errors[0].Sender);
        }

        [Fact]
        public async Task WebsocketAnswersPingAndSendsTheScoredMatch()
        {
            var (client, messages) = await Connect();
            await client.Send(new Ping());
            Assert.IsType<Pong>(await messages.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

            var created = await m_api.CreateOnTheFlyMatch(s_device, new Tournament() { TournamentID = 7 }, new MatchExtended() { Tag = "5-7-1-1" });
            // Every create_match broadcasts a MatchUpdate to all open sockets, this one included;
            // it is read and dropped so that the next read is the score's update.
            await messages.ReadAsync(); // the creation
            // score is answered without a signature, so a plain unsigned post works; it overwrites
            // sets, status and special of the created match and broadcasts the result.
            await new HttpClient().PostAsJsonAsync($"{m_url}/api/score", new { matchId = created.MatchID, sets = new[] { new[] { 21, 15 }, new[] { 18, 21 }, new[] { 9, 3 } }, status = "team1won", special = "retired" });

            var update = Assert.IsType<MatchUpdate>(await messages.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
            // The message's Sets are read one-based for both set and team: Sets[2][1] and
            // Sets[2][2] are 18 and 21 from the second pair, Sets[3] gives 9 and 3, and sets 4 and
            // 5, never sent, read 0.
            Assert.Equal([18, 21, 9, 3, 0, 0], new[] { update.Match!.Sets[2][1], update.Match.Sets[2][2], update.Match.Sets[3][1], update.Match.Sets[3][2], update.Match.Sets[4][1], update.Match.Sets[5][2] });
            Assert.Equal("team1won", update.Match.Status);
            Assert.Equal(Special.Retired, update.Match.Special);
            client.Stop();
        }

        [Fact]
        public async Task WebsocketAcceptsOnlyMessagesSignedByARegisteredDevice()
        {
            var (client, messages) = await Connect();
            var wrong = s_device.DeepCopy();
            wrong.Token = "wrong";

            // Authenticate and CheckCredentials both get an AuthenticationResult whose success
            // says whether the hmac field signs the payload for a registered device, so the wrong
            // token must fail.
            await client.Send(new Authenticate() { Device = s_device });
            Assert.True(Assert.IsType<AuthenticationResult>(await messages.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).Success);
            await client.Send(new CheckCredentials() { Device = wrong });
            Assert.False(Assert.IsType<AuthenticationResult>(await messages.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).Success);
            client.Stop();
        }

        [Fact]
        public async Task WebsocketThatCannotConnectReportsTheErrorAndStopsWithoutStarting()
        {
            // Nothing listens on port 1, so the connect fails; the test expects Stopped without
            // Started and a WebSocketException as the first error.
            var client = new ScoreboardWebsocketClient("ws://127.0.0.1:1/socket");
            bool started = false;
            TaskCompletionSource<Exception> error = new();
            TaskCompletionSource stopped = new();
            client.Started += (sender, e) => started = true;
            // TrySetResult keeps the first error and ignores later ones, so repeated events don't
            // throw in the handler.
            client.Error += (sender, e) => error.TrySetResult(e.error);
            client.Stopped += (sender, e) => stopped.TrySetResult();
            client.Start();

            await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(started);
            Assert.IsType<System.Net.WebSockets.WebSocketException>(await error.Task);
        }

        private async Task<(ScoreboardWebsocketClient, ChannelReader<Message>)> Connect()
        {
            // The URL comes from socket_url, which the server builds from the request's Host, so
            // it points at this test's port.
            var client = new ScoreboardWebsocketClient(await m_api.GetSocketURL());
            // An unbounded channel means TryWrite in the event handler never fails, so messages
            // arriving before a test reads are kept.
            var messages = Channel.CreateUnbounded<Message>();
            TaskCompletionSource started = new();
            client.Started += (sender, e) => started.TrySetResult();
            client.MessageReceived += (sender, e) => messages.Writer.TryWrite(e.message);
            client.Start();
            await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return (client, messages.Reader);
        }
    }
}
