namespace ScoreboardConnectLib
{
    /// <summary>
    /// Thrown by workers. By default it is logged but not shown to the user, and Caption is empty
    /// unless set.
    /// </summary>
    public class WorkerException : Exception
    {
        /// <summary>
        /// Tells the app to notify the user that an error occurred
        /// </summary>
        public bool NotifyUser { get; init; } = false;

        /// <summary>
        /// Tells the app to log the exception
        /// </summary>
        public bool LogException { get; init; } = true;

        /// <summary>
        /// The title that should be used for any user notifications
        /// </summary>
        public string Caption { get; init; } = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        public WorkerException(string message) : base(message) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public WorkerException(string message, Exception innerException) : base(message, innerException) { }
    }
}
