using System;
using System.IO;

namespace NmsLiveTrainer.TravelCandidate
{
    /// <summary>
    /// The shape rules for everything the travel panel and the bridge exchange. The checks throw
    /// InvalidDataException, except Text, HexToken and SafeResume, which answer.
    /// </summary>
    public static class TravelValidation
    {
        /// <summary>
        /// Text up to max characters with no control characters; only a required value must be
        /// non-empty.
        /// </summary>
        public static bool Text(string value, int max, bool required)
        {
            if (value == null || value.Length > max || required && value.Length == 0) return false;
            foreach (char c in value)
                if (Char.IsControl(c)) return false;
            return true;
        }

        public static bool HexToken(string value, int length)
        {
            return WorkshopCandidate.ShipRuntimeLauncher.IsLowerHexOfLength(value, length);
        }

        public static void Snapshot(TravelSnapshot snapshot)
        {
            if (snapshot == null || snapshot.ProtocolVersion != 1 || !HexToken(snapshot.ExeSha256, 64) ||
                !HexToken(snapshot.ReleaseManifestSha256, 64) || snapshot.ProcessId <= 0 || !Time(snapshot.ProcessCreationTime) ||
                !Text(snapshot.SessionToken, 64, false) || !Text(snapshot.SceneToken, 64, false) ||
                // Trips are built from a ready scene's tokens, so a ready scene must carry both.
                snapshot.SceneReady && (!HexToken(snapshot.SessionToken, 64) || !HexToken(snapshot.SceneToken, 64)) ||
                snapshot.Disabled && snapshot.SystemTravelVerified || !Text(snapshot.Status ?? "", 768, false) ||
                snapshot.Destinations == null || snapshot.Destinations.Count > 100)
                throw new InvalidDataException("The travel state is incomplete or invalid.");
            if (snapshot.Current != null) Location(snapshot.Current);
            foreach (TravelDestination destination in snapshot.Destinations) Destination(destination);
            if (snapshot.PendingRequest != null) Request(snapshot.PendingRequest);
        }

        public static void Request(TravelRequest request)
        {
            if (request == null || !HexToken(request.RequestId, 32) || request.ProcessId <= 0 || !Time(request.ProcessCreationTime) ||
                !HexToken(request.SessionToken, 64) || !HexToken(request.SceneToken, 64) || !HexToken(request.CapabilityToken, 64) ||
                !Canonical(request.PortalHex) || request.GalaxyLabel != GalaxyLabel(request.GalaxyIndex) ||
                !Text(request.DestinationLabel, 128, true) || request.Origin == null ||
                // System arrival in the current galaxy is the only trip this release makes.
                request.Origin.GalaxyIndex != request.GalaxyIndex || request.ArrivalMode != "system" ||
                request.EffectivePlanetIndex != 0 || request.TravelWithFleet)
                throw new InvalidDataException("The travel request is incomplete or invalid.");
            Location(request.Origin);
        }

        public static void Evaluation(TravelEvaluation evaluation, TravelSnapshot snapshot, string portalHex, int galaxy)
        {
            if (evaluation == null || snapshot == null || evaluation.SessionToken != snapshot.SessionToken ||
                evaluation.SceneToken != snapshot.SceneToken || evaluation.PortalHex != portalHex || evaluation.GalaxyIndex != galaxy ||
                evaluation.ArrivalMode != "system" || evaluation.EffectivePlanetIndex != 0 ||
                evaluation.Eligible && !HexToken(evaluation.CapabilityToken, 64) || !Text(evaluation.Reason ?? "", 768, false))
                throw new InvalidDataException("The travel check does not match this destination.");
        }

        public static void Destination(TravelDestination destination)
        {
            if (destination == null || !Text(destination.Name, 128, true) || !Text(destination.SystemName ?? "", 128, false) ||
                !Text(destination.PlanetName ?? "", 128, false) || !Text(destination.Description ?? "", 256, false) ||
                !Canonical(destination.PortalHex) || destination.GalaxyLabel != GalaxyLabel(destination.GalaxyIndex))
                throw new InvalidDataException("A travel destination is incomplete or invalid.");
        }

        public static void Location(TravelLocation location)
        {
            if (location == null || !Canonical(location.PortalHex) || location.GalaxyLabel != GalaxyLabel(location.GalaxyIndex) ||
                !Text(location.SystemName ?? "", 128, false) || !Text(location.PlanetName ?? "", 128, false))
                throw new InvalidDataException("A travel location is incomplete or invalid.");
        }

        /// <summary>
        /// A terminal result may release the trainer only with a fresh, natively verified loaded
        /// state of the request's own game process and session. An arrival must have seen the
        /// transition and loaded the destination system (a loaded location carries planet digit 0);
        /// a rejection must prove the trip was never invoked and the origin is still loaded.
        /// </summary>
        public static bool SafeResume(TravelRequest request, TravelResult result)
        {
            TravelResumeProof proof = result == null ? null : result.ResumeProof;
            if (request == null || proof == null || proof.Loaded == null || !Canonical(request.PortalHex) ||
                proof.ProcessId != request.ProcessId || proof.ProcessCreationTime != request.ProcessCreationTime ||
                proof.SessionToken != request.SessionToken || !proof.FreshStableLoadedState || !proof.NativeLoadedSystemVerified)
                return false;
            if (result.State == TravelState.Arrived)
                return proof.TransitionObserved && proof.Loaded.GalaxyIndex == request.GalaxyIndex &&
                    proof.Loaded.PortalHex == "0" + request.PortalHex.Substring(1);
            if (result.State == TravelState.RejectedBeforeInvocation)
                return proof.NativeInvocationNotConsumed && !proof.TransitionObserved && request.Origin != null &&
                    proof.SceneToken == request.SceneToken && proof.Loaded.GalaxyIndex == request.Origin.GalaxyIndex &&
                    proof.Loaded.PortalHex == request.Origin.PortalHex;
            return false;
        }

        /// <summary>
        /// Galaxy 0 is Euclid; the others are named by their 1-based number.
        /// </summary>
        private static string GalaxyLabel(int index)
        {
            if (index < 0 || index > 255) return null;
            return index == 0 ? "Euclid" : "Galaxy " + (index + 1);
        }

        private static bool Canonical(string portalHex)
        {
            TravelAddress address; string reason;
            return TravelAddress.TryParse(portalHex, out address, out reason) && address.Hex == portalHex;
        }

        private static bool Time(double seconds)
        {
            return !Double.IsNaN(seconds) && !Double.IsInfinity(seconds) && seconds >= 1;
        }
    }
}
