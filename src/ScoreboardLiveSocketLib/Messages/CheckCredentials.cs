/*
 * Payload-free message: every inherited property is JsonIgnore, so its payload serializes as an
 * empty JSON object.
 */
using System.Text.Json.Serialization;

namespace ScoreboardLiveSocketLib.Messages
{
    public class CheckCredentials : Message
    {
        public const string MESSAGEID = "CheckCredentials";

        [JsonIgnore]
        public override string MessageID => MESSAGEID;
    }
}
