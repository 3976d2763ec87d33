namespace NmsLiveTrainer
{
    /// <summary>
    /// Outcome of one content-kit or account-unlock apply. The committers set the committed and
    /// verified pair as AppliedVerified; the services and windows read it as
    /// WrittenReadBackVerified, Committed and Success, which are the same value. An unset outcome
    /// reads as Uncertain.
    /// </summary>
    public enum ContentKitOutcome
    {
        Uncertain,
        RejectedWithoutWrite,
        OriginalPairRestored,
        AppliedVerified,
        WrittenReadBackVerified = AppliedVerified,
        Committed = AppliedVerified,
        Success = AppliedVerified
    }
}
