/*
 * Defines the wire format for every socket message. The subclass's properties are serialized to
 * JSON, and that JSON string is placed in the payload field of an outer object that also holds the
 * type identifier and, when a Device is set, an HMAC. Deserialize reverses this: it reads the
 * outer object, picks the subclass from the type string and parses the payload with it. The
 * JsonIgnore properties stay out of the payload. Hmac and PayloadRaw are filled only by
 * Deserialize, from the outer object.
 */
using ScoreboardLiveApi;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScoreboardLiveSocketLib.Messages
{
    public abstract class Message
    {
        [JsonIgnore]
        public abstract string MessageID { get; }

        [JsonIgnore]
        public string? Hmac { get; protected set; }
        [JsonIgnore]
        public string? PayloadRaw { get; protected set; }
        [JsonIgnore]
        public Device? Device { get; set; }

        public string ToJson()
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
            // Serialize<object> writes the properties of the runtime subclass, not only those of
            // Message, and enums are written as camelCase names. The result is later nested as a
            // string, so it appears escaped in the final output.
            string payload = JsonSerializer.Serialize<object>(this, options);

            if (Device != null)
            {
                // ApiHelper.CalculateHMAC takes the Device and this exact payload string, so any
                // change in how the payload serializes changes the HMAC.
                string hmac = ApiHelper.CalculateHMAC(Device, payload);

                TransportContainerAuth container = new()
                {
                    MessageType = MessageID,
                    Payload = payload,
                    Hmac = hmac
                };

                return JsonSerializer.Serialize(container, options);
            }
            else
            {
                // Without a Device the container is written with no hmac field at all.
                TransportContainer container = new()
                {
                    MessageType = MessageID,
                    Payload = payload,
                };

                return JsonSerializer.Serialize(container, options);
            }
        }

        public static Message? Deserialize(string data)
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));

            // The outer object is read as the signed variant so that both signed and unsigned
            // containers parse; a missing hmac leaves Hmac null.
            var container = System.Text.Json.JsonSerializer.Deserialize<TransportContainerAuth>(data);
            // A missing payload throws instead of returning null, so the client's receive loop
            // treats it as an error, not as an unknown message.
            if (container == null || container.Payload == null)
            {
                throw new Exception("Invalid data when deserializing");
            }

            Message? message = null;
            // A type not listed here, including a null type, leaves message null, which the client
            // reports as an unknown message.
            switch (container.MessageType)
            {
                case Ping.MESSAGEID:
                    message = System.Text.Json.JsonSerializer.Deserialize<Ping>(container.Payload, options);
                    break;
                case Pong.MESSAGEID:
                    message = System.Text.Json.JsonSerializer.Deserialize<Pong>(container.Payload, options);
                    break;
                case Authenticate.MESSAGEID:
                    message = System.Text.Json.JsonSerializer.Deserialize<Authenticate>(container.Payload, options);
                    break;
                case AuthenticationResult.MESSAGEID:
                    message = System.Text.Json.JsonSerializer.Deserialize<AuthenticationResult>(container.Payload, options);
                    break;
                case CheckCredentials.MESSAGEID:
                    message = System.Text.Json.JsonSerializer.Deserialize<CheckCredentials>(container.Payload, options);
                    break;
                case MatchUpdate.MESSAGEID:
                    message = System.Text.Json.JsonSerializer.Deserialize<MatchUpdate>(container.Payload, options);
                    break;
            }

            if (message != null)
            {
                // Keeps the payload text exactly as received, along with its HMAC; both are
                // JsonIgnore, so serializing the message again leaves them out.
                message.PayloadRaw = container.Payload;
                message.Hmac = container.Hmac;
            }

            return message;
        }

        /// <summary>
        /// The outer object; payload holds the inner JSON as a string, not as a nested object.
        /// </summary>
        private class TransportContainer
        {
            [JsonPropertyName("type")]
            public string? MessageType { get; set; }

            [JsonPropertyName("payload")]
            public string? Payload { get; set; }
        }

        private class TransportContainerAuth : TransportContainer
        {
            [JsonPropertyName("hmac")]
            public string? Hmac { get; set; }
        }
    }
}
