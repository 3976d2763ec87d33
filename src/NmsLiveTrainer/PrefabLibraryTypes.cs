/*
 * Holds the values passed through the prefab library service: enums for anchor kinds and outcomes,
 * and settable classes for each step's result and request. Each step's output carries its own
 * Token plus the tokens of the inputs it was built from. Each request echoes those tokens back,
 * and results echo RequestId and PreviewToken so a caller can pair them with what it sent. The
 * Verified flags and object counts are plain data: nothing in these classes computes or
 * cross-checks them.
 */
using System.Collections.Generic;

namespace NmsLiveTrainer
{
    /// <summary>
    /// The window's controller expects the default anchor as Base while the services report it as
    /// SavedBaseOrigin: both names are one kind.
    /// </summary>
    public enum PrefabAnchorKind
    {
        SavedBaseOrigin,
        StockMarkerPivot,
        /// <summary>
        /// Base takes SavedBaseOrigin's value, zero, so a new PrefabAnchorChoice whose Kind is
        /// never set reads as both names.
        /// </summary>
        Base = SavedBaseOrigin
    }

    /// <summary>
    /// The controller reads a verified save as SavedToLibrary; the copied-save service reports it
    /// as CapturedLibraryVerified: both names are one outcome.
    /// </summary>
    public enum PrefabCaptureOutcome
    {
        RejectedWithoutWrite,
        SavedToLibrary,
        UnknownRecoveryRequired,
        /// <summary>
        /// CapturedLibraryVerified has no value of its own and compares equal to SavedToLibrary. An
        /// unset Outcome is zero, so it reads as RejectedWithoutWrite.
        /// </summary>
        CapturedLibraryVerified = SavedToLibrary
    }

    /// <summary>
    /// The controller reads a verified placement as PlacedOneAppendOnlyCopy and a verified restore
    /// as OriginalPairRestored; the placement service reports them as AppliedVerified and
    /// RestoredVerified: each pair of names is one outcome.
    /// </summary>
    public enum PrefabPlacementOutcome
    {
        RejectedWithoutWrite,
        PlacedOneAppendOnlyCopy,
        OriginalPairRestored,
        Uncertain,
        RecoveryRequired,
        /// <summary>
        /// These aliases reuse the values of the two verified outcomes. A switch can name only one
        /// of each pair, ToString may print either name, and a default Outcome is
        /// RejectedWithoutWrite.
        /// </summary>
        AppliedVerified = PlacedOneAppendOnlyCopy,
        RestoredVerified = OriginalPairRestored
    }

    /// <summary>
    /// Token is the discovery token that InspectBases takes alongside a character token.
    /// </summary>
    public sealed class PrefabDiscovery
    {
        public string Token { get; set; }
        public bool CompleteRawFamiliesVerified { get; set; }
        public bool ClosedGuardVerified { get; set; }
        public IList<BaseThemeCharacter> Characters { get; set; }
    }

    /// <summary>
    /// Result of InspectBases: DiscoveryToken and CharacterToken record its inputs, and Token is
    /// the snapshot token that PreviewCapture and PreviewPlacement take.
    /// </summary>
    public sealed class PrefabBaseSnapshot
    {
        public string Token { get; set; }
        public string DiscoveryToken { get; set; }
        public string CharacterToken { get; set; }
        public string LatestVersionToken { get; set; }
        public bool FreshNewestPairClosedAndOwnerVerified { get; set; }
        public IList<PrefabBaseChoice> Bases { get; set; }
        public int SkippedForeignOrUnsupportedBases { get; set; }
    }

    public sealed class PrefabBaseChoice
    {
        public string Token { get; set; }
        public string Name { get; set; }
        public string ContextLabel { get; set; }
        public string LocationLabel { get; set; }
        public bool OwnedCurrentPlanetaryScopeVerified { get; set; }
        public IList<PrefabAnchorChoice> Anchors { get; set; }

        /// <summary>
        /// Joins Name and ContextLabel with a middle dot, e.g. "Ridge" and "Cave" give "Ridge ·
        /// Cave"; a null part concatenates as empty text.
        /// </summary>
        public override string ToString()
        {
            return Name + " · " + ContextLabel;
        }
    }

