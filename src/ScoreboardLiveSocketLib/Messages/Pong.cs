/*
 * Payload-free message with the type string Pong; every inherited property is JsonIgnore, so its
 * payload serializes as an empty object.
 */
using ScoreboardLiveApi;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScoreboardLiveSocketLib.Messages
{
    public class Pong : Message
    {
        public const string MESSAGEID = "Pong";

        [JsonIgnore]
        public override string MessageID => MESSAGEID;

        public override string ToString()
        {
            return MessageID;
        }
    }
}
