/*
 * Builds the program's workers around one shared WorkerManager. Every worker gets that manager, so
 * workers can look each other up by type and report status and errors to the same place. The
 * constructor fixes the order in which the workers are created.
 */
using ScoreboardConnectLib.Workers;

namespace ScoreboardConnectLib
{
    public class WorkerFactory
    {
        public WorkerManager Manager { get; private set; }
        public ConfigurationHandler ConfigurationHandler { get; private set; }
        public ScoreboardWebsocketCommunicator WebsocketCommunicator { get; private set; }
        public ScoreboardApiCommunicator ApiCommunicator { get; private set; }
        public TournamentPlannerNetworkCommunicator TournamentPlannerCommunicator { get; private set; }
        public TournamentTVCommunicator TournamentTVCommunicator { get; private set; }
        public CourtSyncHandler CourtSyncHandler { get; private set; }
        public CourtMatchAssignmentHandler CourtMatchAssignmentHandler { get; private set; }
        public CourtCorrelator CourtCorrelator { get; private set; }
        public MatchUpdateHandler MatchUpdateHandler { get; private set; }
        public AutoPoller AutoPoller { get; private set; }

        public WorkerFactory()
        {
            Manager = new WorkerManager();

            this.ConfigurationHandler = new ConfigurationHandler(Manager);
            this.WebsocketCommunicator = new ScoreboardWebsocketCommunicator(Manager);
            this.ApiCommunicator = new ScoreboardApiCommunicator(Manager);
            this.TournamentPlannerCommunicator = new TournamentPlannerNetworkCommunicator(Manager);
            this.TournamentTVCommunicator = new TournamentTVCommunicator(Manager);
            this.CourtSyncHandler = new CourtSyncHandler(Manager);
            this.CourtMatchAssignmentHandler = new CourtMatchAssignmentHandler(Manager);
            // Passing null makes CourtCorrelator match Scoreboard courts by CourtID alone.
            this.CourtCorrelator = new CourtCorrelator(Manager, null);
            this.MatchUpdateHandler = new MatchUpdateHandler(Manager);
            // AutoPoller is created after TournamentPlannerCommunicator because its constructor
            // subscribes to that type's status. The manager re-checks type-specific subscriptions
            // when a status changes, but not when a worker registers.
            this.AutoPoller = new AutoPoller(Manager);
        }
    }
}
