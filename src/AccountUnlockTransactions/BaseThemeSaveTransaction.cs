/*
 * Carries the two records passed between the theme helper and the base theme service: a color-only
 * plan returned by the preview step, and a receipt for a staged save pair. The service checks
 * every flag, count and hash before using either.
 */
namespace AccountUnlockTransactions {
    internal sealed class ColorOnlyPlan {
        internal string PlanHash;
        internal object ExactPlan;
        internal int OwnedBases;
        internal int AffectedBases;
        internal int EligibleParts;
        internal int PartsNeedingChange;
        internal int SkippedParts;
        internal int SkippedBases;
        internal bool OwnedColorOnlyPlanVerified;
        internal bool SourceSnapshotUnchanged;
    }

    /// <summary>
    /// The service accepts this receipt only when every flag is true, PlanHash equals the previewed
    /// plan's hash, and Directory is the request's "staged" folder.
    /// </summary>
    internal sealed class StagedPairReceipt {
        internal string Directory;
        internal string DataHash;
        internal string MetadataHash;
        internal string PlanHash;
        internal bool WholeRootRoundtripPassed;
        internal bool UntouchedUtf8BytesPreserved;
        internal bool FormatAndVersionPreserved;
        internal bool MetadataLengthPreserved;
        internal bool SourceSnapshotUnchanged;
        internal bool VerifiedExactChanges;
    }
}
