/*
 * Payload-free message with the type string Ping, which Message.Deserialize maps to this class;
 * ToString returns that identifier.
 */
using System.Text.Json.Serialization;

namespace ScoreboardLiveSocketLib.Messages
{
    public class Ping : Message
    {
        public const string MESSAGEID = "Ping";

        [JsonIgnore]
        public override string MessageID => MESSAGEID;

        public override string ToString()
        {
            return MessageID;
        }
    }
}
