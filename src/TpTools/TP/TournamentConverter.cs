namespace TP
{
    /// <summary>
    /// Turns TP's matches into ScoreboardLive's
    /// </summary>
    public class TournamentConverter(TournamentConverter.ConvertOptions options)
    {
        public class ConvertOptions
        {
            /// <summary>
            /// The ScoreboardLive address, under which the flags are
            /// </summary>
            public string BaseUrl { get; set; } = string.Empty;
            public bool ShowCountryFlag { get; set; }
            public bool UseCountryInsteadOfClub { get; set; }
        }

        /// <summary>
        /// The tag that finds a TP match again on ScoreboardLive: {tpMatchID}-{sbTournamentID}-{eventID}-{drawID}
        /// </summary>
        public static string CreateMatchTag(ScoreboardLiveApi.Tournament sbTournament, Match match, Event tpEvent, Draw draw)
        {
            // For example, match 12, tournament 3, event 4 and draw 5 give "12-3-4-5".
            return $"{match.ID}-{sbTournament.TournamentID}-{tpEvent.ID}-{draw.ID}";
        }

        /// <summary>
        /// The TP match ID of a tag; throws when the tag holds none
        /// </summary>
        public static int ExtractMatchIDFromTag(string tag)
        {
            // Only the text before the first '-' is read, so "12-3-4-5" gives 12. A tag with no
            // '-' makes the range throw, and non-numeric text throws FormatException.
            return int.Parse(tag[..tag.IndexOf('-')]);
        }

        /// <summary>
        /// ms, ws, md, wd or xd (boys count as men, girls as women)
        /// </summary>
        public static string CreateMatchCategoryString(Event tpEvent)
        {
            // Gender is matched exactly and case-sensitively. "mixed" and any unknown value give
            // "x", so a mixed singles event becomes "xs".
            string gender = tpEvent.Gender switch
            {
                "men" or "boys" => "m",
                "women" or "girls" => "w",
                _ => "x"
            };
            return gender + (tpEvent.Doubles ? "d" : "s");
        }

        /// <summary>
        /// Only category, names, teams, officials and logos are filled. Tag, IDs, status and scores
        /// keep their defaults.
        /// </summary>
        public ScoreboardLiveApi.MatchExtended ConvertMatch(Match match, string category)
        {
            var (team1P1Name, team1P1Team, team1P2Name, team1P2Team) = ConvertEntry(match.Entries.Item1);
            var (team2P1Name, team2P1Team, team2P2Name, team2P2Team) = ConvertEntry(match.Entries.Item2);

            return new ScoreboardLiveApi.MatchExtended()
            {
                Category = category,
                Team1Player1Name = team1P1Name,
                Team1Player1Team = team1P1Team,
                Team1Player2Name = team1P2Name,
                Team1Player2Team = team1P2Team,
                Team2Player1Name = team2P1Name,
                Team2Player1Team = team2P1Team,
                Team2Player2Name = team2P2Name,
                Team2Player2Team = team2P2Team,
                Umpire = match.Umpire == null ? string.Empty : MakeOfficialString(match.Umpire),
                ServiceJudge = match.ServiceJudge == null ? string.Empty : MakeOfficialString(match.ServiceJudge),
                Logo1 = MakeLogoString(match.Entries.Item1),
                Logo2 = MakeLogoString(match.Entries.Item2)
            };
        }

        /// <summary>
        /// (player 1 name, player 1 team, player 2 name, player 2 team); empty where there is no player
        /// </summary>
        public (string, string, string, string) ConvertEntry(Entry? entry)
        {
            return (MakeName(entry?.Player1), MakeTeam(entry?.Player1), MakeName(entry?.Player2), MakeTeam(entry?.Player2));
        }

        public string MakeOfficialString(Official official)
        {
            // This gives "First Last". Country is not used.
            return $"{official.FirstName} {official.LastName}";
        }

        /// <summary>
        /// The flag of the entry's country when flags are shown, else empty
        /// </summary>
        public string MakeLogoString(Entry? entry)
        {
            // The flag follows player 1's country only.
            string? country = entry?.Player1?.Country;
            if (!options.ShowCountryFlag || string.IsNullOrEmpty(country))
                return string.Empty;

            // For example, BaseUrl "B/" and country "DEN" give "B/flags/den.png".
            return $"{options.BaseUrl.TrimEnd('/')}/flags/{country.ToLowerInvariant()}.png";
        }

        private static string MakeName(Player? player)
        {
            // A player with empty names still gives a single space.
            return player == null ? string.Empty : $"{player.FirstName} {player.LastName}";
        }

        private string MakeTeam(Player? player)
        {
            if (player == null)
                return string.Empty;

            // Club is the fallback when countries are not used or the country is empty.
            return options.UseCountryInsteadOfClub && !string.IsNullOrEmpty(player.Country) ? player.Country : player.Club;
        }
    }
}
