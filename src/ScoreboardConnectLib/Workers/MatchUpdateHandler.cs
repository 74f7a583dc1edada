/*
 * Writes Scoreboard match results back into TP when the Scoreboard websocket reports a completed
 * match. It takes the TP match ID from the tag and loads the TP match, draw and event. It then
 * recomputes the tag to check it against the one received. If the winner differs, it registers a
 * match delay, copies the scores, winner, special status, shuttle count and duration, and sends
 * the match over the TP network. Problems are thrown as WorkerException and logged by the
 * websocket event handler.
 */
using ScoreboardConnectLib.Helpers;
using ScoreboardConnectLib.Workers;
using ScoreboardLiveApi;
using TP;

namespace ScoreboardConnectLib.Workers
{
	/// <summary>
	/// Handles match updates received from the Scoreboard server and updates the Tournament Planner.
	/// </summary>
	public class MatchUpdateHandler : Worker
	{
		public MatchUpdateHandler(WorkerManager manager) : base(WorkerStatus.Disconnected, manager) 
		{
			manager.RegisterWorker(this);
			// On every status change the handler is detached and is reattached only for Connected,
			// so there is at most one subscription and none while not connected.
			manager.Subscribe([typeof(MatchUpdateHandler), typeof(ScoreboardWebsocketCommunicator), typeof(TournamentPlannerNetworkCommunicator), typeof(ScoreboardApiCommunicator), typeof(CourtMatchAssignmentHandler)], 
				(status) =>
			{
				var sbSocket = Manager.GetWorkerInstance<ScoreboardWebsocketCommunicator>();
				if (sbSocket != null)
				{
					sbSocket.MatchComplete -= SocketMatchComplete;
					if (status == WorkerStatus.Connected)
						sbSocket.MatchComplete += SocketMatchComplete;
				}
			});
		}

		/// <summary>
		/// Call to enable this handler and act on match updates
		/// </summary>
		public void Enable()
		{
			Status = WorkerStatus.Connected;
		}

		/// <summary>
		/// Call to disable this handler and not act on match updates
		/// </summary>
		public void Disable()
		{
			Status = WorkerStatus.Disconnected;
		}

		private async Task MatchUpdate(MatchExtended sbMatch)
		{
			ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Match update received for {sbMatch}");

			// A return of 0 means the match has no tag and did not come from TP. A tag that cannot
			// be parsed throws instead.
			int tpMatchID = ExtractTPMatchIDFromTag(sbMatch);
			if (tpMatchID == 0)
				return; // Match not from TP, ignore

			var scoreboardApi = Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
			var sbTournament = scoreboardApi?.ApiSetup?.Tournament;
			if (sbTournament == null)
			{
				throw new WorkerException("Could not update match in TP: Scoreboard API not set");
			}

			var (tpMatch, tpDraw, tpEvent) = await GetTPData(tpMatchID);

			// Rebuilding the tag from the loaded TP data and requiring an exact match ensures the
			// ID taken from the tag refers to this tournament's match.
			string expectedTag = TournamentConverter.CreateMatchTag(sbTournament, tpMatch, tpEvent, tpDraw);
			if (sbMatch.Tag != expectedTag)
			{
				throw new WorkerException("Tags do not match");
			}

			// Check if winner already set
			if (tpMatch.Winner == TP.Data.PlayerMatchData.Winners.Team1 && sbMatch.Status == "team1won" ||
				tpMatch.Winner == TP.Data.PlayerMatchData.Winners.Team2 && sbMatch.Status == "team2won")
			{
				// Already has right winner. We do not want to send an update in this case.
				// This happens if the match was manually updated in TP.
				ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Match {tpMatchID} already has correct winner");
				return;
			}

			// Add a match delay
			AddMatchDelay(tpMatchID);

			// Mutates the TP match object from the loaded tournament before sending it.
			UpdateTpMatch(tpMatch, sbMatch);

			await SendTPMatchUpdate(tpMatch);
		}

		/// <summary>
		/// Wraps any parse failure in a WorkerException that carries the tag and the inner
		/// exception.
		/// </summary>
		private static int ExtractTPMatchIDFromTag(MatchExtended sbMatch)
		{
			if (string.IsNullOrEmpty(sbMatch.Tag))
				return 0;

			try
			{
				return TournamentConverter.ExtractMatchIDFromTag(sbMatch.Tag);
			}
			catch (Exception ex)
			{
				throw new WorkerException("Failed to extract match ID from tag " + sbMatch.Tag, ex);
			}
		}

