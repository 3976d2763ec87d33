using System.Collections.Generic;
using NmsLiveTrainer;
using PrefabPlacement;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// The pair worker reports a clean refusal as RejectedWithoutWriteVerified; the placement
    /// service reads it as RejectedWithoutWrite: both names are one outcome.
    /// </summary>
    internal enum PairWriteOutcome
    {
        AppliedPairVerified,
        OriginalPairRestoredVerified,
        RejectedWithoutWriteVerified,
        Uncertain,
        RejectedWithoutWrite = RejectedWithoutWriteVerified
    }

    /// <summary>
    /// Looks up the verified derived payload of a captured archive. False means the archive is not
    /// the supported one; a supported archive whose files changed throws.
    /// </summary>
    internal interface IIdentityProbe
    {
        bool TryLookup(string archiveFileSha256, out VerificationRecord record);
    }

    /// <summary>
    /// The pinned helper's inspection and planning commands, run on copies of a save pair.
    /// </summary>
    internal interface IThemeKitService
    {
        bool Available { get; }
        PrefabSaveInspection InspectCopiedSave(string workDirectory, string copiedSourceDirectory, string dataFileName, FileSnapshot data, FileSnapshot metadata);
        Dictionary<string, object> BuildPayload(string command, PrefabSaveInspection inspection, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity owner, string snapshotToken, int reviewedTotalBudget, Dictionary<string, object> options);
        ArchivedAppendResult ApplyPayload(string workDirectory, string sourceDirectory, string dataFileName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity owner, Dictionary<string, object> envelope, Dictionary<string, object> archive);
    }

    /// <summary>
    /// The pinned helper's staging and verification of a complete wired layout, on copies only.
    /// </summary>
    internal interface IThemeKitBridge
    {
        bool Available { get; }
        WiredAssemblyResult StageWiredAssembly(string workDirectory, string sourceDirectory, string dataFileName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity owner, Dictionary<string, object> envelope, string archiveJson, VerificationRecord review);
        WiredAssemblyResult VerifyWiredAssembly(string workDirectory, string sourceDirectory, string dataFileName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity owner, Dictionary<string, object> envelope, string archiveJson, VerificationRecord review, string stagedDataSha256, string stagedMetadataSha256);
    }

    /// <summary>
    /// Places one prepared layout into the live save pair under the shared save gate.
    /// </summary>
    internal interface IPrefabPlacementBackend
    {
        bool Available { get; }
        bool RecoveryRequired { get; }
        string AvailabilityStatus { get; }
        PrefabPlacementResult PlaceLayout(PrefabPlacementRequest request, CopiedPairContext prepared);
    }

    /// <summary>
    /// Runs the pair worker for one bound request, or re-reads its outcome without writing.
    /// </summary>
    internal interface ICharacterPlacementService
    {
        bool Available { get; }
        bool RecoveryRequired { get; }
        string AvailabilityStatus { get; }
        WriteReceipt Execute(AppendPlan request, IStateRecorder guard);
        WriteReceipt RecoverReadOnly(AppendPlan request, IStateRecorder guard);
    }

    /// <summary>
    /// Answers the worker's guard challenges. Each method throws to refuse the challenge.
    /// </summary>
    internal interface IStateRecorder
    {
        void RecordVerified(ChallengeRecord challenge);
        void RecordRestored(ChallengeRecord challenge);
    }
}
