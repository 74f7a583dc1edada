using ScoreboardConnectLib.Helpers;
using static ScoreboardConnectLib.Worker;

namespace ScoreboardConnectLib
{
    /// <summary>
    /// Keeps one worker per type and its last known status. It also tells subscribers when the
    /// combined status of a group changes.
    /// </summary>
    public class WorkerManager
    {

        /// <summary>
        /// Rigister a single worker instance
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="worker"></param>
        public void RegisterWorker<T>(T worker) where T : Worker
        {
            // Error forwarding is attached even when the type is already registered. Only the
            // first instance of a type is tracked for status.
            this.RegisterWorkerStatus(worker);
            this.RegisterWorkerErrors(worker);
        }


        private readonly object _error_lock = new();
        private readonly List<ErrorSubscription> _error_subscriptions = [];

        /// <summary>
        /// Registers a single worker instance to have its error events forwarded to all error subscriptions.
        /// </summary>
        /// <param name="worker">The worker instance to monitor for error events.</param>
        public void RegisterWorkerErrors(Worker worker)
        {
            worker.WorkerError += (sender, e) =>
            {
                OnWorkerError(worker, e);
            };
        }


        /// <summary>
        /// Subscribe to worker error events.
        /// </summary>
        /// <param name="callback"></param>
        /// <returns></returns>
        public WorkerSubscription SubscribeToErrors(Action<Worker, WorkerException> callback)
        {
            var subscription = new ErrorSubscription
            {
                Callback = callback
            };

            lock (_error_lock)
            {
                _error_subscriptions.Add(subscription);
            }

            return new WorkerSubscription(
                unsubscribe: () =>
                {
                    lock (_error_lock)
                        _error_subscriptions.Remove(subscription);
                },
                parentManager: this
            );
        }

        /// <summary>
        /// Method to handle worker error events.
        /// Notifies both registered subscribers AND the logger, so we don't need to manually log errors.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="exception"></param>
        private void OnWorkerError(Worker sender, WorkerException exception)
        {
            // Notify error subscribers
            List<ErrorSubscription> subscriptions = [];
            lock (_error_lock)
                subscriptions.AddRange(_error_subscriptions);

            // Subscribers are copied under the lock first, so unsubscribing during dispatch does
            // not disturb this loop. They are called in order on one pool task.
            Task.Run(() =>
            {
                foreach (var sub in subscriptions)
                    sub.Callback(sender, exception);
            });

            // Log exceptions
            if (exception.LogException)
            {
                // Logging does not depend on whether anyone has subscribed.
                ConnectLogger.Singleton.Error(exception);
            }
        }

        /// <summary>
        /// Register a Worker.
        /// </summary>
        public void RegisterWorkerStatus<T>(T worker) where T : Worker
        {
            // Workers are keyed by the compile-time T, while status changes are keyed by the
            // runtime type. The two agree when a worker registers itself as its own class.
            Type type = typeof(T);

            List<Subscription> affected;
            lock (_worker_lock)
            {
                // A second registration of the same type is ignored, and the first instance stays.
                if (_workers.ContainsKey(type))
                    return; // Already registered

                _workers[type] = worker;
                _workerStatuses[type] = worker.Status;

                worker.StatusChanged += OnWorkerStatusChanged;

                // Find subs affected by this new registration
                affected = [.. _subscriptions.Where(s => s.AllWorkers)];
            }

            // Subscriptions are evaluated after the lock is released, and their callbacks run on
            // this thread.
            foreach (var sub in affected)
                EvaluateSubscription(sub);
        }

        /// <summary>
        /// Subscribe to a group of Worker types.
        /// </summary>
        /// <param name="workerTypes"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public WorkerSubscription Subscribe(Type[] workerTypes, Action<Worker.WorkerStatus> callback)
        {
            // Types are checked before anything is stored, so a bad list leaves no subscription
            // behind.
            if (workerTypes.Any(t => !typeof(Worker).IsAssignableFrom(t)))
                throw new ArgumentException("All provided types must inherit from Worker.");

            var subscription = new Subscription
            {
                WorkerTypes = workerTypes,
                Callback = callback,
                LastStatus = null,
                AllWorkers = false
            };

            lock (_worker_lock)
            {
                _subscriptions.Add(subscription);
            }

            // LastStatus starts as null, so the callback always fires once here, synchronously,
            // with the current group status.
            EvaluateSubscription(subscription);

            return new WorkerSubscription(
                unsubscribe: () =>
                {
                    lock (_worker_lock)
                        _subscriptions.Remove(subscription);
                },
                parentManager: this
            );
        }

        /// <summary>
        /// Subscribe to all worker status changes, not just a single group.
        /// </summary>
        /// <param name="callback"></param>
        /// <returns></returns>
        public WorkerSubscription SubscribeToAll(Action<Worker.WorkerStatus> callback)
        {
            var subscription = new Subscription
            {
                WorkerTypes = [], // Not used in AllWorkers mode
                Callback = callback,
                LastStatus = null,
                AllWorkers = true
            };

            lock (_worker_lock)
            {
                _subscriptions.Add(subscription);
            }

            // With no workers registered, the status list is empty and the result is Connected.
            EvaluateSubscription(subscription);

            return new WorkerSubscription(
                unsubscribe: () =>
                {
                    lock (_worker_lock)
                        _subscriptions.Remove(subscription);
                },
                parentManager: this
            );
        }

