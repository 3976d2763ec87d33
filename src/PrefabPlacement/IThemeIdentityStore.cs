using NmsLiveTrainer;

namespace PrefabPlacement
{
    /// <summary>
    /// The active Steam account as Steam's own configuration on this machine names it.
    /// </summary>
    internal interface IThemeIdentityStore
    {
        SteamThemeIdentity GetIdentity();

        /// <summary>
        /// Re-asserts that the active account is still the expected one, e.g. the owner read at
        /// inspection; throws when Steam now names another account or none.
        /// </summary>
        void RequireIdentity(SteamThemeIdentity expected);
    }
}
