/*
 * Bundles the device, API client, tournament, unit and socket URL of one ScoreboardLive
 * connection; the required init members must all be given when it is created and cannot change
 * afterwards.
 */
using ScoreboardLiveApi;

namespace ScoreboardConnectLib.Helpers
{
    /// <summary>
    /// A working connection to ScoreboardLive
    /// </summary>
    public class ScoreboardSetup
    {
        public required Device Device { get; init; }
        public required ApiHelper Helper { get; init; }
        public required Tournament Tournament { get; init; }
        public required Unit Unit { get; init; }
        public required string SocketUrl { get; init; }
    }
}
