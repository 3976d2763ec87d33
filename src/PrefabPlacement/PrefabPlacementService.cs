/*
 * Runs one guarded paste of a prepared layout into a chosen account's save pair, which is the data
 * file and its mf_ metadata file, and refuses unless every precondition and recorded hash still
 * holds. PlaceLayout validates the request and the CopiedPairContext, copies the staged pair into
 * a fresh per-request operation folder, writes a binding record, asks the snapshot preparer for a
 * verified backup, then hands an AppendPlan to the pair service to perform the write. The nested
 * PlacementGuard is passed to both services and checks each callback against the same binding
 * dictionary, re-proving candidate pairs from private copies. All of this runs under one lock and
 * one save lease, and a failure after the binding is written marks the service uncertain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using NmsLiveTrainer;
using AccountUnlockTransactions;

namespace PrefabPlacement
{
    internal sealed class PrefabPlacementService : IPrefabPlacementBackend
    {
        private readonly ReleasePolicy policy;
        private readonly SaveGate gate;
        private readonly SnapshotPreparer snapshot;
        private readonly ICharacterPlacementService pair;
        private readonly IThemeKitBridge backend;
        /// <summary>
        /// Normalised to a full path once; PlacementGuard creates a unique verify- work folder
        /// under it for each candidate check.
        /// </summary>
        private readonly string helperRequests;
        /// <summary>
        /// Validated at construction and copied into every binding as ReviewSha256, so a guard
        /// callback carrying a different review hash is rejected.
        /// </summary>
        private readonly string reviewHash;
        /// <summary>
        /// Serialises PlaceLayout calls, so only one placement holds the lease and touches the
        /// operation folders at a time.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Set when a placement fails after the binding was written or the write was attempted, or
        /// when releasing a refused request fails. Nothing here clears it, so RecoveryRequired then
        /// stays true and every later call is refused.
        /// </summary>
        private bool uncertain;

        internal PrefabPlacementService(ReleasePolicy policy, SaveGate gate, SnapshotPreparer snapshot, ICharacterPlacementService pair, IThemeKitBridge backend, string helperRequests, string reviewHash)
        {
            this.policy = policy;
            this.gate = gate;
            this.snapshot = snapshot;
            this.pair = pair;
            this.backend = backend;
            this.helperRequests = Path.GetFullPath(helperRequests);
            this.reviewHash = PrefabDtoReader.ValidateHash(reviewHash);
        }
        /// <summary>
        /// True only when the release policy, snapshot preparer, pair service and bridge all report
        /// available.
        /// </summary>
        public bool Available { get { return policy.ReleaseAvailable && snapshot.Available && pair.Available && backend.Available; } }
        /// <summary>
        /// Also reflects state held outside this object: a held or unrecovered save gate, or a pair
        /// service that needs recovery.
        /// </summary>
        public bool RecoveryRequired { get { return uncertain || gate.HeldOrRecoveryRequired || pair.RecoveryRequired; } }
        public string AvailabilityStatus
        {
            get
            {
                return Available
                    ? "Save and close No Man's Sky and NomNom. Choose an owned destination for one complete-layout first test; connections and power need checking after reload."
                    : "The guarded first-test release is not activated. No source save can be changed by this candidate.";
            }
        }

        public NmsLiveTrainer.PrefabPlacementResult PlaceLayout(
            NmsLiveTrainer.PrefabPlacementRequest request,
            CopiedPairContext prepared)
        {
            lock (sync)
            {
                // These checks all return a refusal before the lease is taken, so nothing is
                // written for them.
                if (!Available) return Refuse(request, AvailabilityStatus);
                // The context must belong to this exact request and preview, and the pilot must be
                // acknowledged. Refuse copes with a null request.
                if (request == null || prepared == null || prepared.RequestId != request.RequestId || prepared.PreviewToken != request.PreviewToken || !request.ExperimentalPilotAcknowledged) return Refuse(request, "A fresh explicit first-test request is required.");
                if (RecoveryRequired) return Refuse(request, "A save operation is active or unresolved. Do not resend it.");
                // These two flags decide the catch path. Before the binding file exists, a failure
                // can still be refused as unchanged; after it, the outcome is reported as
                // uncertain.
                bool attempted = false, bound = false;
                // Taken outside the try, so a failure to acquire propagates to the caller instead
                // of reaching the catch. Once taken, the finally disposes it on every path.
                SaveLease lease = gate.AcquireForOperation("prefab-paste", request.RequestId, policy.Operations);
                try
                {
                    Action recoverBefore = null, recoverAfterUnknown = null;
                    // The original must still be the newest version and the payload unchanged
                    // before anything is derived from them.
                    prepared.RequireOriginalNewest();
                    prepared.RequireImmutablePayload();
                    Assert(request, prepared);
                    // PrepareCopiedPair is a delegate on the context and is handed the context
                    // itself. Verify then insists the returned result is the same object the
                    // context already holds as Stage.
                    WiredAssemblyResult stage = prepared.PrepareCopiedPair(prepared);
                    Verify(prepared, stage);
                    // CheckPath runs both before and after the operations root is created, so the
                    // check also covers the folder as it exists on disk.
                    FileSnapshotReader.CheckPath(policy.Operations); Directory.CreateDirectory(policy.Operations); FileSnapshotReader.CheckPath(policy.Operations);
                    string operation = policy.SupportPath(request.RequestId), backup = Path.Combine(operation, "backup"), owned = Path.Combine(operation, "stage");
                    // Own refuses any path that already exists, so reusing a request id fails
                    // here, while nothing is bound yet and the request can still be refused
                    // cleanly.
                    Own(operation); Own(backup); Own(owned);
                    // Copies the data file and its mf_ metadata file from the helper's stage into
                    // the owned stage folder. Metadata reads pass 1048576 (1 MiB) and data reads
                    // pass 67108864 (64 MiB), matching the reads elsewhere in this class.
                    foreach (string file in new[] { prepared.Target.Name, "mf_" + prepared.Target.Name })
                    {
                        // Re-checked before each file, so a newer save appearing mid-copy stops
                        // the copy.
                        prepared.RequireOriginalNewest(); prepared.RequireImmutablePayload();
                        string source = Path.Combine(stage.Directory, file);
                        FileSnapshotReader.CopyExact(source, Path.Combine(owned, file), FileSnapshotReader.Read(source, file.StartsWith("mf_") ? 1048576 : 67108864), file.StartsWith("mf_") ? 1048576 : 67108864);
                    }
                    // This dictionary is the single set of facts that every guard callback and
                    // both written records are compared against.
                    Dictionary<string, object> binding = Binding(request, prepared, lease, backup, owned);
                    policy.ValidatePairRequest(binding);
                    PlacementGuard guard = new PlacementGuard(this, request, prepared, binding);
                    // The first binding record is written as a file before the backup. From here
                    // on, a failure is reported as uncertain instead of a clean refusal.
                    string saveDirectory = policy.SpecificationPath(request.RequestId, true); Own(saveDirectory, binding);
                    bound = true;

                    // The backup is tied to the hash of the binding record just written, and the
                    // guard checks the preparer's callbacks against the same binding.
                    PreparationOutcome backedUp = snapshot.PrepareSnapshot(request.RequestId, FileSnapshotReader.Read(saveDirectory, 1048576).Hash, guard);
                    // Every flag must confirm a complete verified account snapshot with no source
                    // write; a null result or any doubt aborts into the uncertain path.
                    if (backedUp == null || !backedUp.CompleteAccountSnapshotVerified || backedUp.Uncertain || backedUp.SourceSaveWritesAttempted) throw new IOException(backedUp == null ? "No verified backup result." : backedUp.Message);
                    // Re-reads baseline.json from the backup folder and proves every listed file
                    // against it before the write is planned.
                    Compare(prepared, backup, backedUp.BaselineSha256);
                    // These keys are added after the first record was written. Only the helper
                    // record and later guard checks carry the baseline, receipt and stage hashes.
                    binding.Add("BaselineSha256", backedUp.BaselineSha256);
                    binding.Add("SnapshotPreparationReceiptSha256", backedUp.ReceiptSha256);
                    binding.Add("StageHashes", new Dictionary<string, object> { { prepared.Target.Name, stage.DataHash }, { "mf_" + prepared.Target.Name, stage.MetadataHash } });
                    string helperDirectory = policy.SpecificationPath(request.RequestId, false); Own(helperDirectory, binding);
                    // The verification flags are fixed here. The three native checks are declared
                    // false, matching what Assert and Verify demand of the prepared data.
                    AppendPlan spec = new AppendPlan { RequestId = request.RequestId, PreviewToken = request.PreviewToken, RequestJsonPath = helperDirectory, SpecSha256 = FileSnapshotReader.Read(helperDirectory, 1048576).Hash, ExistingObjects = stage.ExistingObjects, AppendedObjects = stage.AppendedObjects, AppendedWires = stage.AppendedElectricalConnections, SourceWires = prepared.Derived.WireObjects, CompleteWiredAssemblyPreparedVerified = true, NativeLoaderPoseAuthorityVerified = true, ExperimentalPilotAcknowledged = true, NativeSocketGraphVerified = false, NativeReloadVerified = false, PoweredGameplayVerified = false };
                    // Set before the call, so an exception from Execute, which may have
                    // partly written, is reported as uncertain.
                    attempted = true;
                    // Execute gets the same guard, so every phase it reports is checked against
                    // the binding and the files on disk.
                    WriteReceipt result = pair.Execute(spec, guard);
                    // A null receipt, a receipt for another request or an Uncertain outcome is
                    // thrown. Because attempted is already set, the catch reports uncertain.
                    if (result == null || result.RequestId != request.RequestId || result.Outcome == PairWriteOutcome.Uncertain) throw new IOException(result == null ? "No verified paired-save response." : result.Message);
                    // && binds tighter than ||, so each outcome is paired with its own proof flag.
                    // For example, AppliedPairVerified without ExactAppendAndWirePairVerified
                    // throws.
                    if (result.Outcome == PairWriteOutcome.AppliedPairVerified && !result.ExactAppendAndWirePairVerified || result.Outcome == PairWriteOutcome.OriginalPairRestoredVerified && !result.OriginalPairRestoredVerified || result.Outcome == PairWriteOutcome.RejectedWithoutWrite && !result.NoWriteAttemptedVerified) throw new IOException("Pair result lacks the required exact outcome proof.");
                    // An empty receipt hash is accepted only for a refusal that left no
                    // request-named folder under the operations root and no
                    // pending-prefab-pair.json.
                    if (string.IsNullOrEmpty(result.ReceiptSha256))
                    {
                        if (result.Outcome != PairWriteOutcome.RejectedWithoutWrite || Directory.Exists(Path.Combine(policy.Operations, request.RequestId)) || File.Exists(Path.Combine(policy.Operations, "pending-prefab-pair.json"))) throw new IOException("Unbound refusal has durable pair evidence; preserve it.");
                        // For a receipt-less refusal, the lease is released only after proving
                        // that the original is still newest, the payload is unchanged and the
                        // backup is intact.
                        recoverBefore = delegate { prepared.RequireOriginalNewest(); prepared.RequireImmutablePayload(); Compare(prepared, backup, backedUp.BaselineSha256); };
                        lease.ReleaseAfterVerification(recoverBefore);
                    }
                    else
                    {
                        // With a receipt, release depends on a fresh read-only recovery
                        // reproducing the same request, outcome and receipt hash without replaying
                        // publication.
                        recoverAfterUnknown = delegate
                        {
                            WriteReceipt fresh = pair.RecoverReadOnly(spec, guard);
                            if (fresh == null || fresh.RequestId != result.RequestId || fresh.Outcome != result.Outcome || fresh.ReceiptSha256 != result.ReceiptSha256 || !fresh.NoPublicationReplay) throw new IOException("Fresh read-only recovery does not confirm the original request outcome.");
                            prepared.RequireImmutablePayload();
                            // After an applied write the original is no longer newest. The check
                            // therefore switches to the owner/family rule and a full candidate
                            // validation of the account folder.
                            if (result.Outcome == PairWriteOutcome.AppliedPairVerified) { prepared.RequireOwnerAndUnrelatedFamily(); guard.ValidateCandidatePair(prepared.Target.Directory); }
                            else prepared.RequireOriginalNewest();
                            Compare(prepared, backup, backedUp.BaselineSha256);
                        };
                        lease.ReleaseAfterVerification(recoverAfterUnknown);
                    }
                    return Result(request, result, stage, backup);
                }
                catch (Exception failure)
                {
                    // If nothing was bound or attempted, the lease is released after confirming
                    // the original is untouched, and a refusal is returned. If that release
                    // throws, the exception is swallowed and the failure falls through to
                    // uncertain.
                    if (!attempted && !bound)
                    {
                        try { lease.ReleaseAfterVerification(delegate { prepared.RequireOriginalNewest(); prepared.RequireImmutablePayload(); }); return Refuse(request, failure.Message + " The original pair is unchanged; refresh before retrying."); }
                        catch { }
                    }
                    // Sticky: every later call is refused through RecoveryRequired.
                    uncertain = true;
                    // request is non-null here because a null request was refused before the try.
                    // The backup reference points at the whole per-request support folder.
                    return new NmsLiveTrainer.PrefabPlacementResult { RequestId = request.RequestId, PreviewToken = request.PreviewToken, Outcome = NmsLiveTrainer.PrefabPlacementOutcome.Uncertain, Message = failure.Message + " Do not resend; the retained request and backup need review.", BackupReference = policy.SupportPath(request.RequestId) };
                }
                finally
                {
                    // Disposed on every exit path, including after ReleaseAfterVerification has
                    // already run.
                    if (lease != null) lease.Dispose();
                }
            }
        }

        /// <summary>
        /// Demands a fully populated context whose tokens match the request and whose derived
        /// layout has exactly 273 wire objects and 2121 proposed placement objects. Its
        /// complete-assembly and pose flags must be true, and its native socket, reload, powered
        /// and power-policy flags must all be false. It then pins the target folder to the owner's
        /// st_ plus Uid folder under the roaming directory and requires the identity provider to
        /// confirm the owner for it.
        /// </summary>
        private void Assert(NmsLiveTrainer.PrefabPlacementRequest request, CopiedPairContext prepared)
        {
            if (prepared.Target == null || prepared.Owner == null || prepared.RawFamily == null || prepared.Derived == null || prepared.PrepareCopiedPair == null || prepared.RequireOriginalNewest == null || prepared.RequireOwnerAndUnrelatedFamily == null || prepared.RequireImmutablePayload == null || prepared.CharacterToken == null || prepared.DestinationBaseToken != request.DestinationBaseToken || prepared.AnchorToken != request.AnchorToken || prepared.Derived.OriginalArchiveFileSha256 != request.LayoutToken || prepared.Derived.WireObjects != 273 || prepared.Derived.ProposedPlacementObjects != 2121 || !prepared.Derived.CompleteWiredAssemblyPreparedVerified || !prepared.Derived.NativeLoaderPoseAuthorityVerified || prepared.Derived.NativeSocketGraphVerified || prepared.Derived.NativeReloadVerified || prepared.Derived.PoweredGameplayVerified || prepared.Derived.SourcePowerPolicyCopied) throw new InvalidDataException("Complete immutable layout/request/context binding is missing.");
            ReleasePolicy.EnsureExactPath(prepared.Target.Directory, Path.Combine(policy.RoamingDirectory, "HelloGames", "NMS", "st_" + prepared.Owner.Uid));
            if (!SteamThemeIdentityProvider.Verify(prepared.Owner, prepared.Target.Directory)) throw new InvalidDataException("Destination account is not independently verified.");
        }

        /// <summary>
        /// Ties the staged result to the prepared context: the same Stage object, appended counts
        /// equal to the derived counts, and matching archive and derived hashes. The total must
        /// equal existing plus appended, so 500 existing and 2121 appended must report 2621.
        /// </summary>
        private static void Verify(CopiedPairContext prepared, WiredAssemblyResult stage)
        {
            if (stage == null || !ReferenceEquals(stage, prepared.Stage) || !stage.ExactCompleteAppendAndPairVerified || !stage.CompleteWiredAssemblyPreparedVerified || !stage.NativeLoaderPoseAuthorityVerified || stage.NativeSocketGraphVerified || stage.NativeReloadVerified || stage.PoweredGameplayVerified || stage.SourcePowerPolicyCopied || stage.AppendedObjects != prepared.Derived.ProposedPlacementObjects || stage.AppendedElectricalConnections != prepared.Derived.WireObjects || stage.ArchiveFileHash != prepared.Derived.OriginalArchiveFileSha256 || stage.DerivedFileHash != prepared.Derived.DerivedPayloadFileSha256 || stage.ExpectedTotalObjects != stage.ExistingObjects + stage.AppendedObjects) throw new InvalidDataException("Exact prepared complete-pair receipt is required.");
            // The hashes of the raw envelope and archive JSON must equal those recorded in the
            // stage, so any text change after staging is refused.
            if (FileSnapshotReader.Sha256(FileSnapshotReader.Utf8(prepared.RawEnvelopeJson)) != stage.PlanFileHash || FileSnapshotReader.Sha256(FileSnapshotReader.Utf8(prepared.RawArchiveJson)) != stage.ArchiveFileHash) throw new InvalidDataException("Prepared opaque source/envelope changed.");
            // The original data and metadata files must still match the snapshots taken when the
            // context was prepared.
            FileSnapshotReader.RequireSame(prepared.Target.Data, FileSnapshotReader.Read(Path.Combine(prepared.OriginalDirectory, prepared.Target.Name), 67108864));
            FileSnapshotReader.RequireSame(prepared.Target.Metadata, FileSnapshotReader.Read(Path.Combine(prepared.OriginalDirectory, "mf_" + prepared.Target.Name), 1048576));
            // The staged files on disk must hash to the values the stage result reports.
            if (FileSnapshotReader.Read(Path.Combine(stage.Directory, prepared.Target.Name), 67108864).Hash != stage.DataHash || FileSnapshotReader.Read(Path.Combine(stage.Directory, "mf_" + prepared.Target.Name), 1048576).Hash != stage.MetadataHash) throw new InvalidDataException("Prepared pair differs from exact helper receipt.");
        }

        /// <summary>
        /// Builds the flat fact record shared by both written records and every guard check. It
        /// mixes request tokens, owner and slot identity, two fixed literal hashes, layout and
        /// envelope revisions read from the raw JSON, fixed verification flags, counts, and the
        /// folder and lease locations. Changing any key or value changes what guard callbacks must
        /// match.
        /// </summary>
        private Dictionary<string, object> Binding(NmsLiveTrainer.PrefabPlacementRequest request, CopiedPairContext prepared, SaveLease lease, string backup, string owned)
        {
            // Both raw JSON texts are parsed here, and a missing Body or Layout entry throws
            // before anything is bound.
            Dictionary<string, object> envelope = StrictJson.Parse(prepared.RawEnvelopeJson);
            Dictionary<string, object> rawArchive = StrictJson.Parse(prepared.RawArchiveJson);
            Dictionary<string, object> body = PrefabDtoReader.ExpectDictionary(rawArchive["Body"]);
            return new Dictionary<string, object> {
                { "SchemaVersion", 2 }, { "PairTransactionNamespace", "PrefabOwnedPlanetaryAppendV1" }, { "PathAuthorityMode", policy.PathAuthorityMode },
                { "RequestId", request.RequestId }, { "PreviewToken", request.PreviewToken }, { "CharacterToken", prepared.CharacterToken }, { "DestinationBaseToken", prepared.DestinationBaseToken }, { "AnchorToken", prepared.AnchorToken }, { "RawFamilyRevision", prepared.RawFamily.Fingerprint }, { "OwnerEvidenceToken", prepared.Owner.EvidenceToken }, { "AuthorUID", prepared.Owner.Uid }, { "PlatformToken", prepared.Owner.PlatformToken }, { "SaveSlot", prepared.Target.SaveSlot }, { "SelectedSave", prepared.Target.Name }, { "ExecutableSha256", "13d5060d4efb9d2a6a6b1b349bc4257231056cc2a055df4bb15d816262cc3499" }, { "DefinitionTableSha256", "46112f7f040deb82bbfa9a5fc5df652797d2a5b6855b41b0e42ee0b843745760" },
                { "ArchiveFileSha256", prepared.Derived.OriginalArchiveFileSha256 }, { "ArchiveBodyRevision", prepared.Derived.ArchiveBodyRevision }, { "LayoutRevision", PrefabDtoReader.GetText(PrefabDtoReader.ExpectDictionary(body["Layout"]), "Sha256") }, { "DerivedPayloadFileSha256", prepared.Derived.DerivedPayloadFileSha256 }, { "DerivedPayloadRevision", prepared.Derived.DerivedPayloadRevision }, { "DerivedPayloadPolicySha256", prepared.Derived.DerivedPayloadPolicySha256 }, { "NativeLoaderPoseProofSha256", prepared.Derived.NativeLoaderPoseProofSha256 }, { "EnvelopeRevision", prepared.Stage.PlanFileHash }, { "DestinationBaseRevision", PrefabDtoReader.GetText(envelope, "DestinationBaseRevision") }, { "AnchorRevision", PrefabDtoReader.GetText(envelope, "AnchorRevision") }, { "ReviewSha256", reviewHash }, { "PayloadAuthorityMode", "ExperimentalSavedWirePoseAssembly" }, { "CompleteWiredAssemblyPreparedVerified", true }, { "NativeLoaderPoseAuthorityVerified", true }, { "ExperimentalPilotAcknowledged", true }, { "NativeSocketGraphVerified", false }, { "NativeReloadVerified", false }, { "PoweredGameplayVerified", false }, { "ExistingObjects", prepared.Stage.ExistingObjects }, { "AppendedObjects", prepared.Stage.AppendedObjects }, { "AppendedWires", prepared.Stage.AppendedElectricalConnections }, { "SourceWires", prepared.Derived.WireObjects }, { "ReviewedTotalBudget", PrefabDtoReader.GetCount(envelope, "ReviewedObjectBudget") },
                { "AccountDirectory", prepared.Target.Directory }, { "RequestRoot", policy.Operations }, { "BackupDirectory", backup }, { "StageDirectory", owned }, { "ExternalLeasePath", lease.Path }, { "ExternalLeaseSha256", lease.Sha256 }, { "ExpectedOriginalDataSha256", prepared.Target.Data.Hash }, { "ExpectedOriginalMetadataSha256", prepared.Target.Metadata.Hash } };
        }

        /// <summary>
        /// Proves a backup folder against a baseline.json whose file hash must equal the given
        /// hash. The receipt must name the target folder and save and list exactly the account
        /// versions recorded for that folder. Each listed file must still have its recorded hash,
        /// size, write time and creation time.
        /// </summary>
        private static void Compare(CopiedPairContext prepared, string directory, string hash)
        {
            FileSnapshot baseline = FileSnapshotReader.Read(Path.Combine(directory, "baseline.json"), 1048576);
            if (baseline.Hash != hash) throw new InvalidDataException("Complete backup receipt changed.");
            Dictionary<string, object> receipt = StrictJson.Parse(new UTF8Encoding(false, true).GetString(baseline.Bytes));
            ReleasePolicy.EnsureExactPath(PrefabDtoReader.GetText(receipt, "sourceDirectory"), prepared.Target.Directory);
            if (PrefabDtoReader.GetText(receipt, "selectedSave") != prepared.Target.Name) throw new InvalidDataException("Backup selected a different character version.");
            var raw = PrefabDtoReader.ExpectRows(receipt["files"]);
            // Expected names are the raw family rows whose parent folder is the target account
            // folder, reduced to file names and sorted ordinally. The receipt names are sorted the
            // same way, so order never matters but a missing or extra name does.
            var expected = prepared.RawFamily.Rows.Keys.Where(x => string.Equals(Path.GetDirectoryName(x), prepared.Target.Directory, StringComparison.OrdinalIgnoreCase)).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            var actual = raw.Select(delegate(object file) { return PrefabDtoReader.GetText(PrefabDtoReader.ExpectDictionary(file), "name"); }).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            if (!expected.SequenceEqual(actual, StringComparer.Ordinal)) throw new InvalidDataException("Backup omitted a raw account version.");
            foreach (object value in raw)
            {
                Dictionary<string, object> item = PrefabDtoReader.ExpectDictionary(value);
                // ResolveInside keeps each receipt name within the backup folder.
                string name = PrefabDtoReader.GetText(item, "name"), path = FileSnapshotReader.ResolveInside(Path.Combine(directory, name), directory);
                FileSnapshot file = FileSnapshotReader.Read(path, 67108864);
                // Times are compared as nanoseconds since the Unix epoch, the unit the receipt
                // integers are checked in.
                if (file.Hash != PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(item, "sha256")) || file.Length != ExactInteger(item, "size") || Nanoseconds(file.WrittenUtc) != ExactInteger(item, "mtimeNs") || Nanoseconds(file.CreatedUtc) != ExactInteger(item, "creationNs")) throw new InvalidDataException("Backup byte/date proof changed.");
            }
            // The backup copies of the chosen pair must equal the original snapshots.
            FileSnapshotReader.RequireSame(prepared.Target.Data, FileSnapshotReader.Read(Path.Combine(directory, prepared.Target.Name), 67108864));
            FileSnapshotReader.RequireSame(prepared.Target.Metadata, FileSnapshotReader.Read(Path.Combine(directory, "mf_" + prepared.Target.Name), 1048576));
        }

        /// <summary>
        /// Accepts only int, long or decimal values and rejects negatives; a string or double
        /// throws.
        /// </summary>
        private static long ExactInteger(Dictionary<string, object> container, string key)
        {
            object value = PrefabDtoReader.GetRequiredField(container, key);
            if (!(value is int) && !(value is long) && !(value is decimal)) throw new InvalidDataException("Exact backup integer required.");
            long result = Convert.ToInt64(value);
            if (result < 0) throw new InvalidDataException("Negative backup integer.");
            return result;
        }
        /// <summary>
        /// 621355968000000000 is the .NET tick count at 1970-01-01 UTC, and a tick is 100 ns. For
        /// example, 1970-01-01 00:00:01 UTC is 10,000,000 ticks past that, giving 1,000,000,000.
        /// Overflow throws through checked, and a pre-1970 time gives a negative value that can
        /// never equal the non-negative receipt integer.
        /// </summary>
        private static long Nanoseconds(DateTime value) { return checked((value.ToUniversalTime().Ticks - 621355968000000000L) * 100L); }
        /// <summary>
        /// Creates a folder only when nothing exists at the path, so a leftover from an earlier
        /// attempt is never reused.
        /// </summary>
        private static void Own(string path)
        {
            FileSnapshotReader.CheckPath(path);
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException("Owned operation directory already exists; do not adopt it.");
            Directory.CreateDirectory(path); FileSnapshotReader.CheckPath(path);
        }
        /// <summary>
        /// Writes the value as JSON to the file at path through WriteNew, creating the parent
        /// folder first; the caller reads its hash back.
        /// </summary>
        private static void Own(string path, Dictionary<string, object> value)
        {
            FileSnapshotReader.CheckPath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); FileSnapshotReader.WriteNew(path, FileSnapshotReader.Utf8(BoundedJsonWriter.Serialize(value)));
        }
        /// <summary>
        /// A refusal always claims no write, so it is used only before the lease is taken or after
        /// the unchanged original was re-proved.
        /// </summary>
        private static NmsLiveTrainer.PrefabPlacementResult Refuse(NmsLiveTrainer.PrefabPlacementRequest request, string message)
        {
            return new NmsLiveTrainer.PrefabPlacementResult { RequestId = request == null ? null : request.RequestId, PreviewToken = request == null ? null : request.PreviewToken, Outcome = NmsLiveTrainer.PrefabPlacementOutcome.RejectedWithoutWrite, NoWriteVerified = true, Message = message };
        }
        /// <summary>
        /// Maps the pair outcome to the user outcome and message. Any outcome other than applied or
        /// restored is reported as refused.
        /// </summary>
        private static NmsLiveTrainer.PrefabPlacementResult Result(NmsLiveTrainer.PrefabPlacementRequest request, WriteReceipt result, WiredAssemblyResult stage, string backup)
        {
            string message = result.Outcome == PairWriteOutcome.AppliedPairVerified ? "One complete layout saved. Reload the game and check placement, wire connections and power." : result.Outcome == PairWriteOutcome.OriginalPairRestoredVerified ? "Placement stopped and the original save pair was restored. No layout was added." : "Placement was refused before changing the save. No layout was added.";
            return new NmsLiveTrainer.PrefabPlacementResult { RequestId = request.RequestId, PreviewToken = request.PreviewToken, Outcome = result.Outcome == PairWriteOutcome.AppliedPairVerified ? NmsLiveTrainer.PrefabPlacementOutcome.AppliedVerified : result.Outcome == PairWriteOutcome.OriginalPairRestoredVerified ? NmsLiveTrainer.PrefabPlacementOutcome.RestoredVerified : NmsLiveTrainer.PrefabPlacementOutcome.RejectedWithoutWrite, PairedAndExactSingleAppendVerified = result.ExactAppendAndWirePairVerified, OriginalPairRestoredVerified = result.OriginalPairRestoredVerified, NoWriteVerified = result.NoWriteAttemptedVerified, CompleteWiredAssemblyPreparedVerified = true, NativeLoaderPoseAuthorityVerified = true, AppendedElectricalConnections = stage.AppendedElectricalConnections, PreservedDestinationObjects = stage.ExistingObjects, AppendedObjects = stage.AppendedObjects, BackupReference = backup, Message = message };
        }

        /// <summary>
        /// Callback handler given to the snapshot preparer and pair service. Each callback must
        /// carry this request's id and only binding values identical to the host's, and candidate
        /// pairs are re-proved from private copies.
        /// </summary>
        private sealed class PlacementGuard : IStateRecorder
        {
            private readonly PrefabPlacementService host;
            private readonly NmsLiveTrainer.PrefabPlacementRequest request;
            private readonly CopiedPairContext prepared;
            private readonly Dictionary<string, object> binding;
            internal PlacementGuard(PrefabPlacementService host, NmsLiveTrainer.PrefabPlacementRequest request, CopiedPairContext prepared, Dictionary<string, object> binding) { this.host = host; this.request = request; this.prepared = prepared; this.binding = binding; }
            /// <summary>
            /// Every key the caller sends must exist in the binding with an identical serialised
            /// value; keys the caller leaves out are not required.
            /// </summary>
            private void Common(ChallengeRecord context)
            {
                if (context == null || context.RequestId != request.RequestId || context.Binding == null || PrefabDtoReader.ValidateHash(context.IntentSha256) == null) throw new InvalidDataException("Unbound host guard.");
                foreach (KeyValuePair<string, object> field in context.Binding)
                {
                    object expected; if (!binding.TryGetValue(field.Key, out expected) || BoundedJsonWriter.Serialize(field.Value) != BoundedJsonWriter.Serialize(expected)) throw new InvalidDataException("Guard differs from prepared source facts.");
                }
                prepared.RequireImmutablePayload();
            }
            public void RecordVerified(ChallengeRecord context)
            {
                // Phases before the write still require the original to be newest. The owned-pair
                // and read-only recovery phases accept the new version under the owner/family rule
                // instead.
                Common(context); ReleasePolicy.EnsureExactPath(context.Path, prepared.Target.Directory);
                if (context.Phase == "Original" || context.Phase == "SnapshotPreparation") prepared.RequireOriginalNewest();
                else if (context.Phase == "OwnedPairPhase" || context.Phase == "RecoveryReadOnly") prepared.RequireOwnerAndUnrelatedFamily();
                else throw new InvalidDataException("Unknown owner/family phase.");
            }
            public void RecordRestored(ChallengeRecord context)
            {
                // Only the two semantic validation phases may ask for a full candidate check.
                Common(context); if (context.Phase != "SemanticValidation" && context.Phase != "RecoverySemanticValidation") throw new InvalidDataException("Unknown exact pair phase.");
                ValidateCandidatePair(context.Path);
            }
            /// <summary>
            /// Fully proves a candidate pair in either the account folder or the owned stage
            /// folder. Both files must hash to the stage values. Private copies of the backup
            /// original and the candidate then go to the bridge for a separate check, after which
            /// the candidate and backup are checked again.
            /// </summary>
            internal void ValidateCandidatePair(string path)
            {
                string owned = Path.Combine(host.policy.SupportPath(request.RequestId), "stage");
                string backup = Path.Combine(host.policy.SupportPath(request.RequestId), "backup");
                // Any other folder is refused before any file is read.
                if (!string.Equals(Path.GetFullPath(path), prepared.Target.Directory, StringComparison.OrdinalIgnoreCase) && !string.Equals(Path.GetFullPath(path), owned, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Only the bound account or staged pair can be validated.");
                prepared.RequireOwnerAndUnrelatedFamily(); prepared.RequireImmutablePayload(); Verify(prepared, prepared.Stage); Compare(prepared, backup, PrefabDtoReader.GetText(binding, "BaselineSha256"));
                FileSnapshot data = FileSnapshotReader.Read(Path.Combine(path, prepared.Target.Name), 67108864), metadata = FileSnapshotReader.Read(Path.Combine(path, "mf_" + prepared.Target.Name), 1048576);
                if (data.Hash != prepared.Stage.DataHash || metadata.Hash != prepared.Stage.MetadataHash) throw new InvalidDataException("Candidate pair is not the exact declared complete suffix.");

                // The helper never reads a mutable game save. These private,
                // retained copies are validated after the original and
                // candidate have both stayed stable.
                FileSnapshotReader.CheckPath(host.helperRequests); Directory.CreateDirectory(host.helperRequests);
                // A fresh Guid-named folder, resolved to stay inside the helper root, keeps
                // repeated checks apart.
                string work = FileSnapshotReader.ResolveInside(Path.Combine(host.helperRequests, "verify-" + Guid.NewGuid().ToString("N")), host.helperRequests);
                Own(work); string originalCopy = Path.Combine(work, "original"), stagedCopy = Path.Combine(work, "staged"); Own(originalCopy); Own(stagedCopy);
                foreach (string file in new[] { prepared.Target.Name, "mf_" + prepared.Target.Name })
                {
                    prepared.RequireOwnerAndUnrelatedFamily(); bool meta = file.StartsWith("mf_");
                    FileSnapshot expected = meta ? prepared.Target.Metadata : prepared.Target.Data;
                    // The original comes from the backup copy and must match the prepared
                    // snapshot; the candidate must match the hashes just read.
                    FileSnapshotReader.CopyExact(Path.Combine(backup, file), Path.Combine(originalCopy, file), expected, meta ? 1048576 : 67108864);
                    FileSnapshotReader.CopyExact(Path.Combine(path, file), Path.Combine(stagedCopy, file), meta ? metadata : data, meta ? 1048576 : 67108864);
                }
                Dictionary<string, object> envelope = StrictJson.Parse(prepared.RawEnvelopeJson);
                // The exact raw envelope text travels inside the parsed dictionary under
                // _ExactJson, alongside the parsed fields.
                envelope["_ExactJson"] = prepared.RawEnvelopeJson;
                WiredAssemblyResult proof = host.backend.VerifyWiredAssembly(work, originalCopy, prepared.Target.Name, prepared.Target.Data, prepared.Target.Metadata, prepared.Owner, envelope, prepared.RawArchiveJson, prepared.Derived, prepared.Stage.DataHash, prepared.Stage.MetadataHash);
                // The bridge's proof must confirm the exact append with the same fixed counts
                // Assert demanded. It must not claim any native, powered or power-policy
                // verification.
                if (proof == null || !proof.ExactCompleteAppendAndPairVerified || proof.AppendedObjects != 2121 || proof.AppendedElectricalConnections != 273 || proof.NativeSocketGraphVerified || proof.NativeReloadVerified || proof.PoweredGameplayVerified || proof.SourcePowerPolicyCopied) throw new InvalidDataException("Fresh complete suffix/root/raw/metadata proof unavailable.");
                prepared.RequireOwnerAndUnrelatedFamily(); prepared.RequireImmutablePayload();
                // Both candidate files must still match the snapshots read before copying, so a
                // change during verification is caught.
                FileSnapshotReader.RequireSame(data, FileSnapshotReader.Read(Path.Combine(path, prepared.Target.Name), 67108864)); FileSnapshotReader.RequireSame(metadata, FileSnapshotReader.Read(Path.Combine(path, "mf_" + prepared.Target.Name), 1048576));
                Compare(prepared, backup, PrefabDtoReader.GetText(binding, "BaselineSha256"));
            }
        }
    }
}
