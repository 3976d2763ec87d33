/*
 * Tests the save layer in a temporary folder holding one account and a base-theme requests
 * directory. SaveTransaction.Commit replaces a live pair from its staged copy. SaveGate refuses a
 * second operation or another tool's pending request. FileSnapshotReader does a bounded read and a
 * copy that won't overwrite. Plan builds the ThemeTransaction the commit tests need: it writes and
 * stamps a live pair, snapshots it, copies it into the request's original folder, and snapshots a
 * changed pair under staged.
 */
using System;
using System.IO;
using System.Linq;
using AccountUnlockTransactions;
using PrefabPlacement;
using Xunit;

namespace NmsLiveTrainer.Tests
{
    public class SaveLayerTests : IDisposable
    {
        /// <summary>
        /// A fixed UTC write time in whole seconds. The commit test expects it back on the replaced
        /// data file.
        /// </summary>
        private static readonly DateTime Stamp = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string temp = Path.Combine(Path.GetTempPath(), "save-layer-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string live;
        private readonly string account;
        private readonly string requests;

        public SaveLayerTests()
        {
            live = Path.Combine(temp, "saves");
            account = Path.Combine(live, "st_76561198000000001");
            requests = Path.Combine(temp, "base-theme-helper", "requests");
            Directory.CreateDirectory(account);
            Directory.CreateDirectory(requests);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        [Fact]
        public void CommitReplacesThePairAndKeepsItsStamps()
        {
            ThemeTransaction plan = Plan();
            SaveTransaction transaction = new SaveTransaction(live, requests, () => { }, true, null);

            ThemeRunResult result = transaction.Commit(plan, () => { }, () => { });

            Assert.Equal(BaseThemeOutcome.PairedAndVerified, result.Outcome);
            // The live pair now holds the staged bytes.
            Assert.Equal(plan.DesiredData.Bytes, File.ReadAllBytes(Path.Combine(account, "save2.hg")));
            Assert.Equal(plan.DesiredMetadata.Bytes, File.ReadAllBytes(Path.Combine(account, "mf_save2.hg")));
            // The write time is the original stamp, not the time of the commit.
            Assert.Equal(Stamp, File.GetLastWriteTimeUtc(Path.Combine(account, "save2.hg")));
            // outcome.json sits in the request folder, the parent of the backup folder.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(plan.BackupDirectory), "outcome.json")));
            Assert.False(transaction.RecoveryRequired);
            // Only the pair remains in the account folder, with no working files left.
            Assert.Equal(new[] { "mf_save2.hg", "save2.hg" }, Directory.GetFiles(account).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void CommitRefusesASaveThatChangedSinceItWasRead()
        {
            ThemeTransaction plan = Plan();
            string data = Path.Combine(account, "save2.hg");
            // The rewrite after Plan makes the live file differ from its OriginalData snapshot.
            // Commit refuses with an IOException and leaves the new text in place.
            File.WriteAllText(data, "saved again by the game");
            SaveTransaction transaction = new SaveTransaction(live, requests, () => { }, true, null);

            Assert.Throws<IOException>(() => transaction.Commit(plan, () => { }, () => { }));

            Assert.Equal("saved again by the game", File.ReadAllText(data));
            Assert.False(transaction.RecoveryRequired);
        }

        [Fact]
        public void GateRefusesASecondOperationWhileOneIsHeld()
        {
            SaveGate gate = SaveGateRegistry.GetGate(temp);
            IOException refused = null;

            // The body runs while the gate is held. A nested RunGated call inside it is refused,
            // and the marker file exists for as long as the lease does.
            int result = SaveOperations.RunGated(gate, "companion-add", Id(), () => { }, () =>
            {
                refused = Assert.Throws<IOException>(() => SaveOperations.RunGated(gate, "content-kit", Id(), () => { }, () => 2, r => { }, () => { }));
                Assert.True(File.Exists(gate.MarkerPath));
                return 1;
            }, r => { }, () => { });

            Assert.Equal(1, result);
            Assert.NotNull(refused);
            // After RunGated returns, the gate is neither held nor waiting on recovery.
            Assert.False(gate.HeldOrRecoveryRequired);
        }

        [Fact]
        public void GateRefusesWhileAnotherToolsRequestIsPending()
        {
            // Another tool's pending request file under save-add-requests. The gate sees it and
            // refuses before the body runs.
            string pending = Path.Combine(temp, "save-add-requests", "pending-companion-install.json");
            Directory.CreateDirectory(Path.GetDirectoryName(pending));
            File.WriteAllText(pending, "{}");
            SaveGate gate = SaveGateRegistry.GetGate(temp);
            bool ran = false;

            Assert.Throws<IOException>(() => SaveOperations.RunGated(gate, "base-theme", Id(), () => { }, () => ran = true, r => { }, () => { }));

            Assert.False(ran);
            Assert.False(gate.HeldOrRecoveryRequired);
        }

        [Fact]
        public void VerifiedCopyRefusesToOverwrite()
        {
            string source = Path.Combine(temp, "source.hg");
            File.WriteAllText(source, "companion save");
            FileSnapshot snapshot = FileSnapshotReader.Read(source, 1024);
            string copy = Path.Combine(temp, "copy.hg");
            string existing = Path.Combine(temp, "existing.hg");
            File.WriteAllText(existing, "kept");

            // Copying to a path that does not exist succeeds and writes the snapshot's content.
            FileSnapshotReader.Copy(source, copy, snapshot, 1024);

            Assert.Equal("companion save", File.ReadAllText(copy));
            // An existing target is refused and keeps its text.
            Assert.Throws<IOException>(() => FileSnapshotReader.Copy(source, existing, snapshot, 1024));
            Assert.Equal("kept", File.ReadAllText(existing));
            // Neither copy leaves a .partial file behind.
            Assert.Empty(Directory.GetFiles(temp, "*.partial"));
        }

        [Fact]
        public void BoundedReadRefusesAnOversizeFile()
        {
            string path = Path.Combine(temp, "large.hg");
            // Eleven bytes, one more than the 10-byte limit passed to Read.
            File.WriteAllBytes(path, new byte[11]);

            Assert.Throws<InvalidDataException>(() => FileSnapshotReader.Read(path, 10));
        }

        /// <summary>
        /// A live pair, its backup under original\ and a changed pair under staged\, laid out as
        /// the base-theme service prepares them. Live stamps are whole seconds, since Mono stores
        /// restored write times in microseconds.
        /// </summary>
        private ThemeTransaction Plan()
        {
            string data = Path.Combine(account, "save2.hg"), metadata = Path.Combine(account, "mf_save2.hg");
            File.WriteAllText(data, "original save");
            File.WriteAllText(metadata, "original metadata");
            // Both stamps are set before the snapshots are taken, so the snapshots record the
            // stamped files.
            File.SetLastWriteTimeUtc(data, Stamp);
            File.SetLastWriteTimeUtc(metadata, Stamp);
            // Each plan gets its own apply-<id> folder with original and staged subfolders.
            string request = Path.Combine(requests, "apply-" + Id());
            string backup = Path.Combine(request, "original"), staged = Path.Combine(request, "staged");
            Directory.CreateDirectory(backup);
            Directory.CreateDirectory(staged);
            File.WriteAllText(Path.Combine(staged, "save2.hg"), "themed save");
            File.WriteAllText(Path.Combine(staged, "mf_save2.hg"), "themed metadata");
            ThemeTransaction plan = new ThemeTransaction
            {
                RequestId = Id(), PreviewToken = Id(), LiveDirectory = account, Name = "save2.hg",
                BackupDirectory = backup, StagedDirectory = staged,
                OriginalData = FileSnapshotReader.Read(data, 1024), OriginalMetadata = FileSnapshotReader.Read(metadata, 1024),
                DesiredData = FileSnapshotReader.Read(Path.Combine(staged, "save2.hg"), 1024),
                DesiredMetadata = FileSnapshotReader.Read(Path.Combine(staged, "mf_save2.hg"), 1024)
            };
            // The backups are made with FileSnapshotReader.Copy against the original snapshots, so
            // a file that changed between snapshot and copy would be refused.
            FileSnapshotReader.Copy(data, Path.Combine(backup, "save2.hg"), plan.OriginalData, 1024);
            FileSnapshotReader.Copy(metadata, Path.Combine(backup, "mf_save2.hg"), plan.OriginalMetadata, 1024);
            return plan;
        }

        private static string Id()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
