/*
 * Base for components that report a connection status and errors to a shared WorkerManager. When a
 * subclass assigns Status, StatusChanged is raised only if the value differs. StatusChanged and
 * WorkerError are both raised on thread-pool tasks, so the setter and OnWorkerError return without
 * waiting for handlers, and handlers may overlap.
 */
namespace ScoreboardConnectLib
{
    public abstract class Worker
    {
        public enum WorkerStatus
        {
            Disconnected,
            Pending,
            Connected
        }

        protected Worker(WorkerStatus status, WorkerManager manager)
        {
            this.status = status;
            this.manager = manager;
        }

        private WorkerStatus status;
        public WorkerManager Manager => this.manager;

        private readonly WorkerManager manager;


        public event EventHandler<WorkerStatus>? StatusChanged;
        public WorkerStatus Status
        {
            get
            {
                return this.status;
            }
            protected set
            {
                // Assigning the current value again raises no event.
                if (this.status == value)
                    return;
                this.status = value;

                OnStatusChanged(status);
            }
        }

        private void OnStatusChanged(WorkerStatus status)
        {
            Task.Run(() => StatusChanged?.Invoke(this, Status)); // the current status: these tasks may run out of order
        }

        public event EventHandler<WorkerException>? WorkerError;

        protected void OnWorkerError(WorkerException e)
        {
            Task.Run(() => WorkerError?.Invoke(this, e));
        }
    }
}
