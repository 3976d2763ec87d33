/*
 * Finds character save files under the user's roaming application data folder and asks an external
 * helper, run through dotnet, to inspect them and to stage an edited copy with a companion placed
 * in an empty slot. It then installs the staged data and metadata pair back over the live files.
 * FindSaves fills the offered and inspected lists; FindLatestSave or the caller's own choice picks
 * one target; Add installs it inside a shared gate with checks before and after. Each stage
 * re-checks that the game processes are closed and that file hashes and the folder fingerprint
 * still match what was read, so an outside change aborts the work. Installation writes a recovery
 * note and a durable marker first, replaces metadata before data, and rolls back each replaced
 * file from the backup on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;
using PrefabPlacement;

namespace NmsLiveTrainer
{
    /// <summary>
    /// An instance keeps the results of its last FindSaves call, and Add only accepts a target
    /// found in that list on the same instance.
    /// </summary>
    public sealed class CompanionSaveInstaller : ICompanionAutomaticSaveInstaller, ICompanionSaveInstaller
    {
        /// <summary>
        /// Builds a fingerprint of every account folder and its save files. Each account adds an
        /// "account:" part. Each matching save adds a "data:" part with its upper-cased path,
        /// length, creation ticks and write ticks, plus a "metadata:" or "missing:" part. Adding,
        /// removing, resizing or touching any of these files changes the resulting hash.
        /// </summary>
        internal static SaveSnapshot CaptureSnapshot(string root)
        {
            // Full paths make the Root comparison in EnsureSnapshotUnchanged compare like with
            // like.
            root = Path.GetFullPath(root);
            EnsureNotLinked(root);
            SaveSnapshot snapshot = new SaveSnapshot(){Root = root};
            List<string> parts = new List<string>();
            // Sorting fixes the order of the parts, so the same folder contents always produce the
            // same fingerprint text.
            foreach (string account in Directory.GetDirectories(root, "st_*", SearchOption.TopDirectoryOnly).OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
            {
                EnsureNotLinked(account);
                snapshot.Accounts.Add(account);
                parts.Add("account:" + account.ToUpperInvariant());
                foreach (string data in Directory.GetFiles(account, "save*.hg", SearchOption.TopDirectoryOnly).OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                {
                    string name = Path.GetFileName(data);
                    // Keeps only "save.hg" or "save" plus digits plus ".hg". For example,
                    // "save12.hg" and "save1.hg" pass, while "save-copy.hg" is skipped. This
                    // accepts any digit run, so the snapshot can hold names that
                    // IsCharacterSaveName later rejects.
                    if (!Regex.IsMatch(name, "^save(?:[0-9]+)?\\.hg$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    {
                        continue;
                    }
                    EnsureNotLinked(data);
                    FileInfo dataInfo = new FileInfo(data);
                    DateTime savedUtc = dataInfo.LastWriteTimeUtc;
                    // SavedUtc is the data file's last write time, and ChooseLatestTarget uses it
                    // to pick the newest version.
                    parts.Add("data:" + data.ToUpperInvariant() + ":" + dataInfo.Length + ":" + dataInfo.CreationTimeUtc.Ticks + ":" + savedUtc.Ticks);
                    string metadata = Path.Combine(account, "mf_" + name);
                    if (File.Exists(metadata))
                    {
                        EnsureNotLinked(metadata);
                        FileInfo metadataInfo = new FileInfo(metadata);
                        parts.Add("metadata:" + metadata.ToUpperInvariant() + ":" + metadataInfo.Length + ":" + metadataInfo.CreationTimeUtc.Ticks + ":" + metadataInfo.LastWriteTimeUtc.Ticks);
                    }
                    else
                    {
                        // A missing metadata file is still recorded, so the fingerprint changes if
                        // that file appears later.
                        parts.Add("missing:" + metadata.ToUpperInvariant());
                    }
                    // Every matching data file becomes a candidate, even without metadata. Its
                    // SaveSlot stays 0 until FindSaves fills it from the helper's answer.
                    snapshot.Saves.Add(new SaveCandidate(){Directory = account, DataFileName = name, SavedUtc = savedUtc});
                }
            }
            string text = String.Join("\n", parts.ToArray());
            using (SHA256 sha = SHA256.Create())
            {
                // The SHA-256 digest is written as 64 upper-case hex characters with the dashes
                // removed.
                snapshot.Fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
            return snapshot;
        }

        /// <summary>
        /// Treats a null snapshot on either side as a change. Roots are compared without case,
        /// fingerprints exactly.
        /// </summary>
        internal static void EnsureSnapshotUnchanged(SaveSnapshot expected, SaveSnapshot current)
        {
            if (expected == null || current == null || !String.Equals(expected.Root, current.Root, StringComparison.OrdinalIgnoreCase) || expected.Fingerprint != current.Fingerprint)
            {
                throw new IOException("The account/save list changed while preparing this companion. No older save will be changed; refresh and try again.");
            }
        }

        /// <summary>
        /// Full path of the application folder. The helper, the settings file and the work root are
        /// all located relative to it.
        /// </summary>
        private readonly string appDirectory;
        /// <summary>
        /// Holds the per-call work folders with request and result files, staged copies and
        /// backups. Error messages point the user here.
        /// </summary>
        private readonly string workRoot;
        /// <summary>
        /// Snapshot taken by the last FindSaves call. FindLatestSave attaches it to targets so
        /// later checks cover the whole account tree.
        /// </summary>
        private SaveSnapshot rawSnapshot;
        private readonly OutcomeMarkerStore outcomes;
        /// <summary>
        /// Taken from the registry per application folder, so installers created for the same
        /// folder share one gate.
        /// </summary>
        private readonly SaveGate sharedGate;
        /// <summary>
        /// The 16 MB limit matches the size check that RunHelper applies to result files.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 128 };
        /// <summary>
        /// Targets offered by the last FindSaves call. Add refuses any target not in this list.
        /// </summary>
        private readonly List<CompanionSaveTarget> offered = new List<CompanionSaveTarget>();
        /// <summary>
        /// Raw candidates from the snapshot. These are the same objects as rawSnapshot.Saves, so
        /// slot numbers set during inspection show up in both.
        /// </summary>
        private readonly List<SaveCandidate> inspected = new List<SaveCandidate>();
        public CompanionSaveInstaller(string appDirectory)
        {
            this.appDirectory = Path.GetFullPath(appDirectory);
            this.workRoot = Path.Combine(this.appDirectory, "save-add-requests");
            this.outcomes = new OutcomeMarkerStore(this.workRoot);
            this.sharedGate = SaveGateRegistry.GetGate(this.appDirectory);
        }

        /// <summary>
        /// Lists every save pair that has an empty companion slot, newest first. The live pairs are
        /// copied into a fresh work folder, the helper inspects only those copies, and the account
        /// tree is fingerprinted before and after to catch outside changes.
        /// </summary>
        public IList<CompanionSaveTarget> FindSaves()
        {
            // Refuses to start while the game processes run, while an outcome marker is pending,
            // or while another shared operation is unresolved.
            EnsureGameClosed();
            this.outcomes.VerifyNoPendingMarker();
            this.EnsureNoSharedOperation();
            // Clearing the lists means a target from an earlier call is no longer accepted by Add.
            offered.Clear();
            inspected.Clear();
            string accountsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HelloGames", "NMS");
            if (!Directory.Exists(accountsRoot)) throw new InvalidOperationException("No Steam saves were found. Play and save the game once, then close it.");
            rawSnapshot = CompanionSaveInstaller.CaptureSnapshot(accountsRoot);
            inspected.AddRange(rawSnapshot.Saves);
            string nomNomPath = this.FindNomNomDirectory();
            // One inspect folder is used per call, with one subfolder per account named after the
            // account folder.
            string work = this.CreateWorkDirectory("inspect");
            foreach (string directory in rawSnapshot.Accounts)
            {
                EnsureNotLinked(directory);
                string staged = Path.Combine(work, Path.GetFileName(directory));
                Directory.CreateDirectory(staged);
                Dictionary<string, FileFingerprint> original = new Dictionary<string, FileFingerprint>(StringComparer.OrdinalIgnoreCase);
                // The account folder is listed again here rather than reusing the snapshot list,
                // so names are filtered with IsCharacterSaveName, which allows only slots 1 to 30.
                foreach (string data in Directory.GetFiles(directory, "save*.hg", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(data);
                    if (!IsCharacterSaveName(name)) continue;
                    string metadata = Path.Combine(directory, "mf_" + name);
                    // A data file without metadata is only checked for being present, unlinked and
                    // of supported size. It is then skipped, so its candidate keeps SaveSlot 0.
                    if (!File.Exists(metadata))
                    {
                        EnsureSupportedFile(data);
                        continue;
                    }
                    // BackupFile returns the hash and timestamps the live file had before it was
                    // copied.
                    FileFingerprint dataHash = BackupFile(data, Path.Combine(staged, name));
                    FileFingerprint metadataHash = BackupFile(metadata, Path.Combine(staged, "mf_" + name));
                    // Hashes the live files again after both copies, to catch a write that landed
                    // between the two backups.
                    if (HashFile(data) != dataHash.Hash || HashFile(metadata) != metadataHash.Hash) throw new IOException("Your save changed while being read. Wait for Steam synchronization, then refresh.");
                    original.Add(name, dataHash);
                    original.Add("mf_" + name, metadataHash);
                }
                // An account with no complete pair is not sent to the helper.
                if (original.Count == 0) continue;
                Dictionary<string, object> response = this.RunHelper(work, new Dictionary<string, object>{
                    {"Command", "inspect"},
                    {"NomNomAppPath", nomNomPath},
                    {"SaveDirectory", staged}
                });
                foreach (object saveObject in GetArray(response, "Saves"))
                {
                    Dictionary<string, object> save = AsDocument(saveObject);
                    string name = GetString(save, "DataFileName");
                    // Names returned by the helper must be character save names that were actually
                    // staged for this account.
                    if (!IsCharacterSaveName(name) || !original.ContainsKey(name) || !original.ContainsKey("mf_" + name)) throw new InvalidDataException("The save helper returned an unexpected save identity.");
                    // Finds the raw candidate by account folder and file name, ignoring case, so
                    // the helper's slot number lands on the matching snapshot entry.
                    SaveCandidate identity = inspected.Single(s => String.Equals(s.Directory, directory, StringComparison.OrdinalIgnoreCase) && String.Equals(s.DataFileName, name, StringComparison.OrdinalIgnoreCase));
                    identity.SaveSlot = GetInt(save, "SaveSlot");
                    // Character slots are one-based, from 1 to 30.
                    if (identity.SaveSlot < 1 || identity.SaveSlot > 30) throw new InvalidDataException("The helper returned an invalid character save slot.");
                    List<Dictionary<string, object>> vacantSlots = GetArray(save, "VacantSlots").Cast<object>().Select(AsDocument).ToList();
                    // Prefers the first vacant slot that is already unlocked, otherwise the first
                    // vacant one. For example, with [{Index 4, Unlocked false}, {Index 7, Unlocked
                    // true}], slot 7 is chosen and UnlocksSlot is false.
                    Dictionary<string, object> selectedSlot = vacantSlots.FirstOrDefault(slot => GetBool(slot, "Unlocked"))
                        ?? vacantSlots.FirstOrDefault();
                    // A save with no vacant slot is not offered, but its candidate already carries
                    // its character slot.
                    if (selectedSlot == null) continue;
                    int emptySlot = GetInt(selectedSlot, "Index");
                    // Companion slot indexes are zero-based, from 0 to 29. The result later
                    // reports them plus one.
                    if (emptySlot < 0 || emptySlot >= 30) throw new InvalidDataException("The companion slot is outside the supported range.");
                    FileFingerprint originalData = original[name];
                    FileFingerprint originalMetadata = original["mf_" + name];
                    // The target carries the backed-up pair's hashes and timestamps, which
                    // VerifyTargetUnchanged later compares against the live files.
                    offered.Add(new CompanionSaveTarget{
                        SaveName = GetString(save, "SaveName"),
                        SaveKind = GetString(save, "SaveKind"),
                        GameMode = GetString(save, "GameMode"),
                        SavedUtc = originalData.WrittenUtc,
                        SaveSlot = GetInt(save, "SaveSlot"),
                        EmptySlot = emptySlot,
                        UnlocksSlot = !GetBool(selectedSlot, "Unlocked"),
                        ContextName = GetString(save, "ContextName"),
                        DataFileName = name,
                        LiveDirectory = directory,
                        SnapshotDirectory = staged,
                        DataHash = originalData.Hash,
                        MetadataHash = originalMetadata.Hash,
                        DataCreatedUtc = originalData.CreatedUtc,
                        DataWrittenUtc = originalData.WrittenUtc,
                        MetadataCreatedUtc = originalMetadata.CreatedUtc,
                        MetadataWrittenUtc = originalMetadata.WrittenUtc
                    });
                }
            }
            // A second snapshot after all helper runs must match the first. Any file change during
            // inspection throws rather than offering stale targets.
            CompanionSaveInstaller.EnsureSnapshotUnchanged(rawSnapshot, CompanionSaveInstaller.CaptureSnapshot(accountsRoot));
            offered.Sort(delegate(CompanionSaveTarget left, CompanionSaveTarget right) { return right.SavedUtc.CompareTo(left.SavedUtc); });
            if (offered.Count == 0) throw new InvalidOperationException("No supported Steam save with an empty companion slot was found. Existing companions are never replaced by this button.");
            // The caller gets a new list, so editing it does not change offered. The target
            // objects themselves are shared.
            return new List<CompanionSaveTarget>(offered);
        }

        /// <summary>
        /// Chooses the target automatically. When a choice is required, it attaches the snapshot to
        /// each choice and rethrows.
        /// </summary>
        public CompanionSaveTarget FindLatestSave()
        {
            FindSaves();
            CompanionSaveTarget selected;
            try
            {
                selected = CompanionSaveInstaller.ChooseLatestTarget(inspected, offered);
            }
            catch (CompanionSaveSelectionRequiredException requirement)
            {
                // Account labels are only set when the candidates span more than one account
                // folder.
                bool multipleAccounts = inspected.Select(s => s.Directory).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
                foreach (CompanionSaveTarget target in requirement.Choices)
                {
                    target.AutomaticSnapshot = rawSnapshot;
                    if (multipleAccounts) target.AutomaticAccountLabel = Path.GetFileName(target.LiveDirectory);
                }
                EnsureGameClosed();
                // If the tree changed, the IOException from this check replaces the selection
                // exception.
                CompanionSaveInstaller.EnsureSnapshotUnchanged(rawSnapshot, CompanionSaveInstaller.CaptureSnapshot(rawSnapshot.Root));
                throw;
            }
            // With the snapshot attached, VerifyTargetAndSnapshot also checks the whole account
            // tree, not just the chosen pair.
            selected.AutomaticSnapshot = rawSnapshot;
            EnsureGameClosed();
            VerifyTargetAndSnapshot(selected);
            return selected;
        }

        /// <summary>
        /// Picks the newest version of the single character found, and never falls back to an older
        /// save. For example, save.hg at 10:00 and save2.hg at 10:05, both in character slot 1 of
        /// one account, form one group. save2.hg is chosen, and if it was not offered, the call
        /// throws instead of using save.hg.
        /// </summary>
        internal static CompanionSaveTarget ChooseLatestTarget(IList<SaveCandidate> raw, IList<CompanionSaveTarget> offered)
        {
            if (raw.Count == 0) throw new InvalidOperationException("No supported save was found.");
            // Any candidate still at SaveSlot 0 means it was not inspected, for example because
            // its metadata is missing or its name is outside slots 1 to 30. That blocks the
            // automatic choice.
            if (raw.Any(s => s.SaveSlot < 1)) throw new InvalidOperationException("A raw save is unsupported or incomplete and its character cannot be verified. No older save will be changed. Use Choose save only if you intentionally want a specific older version.");
            List<CompanionSaveTarget> resolvedChoices = new List<CompanionSaveTarget>();
            // Groups by upper-cased account folder plus character slot, so the same slot in two
            // accounts counts as two characters.
            List<IGrouping<string, SaveCandidate>> characters = raw.GroupBy(s => s.Directory.ToUpperInvariant() + "|" + s.SaveSlot).ToList();
            if (characters.Count != 1)
            {
                // Each group offers its newest save only when that time is unique and that save
                // was offered. Other groups are left out, so Choices can be empty.
                foreach (IGrouping<string, SaveCandidate> character in characters)
                {
                    DateTime stamp = character.Max(s => s.SavedUtc);
                    List<SaveCandidate> newestInCharacter = character.Where(s => s.SavedUtc == stamp).ToList();
                    if (newestInCharacter.Count != 1) continue;
                    SaveCandidate latestIdentity = newestInCharacter[0];
                    CompanionSaveTarget resolved = offered.SingleOrDefault(s => String.Equals(s.LiveDirectory, latestIdentity.Directory, StringComparison.OrdinalIgnoreCase) && String.Equals(s.DataFileName, latestIdentity.DataFileName, StringComparison.OrdinalIgnoreCase));
                    if (resolved != null) resolvedChoices.Add(resolved);
                }
                // When there is more than one character, this always throws, even if only one of
                // them resolved.
                throw new CompanionSaveSelectionRequiredException("More than one character or Steam account has saves. Choose which character receives this companion; its newest version will be used.", resolvedChoices);
            }
            DateTime newest = raw.Max(s => s.SavedUtc);
            List<SaveCandidate> newestSaves = raw.Where(s => s.SavedUtc == newest).ToList();
            // A tie on the newest write time leaves no sure choice.
            if (newestSaves.Count != 1) throw new InvalidOperationException("Two saves have the same newest timestamp. Use Choose save to select your current progress.");
            SaveCandidate identity = newestSaves[0];
            CompanionSaveTarget selected = offered.SingleOrDefault(s => String.Equals(s.LiveDirectory, identity.Directory, StringComparison.OrdinalIgnoreCase) && String.Equals(s.DataFileName, identity.DataFileName, StringComparison.OrdinalIgnoreCase));
            if (selected == null) throw new InvalidOperationException("Your newest save is unsupported, incomplete, or has no empty companion slot. No older save will be changed.");
            return selected;
        }

        /// <summary>
        /// Validates the target again and takes a lease of the whole account tree. It then runs
        /// StageAndInstall through RunGated, with delegates that recheck state, do the work, verify
        /// the result and recheck the unchanged tree. SaveOperations decides when each delegate
        /// runs.
        /// </summary>
        public CompanionInstallResult Add(CompanionSaveTarget target, GeneratedCompanion companion)
        {
            if (target == null || !offered.Contains(target)) throw new InvalidOperationException("Refresh the save list and select a save first.");
            if (companion == null) throw new ArgumentNullException("companion");
            EnsureGameClosed();
            outcomes.VerifyNoPendingMarker();
            EnsureNoSharedOperation();
            VerifyTargetAndSnapshot(target);
            // The parent of the account folder is the accounts root, so the lease covers every
            // account.
            FolderLease treeSnapshot = SaveScanner.Inspect(Path.GetDirectoryName(target.LiveDirectory));
            try
            {
                return SaveOperations.RunGated<CompanionInstallResult>(sharedGate, "companion-add", Guid.NewGuid().ToString("N"),
                    delegate
                    {
                        EnsureGameClosed();
                        outcomes.VerifyNoPendingMarker();
                        VerifyTargetAndSnapshot(target);
                        SaveScanner.RequireSameSnapshot(treeSnapshot, SaveScanner.Inspect(treeSnapshot.Root));
                    },
                    delegate
                    {
                        return this.StageAndInstall(target, companion);
                    },
                    delegate(CompanionInstallResult result)
                    {
                        EnsureGameClosed();
                        outcomes.VerifyNoPendingMarker();
                        // After the transaction, the scanner allows only the target's pair to
                        // differ from the leased tree.
                        SaveScanner.RequireExpectedAfterTransaction(treeSnapshot, SaveScanner.Inspect(treeSnapshot.Root), target.LiveDirectory, target.DataFileName);
                        // This also requires the original write times, which InstallPair restores
                        // after replacing the files.
                        VerifyInstalledOutcome(target, result.DesiredDataHash, result.DesiredMetadataHash);
                    },
                    delegate
                    {
                        EnsureGameClosed();
                        outcomes.VerifyNoPendingMarker();
                        VerifyTargetAndSnapshot(target);
                        SaveScanner.RequireSameSnapshot(treeSnapshot, SaveScanner.Inspect(treeSnapshot.Root));
                    });
            }
            catch (Exception exception)
            {
                // If the gate is still held or needs recovery, the error points at workRoot so the
                // retained request can be reviewed instead of resent.
                if (sharedGate.HeldOrRecoveryRequired) throw new CompanionInstallException("The shared save operation is unresolved. Do not resend; review its retained request and backup. " + exception.Message, workRoot, exception);
                throw;
            }
        }

        private void EnsureNoSharedOperation()
        {
            if (sharedGate.HeldOrRecoveryRequired) throw new CompanionInstallException("Another save edit is active or unresolved. Do not resend it; review the retained request first.", workRoot, new IOException("Shared save marker exists."));
        }
        /// <summary>
        /// Backs up the live pair, has the helper write an edited copy, and checks that copy
        /// against the helper's claims. It then records a recovery note and a marker before
        /// installing. The checks from Add are repeated because this runs later, inside the gate.
        /// </summary>
        private CompanionInstallResult StageAndInstall(CompanionSaveTarget target, GeneratedCompanion companion)
        {
            if (target == null || !offered.Contains(target)) throw new InvalidOperationException("Refresh the save list and select a save first.");
            if (companion == null) throw new ArgumentNullException("companion");
            EnsureGameClosed();
            outcomes.VerifyNoPendingMarker();
            VerifyTargetAndSnapshot(target);
            // Each add gets its own folder: "original" holds the backup and "staged" holds the
            // helper's output.
            string operation = CreateWorkDirectory("add");
            string original = Path.Combine(operation, "original");
            string staged = Path.Combine(operation, "staged");
            Directory.CreateDirectory(original);
            string dataName = target.DataFileName;
            string metadataName = "mf_" + dataName;
            BackupFile(Path.Combine(target.LiveDirectory, dataName), Path.Combine(original, dataName));
            BackupFile(Path.Combine(target.LiveDirectory, metadataName), Path.Combine(original, metadataName));
            // The backup must be exactly the pair that FindSaves inspected. Otherwise the edit
            // would apply to a different save version.
            if (HashFile(Path.Combine(original, dataName)) != target.DataHash || HashFile(Path.Combine(original, metadataName)) != target.MetadataHash)
                throw new IOException("Your save changed. Refresh the list before adding the companion.");
            // The helper reads the backup copy, never the live folder. It receives the expected
            // hashes so it can confirm its own input.
            Dictionary<string, object> response = this.RunHelper(operation, new Dictionary<string, object>{
                {"Command", "stage"},
                {"NomNomAppPath", this.FindNomNomDirectory()},
                {"SaveDirectory", original},
                {"StagedDirectory", staged},
                {"DataFileName", dataName},
                {"ExpectedDataSha256", target.DataHash},
                {"ExpectedMetadataSha256", target.MetadataHash},
                {"SlotIndex", target.EmptySlot},
                {"ContextName", target.ContextName},
                {"Pet", companion.PetData},
                {"AccessoryCustomisation", companion.AccessoryCustomisation}
            });
            // The helper must confirm exact changes for the same file, the same companion slot and
            // the same staged folder, after path normalisation.
            if (!GetBool(response, "VerifiedExactChanges") || GetString(response, "DataFileName") != dataName || GetInt(response, "SlotIndex") != target.EmptySlot || !String.Equals(Path.GetFullPath(GetString(response, "StagedDirectory")), staged, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The prepared save did not pass the companion-only checks.");
            string stagedData = Path.Combine(staged, dataName);
            string stagedMetadata = Path.Combine(staged, metadataName);
            EnsureSupportedFile(stagedData);
            EnsureSupportedFile(stagedMetadata);
            // Flushing before hashing makes the hashes reflect what is on disk.
            FlushToDisk(stagedData);
            FlushToDisk(stagedMetadata);
            string dataHash = HashFile(stagedData);
            string metadataHash = HashFile(stagedMetadata);
            // The helper's reported hashes must equal the ones computed here. Its UnlockedSlot
            // must also agree with the UnlocksSlot decided in FindSaves.
            if (GetString(response, "StagedDataSha256") != dataHash || GetString(response, "StagedMetadataSha256") != metadataHash || !GetBool(response, "SourceSnapshotUnchanged") || !GetBool(response, "EggsAndBattleTeamPreserved") || GetBool(response, "UnlockedSlot") != target.UnlocksSlot)
                throw new InvalidDataException("The prepared companion pair does not match the verified helper result.");
            EnsureGameClosed();
            VerifyTargetAndSnapshot(target);
            // The recovery note is written before any live file changes. desiredSaveSlot is
            // one-based, so EmptySlot 4 is recorded as 5.
            File.WriteAllText(Path.Combine(operation, "recovery.json"), json.Serialize(new {
                saveDirectory = target.LiveDirectory,
                dataFileName = dataName,
                desiredSaveSlot = target.EmptySlot + 1,
                companionName = companion.Name,
                originalDataSha256 = target.DataHash,
                originalMetadataSha256 = target.MetadataHash,
                desiredDataSha256 = dataHash,
                desiredMetadataSha256 = metadataHash,
                backupDirectory = original,
                operationUtc = DateTime.UtcNow.ToString("o"),
                state = "prepared"
            }), Encoding.UTF8);
            FlushToDisk(Path.Combine(operation, "recovery.json"));
            // Commit-intent details go to the marker store, and WriteMarkerFile writes them just
            // before the live files are replaced.
            var durable = outcomes.CreateMarker(Encoding.UTF8.GetBytes(json.Serialize(new {
                operationId = Guid.NewGuid().ToString("N"), directory = target.LiveDirectory, dataFileName = dataName, backupDirectory = original,
                originalDataSha256 = target.DataHash, originalMetadataSha256 = target.MetadataHash,
                desiredDataSha256 = dataHash, desiredMetadataSha256 = metadataHash, state = "commit-intent"
            })));
            try
            {
                EnsureGameClosed();
                outcomes.WriteMarkerFile(durable);
                InstallPair(target, stagedData, stagedMetadata, original, dataHash, metadataHash);
                // The marker is released with a check that the installed pair has the desired
                // hashes and the original write times.
                outcomes.ReleaseMarker(durable, delegate
                {
                    EnsureGameClosed();
                    VerifyInstalledOutcome(target, dataHash, metadataHash);
                });
            }
            catch (Exception exception)
            {
                // On failure, the release checks that the live pair is back to its original state.
                // Any error there is ignored so the first error is the one reported.
                try { outcomes.ReleaseMarker(durable, delegate { EnsureGameClosed(); VerifyTargetUnchanged(target); }); } catch { }
                throw new CompanionInstallException(exception.Message + " Review the saved request/backup before retrying if its outcome remains unresolved.", original, exception);
            }
            // Clearing offered forces a new FindSaves before another add, so the same target
            // cannot be sent twice.
            offered.Clear();
            return new CompanionInstallResult { BackupDirectory = original, SaveLabel = target.ToString(), CompanionSlot = target.EmptySlot + 1, DesiredDataHash = dataHash, DesiredMetadataHash = metadataHash };
        }
        /// <summary>
        /// Copies the staged files to temp files beside the live ones and verifies them. It then
        /// replaces metadata, confirms the data file is still original, replaces data, verifies
        /// both, and restores the original timestamps. Any failure rolls back the files already
        /// replaced.
        /// </summary>
        private static void InstallPair(CompanionSaveTarget target, string stagedData, string stagedMetadata, string backup, string desiredData, string desiredMetadata)
        {
            string actualData = Path.Combine(target.LiveDirectory, target.DataFileName);
            string actualMetadata = Path.Combine(target.LiveDirectory, "mf_" + target.DataFileName);
            // Temp files sit in the live folder, so File.Replace works within one volume. The
            // GUIDs keep the names unique.
            string dataTemp = actualData + ".calrafen-" + Guid.NewGuid().ToString("N") + ".tmp";
            string metadataTemp = actualMetadata + ".calrafen-" + Guid.NewGuid().ToString("N") + ".tmp";
            // Each flag is set just before its File.Replace, so rollback only touches files that
            // may have been replaced.
            bool metadataInstall = false;
            bool dataInstall = false;
            try
            {
                File.Copy(stagedData, dataTemp, false);
                File.Copy(stagedMetadata, metadataTemp, false);
                FlushToDisk(dataTemp);
                FlushToDisk(metadataTemp);
                if (HashFile(dataTemp) != desiredData || HashFile(metadataTemp) != desiredMetadata) throw new IOException("Prepared file verification failed.");
                EnsureGameClosed();
                VerifyTargetAndSnapshot(target);
                metadataInstall = true;
                // Passing no backup name keeps no extra copy. The pre-edit pair already lives in
                // the backup folder.
                File.Replace(metadataTemp, actualMetadata, null);
                EnsureGameClosed();
                // Between the two replacements, the data file must still be the original and the
                // metadata must now be the desired copy.
                if (HashFile(actualData) != target.DataHash || HashFile(actualMetadata) != desiredMetadata) throw new IOException("Your save changed during installation.");
                dataInstall = true;
                File.Replace(dataTemp, actualData, null);
                EnsureGameClosed();
                if (HashFile(actualData) != desiredData || HashFile(actualMetadata) != desiredMetadata) throw new IOException("Installed save verification failed.");
                // Putting back the pre-edit timestamps is what lets VerifyInstalledOutcome and the
                // scanner accept the result.
                RestoreTimestamps(actualData, target.DataCreatedUtc, target.DataWrittenUtc);
                RestoreTimestamps(actualMetadata, target.MetadataCreatedUtc, target.MetadataWrittenUtc);
                // The backup's parent is the operation folder, so "installed.txt" sits beside
                // "original", "staged" and the recovery note.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(backup), "installed.txt"), "Verified companion save pair installed " + DateTime.UtcNow.ToString("o"), Encoding.UTF8);
                FlushToDisk(Path.Combine(Path.GetDirectoryName(backup), "installed.txt"));
            }
            catch (Exception exception)
            {
                List<string> recoveryResults = new List<string>();
                // Data is rolled back before metadata, the reverse of the install order.
                if (dataInstall) RollBack(actualData, Path.Combine(backup, target.DataFileName), desiredData, target.DataCreatedUtc, target.DataWrittenUtc, recoveryResults);
                if (metadataInstall) RollBack(actualMetadata, Path.Combine(backup, "mf_" + target.DataFileName), desiredMetadata, target.MetadataCreatedUtc, target.MetadataWrittenUtc, recoveryResults);
                // The message reports whether rollback left nothing installed or which recovery
                // steps failed.
                throw new CompanionInstallException(exception.Message + (recoveryResults.Count == 0 ? " No prepared change remains installed." : " Recovery needs attention: " + String.Join("; ", recoveryResults.ToArray())) + " Use Open backup folder for the pre-edit pair.", backup, exception);
            }
            finally { TryDelete(dataTemp); TryDelete(metadataTemp); }
        }

        /// <summary>
        /// Restores one file from the backup only when the live file equals the desired edit or is
        /// missing. A live file equal to the original is left as is. Any other content is kept and
        /// reported. Errors go into recoveryResults rather than being thrown, so both files of a
        /// pair get an attempt.
        /// </summary>
        private static void RollBack(string actual, string original, string desired, DateTime created, DateTime written, List<string> recoveryResults)
        {
            string tempFile = actual + ".calrafen-rollback-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                string originalHash = HashFile(original);
                bool exists = File.Exists(actual);
                if (exists)
                {
                    string currentHash = HashFile(actual);
                    if (currentHash == originalHash) return;
                    if (currentHash != desired) throw new IOException("A newer external change was preserved in " + Path.GetFileName(actual));
                }
                EnsureGameClosed();
                File.Copy(original, tempFile, false); FlushToDisk(tempFile);
                if (exists)
                {
                    // Rechecks just before replacing, in case the file changed while the backup
                    // was being copied.
                    if (!File.Exists(actual) || HashFile(actual) != desired) throw new IOException("The save changed during recovery.");
                    File.Replace(tempFile, actual, null);
                }
                else
                {
                    if (File.Exists(actual)) throw new IOException("A newer file appeared during recovery.");
                    File.Move(tempFile, actual);
                }
                if (HashFile(actual) != originalHash) throw new IOException("Rollback verification failed for " + Path.GetFileName(actual));
                RestoreTimestamps(actual, created, written);
            }
            catch (Exception exception) { recoveryResults.Add(exception.Message); }
            finally { TryDelete(tempFile); }
        }
        /// <summary>
        /// Compares both hashes and both last write times with the values captured in FindSaves.
        /// Creation times are not compared.
        /// </summary>
        private static void VerifyTargetUnchanged(CompanionSaveTarget target)
        {
            EnsureNotLinked(target.LiveDirectory);
            if (HashFile(Path.Combine(target.LiveDirectory, target.DataFileName)) != target.DataHash
                || HashFile(Path.Combine(target.LiveDirectory, "mf_" + target.DataFileName)) != target.MetadataHash
                || File.GetLastWriteTimeUtc(Path.Combine(target.LiveDirectory, target.DataFileName)) != target.DataWrittenUtc
                || File.GetLastWriteTimeUtc(Path.Combine(target.LiveDirectory, "mf_" + target.DataFileName)) != target.MetadataWrittenUtc)
                throw new IOException("The save has changed since the list was loaded. Refresh before adding your companion.");
        }

        private static void VerifyTargetAndSnapshot(CompanionSaveTarget target)
        {
            // The whole-tree check runs only for targets that carry a snapshot, which are those
            // from FindLatestSave.
            if (target.AutomaticSnapshot != null) CompanionSaveInstaller.EnsureSnapshotUnchanged(target.AutomaticSnapshot, CompanionSaveInstaller.CaptureSnapshot(target.AutomaticSnapshot.Root));
            VerifyTargetUnchanged(target);
        }

        /// <summary>
        /// Requires the desired hashes together with the pre-edit write times that InstallPair
        /// restores.
        /// </summary>
        private static void VerifyInstalledOutcome(CompanionSaveTarget target, string desiredData, string desiredMetadata)
        {
            string dataPath = Path.Combine(target.LiveDirectory, target.DataFileName);
            string metadataPath = Path.Combine(target.LiveDirectory, "mf_" + target.DataFileName);
            if (HashFile(dataPath) != desiredData || HashFile(metadataPath) != desiredMetadata || File.GetLastWriteTimeUtc(dataPath) != target.DataWrittenUtc || File.GetLastWriteTimeUtc(metadataPath) != target.MetadataWrittenUtc)
                throw new IOException("Installed companion outcome could not be verified; do not resend.");
        }

        /// <summary>
        /// Throws if any process with either name is running. The process handles are disposed in
        /// the finally block even when it throws.
        /// </summary>
        private static void EnsureGameClosed()
        {
            foreach (string name in new[] { "NMS", "NomNom" })
            {
                Process[] running = Process.GetProcessesByName(name);
                try { if (running.Length > 0) throw new InvalidOperationException("Save and close No Man's Sky and NomNom, then try again. calrafen Sky can stay open."); }
                finally { foreach (Process process in running) process.Dispose(); }
            }
        }

        /// <summary>
        /// Writes the request as UTF-8 JSON without a byte order mark, tagged with a fresh
        /// RequestId and the work folder, and runs the helper through dotnet. The result file is
        /// then checked in order: it exists, it is at most 16 MB, it echoes the RequestId, and it
        /// reports Success. The exit code is checked only after that, so the helper's own error
        /// text is reported first.
        /// </summary>
        private Dictionary<string, object> RunHelper(string work, Dictionary<string, object> request)
        {
            string requestId = Guid.NewGuid().ToString("N");
            request["RequestId"] = requestId;
            request["RequestDirectory"] = work;
            string requestFile = Path.Combine(work, "request-" + requestId + ".json");
            string resultFile = Path.Combine(work, "result-" + requestId + ".json");
            File.WriteAllText(requestFile, json.Serialize(request), new UTF8Encoding(false));
            string helper = Path.Combine(appDirectory, "save-helper", "calrafen.CompanionSaveHelper.dll");
            if (!File.Exists(helper)) throw new FileNotFoundException("The Add to game helper is missing. Extract the complete calrafen Sky package.");
            // dotnet is expected under the Program Files folder.
            string dotnet = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
            if (!File.Exists(dotnet)) throw new InvalidOperationException("Install NomNom's .NET 10 prerequisite to use Add to game.");
            // Quote refuses paths containing a double quote, since one would split the
            // command-line arguments.
            ProcessStartInfo startInfo = new ProcessStartInfo(dotnet, Quote(helper) + " " + Quote(requestFile) + " " + Quote(resultFile));
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.WorkingDirectory = work;
            using (Process process = Process.Start(startInfo))
            {
                // The helper gets 120000 ms, which is two minutes, before it is killed.
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException("The save check took too long. No prepared change has been installed."); }
                if (!File.Exists(resultFile)) throw new IOException("The save helper could not start. Check that NomNom and .NET 10 are installed.");
                FileInfo result = new FileInfo(resultFile); if (result.Length > 16 * 1024 * 1024) throw new InvalidDataException("The helper result is too large.");
                Dictionary<string, object> response = AsDocument(json.DeserializeObject(File.ReadAllText(resultFile, Encoding.UTF8)));
                if (GetString(response, "RequestId") != requestId) throw new InvalidDataException("The save helper returned a mismatched request.");
                if (!GetBool(response, "Success")) throw new InvalidOperationException(GetString(response, "Error"));
                if (process.ExitCode != 0) throw new IOException("The save helper ended unexpectedly.");
                return response;
            }
        }

        /// <summary>
        /// Tries the saved settings path first, then a folder beside the application folder, then
        /// two local application data folders. The first candidate that holds both required DLLs
        /// wins.
        /// </summary>
        private string FindNomNomDirectory()
        {
            List<string> candidates = new List<string> {
                Path.GetFullPath(Path.Combine(appDirectory, "..", "NomNom-Repaired", "app")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomNom", "current"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomNom")
            };
            string settingsFile = Path.Combine(appDirectory, "companion-import-settings.json");
            if (File.Exists(settingsFile))
            {
                // An unreadable or malformed settings file is ignored and the built-in candidates
                // are used.
                try { candidates.Insert(0, GetString(AsDocument(json.DeserializeObject(File.ReadAllText(settingsFile))), "NomNomAppPath")); }
                catch { }
            }
            foreach (string candidate in candidates)
            {
                if (!String.IsNullOrWhiteSpace(candidate) && File.Exists(Path.Combine(candidate, "NomNom.dll")) && File.Exists(Path.Combine(candidate, "libNOM.io.dll"))) return Path.GetFullPath(candidate);
            }
            throw new FileNotFoundException("Select your NomNom installation using Locate NomNom. The app does not need to be running.");
        }

        /// <summary>
        /// Saves the chosen folder only if it holds both required DLLs. FindNomNomDirectory reads
        /// it on its next call.
        /// </summary>
        public void SetNomNomDirectory(string directory)
        {
            string path = Path.GetFullPath(directory);
            if (!File.Exists(Path.Combine(path, "NomNom.dll")) || !File.Exists(Path.Combine(path, "libNOM.io.dll"))) throw new InvalidOperationException("Choose the folder containing NomNom.exe and libNOM.io.dll.");
            File.WriteAllText(Path.Combine(appDirectory, "companion-import-settings.json"), json.Serialize(new { NomNomAppPath = path }), new UTF8Encoding(false));
        }
        /// <summary>
        /// Folder names join the action, the UTC time to the second and a GUID, so two calls within
        /// the same second still get distinct folders.
        /// </summary>
        private string CreateWorkDirectory(string action)
        {
            Directory.CreateDirectory(workRoot); EnsureNotLinked(workRoot);
            string directory = Path.Combine(workRoot, action + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory); return directory;
        }
        /// <summary>
        /// Captures the hash and timestamps before copying, copies without overwriting, and
        /// flushes. It then requires that source and copy both still match, and gives the copy the
        /// source's timestamps.
        /// </summary>
        private static FileFingerprint BackupFile(string source, string destination)
        {
            EnsureSupportedFile(source); FileFingerprint identity = new FileFingerprint{Hash=HashFile(source),CreatedUtc=File.GetCreationTimeUtc(source),WrittenUtc=File.GetLastWriteTimeUtc(source)};
            File.Copy(source, destination, false); FlushToDisk(destination);
            if (HashFile(source) != identity.Hash || HashFile(destination) != identity.Hash) throw new IOException("The save changed during its backup. Refresh and try again.");
            RestoreTimestamps(destination, identity.CreatedUtc, identity.WrittenUtc); return identity;
        }
        /// <summary>
        /// Accepts files from 1 byte to 64 MB. For a missing path, File.GetAttributes inside
        /// EnsureNotLinked throws before the size check is reached.
        /// </summary>
        private static void EnsureSupportedFile(string path)
        {
            EnsureNotLinked(path); FileInfo info = new FileInfo(path); if (!info.Exists || info.Length < 1 || info.Length > 64 * 1024 * 1024) throw new InvalidDataException("Missing or unsupported save file: " + Path.GetFileName(path));
        }
        /// <summary>
        /// Reparse points include symbolic links and junctions, so linked folders or files are
        /// rejected.
        /// </summary>
        private static void EnsureNotLinked(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked save folders and files are not supported by Add to game.");
        }
        private static string HashFile(string path)
        {
            // Shares the stream for reading only, which stops other writers while the SHA-256 hash
            // is computed. The hash is returned as upper-case hex.
            EnsureSupportedFile(path); using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        private static void RestoreTimestamps(string path, DateTime created, DateTime written)
        {
            File.SetCreationTimeUtc(path, created); File.SetLastWriteTimeUtc(path, written);
        }
        private static void FlushToDisk(string path)
        {
            // Flush(true) asks the operating system to write its buffers through to disk.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) stream.Flush(true);
        }
        private static void TryDelete(string path)
        {
            // Errors are swallowed, so cleanup never hides the error that triggered it.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
        /// <summary>
        /// Maps "save.hg" to slot 1 and "save2.hg" to "save30.hg" to slots 2 to 30. Matching is
        /// case-sensitive, unlike the snapshot regex.
        /// </summary>
        private static bool IsCharacterSaveName(string name)
        {
            if (name == "save.hg") return true;
            if (String.IsNullOrEmpty(name) || !name.StartsWith("save", StringComparison.Ordinal) || !name.EndsWith(".hg", StringComparison.Ordinal)) return false;
            int slot;
            // The substring drops "save" and ".hg", so "save12.hg", which has length 9, gives
            // Substring(4, 2), which is "12". NumberStyles.None rejects signs and spaces, and
            // "save1.hg" gives 1, which is rejected.
            return Int32.TryParse(name.Substring(4, name.Length - 7), NumberStyles.None, CultureInfo.InvariantCulture, out slot) && slot >= 2 && slot <= 30;
        }
        private static string Quote(string path)
        {
            if (path.IndexOf('"') >= 0) throw new InvalidDataException("Unexpected quote in a file path.");
            return "\"" + path + "\"";
        }
        /// <summary>
        /// JavaScriptSerializer returns JSON objects as Dictionary&lt;string, object&gt;. Anything
        /// else is refused.
        /// </summary>
        private static Dictionary<string, object> AsDocument(object value)
        {
            Dictionary<string, object> result = value as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException("Unexpected helper document.");
            return result;
        }
        /// <summary>
        /// Requires the field to be present and of the exact type. A null value or a number given
        /// as text fails.
        /// </summary>
        private static string GetString(Dictionary<string, object> values, string name)
        {
            object value; if (!values.TryGetValue(name, out value) || !(value is string)) throw new InvalidDataException("Missing helper field: " + name);
            return (string)value;
        }
        private static int GetInt(Dictionary<string, object> values, string name)
        {
            // Only numbers the serializer returned as int pass, so a value too large for int is
            // refused.
            object value; if (!values.TryGetValue(name, out value) || !(value is int)) throw new InvalidDataException("Missing integer helper field: " + name);
            return (int)value;
        }
        private static bool GetBool(Dictionary<string, object> values, string name)
        {
            object value; if (!values.TryGetValue(name, out value) || !(value is bool)) throw new InvalidDataException("Missing boolean helper field: " + name);
            return (bool)value;
        }
        private static IEnumerable GetArray(Dictionary<string, object> values, string name)
        {
            // JSON arrays come back from the serializer as object[].
            object value; if (!values.TryGetValue(name, out value) || !(value is object[])) throw new InvalidDataException("Missing array helper field: " + name);
            return (object[])value;
        }

        /// <summary>
        /// SaveSlot is 0 until FindSaves fills it from the helper's answer.
        /// </summary>
        internal sealed class SaveCandidate
        {
            internal string Directory;
            internal string DataFileName;
            internal DateTime SavedUtc;
            internal int SaveSlot;
        }

        /// <summary>
        /// Fingerprint covers the account and file listing, including lengths and timestamps, but
        /// not file contents.
        /// </summary>
        internal sealed class SaveSnapshot
        {
            internal string Root;
            internal string Fingerprint;
            internal readonly List<string> Accounts = new List<string>();
            internal readonly List<SaveCandidate> Saves = new List<SaveCandidate>();
        }

        /// <summary>
        /// Hash and timestamps of a live file as they were when it was backed up.
        /// </summary>
        private sealed class FileFingerprint
        {
            internal string Hash;
            internal DateTime CreatedUtc;
            internal DateTime WrittenUtc;
        }
    }
}
