/*
 * Exception that keeps the raw text of a message whose type Message.Deserialize did not recognize.
 */
namespace ScoreboardLiveSocketLib.Exceptions
{
    public class UnknownMessageException : Exception
    {
        public string RawData { get; private set; }

        public UnknownMessageException(string exceptionText, string rawData) : base(exceptionText)
        {
            RawData = rawData;
        }
    }
}
