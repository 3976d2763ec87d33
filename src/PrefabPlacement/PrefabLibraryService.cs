/*
 * Builds a private library of base layouts from copied save files and previews placing them,
 * without touching the live save folder. InspectCharacters scans the save root and groups saves by
 * character. InspectBases picks the newest pair for one character and lists its bases and anchors.
 * PreviewCapture and Capture turn one base into a hashed JSON archive in the library folder.
 * ListLayouts, PreviewPlacement and AppendToStage reuse those archives; Place always rejects. Each
 * step issues opaque tokens, later steps must present the current ones, and every public call runs
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using NmsLiveTrainer;
using AccountUnlockTransactions;

namespace PrefabPlacement
{
    /// <summary>
    /// Each step keeps token-keyed records of what it issued and clears the records of later steps,
    /// so a token from an earlier round stops resolving once its step runs again.
    /// </summary>
    internal sealed class PrefabLibraryService : IPrefabLibraryService
    {
        internal const bool ReviewedProductionCommitEnabled = false;

        /// <summary>
        /// All three roots are resolved to full paths. Ensure rejects any of them that lies under
        /// the live save folder. The library root holds layout-, capture-intent- and capture-done-
        /// files.
        /// </summary>
        private readonly string saveRoot, requestRoot, libraryRoot;
        /// <summary>
        /// This is a void delegate, so it can only signal failure by throwing. Guard calls it, and
        /// Verify calls it on every freshness check.
        /// </summary>
        private readonly Action requireClosedAndCurrentGameAndTable;
        private readonly IThemeIdentityStore identity;
        private readonly IThemeKitService backend;
        private readonly bool privateCopiedPrototypeEnabled;
        /// <summary>
        /// This cap is checked against a placement plan's expected total objects and is passed to
        /// every backend BuildPayload call.
        /// </summary>
        private readonly int budget;
        /// <summary>
        /// Every public and internal entry point locks on this object. The private helpers below
        /// assume the lock is already held.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// The 32 MiB text limit leaves room above the 16 MiB archive file bound that Capture and
        /// ListLayouts enforce.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer
        { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 128 };
        /// <summary>
        /// Keys are 32-hex Guid tokens from Id. InspectCharacters fills this map, and the map below
        /// it is filled by InspectBases.
        /// </summary>
        private readonly Dictionary<string, IList<SaveEntry>> characters = new Dictionary<string, IList<SaveEntry>>();
        private readonly Dictionary<string, Dictionary<string, object>> bases = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, AnchorRecord> anchors = new Dictionary<string, AnchorRecord>();
        private readonly Dictionary<string, LayoutRecord> layouts = new Dictionary<string, LayoutRecord>();
        /// <summary>
        /// At most one capture preview and one placement preview are kept, because each preview
        /// clears its map before adding.
        /// </summary>
        private readonly Dictionary<string, CaptureRecord> captures = new Dictionary<string, CaptureRecord>();
        private readonly Dictionary<string, PlacementRecord> placements = new Dictionary<string, PlacementRecord>();
        /// <summary>
        /// Request ids accepted by ConsumeRequestId are never removed, so a repeated id is rejected
        /// for the life of this instance, even if the first attempt failed.
        /// </summary>
        private readonly HashSet<string> consumed = new HashSet<string>();
        /// <summary>
        /// raw is the scan taken at discovery; Verify rescans and requires the same result. owner
        /// is the Steam identity read at discovery.
        /// </summary>
        private FolderLease raw; private SteamThemeIdentity owner;
        /// <summary>
        /// Reset nulls these, and InspectBases sets them again. Run and Latest depend on target and
        /// copied, so the steps after discovery need a current InspectBases.
        /// </summary>
        private string discoveryToken, snapshotToken; private SaveEntry target; private PrefabSaveInspection copied;
        /// <summary>
        /// Once set, hold keeps RecoveryRequired true, and Ensure then refuses every operation on
        /// this instance.
        /// </summary>
        private bool hold;

        /// <summary>
        /// The fields are assigned before the budget check. A budget of 0 or 10001 throws, while 1
        /// through 10000 is accepted.
        /// </summary>
        internal PrefabLibraryService(string save, string request, string library, Action guard, IThemeIdentityStore steam,
            IThemeKitService prototype, int explicitBudget, bool prototypeEnabled)
        {
            saveRoot = Path.GetFullPath(save); requestRoot = Path.GetFullPath(request);
            libraryRoot = Path.GetFullPath(library); requireClosedAndCurrentGameAndTable = guard;
            identity = steam; backend = prototype; budget = explicitBudget;
            privateCopiedPrototypeEnabled = prototypeEnabled;
            if (budget < 1 || budget > 10000)
                throw new ArgumentException("Explicit private pilot budget required.");
        }

        public bool Available { get { return privateCopiedPrototypeEnabled && backend != null && backend.Available; } }
        public bool SupportsLibraryCapture { get { return Available; } }
        // Placement remains false, so the live branch always fails closed before any
        // write.
        public bool SupportsGuardedPlacement { get { return false; } }
        /// <summary>
        /// This is true when hold is set or when any capture-intent file has no matching
        /// capture-done file. A missing library folder means nothing is pending.
        /// </summary>
        public bool RecoveryRequired
        {
            get
            {
                if (hold) return true; if (!Directory.Exists(libraryRoot)) return false; FileSnapshotReader.RequireNoReparse(libraryRoot);
                return Directory.GetFiles(libraryRoot, "capture-intent-*.json").Any(Unfinished);
            }
        }
        public string AvailabilityStatus { get { return "Private copied-save prefab library candidate. Production capture and live placement are disabled pending review; no current source capture is authorized."; } }

        /// <summary>
        /// Resets all later state and reads the owner identity and a raw scan. The backend then
        /// inspects a fresh copy of every complete, supported pair. Finally the saves are grouped
        /// per character and the newest entry of each group is reported with its blocked reason.
        /// </summary>
        public PrefabDiscovery InspectCharacters()
        {
            lock (sync)
            {
                // Ensure and Guard run before anything is cleared, so a refused call leaves the
                // previous discovery intact.
                Ensure(); Guard(); characters.Clear(); Reset();
                owner = identity.GetIdentity(); raw = SaveScanner.Inspect(saveRoot);
                foreach (SaveEntry save in raw.Saves)
                    if (save.SupportedName && save.CompletePair)
                    {
                        // Each save gets its own work folder. Original runs without verification
                        // here because no target exists yet for Latest to check.
                        string inspect = Work("inspect");
                        PrefabSaveInspection meta = backend.InspectCopiedSave(inspect, Original(save, inspect, false), save.Name, save.Data, save.Metadata);
                        // A missing result or a slot outside 1..30 throws and aborts the whole
                        // discovery, not just this save.
                        if (meta == null || meta.SaveSlot < 1 || meta.SaveSlot > 30) throw new InvalidDataException("Copied helper did not identify the raw character.");
                        save.SaveSlot = meta.SaveSlot; save.SaveName = meta.SaveName; save.SaveKind = meta.SaveKind; save.ContextName = meta.ContextName;
                        save.BlockedReason = meta.Compatible ? null : (meta.Error ?? "Newest version unsupported.");
                    }
                // This rescan after the backend calls makes the discovery fail if any save changed
                // while it was being inspected.
                Verify(); var result = new List<BaseThemeCharacter>();
                foreach (IList<SaveEntry> group in SaveScanner.GroupCharacters(raw))
                {
                    string token = Id(); characters.Add(token, group); SaveEntry full = null; string reason = null;
                    // When Newest throws InvalidOperationException, its message becomes the
                    // blocked reason, and the entry with the latest SavedUtc is shown instead.
                    try { full = SaveScanner.Newest(group); } catch (InvalidOperationException exception) { reason = exception.Message; }
                    SaveEntry target = full ?? group.OrderByDescending(SavedAt).First();
                    // A save outside the attested account is blocked even when it is the newest
                    // supported save.
                    if (!SteamThemeIdentityProvider.IsActiveAccountSave(owner, target.Directory)) reason = "Different attested Steam account.";
                    result.Add(new BaseThemeCharacter
                    {
                        Token = token, AccountLabel = SteamThemeIdentityProvider.IsActiveAccountSave(owner, target.Directory) ? "Active Steam account" : "Other Steam account", SaveSlot = target.SaveSlot,
                        Name = target.SaveName ?? "Unnamed save",
                        LatestVersionLabel = target.SaveKind + " · " + target.SavedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                        SupportedLatestVersion = reason == null, BlockedReason = reason
                    });
                }
                // The discovery token is issued only after the final Verify succeeds.
                // RequireCharacter compares against it.
                discoveryToken = Id(); Verify();
                return new PrefabDiscovery
                {
                    Token = discoveryToken, CompleteRawFamiliesVerified = true,
                    ClosedGuardVerified = true, Characters = result.AsReadOnly()
                };
            }
        }

        /// <summary>
        /// Checks the discovery and character tokens and clears later state. It then re-inspects a
        /// fresh copy of the character's newest pair and asks the backend for owned bases, issuing
        /// a token per base and per anchor.
        /// </summary>
        public PrefabBaseSnapshot InspectBases(string discovery, string character)
        {
            lock (sync)
            {
                // RequireCharacter runs before Reset, so an invalid token leaves the current
                // snapshot usable.
                Ensure(); RequireCharacter(discovery, character); Verify(); Reset(); target = SaveScanner.Newest(characters[character]);
                Latest(); string inspect = Work("bases"); string original = Original(target, inspect, true);
                copied = backend.InspectCopiedSave(inspect, original, target.Name, target.Data, target.Metadata);
                // The copy must be compatible, carry root JSON, and report the same slot and
                // context that discovery recorded for this save.
                if (copied == null || !copied.Compatible || string.IsNullOrEmpty(copied.RootJson)
                    || copied.SaveSlot != target.SaveSlot || copied.ContextName != target.ContextName)
                    throw new InvalidDataException("Copied slot/context differs from newest target.");
                Dictionary<string, object> snapshot = Run("bases", null);
                if (!PrefabDtoReader.GetBool(snapshot, "CopiedOwnerScopeVerified")) throw new InvalidDataException("Owned base inspection proof missing.");
                // The snapshot token is assigned only after the owner proof passes. An earlier
                // failure leaves it null from Reset, and RequireBase then refuses.
                bases.Clear(); anchors.Clear(); captures.Clear(); placements.Clear(); layouts.Clear(); snapshotToken = Id();
                var choices = new List<PrefabBaseChoice>();
                foreach (object baseRow in PrefabDtoReader.ExpectRows(PrefabDtoReader.GetRequiredField(snapshot, "Bases")))
                {
                    // Index must read as a count and BeforeRevision as a hash. Otherwise the call
                    // throws before this base gets a token.
                    var value = PrefabDtoReader.ExpectDictionary(baseRow); PrefabDtoReader.GetCount(value, "Index"); PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(value, "BeforeRevision")); string baseToken = Id(); bases.Add(baseToken, value);
                    var anchorChoices = new List<PrefabAnchorChoice>();
                    foreach (object anchorRow in PrefabDtoReader.ExpectRows(PrefabDtoReader.GetRequiredField(value, "Anchors")))
                    {
                        var anchor = PrefabDtoReader.ExpectDictionary(anchorRow); string kind = PrefabDtoReader.GetText(anchor, "Kind");
                        if (kind != "SavedBaseOrigin" && kind != "StockMarkerPivot") throw new InvalidDataException("Unsupported anchor kind.");
                        // The anchor choice is stored as a JSON round-trip clone, so the backend's
                        // dictionary is not shared with the stored record.
                        string token = Id(); anchors.Add(token, new AnchorRecord { BaseToken = baseToken, Choice = Clone(PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(anchor, "Choice"))) });
                        anchorChoices.Add(new PrefabAnchorChoice
                        {
                            Token = token, BaseToken = baseToken, Label = PrefabDtoReader.GetText(anchor, "Label"),
                            Kind = kind == "SavedBaseOrigin" ? PrefabAnchorKind.SavedBaseOrigin : PrefabAnchorKind.StockMarkerPivot,
                            SavedPoseAndRevisionVerified = true
                        });
                    }
                    choices.Add(new PrefabBaseChoice
                    {
                        Token = baseToken, Name = PrefabDtoReader.GetText(value, "Name"), ContextLabel = PrefabDtoReader.GetText(value, "Context"), LocationLabel = "Planetary base",
                        OwnedCurrentPlanetaryScopeVerified = true, Anchors = anchorChoices.AsReadOnly()
                    });
                }
                // LatestVersionToken is the Stamp of the target pair, so any rewrite of either
                // file yields a different token.
                Latest(); return new PrefabBaseSnapshot
                {
                    Token = snapshotToken, DiscoveryToken = discoveryToken, CharacterToken = character,
                    LatestVersionToken = Stamp(target), FreshNewestPairClosedAndOwnerVerified = true,
                    Bases = choices.AsReadOnly(), SkippedForeignOrUnsupportedBases = PrefabDtoReader.GetCount(snapshot, "SkippedBases")
                };
            }
        }

        /// <summary>
        /// Plans a capture of one base under a placeholder name and checks membership. It keeps
        /// only this preview and summarises exclusions per reason; for example, reasons A, B, A
        /// become A with 2 objects and B with 1.
        /// </summary>
        public PrefabCapturePreview PreviewCapture(string snapshot, string source)
        {
            lock (sync)
            {
                Ensure(); RequireBase(snapshot, source); Latest(); int index = PrefabDtoReader.GetCount(bases[source], "Index");
                Dictionary<string, object> archive = Run("capture-plan", new Dictionary<string, object>
                {{"SourceIndex", index}, {"LayoutName", "Preview only"}}); RequireMembership(archive); string token = Id();
                captures.Clear(); captures.Add(token, new CaptureRecord { SourceToken = source, Index = index, Plan = Clone(archive) }); Latest();
                List<PrefabExclusion> exclusions = PrefabDtoReader.ExpectRows(PrefabDtoReader.GetRequiredField(archive, "Exclusions")).Select(choice => PrefabDtoReader.GetText(PrefabDtoReader.ExpectDictionary(choice), "Reason"))
                    .GroupBy(reason => reason).Select(group => new PrefabExclusion { Reason = group.Key, Objects = group.Count() }).ToList();
                return new PrefabCapturePreview
                {
                    Token = token, SnapshotToken = snapshotToken, SourceBaseToken = source,
                    SourceObjects = PrefabDtoReader.GetCount(archive, "SourceObjects"), IncludedObjects = PrefabDtoReader.GetCount(archive, "IncludedObjects"),
                    ExcludedObjects = PrefabDtoReader.GetCount(archive, "ExcludedObjects"), Exclusions = exclusions.AsReadOnly(),
                    WholeEligibleBaseMembershipVerified = true, FreshSourceOwnerContextAndClosedGuardVerified = true
                };
            }
        }

        /// <summary>
        /// Re-plans with the requested name, then writes the intent file, the archive, and a done
        /// file, in that order. A failure after the intent write leaves an intent without a done
        /// file, which RecoveryRequired reports until it is resolved.
        /// </summary>
        public PrefabCaptureResult Capture(PrefabCaptureRequest request)
        {
            lock (sync)
            {
                // intent stays false until just before the first write. The catch block uses it to
                // choose RejectedWithoutWrite or UnknownRecoveryRequired.
                bool intent = false;
                try
                {
                    Ensure(); if (request == null) throw new InvalidDataException("Deliberate capture required.");
                    // The request id is consumed before the other checks, so even a rejected
                    // request uses up its id.
                    ConsumeRequestId(request.RequestId); RequireBase(request.SnapshotToken, request.SourceBaseToken);
                    if (!captures.TryGetValue(request.PreviewToken ?? "", out CaptureRecord previous) || previous.SourceToken != request.SourceBaseToken)
                        throw new InvalidDataException("Capture preview stale.");
                    string layout = ValidName(request.LayoutName); Latest();
                    Dictionary<string, object> plan = Run("capture-plan", new Dictionary<string, object>{{"SourceIndex", previous.Index}, {"LayoutName", layout}});
                    // Captures are cleared once the fresh plan passes, so one preview can back at
                    // most one write attempt.
                    RequireMembership(plan); Dictionary<string, object> archive = PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(plan, "Archive")); Latest(); captures.Clear();
                    FileSnapshotReader.RequireNoReparse(libraryRoot); Directory.CreateDirectory(libraryRoot);
                    // The archive name takes a new 32-hex id, which matches the file pattern
                    // ListLayouts requires.
                    string archivePath = FileSnapshotReader.RequireContained(Path.Combine(libraryRoot, "layout-" + Id() + ".json"), libraryRoot);
                    // The exact JSON text is written rather than a reserialised form. The
                    // 16777216-byte bound is the same one used when reading archives back.
                    byte[] bytes = FileSnapshotReader.Utf8(PrefabDtoReader.GetOpaqueJson(archive, "_ExactJson")); if (bytes.Length > 16777216) throw new InvalidDataException("Archive exceeds file bound.");
                    string requestPath = Path.Combine(libraryRoot, "capture-intent-" + request.RequestId + ".json");
                    string resultPath = Path.Combine(libraryRoot, "capture-done-" + request.RequestId + ".json");
                    // consumed only covers this instance, so these file checks also catch an id
                    // that an earlier run already published.
                    if (File.Exists(requestPath) || File.Exists(resultPath)) throw new InvalidDataException("Capture request already published.");
                    intent = true;
                    // The intent records the archive path and the SHA-256 expected for its bytes.
                    FileSnapshotReader.WriteAtomicNew(requestPath, FileSnapshotReader.Utf8(json.Serialize(new { RequestID = request.RequestId, LayoutPath = archivePath, ExpectedHash = FileSnapshotReader.Sha256(bytes), Hold = false })));
                    FileSnapshotReader.WriteAtomicNew(archivePath, bytes); FileSnapshot file = FileSnapshotReader.Read(archivePath, 16777216);
                    if (file.Hash != FileSnapshotReader.Sha256(bytes)) throw new InvalidDataException("Library publication differs.");
                    // Validation runs on the bytes read back from disk, not on the in-memory
                    // archive.
                    Dictionary<string, object> validation = Run("validate-archive", new Dictionary<string, object>{{"Archive", Parse(file.Bytes)}});
                    if (!PrefabDtoReader.GetBool(validation, "ArchiveVerified")) throw new InvalidDataException("Archived layout proof missing."); Latest();
                    LayoutRecord stored = Publish(archivePath, file.Hash, archive, validation);
                    // After this done file exists, Unfinished returns false for this id.
                    FileSnapshotReader.WriteAtomicNew(resultPath, FileSnapshotReader.Utf8(json.Serialize(new { RequestID = request.RequestId, ArchiveHash = file.Hash, Hold = true })));
                    return new PrefabCaptureResult
                    {
                        RequestId = request.RequestId, PreviewToken = request.PreviewToken,
                        Outcome = PrefabCaptureOutcome.CapturedLibraryVerified, CompleteLibraryPayloadAndProvenanceVerified = true,
                        Layout = Public(stored.Info), Message = "Saved to the private reviewed-copy library; live capture remains disabled."
                    };
                }
                catch (Exception exception)
                {
                    // hold is set in memory as well as on disk, so this instance stays blocked
                    // even if the intent file is later removed.
                    if (intent) hold = true;
                    return new PrefabCaptureResult
                    {
                        RequestId = request == null ? null : request.RequestId, PreviewToken = request == null ? null : request.PreviewToken,
                        Outcome = intent ? PrefabCaptureOutcome.UnknownRecoveryRequired : PrefabCaptureOutcome.RejectedWithoutWrite,
                        NoWriteVerified = !intent, Message = exception.Message
                    };
                }
            }
        }

        /// <summary>
        /// Returns nothing until InspectBases has set copied. It clears layouts and placements and
        /// reissues a token for every archive that matches the current owner, slot and context.
        /// </summary>
        public IList<PrefabLayoutInfo> ListLayouts()
        {
            lock (sync)
            {
                Ensure(); if (copied == null) return new List<PrefabLayoutInfo>(); Latest(); layouts.Clear(); placements.Clear();
                if (!Directory.Exists(libraryRoot)) return new List<PrefabLayoutInfo>(); FileSnapshotReader.RequireNoReparse(libraryRoot);
                // Names are sorted ordinally, so the listing order is stable. More than 256
                // archive files fails the whole listing.
                string[] paths = Directory.GetFiles(libraryRoot, "layout-*.json").OrderBy(path => path, StringComparer.Ordinal).ToArray();
                if (paths.Length > 256) throw new InvalidDataException("Private library count exceeded.");
                var result = new List<PrefabLayoutInfo>();
                foreach (string path in paths)
                {
                    if (!Regex.IsMatch(Path.GetFileName(path), @"^layout-[a-f0-9]{32}\.json$")) throw new InvalidDataException("Malformed archive file identity.");
                    FileSnapshot file = FileSnapshotReader.Read(path, 16777216); Dictionary<string, object> archive = Parse(file.Bytes); Dictionary<string, object> layout = PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(archive, "Body"));
                    // An archive from another author, platform token, slot or context is skipped
                    // silently rather than rejected.
                    if (PrefabDtoReader.GetText(layout, "AuthorUID") != owner.Uid || PrefabDtoReader.GetText(layout, "PlatformToken") != owner.PlatformToken || PrefabDtoReader.GetCount(layout, "SaveSlot") != copied.SaveSlot || PrefabDtoReader.GetText(layout, "SourceContext") != copied.ContextName) continue;
                    Dictionary<string, object> validation = Run("validate-archive", new Dictionary<string, object>{{"Archive", archive}});
                    // One invalid archive among the matching ones fails the whole listing.
                    if (!PrefabDtoReader.GetBool(validation, "ArchiveVerified")) throw new InvalidDataException("Archived layout invalid.");
                    result.Add(Public(Publish(path, file.Hash, archive, validation).Info));
                }
                Latest(); return result.AsReadOnly();
            }
        }

        /// <summary>
        /// Requires a destination base from the current snapshot, a layout from the current
        /// listing, and an anchor from that same base. It rechecks the stored file's hash and lets
        /// the backend plan the append.
        /// </summary>
        public PrefabPlacementPreview PreviewPlacement(string snapshot, string layout, string destination, string anchor)
        {
            lock (sync)
            {
                Ensure(); RequireBase(snapshot, destination); Latest(); if (!layouts.TryGetValue(layout ?? "", out LayoutRecord stored) || !anchors.TryGetValue(anchor ?? "", out AnchorRecord resolved) || resolved.BaseToken != destination) throw new InvalidDataException("Current library/destination/anchor choices required.");
                CheckStored(stored);
                Dictionary<string, object> plan = Run("placement-plan", new Dictionary<string, object>{{"Archive", stored.Archive}, {"DestinationIndex", PrefabDtoReader.GetCount(bases[destination], "Index")}, {"AnchorChoice", resolved.Choice}});
                // The plan must be append-only with live commit off, and its totals must add up
                // within budget. For example, 120 existing plus 30 appended must equal 150, and a
                // budget of 100 would reject it.
                if (!PrefabDtoReader.GetBool(plan, "AppendOnlyVerified") || PrefabDtoReader.GetBool(plan, "LiveCommitEnabled") || PrefabDtoReader.GetCount(plan, "ExpectedTotalObjects") != PrefabDtoReader.GetCount(plan, "ExistingObjects") + PrefabDtoReader.GetCount(plan, "AppendedObjects") || PrefabDtoReader.GetCount(plan, "ExpectedTotalObjects") > budget) throw new InvalidDataException("Exact append/budget proof missing.");
                // Only this placement preview is kept. Any earlier placement token stops
                // resolving.
                PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(plan, "Envelope")); string token = Id(); placements.Clear(); placements.Add(token, new PlacementRecord { LayoutToken = layout, BaseToken = destination, AnchorToken = anchor, Plan = Clone(plan) }); Latest();
                return new PrefabPlacementPreview
                {
                    Token = token, SnapshotToken = snapshotToken, LayoutToken = layout,
                    DestinationBaseToken = destination, AnchorToken = anchor,
                    ExistingObjects = PrefabDtoReader.GetCount(plan, "ExistingObjects"), AppendedObjects = PrefabDtoReader.GetCount(plan, "AppendedObjects"),
                    ExpectedTotalObjects = PrefabDtoReader.GetCount(plan, "ExpectedTotalObjects"), StoredLayoutPayloadAndProvenanceVerified = true,
                    DestinationAnchorOwnerContextAndRevisionVerified = true, FreshNewestPairAndClosedGuardVerified = true,
                    ReviewedAppendOnlyBudgetVerified = true
                };
            }
        }

        /// <summary>
        /// A valid request still consumes its id and clears placements, so the preview cannot be
        /// used again; the outcome is always RejectedWithoutWrite.
        /// </summary>
        public PrefabPlacementResult Place(PrefabPlacementRequest request)
        {
            // Production commit stays closed even when a prototype is enabled.
            lock (sync)
            {
                try
                {
                    Ensure(); if (request == null) throw new InvalidDataException("Deliberate placement required.");
                    ConsumeRequestId(request.RequestId); Chosen(request); placements.Clear();
                    return new PrefabPlacementResult {
                        RequestId = request.RequestId,
                        PreviewToken = request.PreviewToken,
                        Outcome = PrefabPlacementOutcome.RejectedWithoutWrite,
                        NoWriteVerified = true, Message = "Live commit is disabled. A copied stage is not a placed prefab."
                    };
                }
                catch (Exception exception)
                {
                    return new PrefabPlacementResult {
                        RequestId = request == null ? null : request.RequestId,
                        PreviewToken = request == null ? null : request.PreviewToken,
                        Outcome = PrefabPlacementOutcome.RejectedWithoutWrite,
                        NoWriteVerified = true, Message = exception.Message
                    };
                }
            }
        }

        /// <summary>
        /// Consumes the id, resolves the exact preview, and copies the target pair into a new work
        /// folder. The backend then writes the appended pair into the staged subfolder. Errors are
        /// not caught here and reach the caller.
        /// </summary>
        internal ArchivedAppendResult AppendToStage(PrefabPlacementRequest request)
        {
            lock (sync)
            {
                Ensure(); ConsumeRequestId(request.RequestId); PlacementRecord chosen = Chosen(request); LayoutRecord stored = layouts[chosen.LayoutToken];
                // Placements are cleared before the backend call, so the preview cannot be reused
                // even when staging fails.
                Latest(); CheckStored(stored); placements.Clear(); string inspect = Work("append-stage"); string original = Original(target, inspect, true);
                ArchivedAppendResult prepared = backend.ApplyPayload(inspect, original, target.Name, target.Data, target.Metadata, owner, PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(chosen.Plan, "Envelope")), stored.Archive);
                // The reported directory must equal the staged subfolder of this call's work
                // folder, compared case-insensitively.
                if (prepared == null || !prepared.ExactArchivedAppendAndPairVerified || !string.Equals(Path.GetFullPath(prepared.Directory ?? ""), Path.Combine(inspect, "staged"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Private append stage proof missing.");
                // Both receipt hashes must be well-formed, and the staged files are re-read under
                // the same 64 MiB and 1 MiB bounds used by Latest.
                PrefabDtoReader.ValidateHash(prepared.DataHash); PrefabDtoReader.ValidateHash(prepared.MetadataHash); if (FileSnapshotReader.Read(Path.Combine(prepared.Directory, target.Name), 67108864).Hash != prepared.DataHash || FileSnapshotReader.Read(Path.Combine(prepared.Directory, "mf_" + target.Name), 1048576).Hash != prepared.MetadataHash) throw new InvalidDataException("Private pair differs from receipt.");
                // Rechecking after staging confirms that neither the source pair nor the stored
                // layout changed while the backend ran.
                Latest(); CheckStored(stored); return prepared;
            }
        }

        /// <summary>
        /// Checks the snapshot and destination, then requires the preview token's recorded layout,
        /// base and anchor to equal the request's. The caller must hold the lock.
        /// </summary>
        private PlacementRecord Chosen(PrefabPlacementRequest request)
        {
            RequireBase(request.SnapshotToken, request.DestinationBaseToken);
            if (!placements.TryGetValue(request.PreviewToken ?? "", out PlacementRecord chosen) || chosen.LayoutToken != request.LayoutToken || chosen.BaseToken != request.DestinationBaseToken || chosen.AnchorToken != request.AnchorToken) throw new InvalidDataException("Exact current placement preview required.");
            return chosen;
        }

        /// <summary>
        /// Every call issues a new token. Display fields come from the backend validation result,
        /// and the archive is stored as a clone.
        /// </summary>
        private LayoutRecord Publish(string path, string hash, Dictionary<string, object> archive, Dictionary<string, object> validated)
        {
            var stored = new LayoutRecord { Path = path, Hash = hash, Archive = Clone(archive), Info = new PrefabLayoutInfo
            {
                Token = Id(), Name = PrefabDtoReader.GetText(validated, "Name"), SourceLabel = PrefabDtoReader.GetText(validated, "SourceLabel"), ContextLabel = PrefabDtoReader.GetText(validated, "ContextLabel"),
                IncludedObjects = PrefabDtoReader.GetCount(validated, "IncludedObjects"), ExcludedObjects = PrefabDtoReader.GetCount(validated, "ExcludedObjects"),
                PayloadAndSourceProvenanceVerified = true
            } };
            layouts.Add(stored.Info.Token, stored); return stored;
        }
        /// <summary>
        /// Callers receive a new object, so they never hold the Info instance kept in layouts.
        /// </summary>
        private static PrefabLayoutInfo Public(PrefabLayoutInfo value)
        {
            return new PrefabLayoutInfo { Token = value.Token, Name = value.Name, SourceLabel = value.SourceLabel, ContextLabel = value.ContextLabel, IncludedObjects = value.IncludedObjects, ExcludedObjects = value.ExcludedObjects, PayloadAndSourceProvenanceVerified = value.PayloadAndSourceProvenanceVerified };
        }
        /// <summary>
        /// Re-reads the file with the 16 MiB bound and compares its hash with the one recorded at
        /// publish time.
        /// </summary>
        private void CheckStored(LayoutRecord value) { if (FileSnapshotReader.Read(value.Path, 16777216).Hash != value.Hash) throw new IOException("Stored layout changed; refresh library."); }
        /// <summary>
        /// target and copied must already be set by InspectBases. Every plan carries the owner, the
        /// budget and the pair's Stamp.
        /// </summary>
        private Dictionary<string, object> Run(string name, Dictionary<string, object> arguments) { return backend.BuildPayload(name, copied, target.Data, target.Metadata, owner, Stamp(target), budget, arguments ?? new Dictionary<string, object>()); }
        /// <summary>
        /// For example, 40 included plus 5 excluded must equal 45 source objects, and 0 included
        /// fails. The plan must also contain an Archive dictionary.
        /// </summary>
        private void RequireMembership(Dictionary<string, object> plan) { if (!PrefabDtoReader.GetBool(plan, "WholeEligibleMembershipVerified") || PrefabDtoReader.GetCount(plan, "IncludedObjects") < 1 || PrefabDtoReader.GetCount(plan, "IncludedObjects") + PrefabDtoReader.GetCount(plan, "ExcludedObjects") != PrefabDtoReader.GetCount(plan, "SourceObjects")) throw new InvalidDataException("Complete eligible source membership proof missing."); PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(plan, "Archive")); }
        private Dictionary<string, object> Parse(byte[] bytes)
        {
            // Strict UTF-8: invalid byte sequences throw instead of being replaced.
            string text = new UTF8Encoding(false, true).GetString(bytes);
            var value = PrefabDtoReader.ExpectDictionary(json.DeserializeObject(text));
            // Assigned after deserialising, so this key overrides any field with the same name in
            // the file.
            value["_ExactJson"] = text; return value;
        }
        /// <summary>
        /// Round-trips the value through BoundedJsonWriter and the deserializer to produce a
        /// separate dictionary tree.
        /// </summary>
        private Dictionary<string, object> Clone(Dictionary<string, object> value) { return PrefabDtoReader.ExpectDictionary(json.DeserializeObject(BoundedJsonWriter.Serialize(value))); }
        /// <summary>
        /// Leaves the discovery state (characters, raw, owner, discoveryToken) untouched.
        /// </summary>
        private void Reset() { snapshotToken = null; target = null; copied = null; bases.Clear(); anchors.Clear(); layouts.Clear(); captures.Clear(); placements.Clear(); }
        /// <summary>
        /// Checks availability first, then pending recovery, then live-folder paths.
        /// </summary>
        private void Ensure()
        {
            if (!Available) throw new InvalidOperationException(AvailabilityStatus);
            if (RecoveryRequired) throw new IOException("A library capture needs recovery review. Retained originals were not changed.");
            RejectLive(saveRoot); RejectLive(requestRoot); RejectLive(libraryRoot);
        }
        private void Guard() { requireClosedAndCurrentGameAndTable(); }
        /// <summary>
        /// Requires the closed-state guard, the same attested identity, and a rescan equal to the
        /// discovery scan.
        /// </summary>
        private void Verify() { Guard(); identity.RequireIdentity(owner); SaveScanner.RequireSameSnapshot(raw, SaveScanner.Inspect(saveRoot)); }
        private void Latest()
        {
            // Also fails when InspectBases has not set a target or the target belongs to another
            // account.
            Verify(); if (target == null || !SteamThemeIdentityProvider.IsActiveAccountSave(owner, target.Directory)) throw new InvalidDataException("Newest target not routed to attested Steam identity.");
            FileSnapshotReader.RequireSame(target.Data, FileSnapshotReader.Read(Path.Combine(target.Directory, target.Name), 67108864));
            FileSnapshotReader.RequireSame(target.Metadata, FileSnapshotReader.Read(Path.Combine(target.Directory, "mf_" + target.Name), 1048576));
        }
        /// <summary>
        /// Copies a save pair into work/original, reading the snapshots first if discovery did not.
        /// With verify set, Latest brackets the copy on both sides.
        /// </summary>
        private string Original(SaveEntry save, string work, bool verify)
        {
            if (verify) Latest(); string root = Path.Combine(work, "original"); Directory.CreateDirectory(root);
            if (save.Data == null) save.Data = FileSnapshotReader.Read(Path.Combine(save.Directory, save.Name), 67108864);
            if (save.Metadata == null) save.Metadata = FileSnapshotReader.Read(Path.Combine(save.Directory, "mf_" + save.Name), 1048576);
            FileSnapshotReader.Copy(Path.Combine(save.Directory, save.Name), Path.Combine(root, save.Name), save.Data, 67108864);
            FileSnapshotReader.Copy(Path.Combine(save.Directory, "mf_" + save.Name), Path.Combine(root, "mf_" + save.Name), save.Metadata, 1048576);
            if (verify) Latest(); return root;
        }
        /// <summary>
        /// Creates a fresh folder such as bases-&lt;32 hex&gt; under the request root, after
        /// checking that the root is not a reparse point.
        /// </summary>
        private string Work(string operation) { FileSnapshotReader.RequireNoReparse(requestRoot); Directory.CreateDirectory(requestRoot); string path = FileSnapshotReader.RequireContained(Path.Combine(requestRoot, operation + "-" + Id()), requestRoot); Directory.CreateDirectory(path); return path; }
        /// <summary>
        /// A null token becomes an empty string, which is never a key.
        /// </summary>
        private void RequireCharacter(string discovery, string token) { if (discoveryToken == null || discovery != discoveryToken || !characters.ContainsKey(token ?? "")) throw new InvalidDataException("Fresh complete character selection required."); }
        private void RequireBase(string snapshot, string token) { if (snapshotToken == null || snapshot != snapshotToken || !bases.ContainsKey(token ?? "")) throw new InvalidDataException("Fresh owned base snapshot required."); }
        /// <summary>
        /// The id must be exactly 32 lowercase hex characters. HashSet.Add returns false for a
        /// repeat.
        /// </summary>
        private void ConsumeRequestId(string value) { if (!Regex.IsMatch(value ?? "", "^[a-f0-9]{32}$") || !consumed.Add(value)) throw new InvalidDataException("One new deliberate request required."); }
        private static string ValidName(string value)
        {
            // " Base" fails because trimming changes it, and 81 characters fails on length,
            // counted in UTF-16 units.
            if (string.IsNullOrWhiteSpace(value) || value != value.Trim() || value.Length > 80 || value.Any(char.IsControl)) throw new InvalidDataException("Layout name must contain 1–80 visible characters.");
            return value;
        }
        /// <summary>
        /// The N format yields 32 lowercase hex digits with no hyphens, which matches the patterns
        /// for request ids and layout files.
        /// </summary>
        private static string Id() { return Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// Hashes the upper-cased directory, the name, both content hashes and both write times in
        /// ticks, separated by newlines.
        /// </summary>
        private static string Stamp(SaveEntry save) { return FileSnapshotReader.Sha256(FileSnapshotReader.Utf8(save.Directory.ToUpperInvariant() + "\n" + save.Name + "\n" + save.Data.Hash + "\n" + save.Metadata.Hash + "\n" + save.Data.WrittenUtc.Ticks + "\n" + save.Metadata.WrittenUtc.Ticks)); }
        private static void RejectLive(string path)
        {
            // This is a fixed folder under the user's application data, with any trailing
            // separator trimmed.
            string live = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HelloGames", "NMS")).TrimEnd(Path.DirectorySeparatorChar);
            // Both sides end with a separator, so the folder itself and anything under it match. A
            // sibling whose name only extends the last folder name does not match.
            if ((Path.GetFullPath(path) + Path.DirectorySeparatorChar).StartsWith(live + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This private candidate cannot access a live save directory.");
        }
        /// <summary>
        /// Substring(15) removes the 15-character "capture-intent-" prefix, so
        /// capture-intent-abc.json maps to capture-done-abc.json.
        /// </summary>
        private bool Unfinished(string path) { return !File.Exists(Path.Combine(libraryRoot, "capture-done-" + Path.GetFileName(path).Substring(15))); }
        private static DateTime SavedAt(SaveEntry save) { return save.SavedUtc; }

        /// <summary>
        /// BaseToken lets PreviewPlacement require that the anchor belongs to the chosen
        /// destination.
        /// </summary>
        private sealed class AnchorRecord { internal string BaseToken; internal Dictionary<string, object> Choice; }
        /// <summary>
        /// Path and Hash are used by CheckStored. Archive is the clone passed to the backend.
        /// </summary>
        private sealed class LayoutRecord { internal string Path; internal string Hash; internal Dictionary<string, object> Archive; internal PrefabLayoutInfo Info; }
        /// <summary>
        /// Index is the source base index that Capture reuses when it re-plans with the real name.
        /// </summary>
        private sealed class CaptureRecord { internal string SourceToken; internal int Index; internal Dictionary<string, object> Plan; }
        /// <summary>
        /// Chosen compares the three tokens. Plan supplies the Envelope that AppendToStage passes
        /// to the backend.
        /// </summary>
        private sealed class PlacementRecord { internal string LayoutToken, BaseToken, AnchorToken; internal Dictionary<string, object> Plan; }
    }
}
