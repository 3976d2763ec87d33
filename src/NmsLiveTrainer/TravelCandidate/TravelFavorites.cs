using System.Collections.Generic;

namespace NmsLiveTrainer.TravelCandidate
{
    /// <summary>
    /// The destinations this release's native travel check has verified. The runtime lists only
    /// these, and the parser refuses any other entry.
    /// </summary>
    public static class TravelFavorites
    {
        public static IEnumerable<TravelDestination> Verified()
        {
            return new[]
            {
                new TravelDestination
                {
                    Name = "Verified destination", SystemName = "", PlanetName = "", GalaxyIndex = 0, GalaxyLabel = "Euclid",
                    PortalHex = "2205D058AC1D", Description = "The destination verified for system travel in this release."
                }
            };
        }
    }
}
