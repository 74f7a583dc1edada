/*
 * When sync is enabled, keeps Scoreboard courts in line with court occupancy in the tournament
 * planner (TP). For each Scoreboard court correlated to a TP court, it either assigns the
 * Scoreboard match built from the TP match on that court or clears the court. Uploads are
 * triggered by court updates from CourtMatchAssignmentHandler, by correlation changes from
 * CourtCorrelator, and by a full start-state upload whenever a Connected status arrives.
 * MatchOnCourt finds the Scoreboard match by its tag, creates it if it is absent or refreshes its
 * names, officials and logos if they differ, and then assigns it to the court. Failures inside an
 * upload are logged, while missing dependencies are reported through OnWorkerError.
 */
using ScoreboardConnectLib.Helpers;
using ScoreboardConnectLib.Workers;
using ScoreboardLiveApi;
using System.Numerics;

namespace ScoreboardConnectLib.Workers
{
	/// <summary>
	/// Synchronizes court assignments and correlations with the Scoreboard server.
	/// </summary>
	public class CourtSyncHandler : Worker
	{
		/// <summary>
		/// Sync flag, read and written only under m_lock; setting EnableSync also drives this
		/// worker's Status.
		/// </summary>
		private bool m_enabled = false;

		/// <summary>
		/// Gets or sets whether court synchronization is enabled.
		/// </summary>
		public bool EnableSync
		{
			get { lock (m_lock) return m_enabled; }
			set
			{
				lock (m_lock)
				{
					// Returning on an unchanged value skips recomputing the status;
					// CheckAndUpdateStatus runs after the lock is released and reads the flag
					// again under the lock.
					if (m_enabled == value) return;

					m_enabled = value;
				}

				CheckAndUpdateStatus();
			}
		}
		/// <summary>
		/// Declared below its first use, but field initializers run before any constructor body, so
		/// the lock exists before EnableSync can be touched.
		/// </summary>
		private readonly object m_lock = new();

		public CourtSyncHandler(WorkerManager manager) : base(WorkerStatus.Disconnected, manager)
		{
			manager.RegisterWorker(this);
			// The listed workers include this handler itself, so a Connected status rewires the
			// event handlers and re-uploads the start state. Detaching before attaching keeps
			// repeated Connected notifications from subscribing the same handler twice.
			manager.Subscribe([typeof(ScoreboardApiCommunicator), typeof(TournamentPlannerNetworkCommunicator), typeof(CourtSyncHandler), typeof(CourtMatchAssignmentHandler), typeof(CourtCorrelator)],
				(status) =>
				{
					if (status == WorkerStatus.Connected)
					{
						var cma = manager.GetWorkerInstance<CourtMatchAssignmentHandler>();
						if (cma != null)
						{
							cma.CourtsUpdated -= CourtsUpdated;
							cma.CourtsUpdated += CourtsUpdated;
						}

						var correlator = manager.GetWorkerInstance<CourtCorrelator>();
						if (correlator != null)
						{
							correlator.CorrelationsChanged -= CourtCorrelationChanged;
							correlator.CorrelationsChanged += CourtCorrelationChanged;
						}

						UploadStartState();
					}
				});
		}

		private CourtCorrelator? GetCorrelator()
		{
			return Manager.GetWorkerInstance<CourtCorrelator>();
		}

		/// <summary>
		/// Uploads run on a background task labelled for SafeRun. Each assignment is awaited in
		/// turn, so the uploads for one batch run strictly in order.
		/// </summary>
		private void CourtsUpdated(object? sender, IEnumerable<CourtMatchAssignmentHandler.CourtMatchAssignment> cma)
		{
			if (EnableSync)
			{
				EventTaskRunner.SafeRun(async () =>
				{
					foreach (var i in cma)
					{
						await UploadCourtChanges(i.Tournament, i.Court, i.Match);
					}
				}, $"{nameof(CourtSyncHandler)}.{nameof(CourtsUpdated)}");
			}
		}

		/// <summary>
		/// Sync for the single Scoreboard court whose correlation changed, against the TP court it
		/// now maps to (null when unmapped).
		/// </summary>
		private void CourtCorrelationChanged(object? sender, (Court sbCourt, TP.Court? tpCourt) e)
		{
			if (EnableSync)
			{
				UploadCorrelationChange(e.sbCourt, e.tpCourt);
			}
		}

