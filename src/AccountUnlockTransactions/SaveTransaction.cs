/*
 * Applies a color-only edit to a save pair (a data file plus its "mf_"-prefixed metadata file) as
 * a guarded transaction. It also lists the save folders so their state can be fingerprinted and
 * compared before and after the edit. Commit checks the plan and re-checks the live, backup and
 * staged bytes against hashes. It then writes an intent marker under the request root, installs
 * the metadata before the data through temp files, and restores the original timestamps. Last, it
 * writes an outcome receipt and deletes the marker, and while the marker remains, RequireIdle
 * blocks further commits. SaveScanner.Inspect builds a FolderLease whose fingerprint covers every
 * account and file stamp, and the other scanner methods compare leases or pick a character's
 * newest save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using PrefabPlacement;

namespace AccountUnlockTransactions
{
    internal sealed class SaveTransaction
    {
        /// <summary>
        /// Read cap for data files, in bytes (64 MiB).
        /// </summary>
        private const int MaximumSaveBytes = 67108864;
        /// <summary>
        /// Read cap for metadata files and the intent marker (1 MiB).
        /// </summary>
        private const int MaximumMetadataBytes = 1048576;
        private readonly string liveRoot;
        private readonly string requestRoot;
        private readonly string marker;
        /// <summary>
        /// Callback that throws when the pair must not be touched; it is called again before nearly
        /// every file step.
        /// </summary>
        private readonly Action requireClosed;
        /// <summary>
        /// Performs each swap of a file over a live file; the default, Replace, uses File.Replace.
        /// </summary>
        private readonly Action<string, string> replace;
        private readonly bool reviewedCommitEnabled;
        /// <summary>
        /// Locks Commit so two calls on this instance cannot interleave their marker and file
        /// swaps.
        /// </summary>
        private readonly object sync = new object();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };

        /// <summary>
        /// Both roots are made absolute before comparison, so relative or mixed forms of the same
        /// folder are caught by the nesting check.
        /// </summary>
        internal SaveTransaction(string live, string requests, Action requireGameClosed, bool commitEnabled, Action<string, string> replaceFile)
        {
            liveRoot = Path.GetFullPath(live);
            requestRoot = Path.GetFullPath(requests);
            // The trailing separator stops a sibling from being counted as nested: a live root
            // "C:\S" with requests at "C:\S2" passes, but "C:\S\req" throws. The comparison
            // ignores case.
            if (requestRoot.Equals(liveRoot, StringComparison.OrdinalIgnoreCase) || requestRoot.StartsWith(liveRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Theme request/backup storage must be outside the live save root.");
            requireClosed = requireGameClosed;
            reviewedCommitEnabled = commitEnabled;
            replace = replaceFile ?? new Action<string, string>(Replace);
            // The marker path is fixed, so at most one unresolved transaction can exist per
            // request root.
            marker = Path.Combine(requestRoot, "pending-base-theme.json");
        }
        /// <summary>
        /// True while a marker file exists, meaning some Commit wrote its intent and never removed
        /// it. A marker that is a reparse point is rejected before the check.
        /// </summary>
        internal bool RecoveryRequired { get { FileSnapshotReader.RequireNoReparse(marker); try { File.GetAttributes(marker); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } } }
        internal void RequireIdle() { if (RecoveryRequired) throw new IOException("A base-theme request has an unresolved outcome. Review its request/backup; do not send another edit."); }
        /// <summary>
        /// requireNoEvidentEdit is only called before any live file changes.
        /// verifyDuringOwnPairPhase is called after the first live swap, when this call's own edits
        /// are expected.
        /// </summary>
        internal ThemeRunResult Commit(ThemeTransaction plan, Action requireNoEvidentEdit, Action verifyDuringOwnPairPhase)
        {
            lock (sync)
            {
                RequireIdle();
                // A disabled commit returns before any check or write, so it reports PairVerified
                // with nothing touched.
                if (!reviewedCommitEnabled) return new ThemeRunResult { Outcome = NmsLiveTrainer.BaseThemeOutcome.RejectedWithoutWrite, PairVerified = true, Message = "Live base-theme commit is disabled pending independent review." };
                // The receipt sits in the transaction folder that holds "original" and "staged".
                // If a receipt already exists, that request has an outcome and will not run again.
                Validate(plan); requireClosed(); requireNoEvidentEdit(); VerifyOriginalInstalled(plan); VerifyBackup(plan); VerifyStaged(plan); string backup = FileSnapshotReader.RequireContained(plan.BackupDirectory, requestRoot); string transactionDirectory = Path.GetDirectoryName(backup); string receipt = FileSnapshotReader.RequireContained(Path.Combine(transactionDirectory, "outcome.json"), requestRoot); if (File.Exists(receipt)) throw new IOException("This transaction already has an outcome receipt. It will not be repeated.");
                // The intent records the original and desired hashes of both files, so whoever
                // resolves a stuck marker can tell which pair is live.
                byte[] intent = FileSnapshotReader.Utf8(json.Serialize(new { schemaVersion = 1, requestId = plan.RequestId, previewToken = plan.PreviewToken, liveDirectory = plan.LiveDirectory, name = plan.Name, backup = plan.BackupDirectory, staged = plan.StagedDirectory, originalData = plan.OriginalData.Hash, originalMeta = plan.OriginalMetadata.Hash, desiredData = plan.DesiredData.Hash, desiredMeta = plan.DesiredMetadata.Hash, state = "commit-intent" }));
                // Kept so that only this exact marker content is deleted later.
                string intentHash = FileSnapshotReader.Sha256(intent);
                // These flags record how far the sequence got; the catch block uses them to choose
                // between rejection, rollback and Uncertain.
                bool ownMarker = false, liveDataRenamed = false, liveMetadataRenamed = false, receiptWritten = false;
                string liveData = FileSnapshotReader.RequireContained(Path.Combine(plan.LiveDirectory, plan.Name), liveRoot), liveMeta = FileSnapshotReader.RequireContained(Path.Combine(plan.LiveDirectory, SaveScanner.MetadataPrefix + plan.Name), liveRoot);
                // Temp files sit beside their targets and carry the request id, so each swap stays
                // inside one folder and CleanupExact can find them.
                string tempData = liveData + ".calrafen-theme-" + plan.RequestId + ".tmp", tempMeta = liveMeta + ".calrafen-theme-" + plan.RequestId + ".tmp";
                try
                {
                    // Every check is repeated right before the marker is written, since the state
                    // may have changed. The marker goes down before any live change, so a crash
                    // from here on leaves RecoveryRequired true.
                    requireClosed(); requireNoEvidentEdit(); VerifyOriginalInstalled(plan); VerifyBackup(plan); VerifyStaged(plan); FileSnapshotReader.WriteAtomicNew(marker, intent); ownMarker = true;
                    FileSnapshotReader.WriteAtomicNew(tempData, plan.DesiredData.Bytes); FileSnapshotReader.WriteAtomicNew(tempMeta, plan.DesiredMetadata.Bytes);
                    // The temp files are read back and hashed before they may replace anything.
                    requireClosed(); requireNoEvidentEdit(); VerifyOriginalInstalled(plan); VerifyBackup(plan); VerifyStaged(plan); VerifyFile(tempData, plan.DesiredData.Hash, MaximumSaveBytes); VerifyFile(tempMeta, plan.DesiredMetadata.Hash, MaximumMetadataBytes);
                    // The flag is set before the swap, so a swap that fails partway still triggers
                    // a rollback check. Once the metadata is swapped, the data must still be
                    // original and the metadata desired.
                    liveMetadataRenamed = true; replace(tempMeta, liveMeta); requireClosed(); verifyDuringOwnPairPhase(); VerifyFile(liveData, plan.OriginalData.Hash, MaximumSaveBytes); VerifyFile(liveMeta, plan.DesiredMetadata.Hash, MaximumMetadataBytes);
                    // After this swap, both live files must hash to the desired values.
                    liveDataRenamed = true; replace(tempData, liveData); requireClosed(); verifyDuringOwnPairPhase(); VerifyInstalled(plan);
                    // VerifyInstalledWithStamps then requires both files' creation and write times
                    // to equal the original snapshot's. The backup is checked again before success
                    // is recorded.
                    FileSnapshotReader.CompareAndRestoreStamps(liveData, plan.OriginalData); FileSnapshotReader.CompareAndRestoreStamps(liveMeta, plan.OriginalMetadata); requireClosed(); verifyDuringOwnPairPhase(); VerifyInstalledWithStamps(plan); VerifyBackup(plan);
                    // The flag is set before the write, so a failure here is reported as Uncertain
                    // and never rolled back, because a receipt may already exist.
                    receiptWritten = true; FileSnapshotReader.WriteAtomicNew(receipt, FileSnapshotReader.Utf8(json.Serialize(new { requestId = plan.RequestId, outcome = "applied-verified", backup = plan.BackupDirectory, previewToken = plan.PreviewToken, data = plan.DesiredData.Hash, meta = plan.DesiredMetadata.Hash })));
                    // The marker is deleted only after one more fence and full check; if that
                    // fails, the marker stays and the result is Uncertain.
                    SafeDeleteExpected(marker, intentHash, () => { requireClosed(); verifyDuringOwnPairPhase(); VerifyInstalledWithStamps(plan); });
                    return new ThemeRunResult { Outcome = NmsLiveTrainer.BaseThemeOutcome.AppliedVerified, PairVerified = true, Backup = plan.BackupDirectory, Message = "The verified color-only save pair was applied." };
                }
                catch (Exception error)
                {
                    // Without a confirmed marker, no live file was changed by this call. A marker
                    // found anyway means the state cannot be proven.
                    if (!ownMarker) { if (RecoveryRequired) return Uncertain(plan, error); return new ThemeRunResult { Outcome = NmsLiveTrainer.BaseThemeOutcome.RejectedWithoutWrite, PairVerified = true, Message = error.Message }; }
                    if (receiptWritten) return Uncertain(plan, error);
                    List<string> recovery = new List<string>();
                    // The data file is rolled back before the metadata, the reverse of
                    // installation order. Each file is only considered if its swap was started.
                    if (liveDataRenamed) ReplaceListedFile(liveData, plan.OriginalData, plan.DesiredData.Hash, recovery);
                    if (liveMetadataRenamed) ReplaceListedFile(liveMeta, plan.OriginalMetadata, plan.DesiredMetadata.Hash, recovery);
                    try
                    {
                        // Recovery counts only if the live pair again matches the original
                        // snapshots and the backup is intact. Any recorded per-file failure then
                        // turns the result into Uncertain.
                        requireClosed(); VerifyOriginalInstalled(plan); VerifyBackup(plan);
                        if (recovery.Count != 0) throw new IOException(string.Join("; ", recovery.ToArray()));
                        // A receipt is written only if none exists, recording the restore and the
                        // first error.
                        if (!File.Exists(receipt)) FileSnapshotReader.WriteAtomicNew(receipt, FileSnapshotReader.Utf8(json.Serialize(new { requestId = plan.RequestId, outcome = "original-pair-restored", backup = plan.BackupDirectory, error = error.Message })));
                        SafeDeleteExpected(marker, intentHash, () => { requireClosed(); VerifyOriginalInstalled(plan); });
                        return new ThemeRunResult { Outcome = NmsLiveTrainer.BaseThemeOutcome.OriginalPairRestored, PairVerified = true, Backup = plan.BackupDirectory, Message = error.Message + " The original pair is verified." };
                    }
                    catch (Exception recovering) { return Uncertain(plan, new IOException(error.Message + " Recovery: " + recovering.Message)); }
                }
                finally { CleanupExact(tempData, plan.DesiredData.Hash, MaximumSaveBytes); CleanupExact(tempMeta, plan.DesiredMetadata.Hash, MaximumMetadataBytes); }
            }
        }
        /// <summary>
        /// Builds the result for any unprovable state. PairVerified is false, and the marker is
        /// left in place so RequireIdle keeps refusing new edits.
        /// </summary>
        private static ThemeRunResult Uncertain(ThemeTransaction plan, Exception error) { return new ThemeRunResult { Outcome = NmsLiveTrainer.BaseThemeOutcome.Uncertain, PairVerified = false, Backup = plan.BackupDirectory, Message = error.Message + " Review the retained request/backup; the edit must not be resent." }; }
        /// <summary>
        /// Rejects a plan unless all of these hold: the RequestId is 32 lowercase hex characters,
        /// the Name passes SupportedName, every folder sits inside its root, and all four snapshots
        /// are present.
        /// </summary>
        private void Validate(ThemeTransaction plan)
        {
            if (plan == null || !Regex.IsMatch(plan.RequestId ?? "", "^[a-f0-9]{32}$") || !SaveScanner.SupportedName(plan.Name)) throw new InvalidDataException("Invalid bound pair transaction.");
            FileSnapshotReader.RequireContained(plan.LiveDirectory, liveRoot); FileSnapshotReader.RequireContained(plan.BackupDirectory, requestRoot); FileSnapshotReader.RequireContained(plan.StagedDirectory, requestRoot);
            // The backup and staged folders must be siblings named exactly "original" and
            // "staged". The parent comparison here is case-sensitive.
            if (Path.GetDirectoryName(plan.BackupDirectory) != Path.GetDirectoryName(plan.StagedDirectory) || Path.GetFileName(plan.BackupDirectory) != "original" || Path.GetFileName(plan.StagedDirectory) != "staged") throw new InvalidDataException("Backup/stage transaction paths do not match.");
            if (plan.OriginalData == null || plan.OriginalMetadata == null || plan.DesiredData == null || plan.DesiredMetadata == null) throw new InvalidDataException("Missing exact pair bytes.");
        }
        /// <summary>
        /// Requires the live pair to match the original snapshots in full, not only by hash.
        /// </summary>
        private void VerifyOriginalInstalled(ThemeTransaction plan) { FileSnapshotReader.VerifySnapshot(plan.OriginalData, FileSnapshotReader.ReadExact(Path.Combine(plan.LiveDirectory, plan.Name), MaximumSaveBytes)); FileSnapshotReader.VerifySnapshot(plan.OriginalMetadata, FileSnapshotReader.ReadExact(Path.Combine(plan.LiveDirectory, SaveScanner.MetadataPrefix + plan.Name), MaximumMetadataBytes)); }
        /// <summary>
        /// Requires the backup copies to match the original snapshots, so a restore source exists.
        /// </summary>
        private void VerifyBackup(ThemeTransaction plan) { FileSnapshotReader.VerifySnapshot(plan.OriginalData, FileSnapshotReader.ReadExact(Path.Combine(plan.BackupDirectory, plan.Name), MaximumSaveBytes)); FileSnapshotReader.VerifySnapshot(plan.OriginalMetadata, FileSnapshotReader.ReadExact(Path.Combine(plan.BackupDirectory, SaveScanner.MetadataPrefix + plan.Name), MaximumMetadataBytes)); }
        /// <summary>
        /// Requires the staged copies to match the desired snapshots.
        /// </summary>
        private void VerifyStaged(ThemeTransaction plan) { FileSnapshotReader.VerifySnapshot(plan.DesiredData, FileSnapshotReader.ReadExact(Path.Combine(plan.StagedDirectory, plan.Name), MaximumSaveBytes)); FileSnapshotReader.VerifySnapshot(plan.DesiredMetadata, FileSnapshotReader.ReadExact(Path.Combine(plan.StagedDirectory, SaveScanner.MetadataPrefix + plan.Name), MaximumMetadataBytes)); }
        /// <summary>
        /// Checks the live pair by desired hash only; timestamps are checked separately.
        /// </summary>
        private void VerifyInstalled(ThemeTransaction plan) { VerifyFile(Path.Combine(plan.LiveDirectory, plan.Name), plan.DesiredData.Hash, MaximumSaveBytes); VerifyFile(Path.Combine(plan.LiveDirectory, SaveScanner.MetadataPrefix + plan.Name), plan.DesiredMetadata.Hash, MaximumMetadataBytes); }
        private void VerifyInstalledWithStamps(ThemeTransaction plan)
        {
            VerifyInstalled(plan);
            // Both live files are held to the original file's times, not the times the swap
            // produced.
            var expected = new[] { new { Name = plan.Name, Stamp = plan.OriginalData }, new { Name = SaveScanner.MetadataPrefix + plan.Name, Stamp = plan.OriginalMetadata } };
            foreach (var item in expected) if (File.GetCreationTimeUtc(Path.Combine(plan.LiveDirectory, item.Name)) != item.Stamp.CreatedUtc || File.GetLastWriteTimeUtc(Path.Combine(plan.LiveDirectory, item.Name)) != item.Stamp.WrittenUtc) throw new IOException("Installed pair timestamps changed.");
        }
        /// <summary>
        /// The read uses the given size cap, then compares the hash with the expected one.
        /// </summary>
        private static void VerifyFile(string path, string expectedHash, int maximum) { if (FileSnapshotReader.ReadExact(path, maximum).Hash != expectedHash) throw new IOException("Pair bytes changed during installation."); }
        /// <summary>
        /// The fence runs first, and the file is removed only if it still holds the exact bytes
        /// whose hash was recorded.
        /// </summary>
        private void SafeDeleteExpected(string path, string expectedHash, Action foreignFence) { foreignFence(); if (FileSnapshotReader.ReadExact(path, 1048576).Hash != expectedHash) throw new IOException("Outcome marker owner changed."); File.Delete(path); }
        /// <summary>
        /// Handles three cases for one live file. If it already holds the original bytes, it is
        /// verified and left. If it holds the desired bytes, the original is swapped back in and
        /// its stamps restored. Anything else is left untouched. Errors are collected rather than
        /// thrown, so the second file is still tried.
        /// </summary>
        private void ReplaceListedFile(string live, FileSnapshot original, string desiredHash, List<string> failures)
        {
            // The random suffix keeps repeated rollbacks of the same file from colliding.
            string rollbackTemp = live + ".calrafen-theme-rollback-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                requireClosed(); var current = FileSnapshotReader.ReadExact(live, MaximumSaveBytes);
                if (current.Hash == original.Hash) { FileSnapshotReader.VerifySnapshot(original, current); return; }
                if (current.Hash != desiredHash) throw new IOException("A newer or foreign save change was preserved.");
                // The live file is checked for the desired hash again right before the swap, so a
                // change made in between is not overwritten.
                FileSnapshotReader.WriteAtomicNew(rollbackTemp, original.Bytes); requireClosed(); VerifyFile(live, desiredHash, MaximumSaveBytes); replace(rollbackTemp, live); requireClosed(); VerifyFile(live, original.Hash, MaximumSaveBytes); requireClosed(); FileSnapshotReader.CompareAndRestoreStamps(live, original);
            }
            catch (Exception recovering) { failures.Add(recovering.Message); }
            finally { CleanupExact(rollbackTemp, original.Hash, MaximumSaveBytes); }
        }
        /// <summary>
        /// Removes a temp file only when its hash matches what this code wrote. Any error,
        /// including requireClosed throwing, skips the delete silently.
        /// </summary>
        private void CleanupExact(string path, string expectedHash, int maximum) { try { requireClosed(); FileSnapshotReader.RequireNoReparse(path); if (File.Exists(path) && FileSnapshotReader.ReadExact(path, maximum).Hash == expectedHash) File.Delete(path); } catch { } }
        /// <summary>
        /// A null backup argument makes File.Replace keep no copy of the replaced file.
        /// </summary>
        private static void Replace(string source, string target) { File.Replace(source, target, null); }
    }

    /// <summary>
    /// One save found by the scanner. Its stamps are "length:creationTicks:writeTicks", or
    /// "missing" when that file is absent.
    /// </summary>
    internal sealed class SaveEntry
    {
        internal string Directory, Name, DataStamp, MetadataStamp;
        internal DateTime SavedUtc;
        internal bool CompletePair, SupportedName;
        internal int SaveSlot;
        internal string SaveName, SaveKind, ContextName;
        internal string BlockedReason;
        internal FileSnapshot Data, Metadata;
        internal string CopiedDirectory;
        public SaveEntry() { }
    }
    /// <summary>
    /// The result of one folder scan. Rows maps each matched file's full path to its stamp, with
    /// keys compared without regard to case.
    /// </summary>
    sealed class FolderLease
    {
        internal string Root, Fingerprint;
        internal readonly List<string> Accounts = new List<string>();
        internal readonly List<SaveEntry> Saves = new List<SaveEntry>();
        internal readonly Dictionary<string, string> Rows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public FolderLease() { }
    }
    static class SaveScanner
    {
        internal const string MetadataPrefix = "mf_";
        private const int MaximumAccounts = 64;
        private const int MaximumRawFiles = 240;
        private const int MaximumSaveBytes = 67108864;
        internal static FolderLease Inspect(string root)
        {
            // The root is made absolute and must not be a reparse point; a missing root throws
            // instead of yielding an empty lease.
            root = Path.GetFullPath(root); FileSnapshotReader.RequireNoReparse(root); if (!Directory.Exists(root)) throw new InvalidOperationException("No Steam save directory was found."); var snapshot = new FolderLease { Root = root }; var rows = new List<string>();
            // Accounts are sorted, so the fingerprint rows come out in the same order on every
            // scan.
            var accounts = Directory.GetDirectories(root, "st_*", SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
            foreach (var account in accounts)
            {
                // The count is checked after adding, so the 65th account throws.
                FileSnapshotReader.RequireNoReparse(account); snapshot.Accounts.Add(account); rows.Add("account:" + account.ToUpperInvariant()); if (snapshot.Accounts.Count > MaximumAccounts) throw new InvalidDataException("Too many save accounts for a bounded theme inspection.");
                // Matches names like "save.hg", "save12.hg" and "mf_save.hg", ignoring case. More
                // than 240 matches in one account throws.
                var raw = Directory.GetFiles(account, "*.hg", SearchOption.TopDirectoryOnly).Where(p => Regex.IsMatch(Path.GetFileName(p), "^(?:mf_)?save(?:[0-9]+)?\\.hg$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray(); if (raw.Length > MaximumRawFiles) throw new InvalidDataException("Too many raw save identities for a bounded theme inspection.");
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Two names equal apart from case throw here, before Rows.Add could meet a
                // duplicate key.
                foreach (var primary in raw) { string name = Path.GetFileName(primary); if (!names.Add(name)) throw new InvalidDataException("Case-colliding raw save identities are unsupported."); FileSnapshotReader.RequireNoReparse(primary); string stamp = Stamp(primary); rows.Add("file:" + primary.ToUpperInvariant() + ":" + stamp); snapshot.Rows.Add(primary, stamp); }
                // Data files only; a pair is complete when the "mf_" companion exists beside it.
                foreach (var primary in raw.Where(p => !Path.GetFileName(p).StartsWith(MetadataPrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    string name = Path.GetFileName(primary); string metadataPath = Path.Combine(account, MetadataPrefix + name); bool complete = File.Exists(metadataPath);
                    snapshot.Saves.Add(new SaveEntry { Directory = account, Name = name, SavedUtc = File.GetLastWriteTimeUtc(primary), DataStamp = Stamp(primary), MetadataStamp = complete ? Stamp(metadataPath) : "missing", CompletePair = complete, SupportedName = SupportedName(name) });
                }
                // Substring(3) strips the "mf_" prefix, so "mf_save4.hg" checks for "save4.hg".
                // Metadata without data becomes a blocked, incomplete entry.
                foreach (var metadata in raw.Where(p => Path.GetFileName(p).StartsWith(MetadataPrefix, StringComparison.OrdinalIgnoreCase))) { string name = Path.GetFileName(metadata).Substring(3); string data = Path.Combine(account, name); if (!File.Exists(data)) snapshot.Saves.Add(new SaveEntry { Directory = account, Name = name, SavedUtc = File.GetLastWriteTimeUtc(metadata), DataStamp = "missing", MetadataStamp = Stamp(metadata), CompletePair = false, SupportedName = SupportedName(name), BlockedReason = "Orphan metadata pair." }); }
            }
            // The fingerprint is the SHA-256 of the newline-joined rows, so any added or removed
            // account or file, or any size or time change, alters it.
            snapshot.Fingerprint = FileSnapshotReader.Sha256(Encoding.UTF8.GetBytes(string.Join("\n", rows.ToArray()))); return snapshot;
        }
        /// <summary>
        /// A stamp looks like "4096:&lt;creation ticks&gt;:&lt;write ticks&gt;". Empty files and
        /// files over 64 MiB throw.
        /// </summary>
        static string Stamp(string path) { FileSnapshotReader.RequireNoReparse(path); var file = new FileInfo(path); if (!file.Exists || file.Length < 1 || file.Length > MaximumSaveBytes) throw new InvalidDataException("Raw save identity is absent or outside its size bound."); return file.Length.ToString(CultureInfo.InvariantCulture) + ":" + file.CreationTimeUtc.Ticks + ":" + file.LastWriteTimeUtc.Ticks; }
        /// <summary>
        /// Accepts lowercase "save.hg" and "save2.hg" through "save30.hg"; "save1.hg", "save31.hg"
        /// and any "mf_" name fail.
        /// </summary>
        internal static bool SupportedName(string name) { return Regex.IsMatch(name ?? "", "^save(?:[2-9]|[12][0-9]|30)?\\.hg$", RegexOptions.CultureInvariant); }
        internal static void RequireSameSnapshot(FolderLease expected, FolderLease current) { if (expected == null || current == null || !string.Equals(expected.Root, current.Root, StringComparison.OrdinalIgnoreCase) || expected.Fingerprint != current.Fingerprint) throw new IOException("The complete account/save list changed. Refresh before applying a base theme."); }
        /// <summary>
        /// Checks the pair's own stamps nowhere; it requires the same accounts, both pair files
        /// present before and after, and every other file's stamp unchanged.
        /// </summary>
        internal static void RequireExpectedAfterTransaction(FolderLease before, FolderLease after, string liveDirectory, string name)
        {
            if (before == null || after == null || !string.Equals(before.Root, after.Root, StringComparison.OrdinalIgnoreCase) || !before.Accounts.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).SequenceEqual(after.Accounts.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)) throw new IOException("The account list changed during the pair transaction.");
            string data = Path.Combine(liveDirectory, name), metadata = Path.Combine(liveDirectory, MetadataPrefix + name);
            if (!before.Rows.ContainsKey(data) || !before.Rows.ContainsKey(metadata) || !after.Rows.ContainsKey(data) || !after.Rows.ContainsKey(metadata)) throw new IOException("The owned pair membership changed during the transaction.");
            var expected = before.Rows.Where(p => !string.Equals(p.Key, data, StringComparison.OrdinalIgnoreCase) && !string.Equals(p.Key, metadata, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToArray();
            var observed = after.Rows.Where(p => !string.Equals(p.Key, data, StringComparison.OrdinalIgnoreCase) && !string.Equals(p.Key, metadata, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToArray();
            // Both lists are sorted by key, so the entries are compared position by position.
            if (expected.Length != observed.Length || expected.Where((p, i) => !string.Equals(p.Key, observed[i].Key, StringComparison.OrdinalIgnoreCase) || p.Value != observed[i].Value).Any()) throw new IOException("Another raw save/version changed during the pair transaction. It was preserved.");
        }
        internal static IList<IList<SaveEntry>> GroupCharacters(FolderLease snapshot)
        {
            // An empty scan throws rather than returning no groups.
            if (snapshot == null || snapshot.Saves.Count == 0) throw new InvalidOperationException("No raw saves were found.");
            // Any entry with a slot outside 1–30 throws for the whole scan; no partial grouping is
            // returned.
            if (snapshot.Saves.Any(s => s.SaveSlot < 1 || s.SaveSlot > 30)) throw new InvalidOperationException("A raw save's character is unsupported or incomplete. No older save will be selected.");
            // Groups by folder, upper-cased, plus slot: for example "…\ST_1|3". All versions of
            // one character in one account end up together.
            return snapshot.Saves.GroupBy(s => s.Directory.ToUpperInvariant() + "|" + s.SaveSlot).Select(g => (IList<SaveEntry>)g.ToList()).ToList();
        }
        internal static SaveEntry Newest(IList<SaveEntry> saves)
        {
            // Takes the latest SavedUtc; if two versions share it, nothing is picked.
            var maximum = saves.Max(s => s.SavedUtc); var winners = saves.Where(s => s.SavedUtc == maximum).ToArray();
            if (winners.Length != 1) throw new InvalidOperationException("This character's newest save versions have equal timestamps. Resolve the ambiguity before theming bases.");
            // The newest entry must be complete, supported, unblocked and loaded with both
            // snapshots; otherwise this throws instead of falling back to an older version.
            var selected = winners[0]; if (!selected.CompletePair || !selected.SupportedName || selected.Data == null || selected.Metadata == null || !string.IsNullOrEmpty(selected.BlockedReason)) throw new InvalidOperationException(selected.BlockedReason ?? "This character's newest save is unsupported or incomplete. No older version will be used.");
            return selected;
        }
    }
    /// <summary>
    /// Plain holder for one inspected save's slot, names, compatibility flag and error text.
    /// </summary>
    sealed class SaveInspection
    {
        internal int SaveSlot;
        internal bool Compatible;
        internal string SaveName, SaveKind, ContextName, Error;
        public SaveInspection() { }
    }
}
