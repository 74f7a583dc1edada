/*
 * Message whose payload holds one success flag; Message.Deserialize builds it when the container
 * type equals MESSAGEID.
 */
using System.Text.Json.Serialization;

namespace ScoreboardLiveSocketLib.Messages
{
    public class AuthenticationResult : Message
    {
        public const string MESSAGEID = "AuthenticationResult";

        [JsonIgnore]
        public override string MessageID => MESSAGEID;

        [JsonPropertyName("success")]
        public bool Success { get; set; }

        public override string ToString()
        {
            return MessageID;
        }
    }
}
