/*
 * Runs a step-by-step workflow against an IPrefabLibraryService. It inspects characters, then
 * loads the chosen character's bases and layout library, then either captures a source base into a
 * named layout or previews and places a stored layout at a destination anchor. Each selection
 * method starts with Guard and clears the state that depends on it, so a preview is never paired
 * with older choices. Every service response is copied and checked against the tokens of the
 * current snapshot, base, layout and anchor before it is kept. Capture and Place send one request
 * per reviewed preview. Any exception, mismatched reply or unverified outcome goes through
 * Unknown, which blocks later guarded calls.
 */
using System;
using System.Collections.Generic;

namespace NmsLiveTrainer
{
    public sealed class PrefabLibraryController
    {
        /// <summary>
        /// Required by the constructor; Available and part of RecoveryRequired are read from it
        /// live on every access.
        /// </summary>
        private readonly IPrefabLibraryService service;
        /// <summary>
        /// Verified copies of library entries. LoadLibrary replaces the whole list, Inspect and
        /// SelectCharacter clear it, and a successful Capture appends to it.
        /// </summary>
        private readonly List<PrefabLayoutInfo> layouts = new List<PrefabLayoutInfo>();
        private PrefabDiscovery discovery;
        private BaseThemeCharacter character;
        private PrefabBaseSnapshot snapshot;
        private PrefabBaseChoice source;
        private PrefabBaseChoice destination;
        private PrefabLayoutInfo layout;
        /// <summary>
        /// Not cleared by the resets in Inspect, SelectCharacter or LoadLibrary, so a later
        /// LoadLibrary can reselect the last chosen layout if it is still listed and
        /// provenance-verified.
        /// </summary>
        private string requestedLayoutIdentity;
        private PrefabAnchorChoice anchor;
        private PrefabCapturePreview capture;
        private PrefabPlacementPreview placement;
        /// <summary>
        /// Set only by Unknown and never reset in this class; once true, RecoveryRequired stays
        /// true and Guard throws on every guarded method.
        /// </summary>
        private bool unknown;
        /// <summary>
        /// Set just before the service call, so the same preview cannot be sent twice; cleared
        /// again when a new selection or preview replaces it.
        /// </summary>
        private bool captureConsumed;
        private bool placementConsumed;

