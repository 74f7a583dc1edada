using Microsoft.AspNetCore.Builder;
using ScoreboardLiveApi;

namespace BackEnd.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ in-process on loopback
    /// </summary>
    public static class StandIns
    {
        public static Device SampleDevice => new() { DeviceCode = "SAMPLE-DEVICE", UnitID = 1, Token = "sample-device-token" };

        public static async Task<(WebApplication server, string url)> StartScoreboardServer()
        {
            // Port 0 lets the system pick a free port; Urls is read after StartAsync so it holds
            // the address actually bound.
            var server = ScoreboardLiveServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
            await server.StartAsync();
            return (server, server.Urls.First());
        }

        public static Task Eventually(Func<bool> condition) => Eventually(() => Task.FromResult(condition()));

        /// <summary>
        /// Waits until the condition holds, failing after ten seconds
        /// </summary>
        public static async Task Eventually(Func<Task<bool>> condition)
        {
            // Checks before each 100 ms delay, so a condition that already holds returns at once.
            for (var end = DateTime.Now.AddSeconds(10); !await condition(); await Task.Delay(100))
                Assert.True(DateTime.Now < end, "condition not met in time");
        }
    }
}
