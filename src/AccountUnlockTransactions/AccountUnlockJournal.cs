/*
 * Applies a prepared replacement of a data file and its "mf_" companion in a live directory as a
 * journaled transaction. CommitAccountUnlock checks the plan, then confirms that the live, backup
 * and staged copies match their recorded snapshots. It then writes an intent marker under the
 * request root, swaps in the metadata file and then the data file, restores the original
 * timestamps, writes an outcome receipt and deletes the marker. A failure after the marker is
 * written rolls back any live file that still holds the new bytes and writes an
 * "original-pair-restored" receipt. Otherwise the result is Uncertain and the marker stays, which
 * blocks every later commit through ThrowIfRecoveryRequired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using NmsLiveTrainer;
using PrefabPlacement;
using UnlockRequest = AccountUnlockTransactions.PairTransactionPlan;
using UnlockResult = AccountUnlockTransactions.PairTransactionResult;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// Holds no per-transaction fields; all progress of a transaction lives in local flags and in
    /// the marker and receipt files.
    /// </summary>
    internal sealed class AccountUnlockJournal
    {
        /// <summary>
        /// Serializes commits made through this instance; the marker file is what carries an
        /// unresolved state from one call to the next.
        /// </summary>
        private readonly object sync = new object();
        private readonly string liveRoot;
        private readonly string requestRoot;
        /// <summary>
        /// While this file exists, a commit's outcome is unresolved and new commits are refused.
        /// </summary>
        private readonly string marker;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        /// <summary>
        /// Called before almost every filesystem step; it can refuse only by throwing, which aborts
        /// the current step.
        /// </summary>
        private readonly Action requireClosed;
        /// <summary>
        /// Swaps a prepared temp file into place, as (source, destination).
        /// </summary>
        private readonly Action<string, string> replace;
        /// <summary>
        /// When false, commits return RejectedWithoutWrite before any check or read.
        /// </summary>
        private readonly bool reviewedCommitEnabled;

        internal AccountUnlockJournal(string liveDirectory, string requestDirectory,
            Action closedSaveBarrier, bool commitEnabled, Action<string, string> replaceFile)
        {
            liveRoot = Path.GetFullPath(liveDirectory);
            requestRoot = Path.GetFullPath(requestDirectory);
            // Rejects a request root that equals the live root or sits inside it; the appended
            // separator keeps "C:\Saves2" from counting as inside "C:\Saves".
            if (requestRoot.Equals(liveRoot, StringComparison.OrdinalIgnoreCase) ||
                requestRoot.StartsWith(liveRoot.TrimEnd(Path.DirectorySeparatorChar) +
                    Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Account request/backup storage must be outside the live save root.");
            }
            requireClosed = closedSaveBarrier;
            reviewedCommitEnabled = commitEnabled;
            // With no delegate given, File.Replace is used with no backup file, so the destination
            // must already exist.
            replace = replaceFile ?? delegate(string source, string destination) { File.Replace(source, destination, null); };
            marker = Path.Combine(requestRoot, "pending-account-unlocks.json");
        }

        /// <summary>
        /// Existence is tested with GetAttributes, so only a missing file or folder reads as false;
        /// errors such as access denied propagate to the caller.
        /// </summary>
        internal bool RecoveryRequired
        {
            get
            {
                FileSnapshotReader.ValidatePath(marker);
                try { File.GetAttributes(marker); return true; }
                catch (FileNotFoundException) { return false; }
                catch (DirectoryNotFoundException) { return false; }
            }
        }
        internal void ThrowIfRecoveryRequired()
        {
            if (RecoveryRequired) throw new IOException(
                "An account-unlock request has an unresolved outcome. Review its request/backup; do not send another edit.");
        }

        /// <summary>
        /// Returns a result for failures after the try begins, but failures in the checks before it
        /// are thrown to the caller. checkBeforeWrite runs only before the live files change, and
        /// verifyDuringOwnPairPhase runs only after the metadata file is swapped.
        /// </summary>
        internal UnlockResult CommitAccountUnlock(UnlockRequest plan,
            Action checkBeforeWrite, Action verifyDuringOwnPairPhase)
        {
            lock (sync)
            {
                ThrowIfRecoveryRequired();
                if (!reviewedCommitEnabled) return new UnlockResult
                {
                    Outcome = ContentKitOutcome.RejectedWithoutWrite,
                    PairVerified = true,
                    Message = "Live account-unlock commit is disabled pending independent review."
                };
                // Checks before the try: a failure here means no file was written.
                Validate(plan);
                requireClosed();
                checkBeforeWrite();
                RequireOriginalPair(plan);
                RequireBackupPair(plan);
                RequireStagedPair(plan);
                string backup = FileSnapshotReader.ResolveUnder(plan.BackupDirectory, requestRoot);
                // The backup and staged folders share this parent (Validate enforces it), so the
                // receipt sits beside both.
                string transaction = Path.GetDirectoryName(backup);
                string receipt = FileSnapshotReader.ResolveUnder(Path.Combine(transaction, "outcome.json"), requestRoot);
                // A receipt marks a finished transaction, whether applied or rolled back, so the
                // same request id cannot run twice.
                if (File.Exists(receipt)) throw new IOException(
                    "This transaction already has an outcome receipt. It will not be repeated.");
                var value = new
                {
                    schema = 1,
                    requestId = plan.RequestId,
                    previewToken = plan.PreviewToken,
                    liveDirectory = plan.LiveDirectory,
                    file = plan.Name,
                    backup = plan.BackupDirectory,
                    staged = plan.StagedDirectory,
                    originalHash = plan.OriginalData.Hash,
                    originalMetadataHash = plan.OriginalMetadata.Hash,
                    desiredHash = plan.DesiredData.Hash,
                    desiredMetadataHash = plan.DesiredMetadata.Hash,
                    state = "commit-intent"
                };
                var bytes = FileSnapshotReader.Encode(json.Serialize(value));
                // The hash of the marker's exact bytes lets ClearMarker confirm that the marker on
                // disk is still this transaction's before deleting it.
                string intentHash = FileSnapshotReader.ComputeHash(bytes);
                bool markerWritten = false;
                bool dataInstalled = false, metadataInstalled = false;
                bool outcomeWritten = false;
                string live = FileSnapshotReader.ResolveUnder(Path.Combine(plan.LiveDirectory, plan.Name), liveRoot);
                string liveMetadata = FileSnapshotReader.ResolveUnder(Path.Combine(plan.LiveDirectory, "mf_" + plan.Name), liveRoot);
                // Temp files sit next to their targets, so each swap stays within one directory.
                string tempData = live + ".calrafen-account-unlock-" + plan.RequestId + ".tmp";
                string tempMeta = liveMetadata + ".calrafen-account-unlock-" + plan.RequestId + ".tmp";
                try
                {
                    // The pre-try checks are repeated here, because the files or what
                    // checkBeforeWrite checks may have changed before the marker is written.
                    requireClosed();
                    checkBeforeWrite();
                    RequireOriginalPair(plan);
                    RequireBackupPair(plan);
                    RequireStagedPair(plan);
                    // The marker is written before any live change; from here on a failure leads
                    // to rollback or Uncertain, never to a silent rejection.
                    FileSnapshotReader.WriteAllBytes(marker, bytes);
                    markerWritten = true;
                    FileSnapshotReader.WriteAllBytes(tempData, plan.DesiredData.Bytes);
                    FileSnapshotReader.WriteAllBytes(tempMeta, plan.DesiredMetadata.Bytes);
                    requireClosed();
                    checkBeforeWrite();
                    RequireOriginalPair(plan);
                    RequireBackupPair(plan);
                    RequireStagedPair(plan);
                    // Reads the temp files back so that only bytes matching the desired hashes are
                    // swapped in; the size caps are 64 MiB for data and 1 MiB for metadata.
                    Verify(tempData, plan.DesiredData.Hash, 67108864);
                    Verify(tempMeta, plan.DesiredMetadata.Hash, 1048576);
                    // Set before the swap, so a swap that throws after changing the file is still
                    // rolled back; RestoreIfStillOwned touches the file only when it holds the
                    // desired bytes.
                    metadataInstalled = true;
                    replace(tempMeta, liveMetadata);
                    requireClosed();
                    verifyDuringOwnPairPhase();
                    // Between the two swaps, the data file must still be the original and the
                    // metadata file must already be the desired one.
                    Verify(live, plan.OriginalData.Hash, 67108864);
                    Verify(liveMetadata, plan.DesiredMetadata.Hash, 1048576);
                    dataInstalled = true;
                    replace(tempData, live);
                    requireClosed();
                    verifyDuringOwnPairPhase();
                    RequireDesiredPair(plan);
                    // Puts the original creation and write times back on the new content;
                    // RequireInstalledPair then demands an exact match.
                    FileSnapshotReader.RestoreTimestamps(live, plan.OriginalData);
                    FileSnapshotReader.RestoreTimestamps(liveMetadata, plan.OriginalMetadata);
                    requireClosed();
                    verifyDuringOwnPairPhase();
                    RequireInstalledPair(plan);
                    RequireBackupPair(plan);
                    // Set before the receipt write, because a partly written "applied" receipt
                    // must not be followed by a rollback; from here any failure is Uncertain.
                    outcomeWritten = true;
                    FileSnapshotReader.WriteAllBytes(receipt, FileSnapshotReader.Encode(json.Serialize(new
                    {
                        requestId = plan.RequestId,
                        outcome = "applied-verified",
                        original = plan.BackupDirectory,
                        previewToken = plan.PreviewToken,
                        desiredHash = plan.DesiredData.Hash,
                        desiredMetadataHash = plan.DesiredMetadata.Hash
                    })));
                    // The marker is removed only if the pair is still installed and the marker
                    // bytes are unchanged.
                    ClearMarker(intentHash, delegate
                    {
                        requireClosed();
                        verifyDuringOwnPairPhase();
                        RequireInstalledPair(plan);
                    });
                    return new UnlockResult
                    {
                        Outcome = ContentKitOutcome.AppliedVerified,
                        PairVerified = true,
                        Backup = plan.BackupDirectory,
                        Message = "The verified account unlocks were applied."
                    };
                }
                catch (Exception ex)
                {
                    // Before the marker write nothing live has changed, unless a marker has since
                    // appeared; in that case the state is reported as Uncertain, not as rejected.
                    if (!markerWritten) return RecoveryRequired
                        ? Uncertain(plan, ex)
                        : new UnlockResult
                        {
                            Outcome = ContentKitOutcome.RejectedWithoutWrite,
                            PairVerified = true,
                            Message = ex.Message
                        };
                    if (outcomeWritten) return Uncertain(plan, ex);
                    var rollbackErrors = new List<string>();
                    // Rolls back in the reverse order of installation, data first; each failure is
                    // collected instead of stopping the other restore.
                    if (dataInstalled) RestoreIfStillOwned(live,
                        plan.OriginalData, plan.DesiredData.Hash, rollbackErrors);
                    if (metadataInstalled) RestoreIfStillOwned(liveMetadata,
                        plan.OriginalMetadata, plan.DesiredMetadata.Hash, rollbackErrors);
                    try
                    {
                        // After rollback, both the live pair and the backup must match the
                        // original snapshots; any collected rollback error also lands in the catch
                        // below.
                        requireClosed();
                        RequireOriginalPair(plan);
                        RequireBackupPair(plan);
                        if (rollbackErrors.Count > 0) throw new IOException(
                            string.Join("; ", rollbackErrors.ToArray()));
                        // Writes the receipt only if none exists, so a receipt already on disk is
                        // never overwritten.
                        if (!File.Exists(receipt))
                            FileSnapshotReader.WriteAllBytes(receipt, FileSnapshotReader.Encode(json.Serialize(new
                            {
                                requestId = plan.RequestId,
                                outcome = "original-pair-restored",
                                original = plan.BackupDirectory,
                                reason = ex.Message
                            })));
                        // Clears the marker only while the live pair is still the original.
                        ClearMarker(intentHash, delegate
                        {
                            requireClosed();
                            RequireOriginalPair(plan);
                        });
                        return new UnlockResult
                        {
                            Outcome = ContentKitOutcome.OriginalPairRestored,
                            PairVerified = true,
                            Backup = plan.BackupDirectory,
                            Message = ex.Message + " The original pair is verified."
                        };
                    }
                    catch (Exception recoveryEx)
                    {
                        // The marker stays in place, so later commits are refused until the
                        // situation is resolved by hand.
                        return Uncertain(plan, new IOException(
                            ex.Message + " Recovery: " + recoveryEx.Message));
                    }
                }
                finally
                {
                    // Never delete a file this pass did not create/replace.
                    CleanupTempIfOwned(tempData,
                        plan.DesiredData.Hash, 67108864);
                    CleanupTempIfOwned(tempMeta,
                        plan.DesiredMetadata.Hash, 1048576);
                }
            }
        }

        /// <summary>
        /// Builds the one result with PairVerified false, used whenever the live state cannot be
        /// confirmed.
        /// </summary>
        private static UnlockResult Uncertain(
            UnlockRequest plan, Exception ex)
        {
            return new UnlockResult
            {
                Outcome = ContentKitOutcome.Uncertain,
                PairVerified = false,
                Backup = plan.BackupDirectory,
                Message = ex.Message + " Review the retained request/backup; the edit must not be resent."
            };
        }
        private void Validate(UnlockRequest plan)
        {
            // RequestId must be exactly 32 lowercase hex characters, the shape of
            // Guid.ToString("N"); a null RequestId becomes "" and fails.
            if (plan == null || !Regex.IsMatch(plan.RequestId ?? "", "^[a-f0-9]{32}$") ||
                plan.Name != "accountdata.hg")
                throw new InvalidDataException("Invalid bound pair transaction.");
            // Each folder must resolve inside its expected root; the backup and staged folders
            // must be under the request root, never the live one.
            FileSnapshotReader.ResolveUnder(plan.LiveDirectory, liveRoot);
            FileSnapshotReader.ResolveUnder(plan.BackupDirectory, requestRoot);
            FileSnapshotReader.ResolveUnder(plan.StagedDirectory, requestRoot);
            // Backup and staged must be sibling "original" and "staged" folders. The comparison is
            // on the raw strings and is case-sensitive.
            if (Path.GetDirectoryName(plan.BackupDirectory) !=
                    Path.GetDirectoryName(plan.StagedDirectory) ||
                Path.GetFileName(plan.BackupDirectory) != "original" ||
                Path.GetFileName(plan.StagedDirectory) != "staged")
                throw new InvalidDataException("Backup/stage transaction paths do not match.");
            if (plan.OriginalData == null || plan.OriginalMetadata == null ||
                plan.DesiredData == null || plan.DesiredMetadata == null)
                throw new InvalidDataException("Missing exact pair bytes.");
        }
        /// <summary>
        /// Confirms that the live pair still matches the snapshots recorded when the plan was made.
        /// </summary>
        private void RequireOriginalPair(UnlockRequest plan)
        {
            FileSnapshotReader.RequireSame(plan.OriginalData,
                FileSnapshotReader.Read(Path.Combine(plan.LiveDirectory, plan.Name), 67108864));
            FileSnapshotReader.RequireSame(plan.OriginalMetadata,
                FileSnapshotReader.Read(Path.Combine(plan.LiveDirectory, "mf_" + plan.Name), 1048576));
        }
        private void RequireBackupPair(UnlockRequest plan)
        {
            FileSnapshotReader.RequireSame(plan.OriginalData,
                FileSnapshotReader.Read(Path.Combine(plan.BackupDirectory, plan.Name), 67108864));
            FileSnapshotReader.RequireSame(plan.OriginalMetadata,
                FileSnapshotReader.Read(Path.Combine(plan.BackupDirectory, "mf_" + plan.Name), 1048576));
        }
        private void RequireStagedPair(UnlockRequest plan)
        {
            FileSnapshotReader.RequireSame(plan.DesiredData,
                FileSnapshotReader.Read(Path.Combine(plan.StagedDirectory, plan.Name), 67108864));
            FileSnapshotReader.RequireSame(plan.DesiredMetadata,
                FileSnapshotReader.Read(Path.Combine(plan.StagedDirectory, "mf_" + plan.Name), 1048576));
        }
        /// <summary>
        /// Compares hashes only; timestamps are checked in RequireInstalledPair.
        /// </summary>
        private void RequireDesiredPair(UnlockRequest plan)
        {
            Verify(Path.Combine(plan.LiveDirectory, plan.Name), plan.DesiredData.Hash,
                67108864);
            Verify(Path.Combine(plan.LiveDirectory, "mf_" + plan.Name), plan.DesiredMetadata.Hash,
                1048576);
        }
        /// <summary>
        /// Accepts the pair only if it holds the desired bytes and has the original creation and
        /// write times to the exact tick.
        /// </summary>
        private void RequireInstalledPair(UnlockRequest plan)
        {
            RequireDesiredPair(plan);
            var files = new[]
            {
                new { Name = plan.Name, Stamp = plan.OriginalData },
                new { Name = "mf_" + plan.Name, Stamp = plan.OriginalMetadata }
            };
            foreach (var file in files)
            {
                string path = Path.Combine(plan.LiveDirectory, file.Name);
                if (File.GetCreationTimeUtc(path) != file.Stamp.CreatedUtc ||
                    File.GetLastWriteTimeUtc(path) != file.Stamp.WrittenUtc)
                    throw new IOException("Installed pair timestamps changed.");
            }
        }
        /// <summary>
        /// Compares the content hash only, reading at most maximum bytes.
        /// </summary>
        private static void Verify(string path, string expectedHash, int maximum)
        {
            if (FileSnapshotReader.Read(path, maximum).Hash != expectedHash)
                throw new IOException("Pair bytes changed during installation.");
        }
        /// <summary>
        /// Runs the caller's final check first; a changed marker hash means another writer replaced
        /// the marker, so the marker is left in place and an exception is thrown.
        /// </summary>
        private void ClearMarker(string expectedHash, Action requireFinalOwner)
        {
            requireFinalOwner();
            if (FileSnapshotReader.Read(marker, 1048576).Hash != expectedHash)
                throw new IOException("Outcome marker owner changed.");
            File.Delete(marker);
        }
        /// <summary>
        /// Handles three cases: a file already holding the original bytes is only confirmed, one
        /// holding the desired bytes is swapped back, and any other content is kept and reported as
        /// an error. Errors go into the list instead of being thrown.
        /// </summary>
        private void RestoreIfStillOwned(string path, FileSnapshot original, string desiredHash, List<string> errors)
        {
            // The random suffix keeps this temp name apart from the commit's temp name and from
            // earlier attempts.
            string temp = path + ".calrafen-account-unlock-rollback-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                requireClosed();
                FileSnapshot current = FileSnapshotReader.Read(path, 67108864);
                if (current.Hash == original.Hash) { FileSnapshotReader.RequireSame(original, current); return; }
                if (current.Hash != desiredHash) throw new IOException(
                    "A newer or foreign save change was preserved.");
                FileSnapshotReader.WriteAllBytes(temp, original.Bytes);
                requireClosed();
                // Checks the desired bytes again just before the swap, so a change made after the
                // first read is not overwritten.
                Verify(path, desiredHash, 67108864);
                replace(temp, path);
                requireClosed();
                Verify(path, original.Hash, 67108864);
                requireClosed();
                FileSnapshotReader.RestoreTimestamps(path, original);
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            finally { CleanupTempIfOwned(temp, original.Hash, 67108864); }
        }
        /// <summary>
        /// Best effort: every error is swallowed, and a file at the temp name is deleted only if
        /// its hash matches, so a foreign file with that name survives.
        /// </summary>
        private void CleanupTempIfOwned(string temp, string expectedHash, int maximum)
        {
            try
            {
                requireClosed();
                FileSnapshotReader.ValidatePath(temp);
                if (File.Exists(temp) && FileSnapshotReader.Read(temp, maximum).Hash == expectedHash) File.Delete(temp);
            }
            catch { }
        }
    }
}
