/*
 * Holds shared settings as LiveData values: URL, tournament ID, device, court setup map and two
 * display flags. It starts Connected and registers itself, so it does not pull a group's combined
 * status down.
 */
using ScoreboardConnectLib.Helpers;
using ScoreboardLiveApi;
using System;
using System.Collections.Generic;

namespace ScoreboardConnectLib.Workers
{
    public class ConfigurationHandler : Worker
    {
        public LiveData<string> URL { get; private set; } = new LiveData<string>(String.Empty);
        public LiveData<int> TournamentID { get; private set; } = new LiveData<int>(0);
        public LiveData<Device?> Device { get; private set; } = new LiveData<Device?>(null);

        public LiveData<Dictionary<int, int>> CurrentCourtSetup { get; private set; } = new LiveData<Dictionary<int, int>>([]);
        public LiveData<bool> ShowCountryFlags { get; private set; } = new LiveData<bool>(false);
        public LiveData<bool> UseCountryInsteadOfClub { get; private set; } = new LiveData<bool>(false);

        public ConfigurationHandler(WorkerManager manager) : base(WorkerStatus.Connected, manager)
        {
            manager.RegisterWorker(this);
        }
    }
}
