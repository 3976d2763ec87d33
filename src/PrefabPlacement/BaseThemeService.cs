/*
 * Runs a three-step flow for recoloring player bases in local save pairs: inspect characters,
 * preview a plan, then apply it. Each step is bound to the tokens issued by the step before it.
 * Every step works on copies made in fresh request folders and lets the helper process those
 * copies. Around each copy or helper call, the service re-scans the save folder and re-reads the
 * target pair, and stops if anything changed. Apply stages the helper's output, checks it against
 * the helper's receipt, and commits it through a save transaction, optionally inside a shared
 * gate. The gate callbacks then check the live files against the expected outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AccountUnlockTransactions;

namespace PrefabPlacement {
    /// <summary>
    /// All public methods run under the same lock, so inspection, preview and apply never
    /// interleave within one instance.
    /// </summary>
    internal sealed class BaseThemeService : NmsLiveTrainer.IBaseThemeService {
        internal const bool ReviewedProductionCommitEnabled = true;
        private readonly string saveRoot;
        private readonly string requestRoot;
        private readonly Action requireClosed;
        private readonly IThemeIdentityStore identity;
        private readonly IThemeApplyService helper;
        private readonly SaveTransaction transaction;
        private readonly SaveGate sharedGate;
        private readonly object sync = new object();
        /// <summary>
        /// Maps each random character token from the latest inspection to that character's save
        /// entries; the map is cleared at the start of every inspection.
        /// </summary>
        private readonly Dictionary<string, IList<SaveEntry>> characters = new Dictionary<string, IList<SaveEntry>>();
        /// <summary>
        /// Holds at most one preview, because each new preview and each apply attempt clears it
        /// first.
        /// </summary>
        private readonly Dictionary<string, PreviewRecord> previews = new Dictionary<string, PreviewRecord>();
        /// <summary>
        /// Request ids are added and never removed, so an id that was submitted once is refused for
        /// the life of this instance, even if its first attempt failed.
        /// </summary>
        private readonly HashSet<string> consumedRequests = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Folder snapshot taken by the latest inspection. Later checks compare fresh scans against
        /// it, so any change to the save folder after inspection blocks preview and apply.
        /// </summary>
        private FolderLease raw;
        private NmsLiveTrainer.SteamThemeIdentity owner;
        /// <summary>
        /// Null until an inspection issues one. Preview and Apply refuse to run while it is null or
        /// while the caller's token differs from it.
        /// </summary>
        private string discoveryToken;

        internal BaseThemeService(string saveDirectory, string requestDirectory, Action closedCheck, IThemeIdentityStore identityStore, IThemeApplyService applyService)
            : this(saveDirectory, requestDirectory, closedCheck, identityStore, applyService, null) {
        }

        /// <summary>
        /// Both roots are normalized to full paths so the later containment and comparison checks
        /// use absolute paths. A null gate makes Apply run the commit directly instead of through
        /// the shared gate.
        /// </summary>
        internal BaseThemeService(string saveDirectory, string requestDirectory, Action closedCheck, IThemeIdentityStore identityStore, IThemeApplyService applyService, SaveGate gate) {
            saveRoot = Path.GetFullPath(saveDirectory);
            requestRoot = Path.GetFullPath(requestDirectory);
            requireClosed = closedCheck;
            identity = identityStore;
            helper = applyService;
            sharedGate = gate;
            transaction = new SaveTransaction(saveRoot, requestRoot, closedCheck, true, null);
        }

        public bool Available {
            get {
                return helper != null && helper.Available;
            }
        }

        public bool SupportsGuardedSaveTransaction {
            get {
                return Available;
            }
        }

        /// <summary>
        /// True when this service's own transaction needs recovery, or when a shared gate exists
        /// and is held or unresolved.
        /// </summary>
        public bool RecoveryRequired {
            get {
                return transaction.RecoveryRequired || sharedGate != null && sharedGate.HeldOrRecoveryRequired;
            }
        }

        public string AvailabilityStatus {
            get {
                return Available
                    ? "Save and close No Man's Sky and NomNom, keep Steam open, then check your newest character save."
                    : "Theme my bases requires the complete helper, the matching local NomNom install and .NET10; other trainer controls remain available.";
            }
        }

        /// <summary>
        /// Clears all previous selections, previews and the discovery token before scanning, so
        /// tokens from an earlier inspection stop matching. It then reads and copies each usable
        /// pair, asks the helper to identify it, groups the entries into characters, and returns
        /// one row per character.
        /// </summary>
        public NmsLiveTrainer.BaseThemeDiscovery InspectCharacters() {
            lock (sync) {
                RequireAvailable();
                requireClosed();
                transaction.RequireIdle();
                characters.Clear();
                previews.Clear();
                discoveryToken = null;
                owner = identity.GetIdentity();
                raw = SaveScanner.Inspect(saveRoot);
                foreach (SaveEntry existing in raw.Saves) {
                    // Names the scanner does not support, and data files without a matching "mf_"
                    // metadata file, are skipped and never read.
                    if (!existing.SupportedName || !existing.CompletePair) {
                        continue;
                    }

                    string directory = CreateRequestDirectory("inspect");
                    string original = Path.Combine(directory, "original");
                    Directory.CreateDirectory(original);
                    // The data file may be at most 64 MiB and the metadata at most 1 MiB; the same
                    // limits are used wherever this service reads or copies a pair. The snapshots
                    // stored on the entry are what later checks compare the live files against.
                    existing.Data = FileSnapshotReader.Read(Path.Combine(existing.Directory, existing.Name), 67108864);
                    existing.Metadata = FileSnapshotReader.Read(Path.Combine(existing.Directory, "mf_" + existing.Name), 1048576);
                    // The copy is made from the snapshot just read, so the helper examines a copy
                    // in the request folder rather than the live save.
                    FileSnapshotReader.Copy(Path.Combine(existing.Directory, existing.Name), Path.Combine(original, existing.Name), existing.Data, 67108864);
                    FileSnapshotReader.Copy(Path.Combine(existing.Directory, "mf_" + existing.Name), Path.Combine(original, "mf_" + existing.Name), existing.Metadata, 1048576);
                    existing.CopiedDirectory = original;
                    SaveInspection inspected = helper.Prepare(directory, original, existing.Name, existing.Data, existing.Metadata);
                    // The helper must report a slot from 1 to 30; a null result or any other slot
                    // stops the whole inspection instead of just skipping this save.
                    if (inspected == null || inspected.SaveSlot < 1 || inspected.SaveSlot > 30) {
                        throw new InvalidDataException("The copied-save helper did not identify this character.");
                    }
                    existing.SaveSlot = inspected.SaveSlot;
                    existing.SaveName = inspected.SaveName;
                    existing.SaveKind = inspected.SaveKind;
                    existing.ContextName = inspected.ContextName;
                    // A compatible save gets no block reason. An incompatible one keeps the
                    // helper's error, or a default message when the helper gives none.
                    existing.BlockedReason = inspected.Compatible ? null : inspected.Error ?? "Newest save version is not supported by the installed codec.";
                }

                // Re-checks after all the reads, so the rows describe a folder that did not change
                // while it was being inspected.
                VerifyClosedAndUnchanged();
                List<NmsLiveTrainer.BaseThemeCharacter> rows = new List<NmsLiveTrainer.BaseThemeCharacter>();
                foreach (IList<SaveEntry> group in SaveScanner.GroupCharacters(raw)) {
                    string token = Guid.NewGuid().ToString("N");
                    characters.Add(token, group);
                    SaveEntry selected = null;
                    string blocked = null;
                    try {
                        // When no newest entry can be picked, the error text becomes the row's
                        // block reason. The row then shows the entry with the latest SavedUtc
                        // instead.
                        selected = SaveScanner.Newest(group);
                    }
                    catch (InvalidOperationException inspectionFailure) {
                        blocked = inspectionFailure.Message;
                    }

                    SaveEntry target = selected ?? group.OrderByDescending(row => row.SavedUtc).First();
                    // The account check runs last, so a save routed to another account shows that
                    // reason in place of any earlier one.
                    if (!NmsLiveTrainer.SteamThemeIdentityProvider.IsActiveAccountSave(owner, target.Directory)) {
                        blocked = "This save belongs to a different Steam account. Switch Steam to that account and refresh.";
                    }
                    rows.Add(new NmsLiveTrainer.BaseThemeCharacter {
                        Token = token,
                        AccountLabel = NmsLiveTrainer.SteamThemeIdentityProvider.IsActiveAccountSave(owner, target.Directory) ? "Active Steam account" : "Other Steam account",
                        SaveSlot = target.SaveSlot,
                        Name = target.SaveName ?? "Unnamed save",
                        LatestVersionLabel = target.SaveKind + " · " + target.SavedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                        SupportedLatestVersion = blocked == null,
                        BlockedReason = blocked
                    });
                }

                // The discovery token is issued only after every character row is built. The final
                // check follows, and if it throws, the caller never receives the new token.
                discoveryToken = Guid.NewGuid().ToString("N");
                VerifyClosedAndUnchanged();
                return new NmsLiveTrainer.BaseThemeDiscovery {
                    Token = discoveryToken,
                    CompleteRawFamiliesVerified = true,
                    ClosedGuardVerified = true,
                    Characters = rows.AsReadOnly()
                };
            }
        }

        /// <summary>
        /// Accepts only the current discovery token, a character token from that discovery, and the
        /// "blackstar-legion" palette. It has the helper build a plan on a fresh copy of the newest
        /// pair, then stores that plan as the only preview that can be applied.
        /// </summary>
        public NmsLiveTrainer.BaseThemePreview Preview(string expectedDiscovery, string characterToken, string semanticPalette) {
            lock (sync) {
                RequireAvailable();
                transaction.RequireIdle();
                RequireCurrentSelection(expectedDiscovery, characterToken, semanticPalette);
                VerifyClosedAndUnchanged();
                // Newest is asked again rather than reused from inspection, and it throws for
                // characters whose newest save could not be picked.
                SaveEntry target = SaveScanner.Newest(characters[characterToken]);
                VerifyTarget(target);
                string directory = CreateRequestDirectory("preview");
                string original = CopyOriginal(target, directory);
                ColorOnlyPlan plan = helper.PrepareWithIdentity(directory, original, target.Name, target.Data, target.Metadata, owner);
                ValidatePlan(plan);
                // Re-checks after the helper ran, so the plan belongs to a live pair that is still
                // identical to the inspected snapshot.
                VerifyTarget(target);
                PreviewRecord preview = new PreviewRecord {
                    CharacterToken = characterToken,
                    Token = Guid.NewGuid().ToString("N"),
                    Target = target,
                    Plan = plan
                };
                // Replacing the only stored preview makes any earlier preview token stale.
                previews.Clear();
                previews.Add(preview.Token, preview);
                // The version token ties the preview to the exact path, hashes and write times of
                // the pair; Apply recomputes it and compares.
                return new NmsLiveTrainer.BaseThemePreview {
                    Token = preview.Token,
                    DiscoveryToken = discoveryToken,
                    CharacterToken = characterToken,
                    LatestVersionToken = VersionToken(target),
                    Palette = semanticPalette,
                    OwnedBases = plan.OwnedBases,
                    AffectedBases = plan.AffectedBases,
                    EligibleParts = plan.EligibleParts,
                    PartsNeedingChange = plan.PartsNeedingChange,
                    SkippedParts = plan.SkippedParts,
                    SkippedBases = plan.SkippedBases,
                    OwnershipAndSupportedColorScopeVerified = true,
                    FreshNewestPairAndClosedGuardVerified = true
                };
            }
        }

        /// <summary>
        /// Checks that the request is bound to the current discovery, character, preview and
        /// version, then marks its id as used. It re-copies the original pair as a backup, has the
        /// helper stage the planned change, and commits the staged pair through the save
        /// transaction. Any exception is turned into a result instead of being thrown.
        /// </summary>
        public NmsLiveTrainer.BaseThemeResult Apply(NmsLiveTrainer.BaseThemeRequest request) {
            lock (sync) {
                RequireAvailable();
                transaction.RequireIdle();
                // The request id must be exactly 32 lowercase hex characters, the same shape as
                // Guid.ToString("N") produces.
                if (request == null || !Regex.IsMatch(request.RequestId ?? "", "^[a-f0-9]{32}$")) {
                    throw new InvalidDataException("A deliberate bound theme request is required.");
                }
                RequireCurrentSelection(request.DiscoveryToken, request.CharacterToken, request.Palette);
                PreviewRecord preview;
                // The preview must exist, belong to the same character, and still carry the
                // version token the caller saw. A pair touched after the preview therefore fails
                // here.
                if (!previews.TryGetValue(request.PreviewToken ?? "", out preview) || preview.CharacterToken != request.CharacterToken || request.LatestVersionToken != VersionToken(preview.Target)) {
                    throw new InvalidOperationException("This preview is stale. Inspect the character again.");
                }

                // The id is recorded before any file work. A rejected attempt still uses up the
                // id, so a retry needs a new request id.
                if (!consumedRequests.Add(request.RequestId)) {
                    throw new InvalidOperationException("This request was already submitted. It will not be repeated.");
                }

                // The preview is dropped before the attempt, so each preview can be tried at most
                // once, whatever the outcome.
                previews.Clear();
                try {
                    ThemeTransaction prepared = null;
                    Func<NmsLiveTrainer.BaseThemeResult> apply = delegate () {
                        VerifyTarget(preview.Target);
                        string directory = CreateRequestDirectory("apply");
                        string original = CopyOriginal(preview.Target, directory);
                        // The helper stages exactly the plan that was previewed, using the same
                        // owner identity, rather than planning again.
                        StagedPairReceipt receipt = helper.ApplyWithIdentity(directory, original, preview.Target.Name, preview.Target.Data, preview.Target.Metadata, owner, preview.Plan);
                        ValidateReceipt(receipt, directory, preview.Plan);
                        VerifyTarget(preview.Target);
                        ThemeTransaction installation = new ThemeTransaction {
                            RequestId = request.RequestId,
                            PreviewToken = request.PreviewToken,
                            LiveDirectory = preview.Target.Directory,
                            Name = preview.Target.Name,
                            BackupDirectory = original,
                            StagedDirectory = receipt.Directory,
                            OriginalData = preview.Target.Data,
                            OriginalMetadata = preview.Target.Metadata,
                            DesiredData = FileSnapshotReader.Read(Path.Combine(receipt.Directory, preview.Target.Name), 67108864),
                            DesiredMetadata = FileSnapshotReader.Read(Path.Combine(receipt.Directory, "mf_" + preview.Target.Name), 1048576)
                        };
                        // The staged files re-read from disk must hash to what the helper
                        // reported. This stops a staged file that changed after the receipt from
                        // being installed.
                        if (installation.DesiredData.Hash != receipt.DataHash || installation.DesiredMetadata.Hash != receipt.MetadataHash) {
                            throw new InvalidDataException("The staged pair differs from the reviewed helper receipt.");
                        }

                        // Assigned before Commit so the gate's result callback can compare the
                        // live files against the desired snapshots.
                        prepared = installation;
                        // Of the two callbacks, the first re-checks the live pair against the
                        // original snapshot. The second checks the folder state expected after
                        // this transaction has written the target pair.
                        ThemeRunResult transactionResult = transaction.Commit(
                            installation,
                            delegate () { VerifyTarget(preview.Target); },
                            delegate () { VerifyInstallTarget(preview.Target); });
                        return CreateResult(request, transactionResult.Outcome, transactionResult.Message, transactionResult.Backup, preview.Plan.AffectedBases, preview.Plan.PartsNeedingChange, transactionResult.PairVerified);
                    };
                    if (sharedGate == null) {
                        return apply();
                    }

                    // The gate gets four callbacks for this request id: a pre-check, the apply
                    // step itself, a check of the result, and a final callback that re-checks the
                    // untouched target.
                    return SaveOperations.RunGated(
                        sharedGate,
                        "base-theme",
                        request.RequestId,
                        delegate() {
                            VerifyTarget(preview.Target);
                            transaction.RequireIdle();
                        },
                        apply,
                        delegate (NmsLiveTrainer.BaseThemeResult result) {
                            transaction.RequireIdle();
                            // A reported color-only change counts only if the live data and
                            // metadata now match the staged desired snapshots byte for byte.
                            if (result.Outcome == NmsLiveTrainer.BaseThemeOutcome.ColorOnlyChanged && result.PairedOutcomeAndColorOnlyDiffVerified && prepared != null) {
                                VerifyInstallTarget(preview.Target);
                                FileSnapshotReader.RequireSame(prepared.DesiredData, FileSnapshotReader.Read(Path.Combine(preview.Target.Directory, preview.Target.Name), 67108864));
                                FileSnapshotReader.RequireSame(prepared.DesiredMetadata, FileSnapshotReader.Read(Path.Combine(preview.Target.Directory, "mf_" + preview.Target.Name), 1048576));
                            }
                            else if ((result.Outcome == NmsLiveTrainer.BaseThemeOutcome.OriginalPairRestored && result.OriginalPairRestoredVerified) ||
                                     (result.Outcome == NmsLiveTrainer.BaseThemeOutcome.RejectedWithoutWrite && result.NoWriteVerified)) {
                                VerifyTarget(preview.Target);
                            }
                            else {
                                // Every other combination of outcome and verification flag,
                                // including a change reported without a prepared pair, throws
                                // here.
                                throw new IOException("The theme pair outcome is unresolved; retain the shared lease.");
                            }
                        },
                        delegate() {
                            transaction.RequireIdle();
                            VerifyTarget(preview.Target);
                        });
                }
                catch (Exception failure) {
                    // With recovery pending, the failure is reported as Uncertain with nothing
                    // verified. Otherwise it is reported as a verified rejection with no write; a
                    // stale preview, for example, yields RejectedWithoutWrite with NoWriteVerified
                    // true.
                    if (RecoveryRequired) {
                        return CreateResult(request, NmsLiveTrainer.BaseThemeOutcome.Uncertain, failure.Message, null, 0, 0, false);
                    }
                    return CreateResult(request, NmsLiveTrainer.BaseThemeOutcome.RejectedWithoutWrite, failure.Message, null, 0, 0, true);
                }
            }
        }

        /// <summary>
        /// Counts and verification flags are kept only for the outcome they belong to. For example,
        /// Uncertain with changedBases 5 and verified true gives 0 bases, 0 parts and all three
        /// flags false.
        /// </summary>
        private static NmsLiveTrainer.BaseThemeResult CreateResult(NmsLiveTrainer.BaseThemeRequest request, NmsLiveTrainer.BaseThemeOutcome outcome, string message, string backup, int changedBases, int changedParts, bool verified) {
            return new NmsLiveTrainer.BaseThemeResult {
                RequestId = request.RequestId,
                PreviewToken = request.PreviewToken,
                Outcome = outcome,
                Message = message,
                BackupReference = backup,
                ChangedBases = outcome == NmsLiveTrainer.BaseThemeOutcome.ColorOnlyChanged ? changedBases : 0,
                ChangedParts = outcome == NmsLiveTrainer.BaseThemeOutcome.ColorOnlyChanged ? changedParts : 0,
                PairedOutcomeAndColorOnlyDiffVerified = outcome == NmsLiveTrainer.BaseThemeOutcome.ColorOnlyChanged && verified,
                NoWriteVerified = outcome == NmsLiveTrainer.BaseThemeOutcome.RejectedWithoutWrite && verified,
                OriginalPairRestoredVerified = outcome == NmsLiveTrainer.BaseThemeOutcome.OriginalPairRestored && verified
            };
        }

        /// <summary>
        /// Also refuses to start while a shared gate is held or awaiting recovery, so a new theme
        /// request never overlaps another save operation.
        /// </summary>
        private void RequireAvailable() {
            if (!Available) {
                throw new InvalidOperationException("The exact copied-save theme helper is not available yet.");
            }

            if (sharedGate != null && sharedGate.HeldOrRecoveryRequired) {
                throw new IOException("Another save operation is active or unresolved. Review it before a new theme request.");
            }
        }

        private void RequireCurrentSelection(string discovery, string characterToken, string palette) {
            // A null character token is replaced by an empty string, which no generated token
            // equals, so it fails instead of throwing inside the dictionary lookup.
            if (discoveryToken == null || discovery != discoveryToken || !characters.ContainsKey(characterToken ?? "") || palette != "blackstar-legion") {
                throw new InvalidOperationException("Select a character from the current complete save-family inspection.");
            }
        }

        /// <summary>
        /// Requires the game to be closed, the current identity to equal the owner captured at
        /// inspection, and a full rescan to match the inspected folder snapshot.
        /// </summary>
        private void VerifyClosedAndUnchanged() {
            requireClosed();
            identity.RequireIdentity(owner);
            SaveScanner.RequireSameSnapshot(raw, SaveScanner.Inspect(saveRoot));
        }

        /// <summary>
        /// Adds two checks to the folder-level check: the save must be routed to the captured
        /// account, and both files must still match the stored snapshots.
        /// </summary>
        private void VerifyTarget(SaveEntry target) {
            VerifyClosedAndUnchanged();
            if (!NmsLiveTrainer.SteamThemeIdentityProvider.IsActiveAccountSave(owner, target.Directory)) {
                throw new InvalidOperationException("The selected save is not routed to the attested Steam account.");
            }

            FileSnapshotReader.RequireSame(target.Data, FileSnapshotReader.Read(Path.Combine(target.Directory, target.Name), 67108864));
            FileSnapshotReader.RequireSame(target.Metadata, FileSnapshotReader.Read(Path.Combine(target.Directory, "mf_" + target.Name), 1048576));
        }

        /// <summary>
        /// Used once the transaction may have written. Instead of an unchanged folder, the scanner
        /// is asked to accept a folder that differs from the inspection snapshot in the way
        /// expected for this directory and name.
        /// </summary>
        private void VerifyInstallTarget(SaveEntry target) {
            requireClosed();
            identity.RequireIdentity(owner);
            if (!NmsLiveTrainer.SteamThemeIdentityProvider.IsActiveAccountSave(owner, target.Directory)) {
                throw new IOException("Steam's author routing changed during installation.");
            }

            SaveScanner.RequireExpectedAfterTransaction(raw, SaveScanner.Inspect(saveRoot), target.Directory, target.Name);
        }

        /// <summary>
        /// Verifies before and after copying, so the returned "original" folder is known to match a
        /// live pair that was unchanged throughout the copy.
        /// </summary>
        private string CopyOriginal(SaveEntry target, string directory) {
            VerifyTarget(target);
            string result = Path.Combine(directory, "original");
            Directory.CreateDirectory(result);
            FileSnapshotReader.Copy(Path.Combine(target.Directory, target.Name), Path.Combine(result, target.Name), target.Data, 67108864);
            FileSnapshotReader.Copy(Path.Combine(target.Directory, "mf_" + target.Name), Path.Combine(result, "mf_" + target.Name), target.Metadata, 1048576);
            VerifyTarget(target);
            return result;
        }

        /// <summary>
        /// The request root is checked to be an ordinary directory before it is created or used.
        /// ResolveInside then checks that the new prefixed folder resolves under that root.
        /// </summary>
        private string CreateRequestDirectory(string prefix) {
            FileSnapshotReader.RequireOrdinaryDirectory(requestRoot);
            Directory.CreateDirectory(requestRoot);
            string result = FileSnapshotReader.ResolveInside(Path.Combine(requestRoot, prefix + "-" + Guid.NewGuid().ToString("N")), requestRoot);
            Directory.CreateDirectory(result);
            return result;
        }

        /// <summary>
        /// The directory is uppercased, so a change only in its letter case gives the same token.
        /// Write ticks are included, so rewriting a file with identical bytes still changes the
        /// token.
        /// </summary>
        private static string VersionToken(SaveEntry target) {
            return FileSnapshotReader.ToHex(FileSnapshotReader.Sha256Utf8(target.Directory.ToUpperInvariant() + "\n" + target.Name + "\n" + target.Data.Hash + "\n" + target.Metadata.Hash + "\n" + target.Data.WrittenUtc.Ticks + "\n" + target.Metadata.WrittenUtc.Ticks));
        }

        /// <summary>
        /// The plan hash must be 64 lowercase hex characters, and every count must be between 0 and
        /// 100000. Affected bases may not exceed owned bases, and parts needing change may not
        /// exceed eligible parts; for example, 4 affected of 3 owned bases is rejected.
        /// </summary>
        private static void ValidatePlan(ColorOnlyPlan plan) {
            if (plan == null || !plan.OwnedColorOnlyPlanVerified || !plan.SourceSnapshotUnchanged || plan.ExactPlan == null ||
                !Regex.IsMatch(plan.PlanHash ?? "", "^[a-f0-9]{64}$") ||
                new[] {
                    plan.OwnedBases, plan.AffectedBases, plan.EligibleParts,
                    plan.PartsNeedingChange, plan.SkippedParts, plan.SkippedBases
                }.Any(count => count < 0 || count > 100000) ||
                plan.AffectedBases > plan.OwnedBases || plan.PartsNeedingChange > plan.EligibleParts) {
                throw new InvalidDataException("The exact owned-base color-only preview is not verified.");
            }
        }

        /// <summary>
        /// Besides every verification flag, the receipt must carry the previewed plan's hash and
        /// point, compared case-insensitively, at the "staged" folder inside this request's
        /// directory.
        /// </summary>
        private static void ValidateReceipt(StagedPairReceipt receipt, string directory, ColorOnlyPlan plan) {
            if (receipt == null || receipt.PlanHash != plan.PlanHash || !receipt.VerifiedExactChanges ||
                !receipt.WholeRootRoundtripPassed || !receipt.UntouchedUtf8BytesPreserved ||
                !receipt.FormatAndVersionPreserved || !receipt.MetadataLengthPreserved || !receipt.SourceSnapshotUnchanged ||
                !string.Equals(Path.GetFullPath(receipt.Directory ?? ""), Path.Combine(directory, "staged"), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("The copied theme pair did not pass exact lossless/color-only verification.");
            }
        }

        /// <summary>
        /// Links a preview token to the character, the exact save entry with its snapshots, and the
        /// plan that Apply will stage.
        /// </summary>
        private sealed class PreviewRecord {
            internal string CharacterToken;
            internal string Token;
            internal SaveEntry Target;
            internal ColorOnlyPlan Plan;
        }
    }
}