        public string Status { get; private set; }
        public string BackupReference { get; private set; }
        /// <summary>
        /// Reset to false by every selection change, preview read and library reload, so an
        /// acknowledgement only covers the preview in place when it was given.
        /// </summary>
        public bool ExperimentalPilotAcknowledged { get; private set; }
        public bool Available { get { return service.Available; } }
        public bool RecoveryRequired { get { return unknown || service.RecoveryRequired; } }
        /// <summary>
        /// Revalidates the stored capture against the current snapshot and source on each read, so
        /// it turns false as soon as either is cleared or replaced.
        /// </summary>
        public bool CanCapture { get { return Available && service.SupportsLibraryCapture && !RecoveryRequired && !captureConsumed && ValidCapture(capture); } }
        public bool CanPlace
        {
            get
            {
                // Adds to ValidPlacement that both layout and preview report the two readiness
                // flags, that the electrical counts agree, and that the pilot is acknowledged. For
                // example, a layout preserving 4 connections with a preview appending 3 gives
                // false.
                return Available && service.SupportsGuardedPlacement && !RecoveryRequired && !placementConsumed && ValidPlacement(placement) &&
                    layout.CompleteWiredAssemblyPreparedVerified && placement.CompleteWiredAssemblyPreparedVerified &&
                    layout.NativeLoaderPoseAuthorityVerified && placement.NativeLoaderPoseAuthorityVerified &&
                    placement.AppendedElectricalConnections == layout.PreservedElectricalConnections && ExperimentalPilotAcknowledged;
            }
        }
        /// <summary>
        /// Guarded, so the value cannot change during recovery or while unavailable; passing false
        /// withdraws an earlier acknowledgement.
        /// </summary>
        public void AcknowledgeExperimentalPilot(bool value)
        {
            Guard();
            ExperimentalPilotAcknowledged = value;
        }
        public string CharacterToken { get { return character == null ? null : character.Token; } }
        public string SourceToken { get { return source == null ? null : source.Token; } }
        public string LayoutToken { get { return layout == null ? null : layout.Token; } }
        public string DestinationToken { get { return destination == null ? null : destination.Token; } }
        public string AnchorToken { get { return anchor == null ? null : anchor.Token; } }
        /// <summary>
        /// Returns 0 without a snapshot, which looks the same as a snapshot that skipped nothing.
        /// </summary>
        public int SkippedBases { get { return snapshot == null ? 0 : snapshot.SkippedForeignOrUnsupportedBases; } }
        /// <summary>
        /// Builds new copies on every read, so changes to the returned objects do not reach
        /// controller state.
        /// </summary>
        public IList<BaseThemeCharacter> Characters
        {
            get
            {
                List<BaseThemeCharacter> result = new List<BaseThemeCharacter>();
                if (discovery != null) foreach (BaseThemeCharacter item in discovery.Characters) result.Add(Copy(item));
                return result;
            }
        }
        public IList<PrefabBaseChoice> Bases
        {
            get
            {
                List<PrefabBaseChoice> result = new List<PrefabBaseChoice>();
                if (snapshot != null) foreach (PrefabBaseChoice item in snapshot.Bases) result.Add(Copy(item));
                return result;
            }
        }
        public IList<PrefabLayoutInfo> Layouts
        {
            get
            {
                List<PrefabLayoutInfo> result = new List<PrefabLayoutInfo>();
                foreach (PrefabLayoutInfo item in layouts) result.Add(Copy(item));
                return result;
            }
        }
        public IList<PrefabAnchorChoice> Anchors
        {
            get
            {
                List<PrefabAnchorChoice> result = new List<PrefabAnchorChoice>();
                if (destination != null) foreach (PrefabAnchorChoice item in destination.Anchors) result.Add(Copy(item));
                return result;
            }
        }
        /// <summary>
        /// Null when no capture preview is held; otherwise a fresh copy.
        /// </summary>
        public PrefabCapturePreview CaptureCounts { get { return Copy(capture); } }
        public PrefabPlacementPreview PlacementCounts { get { return Copy(placement); } }
        public PrefabLibraryController(IPrefabLibraryService service)
        {
            if (service == null) throw new ArgumentNullException("service");
            // The initial Status is the service's availability message.
            this.service = service; Status = service.AvailabilityStatus;
        }
        /// <summary>
        /// Non-blank and at most 256 characters: "" and a 257-character token both fail.
        /// </summary>
        private static bool ValidToken(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length <= 256; }
        /// <summary>
        /// Inclusive range 0 to 100000, which keeps the sums of two or three counts far from int
        /// overflow.
        /// </summary>
        private static bool ValidCount(int value) { return value >= 0 && value <= 100000; }
        /// <summary>
        /// Recovery is checked before availability, so its message wins when both apply.
        /// </summary>
        private void Guard() { if (RecoveryRequired) throw new InvalidOperationException("An unresolved prefab outcome must be reviewed before another request."); if (!Available) throw new InvalidOperationException(service.AvailabilityStatus); }
        #region Contract validation and snapshots
        /// <summary>
        /// No null check; callers only pass entries that were null-checked in Inspect.
        /// </summary>
        private static BaseThemeCharacter Copy(BaseThemeCharacter value)
        {
            return new BaseThemeCharacter { Token = value.Token, AccountLabel = value.AccountLabel, SaveSlot = value.SaveSlot, Name = value.Name,
                LatestVersionLabel = value.LatestVersionLabel, SupportedLatestVersion = value.SupportedLatestVersion, BlockedReason = value.BlockedReason };
        }
        /// <summary>
        /// Passes null through, unlike the character, anchor and base copies.
        /// </summary>
        private static PrefabLayoutInfo Copy(PrefabLayoutInfo value)
        {
            return value == null ? null : new PrefabLayoutInfo { Token = value.Token, Name = value.Name, SourceLabel = value.SourceLabel, ContextLabel = value.ContextLabel,
                IncludedObjects = value.IncludedObjects, ExcludedObjects = value.ExcludedObjects, SourceObjects = value.SourceObjects, ProposedPlacementObjects = value.ProposedPlacementObjects,
                PreservedElectricalConnections = value.PreservedElectricalConnections, DeployableElectricalConnections = value.DeployableElectricalConnections,
                CompleteWiredAssemblyPreparedVerified = value.CompleteWiredAssemblyPreparedVerified, NativeLoaderPoseAuthorityVerified = value.NativeLoaderPoseAuthorityVerified,
                NativeSocketGraphVerified = value.NativeSocketGraphVerified, NativeReloadVerified = value.NativeReloadVerified, PoweredGameplayVerified = value.PoweredGameplayVerified,
                PayloadAndSourceProvenanceVerified = value.PayloadAndSourceProvenanceVerified };
        }
        private static PrefabAnchorChoice Copy(PrefabAnchorChoice value)
        {
            return new PrefabAnchorChoice { Token = value.Token, BaseToken = value.BaseToken, Label = value.Label, Kind = value.Kind, SavedPoseAndRevisionVerified = value.SavedPoseAndRevisionVerified };
        }
        /// <summary>
        /// Copies each anchor as well; a null Anchors list becomes an empty list.
        /// </summary>
        private static PrefabBaseChoice Copy(PrefabBaseChoice value)
        {
            List<PrefabAnchorChoice> anchors = new List<PrefabAnchorChoice>();
            if (value.Anchors != null) foreach (PrefabAnchorChoice anchor in value.Anchors) anchors.Add(Copy(anchor));
            return new PrefabBaseChoice { Token = value.Token, Name = value.Name, ContextLabel = value.ContextLabel, LocationLabel = value.LocationLabel,
                OwnedCurrentPlanetaryScopeVerified = value.OwnedCurrentPlanetaryScopeVerified, Anchors = anchors };
        }
        /// <summary>
        /// A null Exclusions list becomes an empty list, so on copies it passes ValidCapture only
        /// when ExcludedObjects is 0.
        /// </summary>
        private static PrefabCapturePreview Copy(PrefabCapturePreview value)
        {
            if (value == null) return null;
            List<PrefabExclusion> exclusions = new List<PrefabExclusion>();
            if (value.Exclusions != null) foreach (PrefabExclusion exclusion in value.Exclusions) exclusions.Add(new PrefabExclusion { Reason = exclusion.Reason, Objects = exclusion.Objects });
            return new PrefabCapturePreview { Token = value.Token, SnapshotToken = value.SnapshotToken, SourceBaseToken = value.SourceBaseToken, SourceObjects = value.SourceObjects, IncludedObjects = value.IncludedObjects,
                ExcludedObjects = value.ExcludedObjects, Exclusions = exclusions, WholeEligibleBaseMembershipVerified = value.WholeEligibleBaseMembershipVerified,
                FreshSourceOwnerContextAndClosedGuardVerified = value.FreshSourceOwnerContextAndClosedGuardVerified };
        }
        private static PrefabPlacementPreview Copy(PrefabPlacementPreview value)
        {
            return value == null ? null : new PrefabPlacementPreview { Token = value.Token, SnapshotToken = value.SnapshotToken, LayoutToken = value.LayoutToken, DestinationBaseToken = value.DestinationBaseToken,
                AnchorToken = value.AnchorToken, ExistingObjects = value.ExistingObjects, AppendedObjects = value.AppendedObjects, ExpectedTotalObjects = value.ExpectedTotalObjects,
                StoredLayoutPayloadAndProvenanceVerified = value.StoredLayoutPayloadAndProvenanceVerified, DestinationAnchorOwnerContextAndRevisionVerified = value.DestinationAnchorOwnerContextAndRevisionVerified,
                FreshNewestPairAndClosedGuardVerified = value.FreshNewestPairAndClosedGuardVerified, ReviewedAppendOnlyBudgetVerified = value.ReviewedAppendOnlyBudgetVerified,
                CompleteWiredAssemblyPreparedVerified = value.CompleteWiredAssemblyPreparedVerified,
                NativeLoaderPoseAuthorityVerified = value.NativeLoaderPoseAuthorityVerified, NativeSocketGraphVerified = value.NativeSocketGraphVerified,
                NativeReloadVerified = value.NativeReloadVerified, PoweredGameplayVerified = value.PoweredGameplayVerified, AppendedElectricalConnections = value.AppendedElectricalConnections };
        }
        /// <summary>
        /// Requires tokens matching the current snapshot and source, both verified flags, at least
        /// one included object, included plus excluded equal to source, and exclusion entries
        /// summing to the excluded count. For example, source 120, included 100, excluded 20 with
        /// entries 15 and 5 passes; 15 and 4 fails.
        /// </summary>
        private bool ValidCapture(PrefabCapturePreview value)
        {
            if (value == null || snapshot == null || source == null || !ValidToken(value.Token) || value.SnapshotToken != snapshot.Token ||
                value.SourceBaseToken != source.Token || !value.WholeEligibleBaseMembershipVerified ||
                !value.FreshSourceOwnerContextAndClosedGuardVerified || !ValidCount(value.SourceObjects) || !ValidCount(value.IncludedObjects) || value.IncludedObjects == 0 ||
                !ValidCount(value.ExcludedObjects) || (long)value.IncludedObjects + value.ExcludedObjects != value.SourceObjects || value.Exclusions == null) return false;
            // long, because many entries of up to 100000 each could pass the int limit.
            long excluded = 0;
            foreach (PrefabExclusion exclusion in value.Exclusions)
            {
                if (exclusion == null || string.IsNullOrWhiteSpace(exclusion.Reason) || !ValidCount(exclusion.Objects)) return false;
                excluded += exclusion.Objects;
            }
            return excluded == value.ExcludedObjects;
        }
        /// <summary>
        /// Requires tokens matching all four current selections, four verified flags true, the last
        /// three flags false, and appended equal to the layout's included count and above zero. It
        /// also needs electrical connections no more than appended, and existing plus appended
        /// equal to expected. For example, 40 existing plus 25 appended must give 65.
        /// </summary>
        private bool ValidPlacement(PrefabPlacementPreview value)
        {
            return value != null && snapshot != null && layout != null && destination != null && anchor != null &&
                ValidToken(value.Token) && value.SnapshotToken == snapshot.Token && value.LayoutToken == layout.Token && value.DestinationBaseToken == destination.Token && value.AnchorToken == anchor.Token &&
                value.StoredLayoutPayloadAndProvenanceVerified && value.DestinationAnchorOwnerContextAndRevisionVerified && value.FreshNewestPairAndClosedGuardVerified && value.ReviewedAppendOnlyBudgetVerified &&
                ValidCount(value.ExistingObjects) && ValidCount(value.AppendedObjects) && value.AppendedObjects == layout.IncludedObjects && value.AppendedObjects > 0 && ValidCount(value.ExpectedTotalObjects) && ValidCount(value.AppendedElectricalConnections) && value.AppendedElectricalConnections <= value.AppendedObjects &&
                !value.NativeSocketGraphVerified && !value.NativeReloadVerified && !value.PoweredGameplayVerified && (long)value.ExistingObjects + value.AppendedObjects == value.ExpectedTotalObjects;
        }
        #endregion
        /// <summary>
        /// Not guarded. All or nothing: any bad entry throws before the list is touched, so the
        /// previous layouts stay in place.
        /// </summary>
        public void LoadLibrary()
        {
            IList<PrefabLayoutInfo> incoming = service.ListLayouts();
            if (incoming == null) throw new InvalidOperationException("The prefab library list was not verified.");
            List<PrefabLayoutInfo> verified = new List<PrefabLayoutInfo>();
            HashSet<string> identities = new HashSet<string>();
            foreach (PrefabLayoutInfo item in incoming)
            {
                // Names follow the same 1–64 rule as Capture. A layout flagged as a complete wired
                // assembly must propose exactly its included objects and deploy all preserved
                // connections, and the last three flags must be false.
                if (item == null || !ValidToken(item.Token) || !identities.Add(item.Token) || string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 64 ||
                    !ValidCount(item.IncludedObjects) || item.IncludedObjects == 0 || !ValidCount(item.ExcludedObjects) ||
                    !ValidCount(item.SourceObjects) || item.SourceObjects != item.IncludedObjects + item.ExcludedObjects ||
                    !ValidCount(item.ProposedPlacementObjects) || !ValidCount(item.PreservedElectricalConnections) || !ValidCount(item.DeployableElectricalConnections) ||
                    item.DeployableElectricalConnections > item.PreservedElectricalConnections || item.DeployableElectricalConnections > item.IncludedObjects ||
                    (item.CompleteWiredAssemblyPreparedVerified && (item.ProposedPlacementObjects != item.IncludedObjects || item.DeployableElectricalConnections != item.PreservedElectricalConnections)) ||
                    item.NativeSocketGraphVerified || item.NativeReloadVerified || item.PoweredGameplayVerified)
                    throw new InvalidOperationException("The prefab library has incomplete or duplicated layout identities.");
                verified.Add(Copy(item));
            }
            // Replaced only after every entry passed.
            layouts.Clear(); layouts.AddRange(verified);
            // Any held layout or placement preview may no longer match the new list, so both are
            // dropped along with the acknowledgement.
            layout = null; placement = null; placementConsumed = false; ExperimentalPilotAcknowledged = false;
            foreach (PrefabLayoutInfo item in layouts)
            {
                // Tokens are non-blank, so a null requestedLayoutIdentity never matches and no
                // layout is chosen.
                if (item.Token == requestedLayoutIdentity && item.PayloadAndSourceProvenanceVerified)
                {
                    layout = item;
                    break;
                }
            }
        }