		/// <summary>
		/// Throws WorkerException if the configuration worker is missing or any of the three
		/// settings is uninitialized. Callers reach this inside try blocks in MatchOnCourt, so the
		/// failure is logged and that upload is dropped.
		/// </summary>
		private TP.TournamentConverter CreateConverter()
		{
			var config = Manager.GetWorkerInstance<ConfigurationHandler>();
			if (config == null || !config.URL.IsInitialized || !config.ShowCountryFlags.IsInitialized || !config.UseCountryInsteadOfClub.IsInitialized)
			{
				throw new WorkerException("Configuration settings not initialized");
			}

			return new TP.TournamentConverter(new TP.TournamentConverter.ConvertOptions()
			{
				BaseUrl = config.URL.Value,
				ShowCountryFlag = config.ShowCountryFlags.Value,
				UseCountryInsteadOfClub = config.UseCountryInsteadOfClub.Value
			});
		}

		/// <summary>
		/// Moves Status to match the flag. For example, enabled with Status Disconnected becomes
		/// Connected, and disabled while Connected becomes Disconnected. When they already agree,
		/// nothing changes.
		/// </summary>
		private void CheckAndUpdateStatus()
		{
			bool enabled = false;
			lock (m_lock)
			{
				enabled = m_enabled;
			}

			var connected = Status == WorkerStatus.Connected;

			if (enabled == connected) return;

			Status = enabled ? WorkerStatus.Connected : WorkerStatus.Disconnected;
		}

		/// <summary>
		/// Reloads the current TP tournament, so the court's match is read from fresh data. The
		/// court is looked up by ID, falling back to the passed TP court if it is not found. A null
		/// TP court looks up ID -1, and the Scoreboard court is then cleared. A match is used only
		/// when TpMatchID is greater than 0.
		/// </summary>
		private async Task UploadCorrelationChange(Court sbCourt, TP.Court? tpCourt)
		{
			var tpNetworkCommunicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
			var tournament = tpNetworkCommunicator != null ? await tpNetworkCommunicator.GetCurrentTournament(false) : null;
			var scoreboardApi = Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
			var sbTournament = scoreboardApi?.ApiSetup?.Tournament;

			if (tournament == null || scoreboardApi == null || sbTournament == null)
			{
				OnWorkerError(new WorkerException($"Correlation change could not be uploaded; one or more dependencies missing"));
				return;
			}

			var court = tournament.FindCourtByID(tpCourt?.ID ?? -1) ?? tpCourt;
			var match = court != null && court.TpMatchID > 0 ? tournament.FindMatchByID(court.TpMatchID) : null;

			if (match != null)
			{
				await MatchOnCourt(scoreboardApi, sbTournament, tournament, sbCourt, match);
			}
			else
			{
				await ClearCourt(scoreboardApi, sbCourt);
			}
		}

		/// <summary>
		/// A null tpMatch means the TP court is now free. One TP court can map to several
		/// Scoreboard courts, and each one gets the same assign or clear.
		/// </summary>
		private async Task UploadCourtChanges(TP.Tournament tournament, TP.Court tpCourt, TP.Match? tpMatch)
		{
			var correlator = GetCorrelator();
			var scoreboardApi = Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
			var sbTournament = scoreboardApi?.ApiSetup?.Tournament;

			if (correlator == null || scoreboardApi == null || sbTournament == null)
			{
				OnWorkerError(new WorkerException($"Court change could not be uploaded; one or more dependencies missing"));
				return;
			}

			// An empty result means the TP court has no correlated Scoreboard court, so there is
			// nothing to upload.
			var sbCourts = correlator.GetScoreboardCourtsFromTPCourt(tpCourt);
			if (!sbCourts.Any())
			{
				// Not available in correlations mapping, thus no corresponding court in scoreboard. Ignore.
				return;
			}

			foreach (var i in sbCourts)
			{
				if (tpMatch != null)
				{
					await MatchOnCourt(scoreboardApi, sbTournament, tournament, i, tpMatch);
				}
				else
				{
					await ClearCourt(scoreboardApi, i);
				}
			}
		}

