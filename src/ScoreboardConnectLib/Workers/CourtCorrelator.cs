/*
 * Keeps a map from Scoreboard courts to TP courts, with every access under m_lock. Keys pass
 * through DeepCopy and values through the TP.Court constructor on the way in and out. Each
 * SetCorrelation raises CorrelationsChanged through EventTaskRunner.SafeRun after the lock is
 * released. Unless another comparer is given, keys match by CourtID.
 */
using ScoreboardConnectLib.Helpers;
using ScoreboardLiveApi;
using System;
using System.Collections.Generic;
using System.Linq;
using TP;
using TP.Data;

namespace ScoreboardConnectLib.Workers
{
    public class CourtCorrelator : Worker
    {
        private readonly object m_lock = new();
        /// <summary>
        /// Values may be null: clearing a correlation stores null under the key instead of removing
        /// the entry.
        /// </summary>
        private readonly Dictionary<ScoreboardLiveApi.Court, TP.Court> m_correlations;

        public event EventHandler<(ScoreboardLiveApi.Court sbCourt, TP.Court? tpCourt)>? CorrelationsChanged;

        public CourtCorrelator(WorkerManager manager, IEqualityComparer<ScoreboardLiveApi.Court>? scoreboardCourtComparer = null) : base(WorkerStatus.Connected, manager)
        {
            manager.RegisterWorker(this);

            m_correlations = new Dictionary<ScoreboardLiveApi.Court, TP.Court>(scoreboardCourtComparer ?? new SBCourtComparer());
        }


        public void SetCorrelation(ScoreboardLiveApi.Court sbCourt, TP.Court? tpCourt)
        {
            lock (m_lock)
            {
                // Assigning through the indexer to an existing key keeps the old key object.
                // Removing first makes the fresh copy of sbCourt, with its current fields, the
                // stored key.
                m_correlations.Remove(sbCourt); // Just in case there's an existing entry
                m_correlations[sbCourt.DeepCopy()] = tpCourt != null ? new TP.Court(tpCourt) : null!;
            }

            this.OnCorrelationsChanged(sbCourt, tpCourt);
        }

        public IEnumerable<ScoreboardLiveApi.Court> GetScoreboardCourtsFromTPCourt(TP.Court tpCourt, IEqualityComparer<TP.Court>? courtComparer = null)
        {
            var comparer = courtComparer ?? new TPCourtComparer();
            List<ScoreboardLiveApi.Court> courts = [];

            // A null value never matches, because the comparer needs both courts non-null. Several
            // Scoreboard courts can map to the same TP court, so this can return more than one
            // court.
            lock (m_lock)
                courts.AddRange([.. m_correlations.Where(kvp => comparer.Equals(kvp.Value, tpCourt)).Select(kvp => kvp.Key.DeepCopy())]);

            return courts;
        }

        public TP.Court? GetTPCourtFromScoreboardCourt(ScoreboardLiveApi.Court sbCourt)
        {
            TP.Court? tpCourt = null;

            lock (m_lock)
                m_correlations.TryGetValue(sbCourt, out tpCourt);

            // Returns null both for an unknown court and for a court mapped to null.
            if (tpCourt == null)
                return null;

            return new TP.Court(tpCourt);
        }

        /// <summary>
        /// Gets a deep copy snapshot of all current court correlations.
        /// </summary>
        /// <returns>A dictionary containing all current correlations.</returns>
        public Dictionary<ScoreboardLiveApi.Court, TP.Court> GetSnapshot()
        {
            lock (m_lock)
            {
                // Values in the snapshot can be null despite the non-nullable type.
                return m_correlations.ToDictionary(
                    kvp => kvp.Key.DeepCopy(),
                    kvp => kvp.Value != null ? new TP.Court(kvp.Value) : null!
                );
            }
        }

        public void Clear()
        {
            lock (m_lock)
                m_correlations.Clear();
        }


        protected void OnCorrelationsChanged(ScoreboardLiveApi.Court sbCourt, TP.Court? tpCourt)
        {
            EventTaskRunner.SafeRun(() => CorrelationsChanged?.Invoke(this, (sbCourt.DeepCopy(), tpCourt != null ? new TP.Court(tpCourt) : null)), nameof(OnCorrelationsChanged));
        }



        private class SBCourtComparer : IEqualityComparer<ScoreboardLiveApi.Court>
        {
            public bool Equals(ScoreboardLiveApi.Court? x, ScoreboardLiveApi.Court? y)
            {
                // Two null courts compare unequal.
                return x != null && y != null && x.CourtID == y.CourtID;
            }

            public int GetHashCode(ScoreboardLiveApi.Court obj)
            {
                return obj.CourtID.GetHashCode();
            }
        }

        private class TPCourtComparer : IEqualityComparer<TP.Court>
        {
            public bool Equals(TP.Court? x, TP.Court? y)
            {
                return x != null && y != null && x.ID == y.ID;
            }


            public int GetHashCode(TP.Court obj)
            {
                return obj.ID.GetHashCode();
            }
        }
    }
}