		/// <summary>
		/// Each missing link (network, tournament, match, draw, event) throws its own
		/// WorkerException, so the caller never receives nulls.
		/// </summary>
		private async Task<(TP.Match, TP.Draw, TP.Event)> GetTPData(int tpMatchID)
		{
			var tpNetworkCommunicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
			if (tpNetworkCommunicator == null)
				throw new WorkerException("TP network not set");

			var tournament = await tpNetworkCommunicator.GetCurrentTournament(false);
			if (tournament == null)
				throw new WorkerException("Failed to load tournament from TP");

			var tpMatch = tournament.FindMatchByID(tpMatchID);
			if (tpMatch == null)
				throw new WorkerException($"Match {tpMatchID} not found in tournament");

			var tpDraw = tournament.FindDrawByID(tpMatch.DrawID);
			if (tpDraw == null)
				throw new WorkerException($"Draw {tpMatch.DrawID} not found in tournament");

			var tpEvent = tournament.FindEventByID(tpDraw.EventID);
			if (tpEvent == null)
				throw new WorkerException($"Event {tpDraw.EventID} not found in tournament");

			return (tpMatch, tpDraw, tpEvent);
		}

		private void AddMatchDelay(int tpMatchID)
		{
			var courtSetup = Manager.GetWorkerInstance<CourtMatchAssignmentHandler>();
			if (courtSetup == null)
				throw new WorkerException("Court match assignment handler not set");

			courtSetup.AddMatchDelay(tpMatchID);
		}

		/// <summary>
		/// Copies Sets[game][team] for games 1 to 5 and teams 1 and 2. Any status other than
		/// "team1won" makes Team2 the winner. Special values other than the three mapped ones leave
		/// ScoreStatus unchanged.
		/// </summary>
		private static void UpdateTpMatch(TP.Match tpMatch, MatchExtended sbMatch)
		{
			for (int game = 1; game <= 5; game++)
			{
				tpMatch.SetScore(game, 1, sbMatch.Sets[game][1]);
				tpMatch.SetScore(game, 2, sbMatch.Sets[game][2]);
			}

			tpMatch.Winner = sbMatch.Status == "team1won" ? TP.Data.PlayerMatchData.Winners.Team1 : TP.Data.PlayerMatchData.Winners.Team2;

			if (sbMatch.Special != null)
			{
				if (Special.Retired == sbMatch.Special)
				{
					tpMatch.ScoreStatus = TP.Data.PlayerMatchData.ScoreStatusValue.Retried;
				}
				else if (sbMatch.Special == Special.WalkOver)
				{
					tpMatch.ScoreStatus = TP.Data.PlayerMatchData.ScoreStatusValue.WalkOver;
				}
				else if (sbMatch.Special == Special.Disqualified)
				{
					tpMatch.ScoreStatus = TP.Data.PlayerMatchData.ScoreStatusValue.DisQualified;
				}
			}

			tpMatch.Shuttles = sbMatch.BallCount;
			// Duration is taken only when both point timestamps are present and is rounded up to
			// whole minutes (37 min 10 s gives 38). An exception while computing it is swallowed,
			// leaving Duration unchanged.
			if (!string.IsNullOrEmpty(sbMatch.JsonFirstPoint) && !string.IsNullOrEmpty(sbMatch.JsonLastPoint))
			{
				try
				{
					var duration = sbMatch.LastPoint - sbMatch.FirstPoint;
					tpMatch.Duration = (int)Math.Ceiling(duration.TotalMinutes);
				}
				catch { }
			}
		}

		/// <summary>
		/// Returns silently when the TP communicator is missing; the match has already been updated
		/// locally.
		/// </summary>
		private async Task SendTPMatchUpdate(TP.Match tpMatch)
		{
			var tpNetworkCommunicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
			if (tpNetworkCommunicator == null)
				return;

			await tpNetworkCommunicator.Network.SendUpdate(tpMatch);
		}

		/// <summary>
		/// An async void event handler; the catch is needed because an exception escaping it could
		/// not be observed by the event source.
		/// </summary>
		private async void SocketMatchComplete(object? sender, MatchExtended sbMatch)
		{
			try
			{
				await MatchUpdate(sbMatch);
			}
			catch (Exception ex)
			{
				ConnectLogger.Singleton.Error("Could not update match: " + ex.Message, ex);
			}
		}
	}
}
