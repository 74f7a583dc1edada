/*
 * JSON models of a ScoreboardLive match. Match carries the players, their teams, the officials and
 * the logos. MatchExtended adds the result: status, set scores, special outcome, shuttle count and
 * first/last point times. Its computed views reshape the JSON set list into 1-based arrays and
 * parse the raw timestamps. For example, sets [[21,15],[18,21]] give Sets[1] = [0,21,15], Sets[2]
 * = [0,18,21], and all-zero rows at indexes 0 and 3 to 5; any sixth or later set is dropped.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace ScoreboardLiveApi
{
    public enum Special
    {
        WalkOver,
        Retired,
        Disqualified
    }

    public class Match
    {
        [JsonPropertyName("matchId")]
        public int MatchID { get; set; }

        [JsonPropertyName("tag")]
        public string Tag { get; set; } = string.Empty;

        /// <summary>
        /// ms, ws, md, wd or xd
        /// </summary>
        [JsonPropertyName("category")]
        public string Category { get; set; } = string.Empty;

        [JsonPropertyName("team1Player1Name")]
        public string Team1Player1Name { get; set; } = string.Empty;
        [JsonPropertyName("team1Player1Team")]
        public string Team1Player1Team { get; set; } = string.Empty;
        [JsonPropertyName("team1Player2Name")]
        public string Team1Player2Name { get; set; } = string.Empty;
        [JsonPropertyName("team1Player2Team")]
        public string Team1Player2Team { get; set; } = string.Empty;
        [JsonPropertyName("team2Player1Name")]
        public string Team2Player1Name { get; set; } = string.Empty;
        [JsonPropertyName("team2Player1Team")]
        public string Team2Player1Team { get; set; } = string.Empty;
        [JsonPropertyName("team2Player2Name")]
        public string Team2Player2Name { get; set; } = string.Empty;
        [JsonPropertyName("team2Player2Team")]
        public string Team2Player2Team { get; set; } = string.Empty;

        [JsonPropertyName("umpire")]
        public string Umpire { get; set; } = string.Empty;
        [JsonPropertyName("serviceJudge")]
        public string ServiceJudge { get; set; } = string.Empty;

        [JsonPropertyName("logo1")]
        public string Logo1 { get; set; } = string.Empty;
        [JsonPropertyName("logo2")]
        public string Logo2 { get; set; } = string.Empty;
    }

    public class MatchExtended : Match
    {
        /// <summary>
        /// team1won or team2won when finished
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// One [team1, team2] pair per played set
        /// </summary>
        [JsonPropertyName("sets")]
        public List<int[]> JsonSets { get; set; } = [];

        /// <summary>
        /// Sets[set][team], both 1-based; 0 for a set not played, up to set 5
        /// </summary>
        [JsonIgnore]
        public int[][] Sets => [.. Enumerable.Range(0, 6).Select(set => set > 0 && set <= JsonSets.Count ? new[] { 0, JsonSets[set - 1][0], JsonSets[set - 1][1] } : new int[3])];

        /// <summary>
        /// Null when the match ended normally.
        /// </summary>
        [JsonPropertyName("special")]
        public Special? Special { get; set; }

        [JsonPropertyName("ballCount")]
        public int BallCount { get; set; }

        /// <summary>
        /// Kept as raw text so an absent value stays null; FirstPoint parses it only when read.
        /// </summary>
        [JsonPropertyName("firstPoint")]
        public string? JsonFirstPoint { get; set; }

        [JsonPropertyName("lastPoint")]
        public string? JsonLastPoint { get; set; }

        [JsonIgnore]
        public DateTime FirstPoint => DateTime.Parse(JsonFirstPoint!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        [JsonIgnore]
        public DateTime LastPoint => DateTime.Parse(JsonLastPoint!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }
}
