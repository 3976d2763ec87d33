/*
 * Holds one selectable save character: account, slot, name, latest version label, and whether it
 * is supported or blocked, with a reason.
 */
namespace NmsLiveTrainer
{
    public sealed class BaseThemeCharacter
    {
        public string Token { get; set; }

        public string AccountLabel { get; set; }

        public int SaveSlot { get; set; }

        public string Name { get; set; }

        public string LatestVersionLabel { get; set; }

        public bool SupportedLatestVersion { get; set; }

        public string BlockedReason { get; set; }

        /// <summary>
        /// Example: slot 2, name Ava and account Main give "Slot 2 · Ava · Main"; a null part
        /// appears as empty text.
        /// </summary>
        public override string ToString()
        {
            return "Slot " + SaveSlot + " · " + Name + " · " + AccountLabel;
        }
    }
}
