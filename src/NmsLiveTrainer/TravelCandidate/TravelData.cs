/*
 * Holds the plain data exchanged by the travel panel, the runtime and the bookmark file: runtime
 * snapshots, destination checks, trip requests, results with the proof that gates resuming, and
 * suspension records. The classes carry no checks of their own. TravelValidation enforces their
 * shapes, and TravelBookmarkStore serializes TravelDestination with JavaScriptSerializer.
 */
using System.Collections.Generic;

namespace NmsLiveTrainer.TravelCandidate
{
    /// <summary>
    /// The state of one trip as the runtime reports it. Accepted is the name the travel panel
    /// reads for a request the runtime has queued.
    /// </summary>
    public enum TravelState
    {
        /// <summary>
        /// Queued is value 0, so a result whose State is never set reads as Queued.
        /// </summary>
        Queued,
        /// <summary>
        /// Same value as Queued, so comparisons cannot tell them apart and a switch cannot list
        /// both.
        /// </summary>
        Accepted = Queued,
        Warping,
        Loading,
        Arrived,
        /// <summary>
        /// SafeResume accepts this only with proof that the native call was not consumed, that no
        /// transition was seen and that the origin is still loaded.
        /// </summary>
        RejectedBeforeInvocation,
        /// <summary>
        /// SafeResume refuses to resume on this and on every state other than Arrived and
        /// RejectedBeforeInvocation.
        /// </summary>
        Uncertain
    }

    public sealed class TravelLocation
    {
        public string PortalHex { get; set; }
        public int GalaxyIndex { get; set; }
        /// <summary>
        /// Must equal the label derived from GalaxyIndex: 0 gives "Euclid" and 9 gives "Galaxy 10".
        /// </summary>
        public string GalaxyLabel { get; set; }
        public string SystemName { get; set; }
        public string PlanetName { get; set; }
    }

    public sealed class TravelDestination
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public string PlanetName { get; set; }
        public int GalaxyIndex { get; set; }
        public string GalaxyLabel { get; set; }
        public string PortalHex { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class TravelSnapshot
    {
        public int ProtocolVersion { get; set; }
        public string ConversionMode { get; set; }
        public string ExeSha256 { get; set; }
        public string ReleaseManifestSha256 { get; set; }
        public int ProcessId { get; set; }
        public double ProcessCreationTime { get; set; }
        /// <summary>
        /// Up to 64 characters without control characters. Once SceneReady is true, the session and
        /// scene tokens must each be 64 lowercase hex digits.
        /// </summary>
        public string SessionToken { get; set; }
        public string SceneToken { get; set; }
        public bool SceneReady { get; set; }
        /// <summary>
        /// A snapshot that is Disabled yet SystemTravelVerified is rejected.
        /// </summary>
        public bool Disabled { get; set; }
        public bool SystemTravelVerified { get; set; }
        public bool SavedEndpointTravelVerified { get; set; }
        public bool FleetTravelVerified { get; set; }
        public bool MultiplayerTravelVerified { get; set; }
        public bool MultiplayerActive { get; set; }
        public string Status { get; set; }
        public TravelLocation Current { get; set; }
        /// <summary>
        /// Validation allows at most 100 entries and checks each one as a destination.
        /// </summary>
        public List<TravelDestination> Destinations { get; } = new List<TravelDestination>();
        public TravelRequest PendingRequest { get; set; }
    }

    public sealed class TravelEvaluation
    {
        public string SessionToken { get; set; }
        public string SceneToken { get; set; }
        public string PortalHex { get; set; }
        public int GalaxyIndex { get; set; }
        public string ArrivalMode { get; set; }
        public int EffectivePlanetIndex { get; set; }
        /// <summary>
        /// An eligible answer must carry a capability token of 64 lowercase hex digits.
        /// </summary>
        public bool Eligible { get; set; }
        public string CapabilityToken { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// One trip. It is kept in the request journal, so every member is a plain public property.
    /// </summary>
    public sealed class TravelRequest
    {
        public string RequestId { get; set; }
        public int ProcessId { get; set; }
        public double ProcessCreationTime { get; set; }
        public string SessionToken { get; set; }
        public string SceneToken { get; set; }
        public string CapabilityToken { get; set; }
        public string PortalHex { get; set; }
        public int GalaxyIndex { get; set; }
        public string GalaxyLabel { get; set; }
        public string DestinationLabel { get; set; }
        /// <summary>
        /// Must lie in the same galaxy as GalaxyIndex; only same-galaxy trips pass validation.
        /// </summary>
        public TravelLocation Origin { get; set; }
        /// <summary>
        /// Validation accepts only "system" here, together with planet index 0 and no fleet.
        /// </summary>
        public string ArrivalMode { get; set; }
        public int EffectivePlanetIndex { get; set; }
        public bool TravelWithFleet { get; set; }
    }

    public sealed class TravelResult
    {
        public string RequestId { get; set; }
        public TravelState State { get; set; }
        public string Detail { get; set; }
        public TravelResumeProof ResumeProof { get; set; }
    }

    public sealed class TravelResumeProof
    {
        /// <summary>
        /// Must match the request's process id, creation time and session token before any state is
        /// considered.
        /// </summary>
        public int ProcessId { get; set; }
        public double ProcessCreationTime { get; set; }
        public string SessionToken { get; set; }
        public string SceneToken { get; set; }
        public bool FreshStableLoadedState { get; set; }
        public bool NativeLoadedSystemVerified { get; set; }
        public bool TransitionObserved { get; set; }
        public bool NativeInvocationNotConsumed { get; set; }
        /// <summary>
        /// For an arrival, its PortalHex is the request's address with planet digit 0: a request
        /// for 2205D058AC1D needs 0205D058AC1D.
        /// </summary>
        public TravelLocation Loaded { get; set; }
    }

    /// <summary>
    /// What a suspension keeps of a trip: the session and scene tokens only as lowercase SHA-256
    /// digests of their UTF-8 text.
    /// </summary>
    public sealed class TravelSuspensionRecord
    {
        public string RequestId { get; set; }
        public int ProcessId { get; set; }
        public double ProcessCreationTime { get; set; }
        public int GalaxyIndex { get; set; }
        public string OriginHex { get; set; }
        public string SessionDigest { get; set; }
        public string SceneDigest { get; set; }
    }

    public sealed class TravelSuspensionLease
    {
        public bool Suspended { get; set; }
        public string RequestId { get; set; }
    }
}