        /// <summary>
        /// Grabs the status of a group of Workers
        /// </summary>
        /// <param name="workerTypes"></param>
        /// <returns></returns>
        public Worker.WorkerStatus GetGroupStatus(Type[] workerTypes)
        {
            lock (_worker_lock)
                return CalculateGroupStatus([.. workerTypes.Select(t => _workerStatuses.TryGetValue(t, out var s) ? s : Worker.WorkerStatus.Disconnected)]);
        }

        /// <summary>
        /// Gets a Worker instance. This *can* be null.
        /// </summary>
        /// <param name="workerType"></param>
        /// <returns></returns>
        public Worker? GetWorkerInstance(Type workerType)
        {
            lock (_worker_lock)
            {
                _workers.TryGetValue(workerType, out var worker);
                return worker;
            }
        }

        /// <summary>
        /// Get a typed worker instance. This instance *can* be null.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T? GetWorkerInstance<T>() where T : Worker
        {
            lock (_worker_lock)
            {
                if (_workers.TryGetValue(typeof(T), out var worker))
                    return worker as T;
            }

            return null;
        }

        /// <summary>
        /// Get all worker instances
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Worker> GetAllWorkers()
        {
            lock (_worker_lock)
                return [.. _workers.Values];
        }


        /// <summary>
        /// Listens for individual Worker status changes.
        /// </summary>
        private void OnWorkerStatusChanged(object? sender, Worker.WorkerStatus newStatus)
        {
            Type type = (sender as Worker)?.GetType() ?? throw new ArgumentException("Sender must be a Worker instance.");

            List<Subscription> affected;
            lock (_worker_lock)
            {
                // Keyed by the sender's runtime type.
                _workerStatuses[type] = newStatus;

                // Find subs affected by this change
                affected = [.. _subscriptions.Where(s => s.AllWorkers || s.WorkerTypes.Contains(type))];
            }

            foreach (var sub in affected)
                EvaluateSubscription(sub);
        }

        /// <summary>
        /// Checks a subscription to see if a new status notification needs to be sent 
        /// </summary>
        /// <param name="sub"></param>
        private void EvaluateSubscription(Subscription sub)
        {
            WorkerStatus combinedStatus;
            bool changed = false;

            lock (_worker_lock)
            {
                // All-worker subscriptions use the types registered at the moment of evaluation.
                combinedStatus = CalculateGroupStatus([.. (sub.AllWorkers ? _workers.Keys.ToArray() : sub.WorkerTypes).Select(t => _workerStatuses.TryGetValue(t, out var s) ? s : Worker.WorkerStatus.Disconnected)]);

                // LastStatus is checked and set under the lock, so each combined change is
                // reported once. The callback runs outside the lock, so concurrent reports may
                // arrive in either order.
                if (combinedStatus != sub.LastStatus)
                {
                    sub.LastStatus = combinedStatus;
                    changed = true;
                }
            }

            if (changed)
                sub.Callback(combinedStatus);
        }

        /// <summary>
        /// Calculates the over all status of a group of Worker status's
        /// </summary>
        /// <param name="statuses"></param>
        /// <returns></returns>
        private static Worker.WorkerStatus CalculateGroupStatus(List<Worker.WorkerStatus> statuses)
        {
            // Disconnected outranks Pending, and Pending outranks Connected. For example,
            // [Connected, Pending] gives Pending, and [Pending, Disconnected] gives Disconnected.
            if (statuses.Any(s => s == Worker.WorkerStatus.Disconnected))
                return Worker.WorkerStatus.Disconnected;

            if (statuses.Any(s => s == Worker.WorkerStatus.Pending))
                return Worker.WorkerStatus.Pending;

            return Worker.WorkerStatus.Connected;
        }



        private class ErrorSubscription
        {
            public required Action<Worker, WorkerException> Callback { init; get; }
        }

        private class Subscription
        {
            public required Type[] WorkerTypes { init; get; }
            public required Action<Worker.WorkerStatus> Callback { init; get; }
            /// <summary>
            /// Null until the first evaluation, which is why that evaluation always notifies.
            /// </summary>
            public WorkerStatus? LastStatus;

            public bool AllWorkers; // Controls whether this subscription is type-specific
        }

        private readonly object _worker_lock = new();
        private readonly Dictionary<Type, Worker> _workers = [];
        private readonly Dictionary<Type, WorkerStatus> _workerStatuses = [];
        private readonly List<Subscription> _subscriptions = [];

        public class WorkerSubscription
        {
            private readonly Action _unsubscribe;
            private bool _active;

            public WorkerSubscription(Action unsubscribe, WorkerManager parentManager)
            {
                this.ParentManager = parentManager;
                _unsubscribe = unsubscribe;
                _active = true;
            }

            /// <summary>
            /// Gets the owning WorkerManager instance.
            /// </summary>
            public WorkerManager ParentManager { get; }

            public void Unsubscribe()
            {
                // A second call does nothing, so the removal runs at most once.
                if (_active)
                {
                    _unsubscribe();
                    _active = false;
                }
            }

            public bool IsActive => _active;
        }
    }
}
