using System.Collections.Generic;

namespace NmsLiveTrainer
{
    public interface ICompanionSaveInstaller
    {
        IList<CompanionSaveTarget> FindSaves();
        CompanionInstallResult Add(CompanionSaveTarget target, GeneratedCompanion companion);
    }

    /// <summary>
    /// An installer that can pick the character's newest save by itself. FindLatestSave throws
    /// CompanionSaveSelectionRequiredException when the player must choose the character.
    /// </summary>
    public interface ICompanionAutomaticSaveInstaller : ICompanionSaveInstaller
    {
        CompanionSaveTarget FindLatestSave();
    }
}
