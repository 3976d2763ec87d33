namespace NmsLiveTrainer
{
    /// <summary>
    /// Outcome of one base-theme apply. The committed and verified save is set and read under
    /// three names, which are one value. An unset outcome reads as Uncertain.
    /// </summary>
    public enum BaseThemeOutcome
    {
        Uncertain,
        RejectedWithoutWrite,
        OriginalPairRestored,
        PairedAndVerified,
        ColorOnlyChanged = PairedAndVerified,
        AppliedVerified = PairedAndVerified
    }
}
