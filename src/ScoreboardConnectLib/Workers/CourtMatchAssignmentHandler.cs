/*
 * Tracks which match each court of the current tournament is showing, and raises events when
 * courts appear, disappear or change match. Each tournament the planner communicator reports is
 * compared against a stored list of court-match assignments. A court update from the TV
 * communicator only asks the planner for a fresh tournament, so both sources end in the same diff
 * path. The diffs and court lookups share m_checkLock. Match delays let a court keep a finished
 * match for Delay milliseconds before it is shown as free.
 */
using ScoreboardConnectLib.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TP;
using TP.Helpers;
using TP.Data;

namespace ScoreboardConnectLib.Workers {
    public class CourtMatchAssignmentHandler :Worker {
        /// <summary>
        /// Milliseconds that AddMatchDelay adds to the current time; 60 * 1000 is one minute.
        /// </summary>
        public int Delay { get; set; } = 60 * 1000;
        public event EventHandler<IEnumerable<CourtMatchAssignment>> CourtsAdded;
        public event EventHandler<IEnumerable<Court>> CourtsRemoved;
        public event EventHandler<IEnumerable<CourtMatchAssignment>> CourtsUpdated;

        private readonly object m_checkLock = new();
        /// <summary>
        /// Stored assignments; read and changed only under m_checkLock.
        /// </summary>
        private readonly List<CourtMatchAssignment> courts = new();

        public CourtMatchAssignmentHandler(WorkerManager manager) :base(WorkerStatus.Connected, manager) {
            manager.RegisterWorker(this);
            // The handler runs when either communicator reports a status, and acts only on
            // Connected. Detaching each handler before attaching it keeps a reconnect from
            // subscribing it twice.
            manager.Subscribe(new[] { typeof(TournamentPlannerNetworkCommunicator), typeof(TournamentTVCommunicator) }, status => {
                if (status == WorkerStatus.Connected) {
                    TournamentPlannerNetworkCommunicator tpmgr = manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
                    if(tpmgr != null) {
                        tpmgr.TournamentUpdate -= TPTournamentUpdate;
                        tpmgr.TournamentUpdate += TPTournamentUpdate;

                        try {
                            // Passes true to request the current tournament, which reaches
                            // TPTournamentUpdate through the handler attached above. Any exception
                            // is swallowed.
                            tpmgr?.GetCurrentTournament(true);
                        } catch { }

                    }
                    TournamentTVCommunicator tvmgr = manager.GetWorkerInstance<TournamentTVCommunicator>();
                    if(tvmgr != null) {
                        tvmgr.Listener.OnCourt -= TVCourtUpdate;
                        tvmgr.Listener.OnCourt += TVCourtUpdate;
                    }
                }
            });
        }

        private void TVCourtUpdate(object? sender, IEnumerable<CourtData> e) {
            TournamentPlannerNetworkCommunicator tpmgr = Manager.GetWorkerInstance<TournamentPlannerNetworkCommunicator>();
            try {
                tpmgr?.GetCurrentTournament(true);
            } catch { }
        }

        private void TPTournamentUpdate(object sender, Tournament tournament) {
            try {
                lock (m_checkLock) {
                    // The court diff runs first, so added and removed courts are settled before
                    // match changes are looked for.
                    CheckCourtDiff(tournament);
                    CheckMatchDiff(tournament);
                }
            } catch (Exception ex) {
                OnWorkerError(new ScoreboardConnectLib.WorkerException("Error when checking tournament court diffs", ex));
            }
        }

        private readonly object m_delayLock = new();
        private readonly Dictionary<int, DateTime> delayedMatches = new();
        public void AddMatchDelay(int matchID) {
            ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Adding delay to remove match ID {matchID}", null);
            lock (m_delayLock) {
                // Calling this again for the same match replaces the old expiry rather than
                // extending it.
                delayedMatches[matchID] = DateTime.Now.AddMilliseconds(Delay);
            }
        }
        public bool IsMatchDelayed(int matchID) {
            bool removedDelay = false;
            lock (m_delayLock) {
                // An expired entry is removed here on read, not by a timer. The log call runs
                // after the lock is released.
                if (delayedMatches.TryGetValue(matchID, out DateTime dateTime)) {
                    if (dateTime > DateTime.Now) {
                        return true;
                    } else {
                        delayedMatches.Remove(matchID);
                        removedDelay = true;
                    }
                }
            }
            if (removedDelay) {
                ConnectLogger.Singleton.Log(ConnectLogger.LogLevels.Verbose, $"Match delay removed for Match ID {matchID}.", null);
            }
            return false;
        }

