namespace ScoreboardConnectLib.Helpers
{
    /// <summary>
    /// Runs event handlers on the thread pool, logging what they throw instead of losing it
    /// </summary>
    public static class EventTaskRunner
    {
        public static void SafeRun(Action action, string name)
        {
            // The synchronous action is wrapped so both overloads share the same logging.
            SafeRun(() =>
            {
                action();
                return Task.CompletedTask;
            }, name);
        }

        public static void SafeRun(Func<Task> action, string name)
        {
            // The task is not returned, so the caller cannot await it. A failure is logged only as
            // "<name> failed".
            Task.Run(async () =>
            {
                try
                {
                    await action();
                }
                catch (Exception e)
                {
                    ConnectLogger.Singleton.Error($"{name} failed", e);
                }
            });
        }
    }
}
