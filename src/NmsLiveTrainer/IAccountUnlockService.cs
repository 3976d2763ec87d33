using System.Collections.Generic;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Account-wide unlocks for Steam's active account: Inspect, then Preview the chosen ids, then
    /// Apply that preview.
    /// </summary>
    public interface IAccountUnlockService
    {
        AccountUnlockInspection Inspect();
        AccountUnlockPreview Preview(IList<string> selectedIds);
        ContentKitResult Apply(AccountUnlockPreview preview);
    }
}
