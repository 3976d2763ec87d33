using System.Collections.Generic;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// The travel wire of the resident runtime: GetManifest reads the travel snapshot, SetManifest
    /// sends one trip and LoadManifest reads a trip's result. ManifestHash is the release the
    /// replies must name.
    /// </summary>
    internal interface IManifestDocument
    {
        string ManifestHash { get; }
        Dictionary<string, object> GetManifest();
        Dictionary<string, object> SetManifest(Dictionary<string, object> body);
        Dictionary<string, object> LoadManifest(string requestId);
    }
}
