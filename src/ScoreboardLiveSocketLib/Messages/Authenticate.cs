/*
 * Message whose payload holds a socket token under the key socketToken; MESSAGEID is the type
 * string used in the transport container.
 */
using System.Text.Json.Serialization;

namespace ScoreboardLiveSocketLib.Messages
{
    public class Authenticate : Message
    {
        public const string MESSAGEID = "Authenticate";

        [JsonIgnore]
        public override string MessageID => MESSAGEID;

        [JsonPropertyName("socketToken")]
        public string? SocketToken { get; set; }

        public override string ToString()
        {
            return MessageID;
        }
    }
}