		/// <summary>
		/// Pushes the full current state by walking the correlator's snapshot, which maps each
		/// Scoreboard court (Key) to a TP court or null.
		/// </summary>
		private async Task UploadStartState()
		{
			// Upload current start state (e.g. after connecting)
			var correlator = GetCorrelator();
			var tpNetworkCommunicator = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
			var scoreboardApi = Manager.GetWorkerInstance<ScoreboardApiCommunicator>();
			var sbTournament = scoreboardApi?.ApiSetup?.Tournament;

			if (correlator == null || tpNetworkCommunicator == null || scoreboardApi == null || sbTournament == null)
			{
				OnWorkerError(new WorkerException($"Court start state could not be uploaded; one or more dependencies missing"));
				return;
			}

			var courtSetup = correlator.GetSnapshot();
			var tpTournament = await tpNetworkCommunicator.GetCurrentTournament(false);

			foreach (var i in courtSetup)
			{
				// Scoreboard courts with no correlated TP court are left untouched rather than
				// cleared.
				if (i.Value != null)
				{
					TP.Match? match = null;
					if (i.Value != null)
					{
						// Looks up the court again in the freshly loaded tournament, so its
						// current TpMatchID is used instead of the snapshot's copy.
						var court = tpTournament.FindCourtByID(i.Value.ID);
						if (court?.TpMatchID > 0)
						{
							match = tpTournament.FindMatchByID(court.TpMatchID);
						}
					}

					if (match != null)
					{
						await MatchOnCourt(scoreboardApi, sbTournament, tpTournament, i.Key, match);
					}
					else
					{
						await ClearCourt(scoreboardApi, i.Key);
					}
				}
			}
		}