    /// <summary>
    /// BaseToken is kept beside the anchor's own Token; PreviewPlacement takes both a destination
    /// base token and an anchor token.
    /// </summary>
    public sealed class PrefabAnchorChoice
    {
        public string Token { get; set; }
        public string BaseToken { get; set; }
        public string Label { get; set; }
        public PrefabAnchorKind Kind { get; set; }
        public bool SavedPoseAndRevisionVerified { get; set; }

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// One stored layout: Token is the layout token that PreviewPlacement and
    /// PrefabPlacementRequest carry, and ToString shows only Name.
    /// </summary>
    public sealed class PrefabLayoutInfo
    {
        public string Token { get; set; }
        public string Name { get; set; }
        public string SourceLabel { get; set; }
        public string ContextLabel { get; set; }
        public int IncludedObjects { get; set; }
        public int ExcludedObjects { get; set; }
        public int SourceObjects { get; set; }
        public int ProposedPlacementObjects { get; set; }
        public int PreservedElectricalConnections { get; set; }
        public int DeployableElectricalConnections { get; set; }
        public bool CompleteWiredAssemblyPreparedVerified { get; set; }
        public bool NativeLoaderPoseAuthorityVerified { get; set; }
        public bool NativeSocketGraphVerified { get; set; }
        public bool NativeReloadVerified { get; set; }
        public bool PoweredGameplayVerified { get; set; }
        public bool PayloadAndSourceProvenanceVerified { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class PrefabExclusion
    {
        public string Reason { get; set; }
        public int Objects { get; set; }
    }

    /// <summary>
    /// Result of PreviewCapture: Token becomes a capture request's PreviewToken. Nothing in the
    /// class sums Exclusions into ExcludedObjects or keeps the counts in step.
    /// </summary>
    public sealed class PrefabCapturePreview
    {
        public string Token { get; set; }
        public string SnapshotToken { get; set; }
        public string SourceBaseToken { get; set; }
        public int SourceObjects { get; set; }
        public int IncludedObjects { get; set; }
        public int ExcludedObjects { get; set; }
        public IList<PrefabExclusion> Exclusions { get; set; }
        public bool WholeEligibleBaseMembershipVerified { get; set; }
        public bool FreshSourceOwnerContextAndClosedGuardVerified { get; set; }
    }

    /// <summary>
    /// Carries back the preview's Token with the snapshot and source base it was built from, plus
    /// the caller's RequestId and the name for the new layout.
    /// </summary>
    public sealed class PrefabCaptureRequest
    {
        public string RequestId { get; set; }
        public string PreviewToken { get; set; }
        public string SnapshotToken { get; set; }
        public string SourceBaseToken { get; set; }
        public string LayoutName { get; set; }
    }

    /// <summary>
    /// RequestId and PreviewToken echo the request so a result can be matched to it; Layout holds
    /// the layout the capture produced.
    /// </summary>
    public sealed class PrefabCaptureResult
    {
        public string RequestId { get; set; }
        public string PreviewToken { get; set; }
        public PrefabCaptureOutcome Outcome { get; set; }
        public bool NoWriteVerified { get; set; }
        public bool CompleteLibraryPayloadAndProvenanceVerified { get; set; }
        public PrefabLayoutInfo Layout { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Result of PreviewPlacement: its four input tokens are kept beside Token.
    /// ExpectedTotalObjects is stored as given, not derived from ExistingObjects and
    /// AppendedObjects.
    /// </summary>
    public sealed class PrefabPlacementPreview
    {
        public string Token { get; set; }
        public string SnapshotToken { get; set; }
        public string LayoutToken { get; set; }
        public string DestinationBaseToken { get; set; }
        public string AnchorToken { get; set; }
        public int ExistingObjects { get; set; }
        public int AppendedObjects { get; set; }
        public int ExpectedTotalObjects { get; set; }
        public int AppendedElectricalConnections { get; set; }
        public bool StoredLayoutPayloadAndProvenanceVerified { get; set; }
        public bool DestinationAnchorOwnerContextAndRevisionVerified { get; set; }
        public bool FreshNewestPairAndClosedGuardVerified { get; set; }
        public bool ReviewedAppendOnlyBudgetVerified { get; set; }
        public bool CompleteWiredAssemblyPreparedVerified { get; set; }
        public bool NativeLoaderPoseAuthorityVerified { get; set; }
        public bool NativeSocketGraphVerified { get; set; }
        public bool NativeReloadVerified { get; set; }
        public bool PoweredGameplayVerified { get; set; }
    }

    /// <summary>
    /// Echoes a placement preview's Token and its four input tokens, plus an acknowledgement flag
    /// the caller sets.
    /// </summary>
    public sealed class PrefabPlacementRequest
    {
        public string RequestId { get; set; }
        public string PreviewToken { get; set; }
        public string SnapshotToken { get; set; }
        public string LayoutToken { get; set; }
        public string DestinationBaseToken { get; set; }
        public string AnchorToken { get; set; }
        public bool ExperimentalPilotAcknowledged { get; set; }
    }

    /// <summary>
    /// BackupReference and the Verified flags are reported values only; the service that fills the
    /// result decides which are set for a given Outcome.
    /// </summary>
    public sealed class PrefabPlacementResult
    {
        public string RequestId { get; set; }
        public string PreviewToken { get; set; }
        public PrefabPlacementOutcome Outcome { get; set; }
        public string Message { get; set; }
        public string BackupReference { get; set; }
        public bool NoWriteVerified { get; set; }
        public bool PairedAndExactSingleAppendVerified { get; set; }
        public bool OriginalPairRestoredVerified { get; set; }
        public bool CompleteWiredAssemblyPreparedVerified { get; set; }
        public bool NativeLoaderPoseAuthorityVerified { get; set; }
        public bool NativeSocketGraphVerified { get; set; }
        public bool NativeReloadVerified { get; set; }
        public bool PoweredGameplayVerified { get; set; }
        public int AppendedObjects { get; set; }
        public int PreservedDestinationObjects { get; set; }
        public int AppendedElectricalConnections { get; set; }
    }
}
