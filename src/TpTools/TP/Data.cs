/*
 * Plain data from TP: courts as TP TV reports them, and the numeric codes for a match's winner and
 * score status, which TP.Match stores by casting parsed integers.
 */
namespace TP.Data
{
    /// <summary>
    /// A court as TP TV reports it
    /// </summary>
    public class CourtData
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Set to 0 when the court is free, or when TPListener finds no numeric MATCHID.
        /// </summary>
        public int TpMatchID { get; set; }
    }

    public static class PlayerMatchData
    {
        public enum Winners
        {
            None = 0,
            Team1 = 1,
            Team2 = 2
        }

        public enum ScoreStatusValue
        {
            None = 0,
            WalkOver = 1,
            Retried = 2,
            DisQualified = 3
        }
    }
}
