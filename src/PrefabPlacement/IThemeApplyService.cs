using AccountUnlockTransactions;
using NmsLiveTrainer;

namespace PrefabPlacement
{
    /// <summary>
    /// The copied-save helper behind base theming. Each call works on a copy of one save pair in
    /// its own request folder and never on the live saves.
    /// </summary>
    internal interface IThemeApplyService
    {
        bool Available { get; }

        SaveInspection Prepare(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata);

        ColorOnlyPlan PrepareWithIdentity(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author);

        StagedPairReceipt ApplyWithIdentity(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author, ColorOnlyPlan preview);
    }
}
