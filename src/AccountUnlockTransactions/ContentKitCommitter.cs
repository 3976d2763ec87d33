/*
 * Installs a staged replacement for a live save pair: a data file and its "mf_"-prefixed metadata
 * file. A plan carries the directories, the request identity and byte snapshots of both the
 * original and desired files. Commit re-checks the live, backup and staged copies against those
 * snapshots between steps, writes an intent marker into request storage, swaps the metadata file
 * and then the data file in through temp files, restores the original timestamps and writes an
 * outcome receipt. On failure it rolls back only files still holding its own desired bytes; when
 * the pair state cannot be proven it reports Uncertain and leaves the marker, so RecoveryRequired
 * blocks further commits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using PrefabPlacement;

namespace AccountUnlockTransactions {
 /// <summary>
 /// Describes one pair swap. Validate requires BackupDirectory and StagedDirectory to be sibling
 /// folders named "original" and "staged", and all four snapshots to be present.
 /// </summary>
 internal sealed class PairTransactionPlan {
  internal string RequestId;
  internal string PreviewToken;
  internal string LiveDirectory;
  internal string Name;
  internal string BackupDirectory;
  internal string StagedDirectory;
  internal FileSnapshot OriginalData;
  internal FileSnapshot OriginalMetadata;
  internal FileSnapshot DesiredData;
  internal FileSnapshot DesiredMetadata;
 }

 /// <summary>
 /// PairVerified is false only when Outcome is Uncertain; every other result sets it to true.
 /// </summary>
 internal sealed class PairTransactionResult {
  internal NmsLiveTrainer.ContentKitOutcome Outcome;
  internal string Backup;
  internal string Message;
  internal bool PairVerified;
 }

 internal sealed class ContentKitCommitter {
  private readonly string liveRoot;
  private readonly string requestRoot;
  private readonly string marker;
  private readonly Action requireClosed;
  private readonly Action<string, string> replace;
  private readonly bool reviewedCommitEnabled;
  /// <summary>
  /// Caches the File.Replace wrapper so every instance built without a replaceFile delegate shares
  /// one.
  /// </summary>
  private static Action<string, string> defaultReplace;
  private readonly object sync = new object();
  private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
  internal ContentKitCommitter(string liveSaveRoot, string requestStorageRoot, Action requireGameClosed, bool commitEnabled, Action<string, string> replaceFile) {
   liveRoot = Path.GetFullPath(liveSaveRoot); requestRoot = Path.GetFullPath(requestStorageRoot);
   // The separator is appended before the prefix test so that a sibling such as "D:\Saves2" is not
   // treated as inside "D:\Saves", while "D:\Saves\req" is rejected.
   if (requestRoot.Equals(liveRoot, StringComparison.OrdinalIgnoreCase) || requestRoot.StartsWith(liveRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("Theme request/backup storage must be outside the live save root.");
   requireClosed = requireGameClosed; reviewedCommitEnabled = commitEnabled; replace = replaceFile ?? defaultReplace ?? (defaultReplace = ReplaceFile);
   // The marker lives in request storage, outside the live root, so it survives a rollback of the
   // live pair.
   marker = Path.Combine(requestRoot, "pending-content-kit.json");
  }

  /// <summary>
  /// Recovery is needed exactly when the marker file exists. GetAttributes throws when the file or
  /// its folder is absent, and a reparse point at the marker path is rejected first.
  /// </summary>
  internal bool RecoveryRequired { get { FileSnapshotReader.RequireNoReparse(marker); try { System.IO.File.GetAttributes(marker); return true; } catch (System.IO.FileNotFoundException) { return false; } catch (System.IO.DirectoryNotFoundException) { return false; } } }
  internal void EnsureNoUnresolvedOutcome() { if (RecoveryRequired) throw new System.IO.IOException("A content-kit request has an unresolved outcome. Review its request/backup; do not send another edit."); }

  internal PairTransactionResult Commit(PairTransactionPlan plan, Action checkBeforeWrite, Action verifyDuringOwnPairPhase) {
   lock (sync) {
    EnsureNoUnresolvedOutcome();
    // When commits are disabled the plan is not read at all, so nothing on disk is touched.
    if (!reviewedCommitEnabled) return new PairTransactionResult { Outcome = NmsLiveTrainer.ContentKitOutcome.RejectedWithoutWrite, PairVerified = true, Message = "Live content-kit commit is disabled pending independent review." };
    Validate(plan);
    requireClosed(); checkBeforeWrite(); VerifyLiveOriginal(plan); VerifyBackup(plan); VerifyStaged(plan);
    // The receipt goes into the transaction folder that holds both "original" and "staged", so
    // each request gets exactly one outcome.json.
    string backup = FileSnapshotReader.RequireContained(plan.BackupDirectory, requestRoot), setDir = Path.GetDirectoryName(backup), outcome = FileSnapshotReader.RequireContained(Path.Combine(setDir, "outcome.json"), requestRoot);
    // An existing receipt means this request already finished, either applied or restored, so a
    // replay is refused before any write.
    if (File.Exists(outcome)) throw new System.IO.IOException("This transaction already has an outcome receipt. It will not be repeated.");
    // The marker records both the original and the desired hashes, which lets a reviewer tell
    // which state the live pair is in if the process stops mid-swap.
    var markerBytes = FileSnapshotReader.Utf8(json.Serialize(new { version = 1, requestId = plan.RequestId, previewToken = plan.PreviewToken, directory = plan.LiveDirectory, name = plan.Name, backup = plan.BackupDirectory, staged = plan.StagedDirectory, originalData = plan.OriginalData.Hash, originalMetadata = plan.OriginalMetadata.Hash, desiredData = plan.DesiredData.Hash, desiredMetadata = plan.DesiredMetadata.Hash, stage = "commit-intent" }));
    // ReleaseMarker deletes the marker only while its hash still equals this value, so a marker
    // written by another request is never removed.
    string intentHash = FileSnapshotReader.Sha256(markerBytes);
    bool markerOwned = false, metadataRenamed = false, mainRenamed = false; var verifiedPair = false;
    string main = FileSnapshotReader.RequireContained(Path.Combine(plan.LiveDirectory, plan.Name), liveRoot), metadata = FileSnapshotReader.RequireContained(Path.Combine(plan.LiveDirectory, "mf_" + plan.Name), liveRoot);
    // Temp files sit beside their targets and include the request id. DeleteIfOwned in the finally
    // block removes them only while they still hold the desired bytes.
    string mainTemp = main + ".calrafen-content-" + plan.RequestId + ".tmp", metadataTemp = metadata + ".calrafen-content-" + plan.RequestId + ".tmp";
    try {
     requireClosed(); checkBeforeWrite(); VerifyLiveOriginal(plan); VerifyBackup(plan); VerifyStaged(plan);
     // The marker must exist before any live-side file is created; markerOwned flips only after it
     // is written, which the catch block uses to decide whether rollback applies.
     FileSnapshotReader.WriteAtomicNew(marker, markerBytes); markerOwned = true;
     FileSnapshotReader.WriteAtomicNew(mainTemp, plan.DesiredData.Bytes); FileSnapshotReader.WriteAtomicNew(metadataTemp, plan.DesiredMetadata.Bytes);
     requireClosed(); checkBeforeWrite(); VerifyLiveOriginal(plan); VerifyBackup(plan); VerifyStaged(plan);
     // The temps are re-hashed after the full re-check to catch changes made after writing, before
     // either becomes live.
     RequireHash(mainTemp, plan.DesiredData.Hash, 67108864); RequireHash(metadataTemp, plan.DesiredMetadata.Hash, 1048576);
     // The flag is set before the swap, so a replace that fails partway still triggers Rollback;
     // Rollback returns at once if the file still matches the original.
     metadataRenamed = true; replace(metadataTemp, metadata);
     requireClosed(); verifyDuringOwnPairPhase();
     // At this point the main file must still be original and the metadata already desired;
     // anything else aborts before the second swap.
     RequireHash(main, plan.OriginalData.Hash, 67108864); RequireHash(metadata, plan.DesiredMetadata.Hash, 1048576);
     mainRenamed = true; replace(mainTemp, main);
     requireClosed(); verifyDuringOwnPairPhase(); VerifyLiveDesired(plan);
     // The swaps leave new timestamps; these calls put back the original creation and write times
     // that VerifyInstalled later demands.
     FileSnapshotReader.CompareAndRestoreStamps(main, plan.OriginalData); FileSnapshotReader.CompareAndRestoreStamps(metadata, plan.OriginalMetadata);
     // verifiedPair is set before the receipt is written, so a failure from here on is reported as
     // Uncertain rather than undoing a verified install.
     requireClosed(); verifyDuringOwnPairPhase(); VerifyInstalled(plan); VerifyBackup(plan); verifiedPair = true; FileSnapshotReader.WriteAtomicNew(outcome, FileSnapshotReader.Utf8(json.Serialize(new { requestId = plan.RequestId, stage = "applied-verified", backup = plan.BackupDirectory, previewToken = plan.PreviewToken, desiredData = plan.DesiredData.Hash, desiredMetadata = plan.DesiredMetadata.Hash })));
     ReleaseMarker(intentHash, delegate { requireClosed(); verifyDuringOwnPairPhase(); VerifyInstalled(plan); });
     return new PairTransactionResult { Outcome = NmsLiveTrainer.ContentKitOutcome.AppliedVerified, PairVerified = true, Backup = plan.BackupDirectory, Message = "The verified item-only save pair was applied." };
    } catch (Exception cause) {
     // Without an owned marker no live file was renamed. A marker that exists anyway belongs to an
     // unresolved request, so the result cannot be a plain rejection.
     if (!markerOwned) {
      if (RecoveryRequired) return Uncertain(plan, cause);
      return new PairTransactionResult { Outcome = NmsLiveTrainer.ContentKitOutcome.RejectedWithoutWrite, PairVerified = true, Message = cause.Message };
     }
     if (verifiedPair) return Uncertain(plan, cause);
     List<string> issues = new List<string>();
     // Rollback runs in reverse install order, main first and then metadata, and each call only
     // records its problems in issues.
     if (mainRenamed) Rollback(main, plan.OriginalData, plan.DesiredData.Hash, issues);
     if (metadataRenamed) Rollback(metadata, plan.OriginalMetadata, plan.DesiredMetadata.Hash, issues);
     try {
      // Restoration counts only if the live pair equals the original snapshots and the backup is
      // intact; collected issues are then raised so that the outer handler reports Uncertain.
      requireClosed(); VerifyLiveOriginal(plan); VerifyBackup(plan);
      if (issues.Count != 0) throw new System.IO.IOException(string.Join("; ", issues.ToArray()));
      // A receipt already written by this request is kept rather than overwritten.
      if (!File.Exists(outcome)) FileSnapshotReader.WriteAtomicNew(outcome, FileSnapshotReader.Utf8(json.Serialize(new { requestId = plan.RequestId, stage = "original-pair-restored", backup = plan.BackupDirectory, error = cause.Message })));
      ReleaseMarker(intentHash, delegate { requireClosed(); VerifyLiveOriginal(plan); });
      return new PairTransactionResult { Outcome = NmsLiveTrainer.ContentKitOutcome.OriginalPairRestored, PairVerified = true, Backup = plan.BackupDirectory, Message = cause.Message + " The original pair is verified." };
     } catch (Exception restoreFailure) { return Uncertain(plan, new System.IO.IOException(cause.Message + " Recovery: " + restoreFailure.Message)); }
    } finally { DeleteIfOwned(mainTemp, plan.DesiredData.Hash, 67108864); DeleteIfOwned(metadataTemp, plan.DesiredMetadata.Hash, 1048576); }
   }
  }

  /// <summary>
  /// The marker is deliberately left in place, so EnsureNoUnresolvedOutcome refuses every later
  /// commit until someone reviews the request.
  /// </summary>
  private static PairTransactionResult Uncertain(PairTransactionPlan plan, Exception cause) { return new PairTransactionResult { Outcome = NmsLiveTrainer.ContentKitOutcome.Uncertain, PairVerified = false, Backup = plan.BackupDirectory, Message = cause.Message + " Review the retained request/backup; the edit must not be resent." }; }

  private void Validate(PairTransactionPlan plan) {
   // RequestId must be exactly 32 lowercase hex characters, for example the "N" form of a Guid, so
   // it is safe inside temp file names.
   if (plan == null || !Regex.IsMatch(plan.RequestId ?? "", "^[a-f0-9]{32}$") || !SaveScanner.SupportedName(plan.Name)) throw new System.IO.InvalidDataException("Invalid bound pair transaction.");
   FileSnapshotReader.RequireContained(plan.LiveDirectory, liveRoot); FileSnapshotReader.RequireContained(plan.BackupDirectory, requestRoot); FileSnapshotReader.RequireContained(plan.StagedDirectory, requestRoot);
   if (Path.GetDirectoryName(plan.BackupDirectory) != Path.GetDirectoryName(plan.StagedDirectory) || Path.GetFileName(plan.BackupDirectory) != "original" || Path.GetFileName(plan.StagedDirectory) != "staged") throw new System.IO.InvalidDataException("Backup/stage transaction paths do not match.");
   if (plan.OriginalData == null || plan.OriginalMetadata == null || plan.DesiredData == null || plan.DesiredMetadata == null) throw new System.IO.InvalidDataException("Missing exact pair bytes.");
  }
  /// <summary>
  /// The data file is capped at 64 MiB (67108864 bytes) and the metadata at 1 MiB (1048576 bytes),
  /// and the same caps are used throughout.
  /// </summary>
  private void VerifyLiveOriginal(PairTransactionPlan plan) { FileSnapshotReader.RequireSame(plan.OriginalData, FileSnapshotReader.Read(Path.Combine(plan.LiveDirectory, plan.Name), 67108864)); FileSnapshotReader.RequireSame(plan.OriginalMetadata, FileSnapshotReader.Read(Path.Combine(plan.LiveDirectory, "mf_" + plan.Name), 1048576)); }
  private void VerifyBackup(PairTransactionPlan plan) { FileSnapshotReader.RequireSame(plan.OriginalData, FileSnapshotReader.Read(Path.Combine(plan.BackupDirectory, plan.Name), 67108864)); FileSnapshotReader.RequireSame(plan.OriginalMetadata, FileSnapshotReader.Read(Path.Combine(plan.BackupDirectory, "mf_" + plan.Name), 1048576)); }
  private void VerifyStaged(PairTransactionPlan plan) { FileSnapshotReader.RequireSame(plan.DesiredData, FileSnapshotReader.Read(Path.Combine(plan.StagedDirectory, plan.Name), 67108864)); FileSnapshotReader.RequireSame(plan.DesiredMetadata, FileSnapshotReader.Read(Path.Combine(plan.StagedDirectory, "mf_" + plan.Name), 1048576)); }
  private void VerifyLiveDesired(PairTransactionPlan plan) { RequireHash(Path.Combine(plan.LiveDirectory, plan.Name), plan.DesiredData.Hash, 67108864); RequireHash(Path.Combine(plan.LiveDirectory, "mf_" + plan.Name), plan.DesiredMetadata.Hash, 1048576); }
  /// <summary>
  /// An installed pair must hold the desired hashes while keeping the original snapshots' creation
  /// and last-write times.
  /// </summary>
  private void VerifyInstalled(PairTransactionPlan plan) { VerifyLiveDesired(plan); foreach (var item in new[] { new { Name = plan.Name, Stamp = plan.OriginalData }, new { Name = "mf_" + plan.Name, Stamp = plan.OriginalMetadata } }) if (File.GetCreationTimeUtc(Path.Combine(plan.LiveDirectory, item.Name)) != item.Stamp.CreatedUtc || File.GetLastWriteTimeUtc(Path.Combine(plan.LiveDirectory, item.Name)) != item.Stamp.WrittenUtc) throw new System.IO.IOException("Installed pair timestamps changed."); }
  private static void RequireHash(string path, string hash, int maxLength) { if (FileSnapshotReader.Read(path, maxLength).Hash != hash) throw new System.IO.IOException("Pair bytes changed during installation."); }
  /// <summary>
  /// The verify delegate runs first, so the marker stays whenever the live pair no longer matches
  /// the expected state.
  /// </summary>
  private void ReleaseMarker(string ownerHash, Action verify) { verify(); if (FileSnapshotReader.Read(marker, 1048576).Hash != ownerHash) throw new System.IO.IOException("Outcome marker owner changed."); File.Delete(marker); }
  private void Rollback(string path, FileSnapshot original, string desiredHash, List<string> issues) {
   string rollbackTemp = path + ".calrafen-content-rollback-" + Guid.NewGuid().ToString("N") + ".tmp";
   // If the file already matches the original it is confirmed and left alone. If it matches
   // neither the original nor the desired hash it is preserved as a foreign change. Otherwise the
   // original bytes are swapped back, the result is re-hashed and the stamps are restored. Errors
   // go into issues instead of being thrown.
   try { requireClosed(); FileSnapshot current = FileSnapshotReader.Read(path, 67108864); if (current.Hash == original.Hash) { FileSnapshotReader.RequireSame(original, current); return; } if (current.Hash != desiredHash) throw new System.IO.IOException("A newer or foreign save change was preserved."); FileSnapshotReader.WriteAtomicNew(rollbackTemp, original.Bytes); requireClosed(); RequireHash(path, desiredHash, 67108864); replace(rollbackTemp, path); requireClosed(); RequireHash(path, original.Hash, 67108864); requireClosed(); FileSnapshotReader.CompareAndRestoreStamps(path, original); } catch (Exception cause) { issues.Add(cause.Message); } finally { DeleteIfOwned(rollbackTemp, original.Hash, 67108864); }
  }
  /// <summary>
  /// Deletes only a file whose content still matches the given hash; every failure is swallowed so
  /// cleanup never replaces the real outcome.
  /// </summary>
  private void DeleteIfOwned(string path, string hash, int maxLength) { try { requireClosed(); FileSnapshotReader.RequireNoReparse(path); if (File.Exists(path) && FileSnapshotReader.Read(path, maxLength).Hash == hash) File.Delete(path); } catch { } }
  /// <summary>
  /// A null backup path means File.Replace keeps no separate copy of the replaced file.
  /// </summary>
  private static void ReplaceFile(string source, string destination) { File.Replace(source, destination, null); }
 }
}
