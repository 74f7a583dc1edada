/*
 * Turns VISUALXML documents from TP's network service into a Tournament. IsVisualXMLReply checks
 * that a document is a successful reply to a given action before it is parsed. ParseTournamentInfo
 * indexes clubs, players, entries and officials by ID, then resolves the ID references of matches
 * through those maps, so an unknown reference becomes null or an empty club rather than an error.
 * Numeric attributes go through Int, and parsing runs on the thread pool.
 */
using System.Xml;
using TP.Data;

namespace TP.VisualXML
{
    /// <summary>
    /// Reads the VISUALXML documents of TP's network service
    /// </summary>
    public static class Parser
    {
        public const string SENDTOURNAMENTINFO = "SENDTOURNAMENTINFO";
        public const string SENDUPDATE = "SENDUPDATE";

        /// <summary>
        /// True for a successful REPLY to the action
        /// </summary>
        public static bool IsVisualXMLReply(XmlDocument xml, string action)
        {
            var root = xml.DocumentElement;
            // All four must hold: root named VISUALXML, ACTION "REPLY", REPLYTO equal to the
            // action, and RESULT exactly "1".
            return root?.Name == "VISUALXML" && root.GetAttribute("ACTION") == "REPLY" && root.GetAttribute("REPLYTO") == action && root.GetAttribute("RESULT") == "1";
        }

        public static Task<Tournament> ParseTournamentInfo(XmlDocument xml)
        {
            // Parsing runs off the caller's thread, and its exceptions surface when the task is
            // awaited.
            return Task.Run(() =>
            {
                // The indexer takes the first child element named TOURNAMENT; without one, the
                // whole parse fails with FormatException.
                XmlElement tournament = xml.DocumentElement?["TOURNAMENT"] ?? throw new FormatException("The reply holds no TOURNAMENT");
                // GetElementsByTagName searches all descendants of TOURNAMENT, not only its direct
                // children.
                IEnumerable<XmlElement> All(string name) => tournament.GetElementsByTagName(name).Cast<XmlElement>();

                // ToDictionary throws on a repeated ID, so two clubs with the same ID fail the
                // whole parse; two clubs without an ID both read 0 and collide the same way.
                var clubs = All("CLUB").ToDictionary(c => Int(c, "ID"), c => c.GetAttribute("NAME"));
                // A player whose CLUBID is absent or unknown gets an empty club name.
                var players = All("PLAYER").ToDictionary(p => Int(p, "ID"), p => new Player()
                {
                    FirstName = p.GetAttribute("FIRSTNAME"),
                    LastName = p.GetAttribute("LASTNAME"),
                    Club = clubs.GetValueOrDefault(Int(p, "CLUBID"), string.Empty),
                    Country = p.GetAttribute("COUNTRY")
                });
                // An absent PLAYER2ID reads 0, which leaves Player2 null unless some player has ID
                // 0.
                var entries = All("ENTRY").ToDictionary(e => Int(e, "ID"), e => new Entry() { Player1 = players.GetValueOrDefault(Int(e, "PLAYER1ID")), Player2 = players.GetValueOrDefault(Int(e, "PLAYER2ID")) });
                var officials = All("OFFICIAL").ToDictionary(o => Int(o, "ID"), o => new Official() { FirstName = o.GetAttribute("FIRSTNAME"), LastName = o.GetAttribute("LASTNAME"), Country = o.GetAttribute("COUNTRY") });

                return new Tournament()
                {
                    TournamentSettings = new() { TournamentName = tournament.GetAttribute("NAME") },
                    Events = [.. All("EVENT").Select(e => new Event() { ID = Int(e, "ID"), Name = e.GetAttribute("NAME"), Gender = e.GetAttribute("GENDER"), Doubles = e.GetAttribute("TYPE") == "doubles" })],
                    Draws = [.. All("DRAW").Select(d => new Draw() { ID = Int(d, "ID"), EventID = Int(d, "EVENTID"), Name = d.GetAttribute("NAME") })],
                    Courts = [.. All("COURT").Select(c => new Court() { ID = Int(c, "ID"), Name = c.GetAttribute("NAME"), TpMatchID = Int(c, "MATCHID") })],
                    Matches = [.. All("MATCH").Select(m =>
                    {
                        Match match = new()
                        {
                            ID = Int(m, "ID"),
                            DrawID = Int(m, "DRAWID"),
                            Entries = (entries.GetValueOrDefault(Int(m, "ENTRY1ID")), entries.GetValueOrDefault(Int(m, "ENTRY2ID"))),
                            Umpire = officials.GetValueOrDefault(Int(m, "UMPIREID")),
                            ServiceJudge = officials.GetValueOrDefault(Int(m, "SERVICEJUDGEID")),
                            Winner = (PlayerMatchData.Winners)Int(m, "WINNER"),
                            ScoreStatus = (PlayerMatchData.ScoreStatusValue)Int(m, "SCORESTATUS"),
                            Shuttles = Int(m, "SHUTTLES"),
                            Duration = Int(m, "DURATION")
                        };
                        // Sets are numbered by document order, starting at 1; a sixth SET element
                        // makes SetScore throw and fails the parse.
                        int set = 1;
                        foreach (XmlElement s in m.GetElementsByTagName("SET"))
                        {
                            match.SetScore(set, 1, Int(s, "T1"));
                            // set++ is applied after team 2, so both teams share one set number.
                            // For example, <SET T1="21" T2="15"/><SET T1="18" T2="21"/> stores 21
                            // and 15 in set 1, then 18 and 21 in set 2.
                            match.SetScore(set++, 2, Int(s, "T2"));
                        }
                        return match;
                    })]
                };
            });
        }

        // An absent attribute reads 0
        private static int Int(XmlElement element, string attribute)
        {
            // "7" gives 7, while an absent attribute, "x" or a number too large for int all give
            // 0.
            return int.TryParse(element.GetAttribute(attribute), out int value) ? value : 0;
        }
    }
}
