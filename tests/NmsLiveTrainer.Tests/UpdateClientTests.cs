/*
 * Runs UpdateClient over a copy of a signed update feed: CheckAndStage reads feed.json, checks its
 * signature and the package hash, and stages the package under the cache folder, while
 * VerifyStaged and TryLaunchStaged check the staged file again. Each test instance has its own
 * temp folder with feed and cache, which Dispose deletes.
 */
using System;
using System.IO;
using NmsLiveTrainer.WorkshopCandidate;
using Xunit;

namespace NmsLiveTrainer.Tests
{
    public class UpdateClientTests : IDisposable
    {
        /// <summary>
        /// Older than the version the feed offers, so a check finds an update.
        /// </summary>
        private static readonly Version Installed = new Version(1, 0, 0, 0);
        private readonly string temp = Path.Combine(Path.GetTempPath(), "update-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string feed;
        private readonly string cache;

        public UpdateClientTests()
        {
            // A copy of the stand-in feed, so a test can alter it.
            feed = Path.Combine(temp, "feed");
            // The cache folder is not created here; some tests check that it was never made.
            cache = Path.Combine(temp, "cache");
            Directory.CreateDirectory(feed);
            foreach (string file in Directory.GetFiles(StubFolder.Find("update-feed")))
                File.Copy(file, Path.Combine(feed, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            // Always present, because the constructor created the feed folder inside it.
            Directory.Delete(temp, true);
        }

        [Fact]
        public void StandInFeedIsStagedAndVerifiedAgain()
        {
            string staged = UpdateClient.CheckAndStage(Installed, cache, Path.Combine(feed, "feed.json"));
            // The package is staged under a folder named for the offered version, keeping its file
            // name.
            Assert.Equal(Path.Combine(cache, "1.0.1.0", "standin-package-1.0.1.0.txt"), staged);
            UpdateClient.VerifyStaged(staged, Installed);
        }

        [Fact]
        public void TamperedStagedPackageIsNotLaunched()
        {
            string staged = UpdateClient.CheckAndStage(Installed, cache, Path.Combine(feed, "feed.json"));
            // Changing the file after staging makes the launch check fail.
            File.AppendAllText(staged, "changed after staging");
            Assert.False(UpdateClient.TryLaunchStaged(staged, Installed));
        }

        [Fact]
        public void PackageWithWrongHashIsRefused()
        {
            File.AppendAllText(Path.Combine(feed, "standin-package-1.0.1.0.txt"), "changed on the server");
            Assert.Throws<InvalidDataException>(
                () => UpdateClient.CheckAndStage(Installed, cache, Path.Combine(feed, "feed.json")));
            // A package hash mismatch leaves no cache folder behind.
            Assert.False(Directory.Exists(cache));
        }

        [Fact]
        public void FeedWithWrongSignatureIsRefused()
        {
            string path = Path.Combine(feed, "feed.json");
            // Changing the offered version breaks the feed's signature.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"1.0.1.0\"", "\"1.0.2.0\""));
            Assert.Throws<InvalidDataException>(() => UpdateClient.CheckAndStage(Installed, cache, path));
        }

        [Fact]
        public void VersionNotNewerGivesNull()
        {
            // Offering the version already installed gives null and stages nothing.
            Assert.Null(UpdateClient.CheckAndStage(new Version(1, 0, 1, 0), cache, Path.Combine(feed, "feed.json")));
            Assert.False(Directory.Exists(cache));
        }

        [Fact]
        public void NoFeedSettingGivesNull()
        {
            // Without a feed path, no check is made and the result is null.
            Assert.Null(UpdateClient.CheckAndStage(Installed, cache));
        }
    }
}
