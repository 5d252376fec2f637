/*
 * Runs SmbGetterArm end to end against the OrchestratorStub server. One test goes through Run with
 * a cancellation token and checks every effect of a run; the other goes through ArmEntryPoint.Main
 * and checks its exit code on failure.
 */
using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Tests
{
    public class ArmTests
    {
        [Fact]
        public async Task RunTransfersAnnouncesDeletesAndReports()
        {
            await using var ork = await Orchestrator.Start(share => new
            {
                smbSharePath = share,
                destinationBucketName = "inbox",
                messageToOrkTopic = "files",
                deleteSourceFilesAfterTransfer = true
            });
            var files = new Dictionary<string, string> { ["a.csv"] = "1;2", ["b.txt"] = "text" };
            foreach (var file in files) ork.Write(file.Key, file.Value);
            using var stop = new CancellationTokenSource();

            var run = new Arms.SmbGetter.SmbGetterArm().Run(ork.Arm(), stop.Token);
            // Polls for up to 30 s (300 × 100 ms) until both uploads are in. Run sees the token
            // only at its wait, so the rest of that run (messages, deletions, state and heartbeat)
            // finishes before the awaited result.
            for (var i = 0; i < 300 && ork.Bucket("inbox").Length < 2; i++) await Task.Delay(100);
            stop.Cancel();

            Assert.Equal(0, await run);
            foreach (var file in files)
            {
                Assert.Equal(file.Value, ork.Read($"buckets/inbox/{file.Key}"));
                Assert.Contains($"\"FileName\":\"{file.Key}\"", ork.Read("topics/files.jsonl"));
                Assert.False(File.Exists(Path.Combine(ork.Share, file.Key)));
            }
            Assert.Contains("lastExecution", ork.Read("arms/arm.state.json"));
            Assert.Contains("\"messagesSent\":2", ork.Read("heartbeats.jsonl"));
        }

        [Fact]
        public async Task MainRefusesARejectedConfigurationAndAWrongKey()
        {
            // Nothing stops a file from being transferred again.
            await using var ork = await Orchestrator.Start(share => new { smbSharePath = share, destinationBucketName = "inbox" });
            Environment.SetEnvironmentVariable("ArmId", "arm");
            // Main reads these process-wide variables. Key "key" passes the server's check and
            // reaches the configuration check, while "wrong" gets 401, which makes the config
            // request throw.
            Environment.SetEnvironmentVariable("OrchestratorApiBaseUrl", ork.App.Urls.First());

            foreach (var apiKey in new[] { "key", "wrong" })
            {
                Environment.SetEnvironmentVariable("ApiKey", apiKey);
                Assert.Equal(1, await ArmEntryPoint<Arms.SmbGetter.SmbGetterArm>.Main(Array.Empty<string>()));
            }
        }
    }
}
