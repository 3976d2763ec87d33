/*
 * Serves the captured layout from the package reader without touching a save, and defers every
 * save operation to a destination built by the factory on first need. Before that destination
 * exists, availability and layout listing come from the reader plus any verifier counts.
 * Afterwards, the listing, status and capability flags come from the destination. Capture preview
 * always throws, and capture always returns a rejection without writing.
 */
using System;
using System.Collections.Generic;
using AccountUnlockTransactions;
using NmsLiveTrainer;

namespace PrefabPlacement {
    /// <summary>
    /// Captured package source is immutable. Placement continues, but the Prefab One capture
    /// endpoint rejects every new package before reaching the copied/general writer.
    /// </summary>
    internal sealed class LazyPrefabLibraryService : IPrefabLibraryService {
        private readonly PrefabLibraryReader source;
        private readonly IIdentityProbe payload;
        private readonly Func<IPrefabLibraryService> destinationFactory;
        /// <summary>
        /// Null until the first save operation; while it is null, the placement and recovery flags
        /// report false.
        /// </summary>
        private IPrefabLibraryService destination;
        internal LazyPrefabLibraryService(PrefabLibraryReader reader, IIdentityProbe verifier, Func<IPrefabLibraryService> factory) { source = reader; payload = verifier; destinationFactory = factory; }
        /// <summary>
        /// Rebuilds the layout on every read, so a reader failure becomes false rather than an
        /// exception.
        /// </summary>
        public bool Available { get { return UnavailableReason() == null; } }
        public bool SupportsLibraryCapture { get { return false; } }
        public bool SupportsGuardedPlacement { get { return destination != null && destination.SupportsGuardedPlacement; } }
        public bool RecoveryRequired { get { return destination != null && destination.RecoveryRequired; } }
        /// <summary>
        /// Before the destination exists, the reader's failure message takes priority over the
        /// fixed ready text.
        /// </summary>
        public string AvailabilityStatus { get { if (destination != null) return destination.AvailabilityStatus; return UnavailableReason() ?? "Prefab One is saved with its complete layout and original wire spans. Save and close No Man's Sky and NomNom, then check your newest character and choose an owned destination for the first test."; } }
        /// <summary>
        /// Unlike Available, this lets BuildLayout exceptions reach the caller. Before a
        /// destination is bound, it returns exactly one layout.
        /// </summary>
        public IList<PrefabLayoutInfo> ListLayouts() { if (destination != null) return destination.ListLayouts(); return new[] { BuildLayout() }; }
        /// <summary>
        /// Why the captured layout cannot be read, or null when it can.
        /// </summary>
        private string UnavailableReason() { try { BuildLayout(); return null; } catch (Exception error) { return error.Message; } }
        private PrefabLayoutInfo BuildLayout() {
            PrefabLayoutInfo layout = source.BuildLayoutInfo(); VerificationRecord counts;
            // With no verifier, or no record for the layout token, the reader's counts are
            // returned unchanged. Otherwise the record overwrites the counts and all five
            // verification flags.
            if (payload == null || !payload.TryLookup(layout.Token, out counts)) return layout;
            layout.IncludedObjects = counts.ProposedPlacementObjects; layout.ExcludedObjects = counts.ExcludedObjects;
            layout.DeployableElectricalConnections = counts.WireObjects; layout.CompleteWiredAssemblyPreparedVerified = counts.CompleteWiredAssemblyPreparedVerified;
            layout.NativeLoaderPoseAuthorityVerified = counts.NativeLoaderPoseAuthorityVerified; layout.NativeSocketGraphVerified = counts.NativeSocketGraphVerified;
            layout.NativeReloadVerified = counts.NativeReloadVerified; layout.PoweredGameplayVerified = counts.PoweredGameplayVerified;
            return layout;
        }
        private IPrefabLibraryService GetDestination() {
            // The factory runs here on first use. If it throws, the field stays null and the next
            // call runs the factory again, repeating its checks.
            if (destination == null) { if (destinationFactory == null) throw new InvalidOperationException("The copied destination/guarded wired-placement adapter is not bound in this private candidate. No save was read or changed."); destination = destinationFactory(); }
            if (destination == null) throw new InvalidOperationException("Reviewed destination adapter unavailable.");
            return destination;
        }
        public PrefabDiscovery InspectCharacters() { return GetDestination().InspectCharacters(); }
        public PrefabBaseSnapshot InspectBases(string characterId, string context) { return GetDestination().InspectBases(characterId, context); }
        public PrefabPlacementPreview PreviewPlacement(string source, string layout, string destinationId, string anchor) { return GetDestination().PreviewPlacement(source, layout, destinationId, anchor); }
        public PrefabPlacementResult Place(PrefabPlacementRequest request) { return GetDestination().Place(request); }
        /// <summary>
        /// Throws for any arguments and never creates a destination.
        /// </summary>
        public PrefabCapturePreview PreviewCapture(string source, string baseId) { throw new InvalidOperationException("Prefab One has already been captured. This reuse workflow does not recapture or overwrite it."); }
        /// <summary>
        /// Never builds a destination. A null request yields null identifiers with the same
        /// rejected, no-write outcome.
        /// </summary>
        public PrefabCaptureResult Capture(PrefabCaptureRequest request) { return new PrefabCaptureResult { RequestId = request == null ? null : request.RequestId, PreviewToken = request == null ? null : request.PreviewToken, Outcome = PrefabCaptureOutcome.RejectedWithoutWrite, NoWriteVerified = true, Message = "The immutable captured source is preserved; no recapture is performed." }; }
    }
}