        public void Inspect()
        {
            // A fresh inspection drops every earlier choice, preview, library entry and consumed
            // flag before asking the service.
            Guard(); discovery = null; character = null; snapshot = null; source = null; destination = null; anchor = null; capture = null; placement = null; layout = null; layouts.Clear(); captureConsumed = placementConsumed = false; ExperimentalPilotAcknowledged = false;
            PrefabDiscovery incoming = service.InspectCharacters();
            // An empty character list is rejected, not treated as nothing to choose.
            if (incoming == null || !ValidToken(incoming.Token) || !incoming.CompleteRawFamiliesVerified || !incoming.ClosedGuardVerified || incoming.Characters == null || incoming.Characters.Count == 0) throw new InvalidOperationException("The complete newest closed-game save families were not verified. No older save is substituted.");
            List<BaseThemeCharacter> characters = new List<BaseThemeCharacter>(); HashSet<string> identities = new HashSet<string>();
            foreach (BaseThemeCharacter item in incoming.Characters)
            {
                // Save slots must lie in 1–30, and tokens must be unique across the list.
                if (item == null || !ValidToken(item.Token) || !identities.Add(item.Token) || item.SaveSlot < 1 || item.SaveSlot > 30)
                    throw new InvalidOperationException("Character identity is incomplete or duplicated.");
                characters.Add(Copy(item));
            }
            // The flags are set true here because the incoming discovery was just checked for
            // both.
            discovery = new PrefabDiscovery { Token = incoming.Token, CompleteRawFamiliesVerified = true, ClosedGuardVerified = true, Characters = characters };
            // With exactly one character it is selected at once, so Inspect can also throw
            // anything SelectCharacter throws.
            if (characters.Count == 1) SelectCharacter(characters[0].Token); else Status = "Choose the character. Its newest autosave or restore-point pair will be used.";
        }
        public void SelectCharacter(string token)
        {
            // Keeps discovery but drops everything chosen below the character.
            Guard(); character = null; snapshot = null; source = null; destination = null; anchor = null; capture = null; placement = null; layout = null; layouts.Clear(); captureConsumed = placementConsumed = false; ExperimentalPilotAcknowledged = false;
            if (discovery == null) throw new InvalidOperationException("Check your newest save first.");
            // Ordinal equality; a null or unknown token matches nothing and leads to the throw
            // below.
            foreach (BaseThemeCharacter item in discovery.Characters) if (item.Token == token) { character = item; break; }
            if (character == null) throw new InvalidOperationException("Choose a character from the verified list.");
            if (!character.SupportedLatestVersion) throw new InvalidOperationException(character.BlockedReason ?? "The newest save version is unsupported. No older save is substituted.");
            PrefabBaseSnapshot incoming = service.InspectBases(discovery.Token, character.Token);
            // The snapshot must echo the current discovery and character tokens, so a reply meant
            // for another request is rejected.
            if (incoming == null || !ValidToken(incoming.Token) || !ValidToken(incoming.LatestVersionToken) || incoming.DiscoveryToken != discovery.Token || incoming.CharacterToken != character.Token || !incoming.FreshNewestPairClosedAndOwnerVerified || incoming.Bases == null || !ValidCount(incoming.SkippedForeignOrUnsupportedBases))
                throw new InvalidOperationException("Newest owned planetary bases were not verified.");
            List<PrefabBaseChoice> bases = new List<PrefabBaseChoice>(); HashSet<string> identities = new HashSet<string>();
            foreach (PrefabBaseChoice item in incoming.Bases)
            {
                // Base tokens are unique across the snapshot, and every base must carry an anchor
                // list, even an empty one.
                if (item == null || !ValidToken(item.Token) || !identities.Add(item.Token) || !item.OwnedCurrentPlanetaryScopeVerified || string.IsNullOrWhiteSpace(item.Name) || item.Anchors == null) throw new InvalidOperationException("A base's ownership, format or revision was not verified.");
                HashSet<string> anchorIdentities = new HashSet<string>();
                foreach (PrefabAnchorChoice marker in item.Anchors)
                {
                    // Anchor tokens only need to be unique within their base, and each anchor must
                    // name its own base. Enum.IsDefined rejects cast values outside
                    // PrefabAnchorKind.
                    if (marker == null || !ValidToken(marker.Token) || !anchorIdentities.Add(marker.Token) || marker.BaseToken != item.Token || !marker.SavedPoseAndRevisionVerified || !Enum.IsDefined(typeof(PrefabAnchorKind), marker.Kind) || string.IsNullOrWhiteSpace(marker.Label))
                        throw new InvalidOperationException("An origin/stock-marker anchor was not verified.");
                }
                bases.Add(Copy(item));
            }
            snapshot = new PrefabBaseSnapshot { Token = incoming.Token, DiscoveryToken = incoming.DiscoveryToken, CharacterToken = incoming.CharacterToken, LatestVersionToken = incoming.LatestVersionToken,
                FreshNewestPairClosedAndOwnerVerified = true, Bases = bases, SkippedForeignOrUnsupportedBases = incoming.SkippedForeignOrUnsupportedBases };
            // The snapshot is already set; if LoadLibrary throws, the layouts stay empty from the
            // reset above and Status keeps its old text.
            LoadLibrary();
            Status = bases.Count == 0 ? "No supported owned planetary bases are available in this newest save." : "Choose your saved layout and an owned destination. Placement appends one complete layout; wire connections and power need a reload test.";
        }
        public void SelectSource(string token)
        {
            // Only the capture side is reset; destination, anchor, layout and any placement
            // preview are kept.
            Guard(); source = null; capture = null; captureConsumed = false;
            if (snapshot == null) throw new InvalidOperationException("Check your newest bases first.");
            foreach (PrefabBaseChoice item in snapshot.Bases) if (item.Token == token) { source = item; break; }
            if (source == null) throw new InvalidOperationException("Choose the owned source base explicitly.");
            // The reply is copied before validation, so what was checked is exactly what is
            // stored.
            PrefabCapturePreview incoming = Copy(service.PreviewCapture(snapshot.Token, source.Token));
            if (!ValidCapture(incoming)) throw new InvalidOperationException("Whole-base membership, exclusions or source revision were not verified.");
            capture = incoming;
            Status = "Review included parts and exclusions. Save layout keeps the structure and eligible placed interior objects together.";
        }
        public void SelectLayout(string token)
        {
            // If no verified layout matches, requestedLayoutIdentity keeps its earlier value.
            Guard(); layout = null; placement = null; placementConsumed = false; ExperimentalPilotAcknowledged = false;
            foreach (PrefabLayoutInfo item in layouts) if (item.Token == token) { layout = item; break; }
            if (layout == null || !layout.PayloadAndSourceProvenanceVerified) { layout = null; throw new InvalidOperationException("Choose a verified saved layout. Its archived source authority must be reviewed."); }
            requestedLayoutIdentity = layout.Token;
        }
        public void SelectDestination(string token)
        {
            Guard(); destination = null; anchor = null; placement = null; placementConsumed = false; ExperimentalPilotAcknowledged = false;
            if (snapshot == null) throw new InvalidOperationException("Check your newest bases first.");
            foreach (PrefabBaseChoice item in snapshot.Bases) if (item.Token == token) { destination = item; break; }
            if (destination == null) throw new InvalidOperationException("Choose an owned planetary destination explicitly.");
            // Picks the first anchor of kind Base. If there is none, anchor stays null and
            // SelectAnchor is needed before a preview.
            foreach (PrefabAnchorChoice item in destination.Anchors) if (item.Kind == PrefabAnchorKind.Base) { anchor = item; break; }
        }
        public void SelectAnchor(string token)
        {
            Guard(); anchor = null; placement = null; placementConsumed = false; ExperimentalPilotAcknowledged = false;
            if (destination == null) throw new InvalidOperationException("Choose a destination base first.");
            foreach (PrefabAnchorChoice item in destination.Anchors) if (item.Token == token) { anchor = item; break; }
            if (anchor == null) throw new InvalidOperationException("Choose the saved base origin or a verified stock marker.");
        }
        public void ReadPlacementPreview()
        {
            // Clears the earlier preview first, so a failed read leaves no placement to act on.
            Guard(); placement = null; placementConsumed = false; ExperimentalPilotAcknowledged = false;
            if (snapshot == null || layout == null || destination == null || anchor == null) throw new InvalidOperationException("Choose a layout, owned destination and saved origin/marker first.");
            PrefabPlacementPreview incoming = Copy(service.PreviewPlacement(snapshot.Token, layout.Token, destination.Token, anchor.Token));
            if (!ValidPlacement(incoming)) throw new InvalidOperationException("Stored-layout authority, destination revision, append-only budget or newest pair was not verified.");
            placement = incoming;
            // ValidPlacement accepts previews without the complete-assembly flag; only CanPlace
            // requires it, so such a preview can be read but not placed.
            Status = incoming.CompleteWiredAssemblyPreparedVerified ? "Complete layout prepared. Check wire connections and power after reloading the game." : "The copied layout preview is available; placement preparation is unfinished. No save was changed.";
        }

