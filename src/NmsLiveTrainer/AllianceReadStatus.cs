namespace NmsLiveTrainer
{
    /// <summary>
    /// Outcome of one read of the game's alliance membership cache. Only CachedMatch grants
    /// member access.
    /// </summary>
    public enum AllianceReadStatus
    {
        CachedMatch,
        CachedAbsent,
        Unavailable
    }
}
