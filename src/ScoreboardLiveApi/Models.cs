/*
 * JSON models for ScoreboardLive devices, units, tournaments, venues and courts; Device and Court
 * offer copies so that a caller can keep a snapshot that later edits to the original do not touch.
 */
using System.Text.Json.Serialization;

namespace ScoreboardLiveApi
{
    /// <summary>
    /// A registered device: its activation code, its unit and the secret token issued with it
    /// </summary>
    public class Device
    {
        [JsonPropertyName("deviceCode")]
        public string DeviceCode { get; set; } = string.Empty;

        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        [JsonPropertyName("unitId")]
        public int UnitID { get; set; }

        public Device DeepCopy()
        {
            // MemberwiseClone copies the three fields; the two strings are immutable and UnitID is
            // a value, so the copy shares nothing that can change.
            return (Device)MemberwiseClone();
        }
    }

    public class Unit
    {
        [JsonPropertyName("unitId")]
        public int UnitID { get; set; }
    }

    public class Tournament
    {
        [JsonPropertyName("tournamentId")]
        public int TournamentID { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }

    public class Venue
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }

    public class Court
    {
        [JsonPropertyName("courtId")]
        public int CourtID { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The match on the court, 0 when the court is free
        /// </summary>
        [JsonPropertyName("matchId")]
        public int MatchID { get; set; }

        /// <summary>
        /// Null when the court has no venue.
        /// </summary>
        [JsonPropertyName("venue")]
        public Venue? Venue { get; set; }

        public Court DeepCopy()
        {
            Court copy = (Court)MemberwiseClone();
            // The venue is rebuilt because MemberwiseClone would share its reference; Name is its
            // only field.
            copy.Venue = Venue == null ? null : new Venue() { Name = Venue.Name };
            return copy;
        }
    }
}
