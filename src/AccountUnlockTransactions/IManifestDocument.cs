using System.Collections.Generic;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// The travel wire of the resident runtime: ReadTravelSnapshot reads the travel snapshot, SendTrip
    /// sends one trip and ReadTripResult reads a trip's result. ManifestHash is the release the
    /// replies must name.
    /// </summary>
    internal interface IManifestDocument
    {
        string ManifestHash { get; }
        Dictionary<string, object> ReadTravelSnapshot();
        Dictionary<string, object> SendTrip(Dictionary<string, object> body);
        Dictionary<string, object> ReadTripResult(string requestId);
    }
}
