/*
 * Holds one value under a lock and calls the registered observers with each new value; observers
 * run on the setter's thread and outside the lock, so they may read or set the value again without
 * deadlocking.
 */
namespace ScoreboardConnectLib.Helpers
{
    /// <summary>
    /// A value whose observers are told when it changes
    /// </summary>
    public class LiveData<T>(T initial)
    {
        private readonly object m_lock = new();
        private readonly List<Action<T>> m_observers = [];
        private T m_value = initial;

        /// <summary>
        /// False until a value is set
        /// </summary>
        public bool IsInitialized { get; private set; }

        public T Value
        {
            get
            {
                lock (m_lock)
                    return m_value;
            }
            set
            {
                bool changed;
                Action<T>[] observers;
                lock (m_lock)
                {
                    // Uses default equality, so for a reference type such as a dictionary,
                    // assigning the same instance again notifies nobody, even if its contents were
                    // changed.
                    changed = !EqualityComparer<T>.Default.Equals(m_value, value);
                    m_value = value;
                    IsInitialized = true;
                    // The copy lets observers be added during notification without altering the
                    // list being walked.
                    observers = [.. m_observers];
                }

                if (changed)
                    foreach (var observer in observers)
                        observer(value);
            }
        }

        public void Observe(Action<T> observer, bool notifyNow)
        {
            T value;
            lock (m_lock)
            {
                m_observers.Add(observer);
                value = m_value;
            }

            // With notifyNow, the observer receives the value held at registration, which may
            // still be the initial one.
            if (notifyNow)
                observer(value);
        }
    }
}
