/*
 * Read-only results for an inspection and a preview of account unlocks; their setters are
 * internal, so only this assembly fills them.
 */
namespace NmsLiveTrainer
{
    public sealed class AccountUnlockInspection
    {
        public string Label { get; internal set; }
        public int TitleCount { get; internal set; }
        public int AppearanceCount { get; internal set; }
    }

    public sealed class AccountUnlockPreview
    {
        public string Token { get; internal set; }
        public string Summary { get; internal set; }
        public int MissingCount { get; internal set; }
    }
}
