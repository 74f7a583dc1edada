/*
 * Writes timestamped lines to the console through one shared instance; the overloads only pick a
 * level and pass an optional exception, whose message is appended in parentheses.
 */
namespace ScoreboardConnectLib.Helpers
{
    /// <summary>
    /// The program's log: each entry is one console line
    /// </summary>
    public class ConnectLogger
    {
        public enum LogLevels
        {
            Verbose,
            Info,
            /// <summary>
            /// Information is an alias with the same underlying value as Info.
            /// </summary>
            Information = Info,
            Warning,
            Error
        }

        public static ConnectLogger Singleton { get; } = new();

        public void Log(LogLevels level, string message, Exception? exception = null)
        {
            // Uses the local time, e.g. "14:03:07.125 Error upload failed (timed out)", where the
            // part in parentheses is the exception message.
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}{(exception == null ? string.Empty : $" ({exception.Message})")}");
        }

        public void Verbose(string message) => Log(LogLevels.Verbose, message);
        public void Warning(string message) => Log(LogLevels.Warning, message);
        public void Error(string message) => Log(LogLevels.Error, message);
        public void Error(string message, Exception exception) => Log(LogLevels.Error, message, exception);
        /// <summary>
        /// The exception's own message becomes the text, and only the inner exception's message, if
        /// there is one, goes in parentheses.
        /// </summary>
        public void Error(Exception exception) => Log(LogLevels.Error, exception.Message, exception.InnerException);
    }
}