		/// <summary>
		/// Errors are logged and not rethrown, so one failed court does not stop the loops over
		/// other courts. The success message is logged only after the call returns.
		/// </summary>
		private static async Task ClearCourt(ScoreboardApiCommunicator api, Court sbCourt)
		{
			try
			{
				await api.ClearCourt(sbCourt);
			}
			catch (Exception ex)
			{
				ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Error, $"Failed to clear court {sbCourt.Name} ({sbCourt.Venue?.Name}): {ex.Message}");
				return;
			}

			ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Information, $"Court {sbCourt.Name} ({sbCourt.Venue?.Name}) is now free");
		}

		/// <summary>
		/// Resolves draw and event, builds the tag, fetches or creates the Scoreboard match, then
		/// assigns it to the court. A failure at any stage logs and returns, leaving the court's
		/// assignment unchanged.
		/// </summary>
		private async Task MatchOnCourt(ScoreboardApiCommunicator api, Tournament sbTournament, TP.Tournament tpTournament, Court sbCourt, TP.Match tpMatch)
		{
			var tpDraw = tpTournament.FindDrawByID(tpMatch.DrawID);
			if (tpDraw == null)
			{
				ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Warning, $"Draw {tpMatch.DrawID} not found in tournament");
				return;
			}

			var tpEvent = tpTournament.FindEventByID(tpDraw.EventID);
			if (tpEvent == null)
			{
				ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Warning, $"Event {tpDraw.EventID} not found in tournament");
				return;
			}

			string sbTag;
			try
			{
				// The tag is the key linking a TP match to its Scoreboard match; it is used here
				// for the lookup and stored on matches created on the fly.
				sbTag = TP.TournamentConverter.CreateMatchTag(sbTournament, tpMatch, tpEvent, tpDraw);
			}
			catch (Exception ex)
			{
				ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Error, ex.Message, ex);
				return;
			}

			ScoreboardLiveApi.Match sbMatch;
			try
			{
				sbMatch = await api.GetMatch(sbTag);
			}
			catch (Exception ex)
			{
				ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Error, ex.Message, ex);
				return;
			}

			// A null result means the server holds no match with this tag yet, so one is created
			// from the TP data.
			if (sbMatch == null)
			{
				try
				{
					sbMatch = await CreateOnTheFlySBMatch(api, tpMatch, tpEvent, sbTag);
				}
				catch (Exception ex)
				{
					ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Error, ex.Message, ex);
					return;
				}
			}
			else
			{
				try
				{
					sbMatch = await CheckIfScoreboardServerNeedsMatchUpdate(api, tpMatch, sbMatch);
				}
				catch (Exception ex)
				{
					ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Error, ex.Message, ex);
					return;
				}
			}

			try
			{
				await api.AssignMatchToCourt(sbMatch, sbCourt);
			}
			catch (Exception ex)
			{
				ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Error, $"Failed to assign match {sbMatch.MatchID} to court {sbCourt.Name}: {ex.Message}", ex);
				return;
			}

			ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Information, $"Match {sbMatch.MatchID} is now on court {sbCourt.Name} ({sbCourt.Venue?.Name})");
		}

		/// <summary>
		/// Converts the TP match with its event's category string and stamps the tag on it, so
		/// later GetMatch calls with the same tag find it.
		/// </summary>
		private async Task<ScoreboardLiveApi.Match> CreateOnTheFlySBMatch(ScoreboardApiCommunicator api, TP.Match tpMatch, TP.Event tpEvent, string tag)
		{
			var converter = CreateConverter();
			var matchCat = TP.TournamentConverter.CreateMatchCategoryString(tpEvent);
			var match = converter.ConvertMatch(tpMatch, matchCat);
			match.Tag = tag;

			return await api.CreateOnTheFlyMatch(match);
		}

		/// <summary>
		/// Compares twelve fields (players, teams, umpire, service judge, logos) against values
		/// freshly converted from TP. Any difference overwrites all twelve and sends a single
		/// update, returning the server's result. Otherwise no request is made.
		/// </summary>
		private async Task<ScoreboardLiveApi.Match> CheckIfScoreboardServerNeedsMatchUpdate(ScoreboardApiCommunicator api, TP.Match tpMatch, ScoreboardLiveApi.Match sbMatch)
		{
			var converter = CreateConverter();

			var (team1P1Name, team1P1Team, team1P2Name, team1P2Team) = converter.ConvertEntry(tpMatch.Entries.Item1);
			var (team2P1Name, team2P1Team, team2P2Name, team2P2Team) = converter.ConvertEntry(tpMatch.Entries.Item2);
			string umpireName = tpMatch.Umpire == null ? string.Empty : converter.MakeOfficialString(tpMatch.Umpire);
			string serviceJudgeName = tpMatch.ServiceJudge == null ? string.Empty : converter.MakeOfficialString(tpMatch.ServiceJudge);
			string logo1 = converter.MakeLogoString(tpMatch.Entries.Item1);
			string logo2 = converter.MakeLogoString(tpMatch.Entries.Item2);

			if (NamesDiffer(sbMatch.Team1Player1Name, team1P1Name) ||
				NamesDiffer(sbMatch.Team1Player1Team, team1P1Team) ||
				NamesDiffer(sbMatch.Team1Player2Name, team1P2Name) ||
				NamesDiffer(sbMatch.Team1Player2Team, team1P2Team) ||
				NamesDiffer(sbMatch.Team2Player1Name, team2P1Name) ||
				NamesDiffer(sbMatch.Team2Player1Team, team2P1Team) ||
				NamesDiffer(sbMatch.Team2Player2Name, team2P2Name) ||
				NamesDiffer(sbMatch.Team2Player2Team, team2P2Team) ||
				NamesDiffer(sbMatch.Umpire, umpireName) ||
				NamesDiffer(sbMatch.ServiceJudge, serviceJudgeName) ||
				NamesDiffer(sbMatch.Logo1, logo1) ||
				NamesDiffer(sbMatch.Logo2, logo2))
			{
				// Update names
				sbMatch.Team1Player1Name = team1P1Name;
				sbMatch.Team1Player1Team = team1P1Team;
				sbMatch.Team1Player2Name = team1P2Name;
				sbMatch.Team1Player2Team = team1P2Team;
				sbMatch.Team2Player1Name = team2P1Name;
				sbMatch.Team2Player1Team = team2P1Team;
				sbMatch.Team2Player2Name = team2P2Name;
				sbMatch.Team2Player2Team = team2P2Team;
				sbMatch.Umpire = umpireName;
				sbMatch.ServiceJudge = serviceJudgeName;
				sbMatch.Logo1 = logo1;
				sbMatch.Logo2 = logo2;

				return await api.UpdateMatch(sbMatch);
			}

			// Otherwise, return original match
			return sbMatch;
		}

		/// <summary>
		/// Null and empty count as equal; everything else is compared with ordinal string equality.
		/// For example, (null, "") gives false, ("", "A") gives true, and ("a", "A") gives true.
		/// </summary>
		private static bool NamesDiffer(string name1, string name2)
		{
			if (string.IsNullOrEmpty(name1) && string.IsNullOrEmpty(name2))
				return false;

			return name1 != name2;
		}

	}
}
