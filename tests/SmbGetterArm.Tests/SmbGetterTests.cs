/*
 * Tests SmbGetter directly. Each test builds one from a SmbGetterConfig plus a client and
 * heartbeat tracker for the server's arm, then calls Execute for single runs. It checks buckets,
 * topics, the share and saved state on disk. config fills the two settings every test needs, then
 * applies the test's own changes.
 */
using Misadex.IntegrationHub.Arms.SmbGetter;
using Misadex.IntegrationHub.Models;

namespace Misadex.IntegrationHub.Tests
{
    public class SmbGetterTests
    {
        private static SmbGetterConfig config(string share, Action<SmbGetterConfig> set)
        {
            var config = new SmbGetterConfig { SmbSharePath = share, DestinationBucketName = "inbox" };
            set(config);
            return config;
        }

        private static SmbGetter getter(Orchestrator ork, Action<SmbGetterConfig> set)
        {
            var arm = ork.Arm();
            return new SmbGetter(config(ork.Share, set), new OrkApiClient(arm), new ArmHeartbeatTracker(arm));
        }

        [Fact]
        public async Task PatternsChooseEachMatchingFileOnce()
        {
            await using var ork = await Orchestrator.Start();
            foreach (var file in new[] { "a.txt", "b.csv", "c.log", "sub/d.csv" }) ork.Write(file, file);

            // Case-insensitive and not recursive: a.txt matches *.TXT, b.csv matches two patterns
            // yet is sent once, c.log matches none and sub/d.csv is not searched. Neither run
            // deletes or moves, so the second run sees the same files.
            await getter(ork, c => (c.WildcardPatterns, c.MessageToOrkTopic, c.DestinationBucketName) = ("*.csv; *.TXT; b*", "insensitive", "insensitive")).Execute();
            // Case-sensitive and recursive: a.txt no longer matches *.TXT, and sub/d.csv lands as
            // d.csv because only the file name is uploaded.
            await getter(ork, c => (c.WildcardPatterns, c.WildcardPatternsAreCaseSensitive, c.SearchRecursive, c.DestinationBucketName) = ("*.csv; *.TXT", true, true, "sensitive")).Execute();

            Assert.Equal(new[] { "a.txt", "b.csv" }, ork.Bucket("insensitive"));
            // One message per transferred file: two lines, for a.txt and b.csv.
            Assert.Equal(2, ork.Read("topics/insensitive.jsonl").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Equal(new[] { "b.csv", "d.csv" }, ork.Bucket("sensitive"));
        }

        [Fact]
        public async Task MoveMirrorsSubfoldersAndKeepsNamesUnique()
        {
            await using var ork = await Orchestrator.Start();
            var moveTo = Directory.CreateTempSubdirectory().FullName;
            var source = ork.Write("sub/r.csv", "first");
            var smbGetter = getter(ork, c => (c.SearchRecursive, c.MoveSourceFilesAfterTransferTo) = (true, moveTo));

            await smbGetter.Execute();
            // The second move can't reuse sub/r.csv, so the file gets a suffixed name, which the
            // pattern below matches.
            ork.Write("sub/r.csv", "second");
            await smbGetter.Execute();

            Assert.False(File.Exists(source));
            Assert.Equal("first", File.ReadAllText(Path.Combine(moveTo, "sub", "r.csv")));
            var unique = Assert.Single(Directory.GetFiles(Path.Combine(moveTo, "sub"), "r_????????-?????????.csv"));
            Assert.Equal("second", File.ReadAllText(unique));
        }

        [Fact]
        public async Task OnlyFilesChangedSinceTheLastRunStartAreTaken()
        {
            await using var ork = await Orchestrator.Start();
            ork.Write("old.csv", "old");
            await getter(ork, c => c.OnlyModifiedSinceLastRun = true).Execute();
            // Clearing the first upload leaves only the second run's files in the bucket, and the
            // delay puts new.csv's timestamps after the first run's start.
            Directory.Delete(Path.Combine(ork.Data, "buckets"), true);
            await Task.Delay(50);
            ork.Write("new.csv", "new");

            // A new SmbGetter reads the state the first run saved, as the arm does.
            await getter(ork, c => c.OnlyModifiedSinceLastRun = true).Execute();

            Assert.Equal(new[] { "new.csv" }, ork.Bucket("inbox"));
            var file = new FileInfo(Path.Combine(ork.Share, "new.csv"));
            // The change time is the later of the write and creation times. The two asserts show
            // the window is open at its start and closed at its end: a file changed exactly at
            // from is left out, and one changed exactly at to is taken.
            var changed = new DateTimeOffset(file.LastWriteTimeUtc > file.CreationTimeUtc ? file.LastWriteTimeUtc : file.CreationTimeUtc);
            Assert.False(SmbGetter.IsInRun(file, changed, changed.AddSeconds(1)));
            Assert.True(SmbGetter.IsInRun(file, changed.AddTicks(-1), changed));
        }

        [Fact]
        public async Task AFailedUploadKeepsTheSourceAndTheState()
        {
            await using var ork = await Orchestrator.Start();
            var source = ork.Write("a.csv", "a");
            var smbGetter = getter(ork, c => c.DeleteSourceFilesAfterTransfer = true);
            // With the server stopped the upload can't connect, and the asserts show the source is
            // not deleted and no state is saved.
            await ork.App.StopAsync();

            await Assert.ThrowsAnyAsync<HttpRequestException>(smbGetter.Execute);

            Assert.True(File.Exists(source));
            Assert.False(File.Exists(Path.Combine(ork.Data, "arms/arm.state.json")));
        }

        [Fact]
        public void ConfigurationErrorNamesEachRule()
        {
            var share = Path.Combine(Path.GetTempPath(), "share");
            string? error(Action<SmbGetterConfig> set) => config(share, set).ConfigurationError();

            // The share need not exist. Each setting breaks one rule, and the last shows a move
            // target inside the share is accepted when the search isn't recursive.
            Assert.Contains("empty", error(c => c.SmbSharePath = " "));
            Assert.Contains("transferred again", error(c => { }));
            Assert.Contains("both set", error(c => (c.DeleteSourceFilesAfterTransfer, c.MoveSourceFilesAfterTransferTo) = (true, "/done")));
            Assert.Contains("not a full path", error(c => c.MoveSourceFilesAfterTransferTo = "done"));
            Assert.Contains("read from", error(c => c.MoveSourceFilesAfterTransferTo = share + Path.DirectorySeparatorChar));
            Assert.Contains("read again", error(c => (c.SearchRecursive, c.MoveSourceFilesAfterTransferTo) = (true, Path.Combine(share, "done"))));
            Assert.Null(error(c => c.MoveSourceFilesAfterTransferTo = Path.Combine(share, "done")));
        }
    }
}