        public void Capture(string name)
        {
            // CanCapture already implies the snapshot, source and capture below are non-null.
            Guard(); if (!CanCapture) throw new InvalidOperationException("Check a fresh whole-base capture preview first.");
            // Trimmed first, so "  Hub  " is saved as "Hub"; the 64 limit matches what LoadLibrary
            // accepts.
            name = (name ?? "").Trim(); if (name.Length == 0 || name.Length > 64) throw new ArgumentException("Give this layout a name of 1–64 characters.");
            foreach (char c in name) if (char.IsControl(c)) throw new ArgumentException("Use a single-line layout name.");
            // Names are compared ignoring case against the loaded library only.
            foreach (PrefabLayoutInfo item in layouts) if (String.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("That layout name is already in your library. Choose a new name; existing layouts are preserved.");
            PrefabCaptureRequest request = new PrefabCaptureRequest { RequestId = Guid.NewGuid().ToString("N"), PreviewToken = capture.Token, SnapshotToken = snapshot.Token, SourceBaseToken = source.Token, LayoutName = name };
            // The previewed counts are kept so the result can be compared with them. The preview
            // is marked consumed before the call, so a throw cannot lead to a resend.
            int expectedIncluded = capture.IncludedObjects, expectedExcluded = capture.ExcludedObjects; captureConsumed = true;
            PrefabCaptureResult outcome;
            try { outcome = service.Capture(request); }
            catch (Exception exception) { Unknown("No verified layout-save result: " + exception.Message); return; }
            if (outcome == null || outcome.RequestId != request.RequestId || outcome.PreviewToken != request.PreviewToken) { Unknown("The layout-save response did not match its request."); return; }
            // A clean rejection drops the capture but leaves captureConsumed set until
            // SelectSource reads a new preview.
            if (outcome.Outcome == PrefabCaptureOutcome.RejectedWithoutWrite && outcome.NoWriteVerified) { capture = null; Status = outcome.Message + " Check a fresh source before retrying."; return; }
            // Success needs the saved outcome, verified payload and provenance, a valid token, the
            // same name and the previewed counts; anything else is treated as unknown.
            if (outcome.Outcome != PrefabCaptureOutcome.SavedToLibrary || !outcome.CompleteLibraryPayloadAndProvenanceVerified || outcome.Layout == null || !ValidToken(outcome.Layout.Token) || !outcome.Layout.PayloadAndSourceProvenanceVerified || outcome.Layout.Name != name || outcome.Layout.IncludedObjects != expectedIncluded || outcome.Layout.ExcludedObjects != expectedExcluded)
            { Unknown("The complete library payload, source authority or counts were not verified."); return; }
            foreach (PrefabLayoutInfo item in layouts) if (item.Token == outcome.Layout.Token) { Unknown("The new layout identity collides with an existing layout."); return; }
            // Added locally without reloading, and requestedLayoutIdentity is left unchanged.
            layouts.Add(Copy(outcome.Layout));
            Status = "Saved “" + name + "” to your prefab library with " + expectedIncluded + " parts, including eligible placed interiors. Excluded objects: " + expectedExcluded + ".";
        }

        public void Place()
        {
            Guard(); if (!CanPlace) throw new InvalidOperationException("Review a fresh supported append preview before placing.");
            // Works from a copy, so the request and the checks on the result use the values that
            // were reviewed.
            PrefabPlacementPreview reviewed = Copy(placement);
            PrefabPlacementRequest request = new PrefabPlacementRequest(); request.RequestId = Guid.NewGuid().ToString("N"); request.PreviewToken = reviewed.Token;
            request.SnapshotToken = reviewed.SnapshotToken; request.LayoutToken = reviewed.LayoutToken; request.DestinationBaseToken = reviewed.DestinationBaseToken;
            // placementConsumed is set before the call, so a failed or thrown call cannot reuse
            // the same preview.
            request.AnchorToken = reviewed.AnchorToken; request.ExperimentalPilotAcknowledged = ExperimentalPilotAcknowledged; placementConsumed = true;
            PrefabPlacementResult outcome;
            try { outcome = service.Place(request); }
            catch (Exception exception) { Unknown("No verified prefab-placement result: " + exception.Message); return; }
            if (outcome == null || outcome.RequestId != request.RequestId || outcome.PreviewToken != request.PreviewToken) { Unknown("The placement result did not match its request."); return; }
            // A clean rejection clears the preview but keeps the consumed flag until a new preview
            // is read.
            if (outcome.Outcome == PrefabPlacementOutcome.RejectedWithoutWrite && outcome.NoWriteVerified) { placement = null; Status = outcome.Message + " Check the newest save again before a deliberate retry."; return; }
            // A restore counts only with the verified flag and a non-blank backup reference;
            // otherwise it falls through to the success check below and ends as unknown.
            if (outcome.Outcome == PrefabPlacementOutcome.OriginalPairRestored && outcome.OriginalPairRestoredVerified && !String.IsNullOrWhiteSpace(outcome.BackupReference)) { placement = null; BackupReference = outcome.BackupReference; Status = outcome.Message + " Original pair restored; check again before retrying."; return; }
            // Every count and flag must echo the reviewed preview, and the three flags must be
            // false.
            if (outcome.Outcome != PrefabPlacementOutcome.PlacedOneAppendOnlyCopy || !outcome.PairedAndExactSingleAppendVerified || String.IsNullOrWhiteSpace(outcome.BackupReference)
                || outcome.AppendedObjects != reviewed.AppendedObjects || outcome.PreservedDestinationObjects != reviewed.ExistingObjects
                || !outcome.CompleteWiredAssemblyPreparedVerified || !outcome.NativeLoaderPoseAuthorityVerified || outcome.NativeSocketGraphVerified || outcome.NativeReloadVerified || outcome.PoweredGameplayVerified
                || outcome.AppendedElectricalConnections != reviewed.AppendedElectricalConnections)
            { Unknown("The exact append-only paired-save outcome was not verified."); return; }
            BackupReference = outcome.BackupReference;
            // Clears the snapshot and selections, so another placement needs SelectCharacter
            // again; layouts and the chosen layout remain.
            capture = null; snapshot = null; source = null; destination = null; anchor = null; placement = null;
            Status = "One copy saved (" + outcome.AppendedObjects + " appended parts). Open your save to inspect it. Backup: " + outcome.BackupReference;
        }
        /// <summary>
        /// Not guarded and does not set unknown; it only drops both previews and shows the message,
        /// leaving the consumed flags as they are.
        /// </summary>
        public void ReadFailed(string message) { capture = null; placement = null; Status = message; }
        /// <summary>
        /// Marks recovery as required; from then on Guard throws on every guarded method.
        /// </summary>
        private void Unknown(string message) { unknown = true; capture = null; placement = null; Status = message + " Do not resend; review the retained request outcome first."; }
    }
}