        public int GetCurrentCourtAssignedMatchID(Court court) {
            int matchID = 0;
            lock (m_checkLock) {
                // Matches the court by CompareCourtProperties, not by the ID comparer. Returns 0
                // if no court matches or no match is assigned.
                var assignment = courts.FirstOrDefault(c => c.Court.CompareCourtProperties(court));
                matchID = assignment?.Court.TpMatchID ?? 0;
            }
            return matchID;
        }

        private readonly IEqualityComparer<Court> courtEqualityComparer = new CourtIDComparer();
        private void CheckCourtDiff(Tournament tournament) {
            // Set differences under the ID comparer: stored courts missing from the tournament are
            // removed, and new tournament courts are added.
            var removed = courts.Select(c => c.Court).Except(tournament.Courts, courtEqualityComparer).ToArray();
            var added = tournament.Courts.Except(courts.Select(c => c.Court), courtEqualityComparer).ToArray();
            if (removed.Length > 0) {
                RemoveCourts(removed);
            }
            if(added.Length > 0) {
                AddCourts(added, tournament);
            }
        }

        private bool CheckMatchDiff(Tournament tournament) {
            // This query is lazy, so IsMatchDelayed runs only when freedCourts is built.
            var undelayedCourts = from c in courts 
                          where c.Match == null ||  c.Match.ID==0 || !IsMatchDelayed( c.Match.ID) 
                          select c;
            // A court counts as newly assigned when the tournament gives it a non-zero match that
            // differs from the stored one. This ignores any delay.
            var assignedCourts = tournament.Courts.Intersect(courts.Select(c => c.Court), courtEqualityComparer)
                          .Where(c => c.TpMatchID != 0 && courts.First(nc => nc.Court.ID == c.ID).Court.TpMatchID != c.TpMatchID)
                          .Select(c => new Court(c)).ToList();

            // Only undelayed courts can be freed. For example, if a court stored with match 5
            // under an unexpired delay is reported with 0, it is skipped. It is freed on the first
            // update after the delay ends.
            var freedCourts = tournament.Courts.Intersect(undelayedCourts.Select(c => c.Court), courtEqualityComparer)
                          .Where(c => c.TpMatchID == 0 && courts.First(nc => nc.Court.ID == c.ID).Court.TpMatchID != c.TpMatchID)
                          .Select(c => new Court(c)).ToList();

            var diff = assignedCourts.Concat(freedCourts).ToList();
            // Old entries are replaced by assignments built from the copied courts.
            courts.RemoveAll(c => diff.Contains(c.Court, courtEqualityComparer));
            courts.AddRange(AssignMatchesToCourts(diff,tournament));

            //handle removed diff
            courts.Where(c => c.Court.TpMatchID != 0 && !tournament.Courts.Contains(c.Court, courtEqualityComparer))
               .ToList()
               .ForEach(c => {
                   // The record's settable Match lets this clear the entry in place.
                   c.Court.TpMatchID = 0;
                   c.Match = null;
                   diff.Add(new(c.Court));
               });


            if(diff.Count > 0) {
                // Listeners run on the thread pool with new assignment objects, not the stored
                // ones.
                _ = Task.Run(() => {
                    CourtsUpdated?.Invoke(this, AssignMatchesToCourts(diff, tournament));
                });
                return true;
            } else {
                return false;
            }
        }



        private static List<CourtMatchAssignment> AssignMatchesToCourts(IEnumerable<Court> courts, Tournament tournament) {
            // Courts with TpMatchID 0 or below get a null Match.
            return courts.Select(c => new CourtMatchAssignment(tournament, c, c.TpMatchID > 0 ? tournament.FindMatchByID(c.TpMatchID) : null )).ToList();
        }

        private void RemoveCourts(IEnumerable<Court> removeCourts) {
            courts.RemoveAll(c => removeCourts.Contains(c.Court, courtEqualityComparer));

            // This Select is deferred, so the copies are made when the event handler enumerates
            // them.
            IEnumerable<Court> courtCopies = removeCourts.Select(c => new Court(c));

            EventTaskRunner.SafeRun(() => CourtsRemoved?.Invoke(this, courtCopies), "CourtMatchAssignmentHandler.RemoveCourts");
        }

        private void AddCourts(IEnumerable<Court> addCourts, Tournament tournament) {
            // The stored list keeps the tournament's Court objects, while listeners get
            // assignments built from copies.
            courts.AddRange(AssignMatchesToCourts(addCourts, tournament));
            var courtCopies = addCourts.Select(c => new Court(c));

            
            EventTaskRunner.SafeRun(() => CourtsAdded?.Invoke(this, AssignMatchesToCourts(courtCopies, tournament)), "CourtMatchAssignmentHandler.AddCourts");
        }

        public record CourtMatchAssignment(Tournament Tournament, Court Court, Match Match) {
            /// <summary>
            /// Redeclared with a setter so an assignment's match can be cleared after it is
            /// created.
            /// </summary>
            public Match Match { get; set; } = Match;
        }
    }
}
