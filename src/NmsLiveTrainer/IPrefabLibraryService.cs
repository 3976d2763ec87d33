using System.Collections.Generic;

namespace NmsLiveTrainer
{
    /// <summary>
    /// One service behind the prefab library window. Every token a call returns is valid only
    /// until the step before it runs again: discovery, then base snapshot, then preview.
    /// </summary>
    public interface IPrefabLibraryService
    {
        bool Available { get; }
        bool SupportsLibraryCapture { get; }
        bool SupportsGuardedPlacement { get; }
        bool RecoveryRequired { get; }
        string AvailabilityStatus { get; }
        PrefabDiscovery InspectCharacters();
        PrefabBaseSnapshot InspectBases(string discoveryToken, string characterToken);
        PrefabCapturePreview PreviewCapture(string snapshotToken, string sourceBaseToken);
        PrefabCaptureResult Capture(PrefabCaptureRequest request);
        IList<PrefabLayoutInfo> ListLayouts();
        PrefabPlacementPreview PreviewPlacement(string snapshotToken, string layoutToken, string destinationBaseToken, string anchorToken);
        PrefabPlacementResult Place(PrefabPlacementRequest request);
    }
}
