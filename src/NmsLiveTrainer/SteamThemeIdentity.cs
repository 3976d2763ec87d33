using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PrefabPlacement;

namespace NmsLiveTrainer
{
    /// <summary>
    /// One reading of the active Steam account. Uid is the SteamID64 that names the account's save
    /// folder st_&lt;Uid&gt;; PlatformToken is the game's platform token for Steam; EvidenceToken
    /// is fresh for each reading and is echoed by the helpers, tying their receipts to it.
    /// </summary>
    public sealed class SteamThemeIdentity
    {
        internal SteamThemeIdentity(string uid, string platformToken, string evidenceToken)
        {
            Uid = uid;
            PlatformToken = platformToken;
            EvidenceToken = evidenceToken;
        }

        public string Uid { get; }

        public string PlatformToken { get; }

        public string EvidenceToken { get; }
    }

    /// <summary>
    /// Creates the identity store and decides whether a save folder belongs to an identity. The
    /// save folder of an account is &lt;saves root&gt;\st_&lt;SteamID64&gt;.
    /// </summary>
    internal static class SteamThemeIdentityProvider
    {
        internal static IThemeIdentityStore ReadFromSteamConfiguration()
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            return new SteamConfigurationIdentityStore(windows ? null : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam", "registry.vdf"));
        }
        internal static IThemeIdentityStore Create() { return ReadFromSteamConfiguration(); }
        internal static IThemeIdentityStore CreateStore() { return ReadFromSteamConfiguration(); }

        /// <summary>
        /// True only when the folder's own name is exactly st_&lt;owner.Uid&gt; for a 17-digit
        /// Uid; the callers check that the folder lies under their saves root.
        /// </summary>
        internal static bool IsActiveAccountSave(SteamThemeIdentity owner, string saveDirectory)
        {
            if (owner == null || owner.Uid == null || !Regex.IsMatch(owner.Uid, "^[0-9]{17}$") || String.IsNullOrEmpty(saveDirectory))
                return false;
            string name = Path.GetFileName(Path.GetFullPath(saveDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return String.Equals(name, "st_" + owner.Uid, StringComparison.Ordinal);
        }
        internal static bool BelongsTo(SteamThemeIdentity owner, string saveDirectory) { return IsActiveAccountSave(owner, saveDirectory); }
        internal static bool Matches(SteamThemeIdentity owner, string saveDirectory) { return IsActiveAccountSave(owner, saveDirectory); }
        internal static bool OwnsSaveFolder(SteamThemeIdentity owner, string saveDirectory) { return IsActiveAccountSave(owner, saveDirectory); }
        internal static bool Verify(SteamThemeIdentity owner, string saveDirectory) { return IsActiveAccountSave(owner, saveDirectory); }
    }

    /// <summary>
    /// Reads Steam's ActiveUser, the 32-bit account id of the signed-in user, which Steam keeps
    /// non-zero only while it runs signed in: on Windows from the registry key
    /// HKCU\Software\Valve\Steam\ActiveProcess, elsewhere from Steam's registry.vdf. The
    /// SteamID64 is 76561197960265728 plus that id. Each call reads the configuration afresh.
    /// </summary>
    internal sealed class SteamConfigurationIdentityStore : IThemeIdentityStore
    {
        private const ulong SteamId64Base = 76561197960265728UL;
        private readonly string registryFile;

        /// <param name="registryFile">Steam's registry.vdf, or null to read the Windows registry.</param>
        internal SteamConfigurationIdentityStore(string registryFile)
        {
            this.registryFile = registryFile;
        }

        public SteamThemeIdentity GetIdentity()
        {
            uint account = registryFile == null ? ReadRegistry() : ReadRegistryFile(registryFile);
            if (account == 0)
                throw new InvalidOperationException("Steam reports no signed-in account. Open Steam and sign in, then try again.");
            return new SteamThemeIdentity((SteamId64Base + account).ToString(System.Globalization.CultureInfo.InvariantCulture), "ST", Guid.NewGuid().ToString("N"));
        }

        public void RequireIdentity(SteamThemeIdentity expected)
        {
            SteamThemeIdentity current = GetIdentity();
            if (expected == null || !String.Equals(expected.Uid, current.Uid, StringComparison.Ordinal) || !String.Equals(expected.PlatformToken, current.PlatformToken, StringComparison.Ordinal))
                throw new InvalidOperationException("The active Steam account changed. Inspect the saves again.");
        }

        private static uint ReadRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess"))
            {
                object value = key == null ? null : key.GetValue("ActiveUser");
                if (!(value is int))
                    throw new InvalidOperationException("Steam's active account was not found. Open Steam and sign in, then try again.");
                return unchecked((uint)(int)value);
            }
        }

        private static uint ReadRegistryFile(string path)
        {
            if (!File.Exists(path))
                throw new InvalidOperationException("Steam's configuration was not found. Open Steam and sign in, then try again.");
            string text = new UTF8Encoding(false, true).GetString(FileSnapshotReader.Read(path, 4194304).Bytes);
            MatchCollection found = Regex.Matches(text, "\"ActiveUser\"\\s+\"([0-9]{1,10})\"", RegexOptions.IgnoreCase);
            uint account;
            if (found.Count != 1 || !UInt32.TryParse(found[0].Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out account))
                throw new InvalidDataException("Steam's configuration does not name exactly one active account.");
            return account;
        }
    }
}
