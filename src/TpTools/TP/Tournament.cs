/*
 * In-memory model of a TP tournament as Parser builds it. Events, draws, courts and matches sit in
 * flat lists and are linked by IDs rather than references: a draw points to its event through
 * EventID and a match to its draw through DrawID. The Find helpers resolve those IDs by linear
 * search. A match holds its entries, its officials, its result codes and a grid of set scores.
 */
using TP.Data;

namespace TP
{
    /// <summary>
    /// A tournament as TP's network service reports it
    /// </summary>
    public class Tournament
    {
        public TournamentSettings TournamentSettings { get; set; } = new();
        public List<Event> Events { get; set; } = [];
        public List<Draw> Draws { get; set; } = [];
        public List<Court> Courts { get; set; } = [];
        public List<Match> Matches { get; set; } = [];

        /// <summary>
        /// Returns the first item with that ID, or null; with duplicate IDs, the later items are
        /// never found.
        /// </summary>
        public Match? FindMatchByID(int id) => Matches.Find(m => m.ID == id);
        public Court? FindCourtByID(int id) => Courts.Find(c => c.ID == id);
        public Draw? FindDrawByID(int id) => Draws.Find(d => d.ID == id);
        public Event? FindEventByID(int id) => Events.Find(e => e.ID == id);
    }

    public class TournamentSettings
    {
        public string TournamentName { get; set; } = string.Empty;
    }

    public class Court
    {
        public Court() { }

        /// <summary>
        /// Copies all three properties, including the current match.
        /// </summary>
        public Court(Court court)
        {
            ID = court.ID;
            Name = court.Name;
            TpMatchID = court.TpMatchID;
        }

        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The match on the court, 0 while it is free
        /// </summary>
        public int TpMatchID { get; set; }

        /// <summary>
        /// True for the same court (ID and name), whatever its match
        /// </summary>
        public bool CompareCourtProperties(Court court) => ID == court.ID && Name == court.Name;
    }

    public class Match
    {
        // [set, team], both 1-based, up to set 5
        private readonly int[,] m_scores = new int[6, 3];

        public int ID { get; set; }
        public int DrawID { get; set; }
        /// <summary>
        /// Either side may be null when its entry ID is absent or unknown.
        /// </summary>
        public (Entry? Entry1, Entry? Entry2) Entries { get; set; }
        /// <summary>
        /// Holds the cast of TP's raw integer, so a number outside the named values is kept as it
        /// is.
        /// </summary>
        public PlayerMatchData.Winners Winner { get; set; }
        public PlayerMatchData.ScoreStatusValue ScoreStatus { get; set; }
        public int Shuttles { get; set; }
        /// <summary>
        /// Minutes
        /// </summary>
        public int Duration { get; set; }
        public Official? Umpire { get; set; }
        public Official? ServiceJudge { get; set; }

        /// <summary>
        /// Row 0 and column 0 are unused; SetScore(2, 1, 21) records team 1's 21 points in set 2. A
        /// set outside 0 to 5 or a team outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        public void SetScore(int set, int team, int score) => m_scores[set, team] = score;
        public int GetScore(int set, int team) => m_scores[set, team];
    }

    public class Draw
    {
        public int ID { get; set; }
        public int EventID { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class Event
    {
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// men, women, mixed, boys or girls
        /// </summary>
        public string Gender { get; set; } = string.Empty;
        /// <summary>
        /// True only when the event's TYPE attribute is exactly "doubles".
        /// </summary>
        public bool Doubles { get; set; }
    }

    public class Entry
    {
        public Player? Player1 { get; set; }
        public Player? Player2 { get; set; }
    }

    public class Player
    {
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Club { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
    }

    public class Official
    {
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
    }
}
