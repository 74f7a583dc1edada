/*
 * Message carrying a MatchExtended under the key match; Message.Deserialize builds it when the
 * container type equals MESSAGEID.
 */
using System.Text.Json.Serialization;
using ScoreboardLiveApi;

namespace ScoreboardLiveSocketLib.Messages
{
    public class MatchUpdate : Message
    {
        public const string MESSAGEID = "MatchUpdate";

        [JsonIgnore]
        public override string MessageID => MESSAGEID;

        [JsonPropertyName("match")]
        public MatchExtended? Match { get; set; }

        public override string ToString()
        {
            return MessageID;
        }
    }
}
