/*
 * Builds the base-theming service, or an unavailable service whose status carries the reason setup
 * failed. CreateService finds the helper folder, the codec folder and the installed dotnet
 * executable, and checks the game executable and stock archive against pinned hashes. It then
 * builds a map from absolute path to hash for HelperClient and hands PreApplyGuard over as a
 * delegate, so the same checks can run again later. Any exception during setup becomes an
 * UnavailableThemeService, so callers always get a service object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using NmsLiveTrainer;
using PrefabPlacement;
namespace AccountUnlockTransactions {
    internal static class ThemeServiceFactory {
        internal static IBaseThemeService CreateService(string directory, string exactGamePath) {
            try {
                string root = Path.GetFullPath(directory);
                string helper = Path.Combine(root, "base-theme-helper");
                string codecRoot = LocateCodecRoot(root);
                string dotnet = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
                // A missing runtime returns before any game check and uses its own message, not
                // the catch-all one.
                if (!File.Exists(dotnet)) return new UnavailableThemeService("Theme my bases requires the installed .NET10 runtime and a matching local NomNom installation. Your other trainer tools remain available.");
                // First run of the game and archive check; PreApplyGuard runs it again with a
                // process check added.
                VerifyExactGame(exactGamePath);
                var pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Relative pin names become absolute under their folder. Dictionary.Add throws on
                // a duplicate path, and the catch turns that into an unavailable service.
                foreach (var pin in ThemeHashPins.HelperPins) pins.Add(Path.Combine(helper, pin.Key), pin.Value);
                foreach (var pin in ThemeHashPins.CodecPins) pins.Add(Path.Combine(codecRoot, pin.Key), pin.Value);
                // The runtime's pin is its hash at this moment, not a constant, so only later
                // changes to it can be detected.
                pins.Add(dotnet, FileSnapshotReader.Read(dotnet, 16777216).Hash);
                var runtime = new HelperClient(helper, codecRoot, dotnet, pins, true);
                string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HelloGames", "NMS");
                return new BaseThemeService(appData, Path.Combine(helper, "requests"), delegate { PreApplyGuard(exactGamePath); }, SteamThemeIdentityProvider.ReadFromSteamConfiguration(), runtime, SaveGateRegistry.GetGate(root));
            } catch (Exception ex) { return new UnavailableThemeService("Theme my bases needs the complete helper, .NET10 and the matching local NomNom install. " + ex.Message); }
        }
        /// <summary>
        /// Returns the first candidate folder holding both NomNom.dll and libNOM.io.dll. The order
        /// is the configured path from the settings file, then a sibling NomNom-Repaired\app, then
        /// two LocalApplicationData folders.
        /// </summary>
        private static string LocateCodecRoot(string packageRoot) {
            string settingsPath = Path.Combine(packageRoot, "companion-import-settings.json");
            var candidates = new List<string>();
            if (File.Exists(settingsPath)) {
                FileSnapshot file = FileSnapshotReader.Read(settingsPath, 1048576);
                // UTF8Encoding(false, true) throws on invalid bytes. A JSON root that is not an
                // object gives null and the setting is skipped.
                var parsed = new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(file.Bytes)) as Dictionary<string, object>;
                object configured;
                // Only a string value is taken; a value of any other type is ignored without
                // error.
                if (parsed != null && parsed.TryGetValue("NomNomAppPath", out configured) && configured is string) candidates.Add((string)configured);
            }
            candidates.Add(Path.GetFullPath(Path.Combine(packageRoot, "..", "NomNom-Repaired", "app")));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomNom", "current"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomNom"));
            // Empty or whitespace candidates are skipped. The chosen folder is checked for reparse
            // points before its full path is returned.
            foreach (string candidate in candidates) if (!String.IsNullOrWhiteSpace(candidate) && File.Exists(Path.Combine(candidate, "NomNom.dll")) && File.Exists(Path.Combine(candidate, "libNOM.io.dll"))) { FileSnapshotReader.RequireNoReparse(candidate); return Path.GetFullPath(candidate); }
            throw new FileNotFoundException("Locate NomNom once using the companion tools. Its locally installed save libraries are reused; NomNom itself stays closed during the save edit.");
        }
        /// <summary>
        /// Throws while any process named NMS or NomNom is running, then repeats the full
        /// executable and archive check.
        /// </summary>
        private static void PreApplyGuard(string exactGamePath) {
            foreach (string name in new[] { "NMS", "NomNom" }) {
                Process[] processes = Process.GetProcessesByName(name);
                // Process objects are disposed in finally, so they are released even when the
                // throw fires.
                try { if (processes.Length != 0) throw new InvalidOperationException("Save and close No Man's Sky and NomNom before theming bases. Keep Steam open; calrafen Sky can remain open."); }
                finally { foreach (Process process in processes) process.Dispose(); }
            }
            VerifyExactGame(exactGamePath);
        }
        private static void VerifyExactGame(string path) {
            FileSnapshotReader.RequireNoReparse(path);
            var info = new FileInfo(path);
            // The file must be named NMS.exe and be between 1024 bytes and 1 GiB long.
            if (!info.Exists || !String.Equals(info.Name, "NMS.exe", StringComparison.OrdinalIgnoreCase) || info.Length < 1024L || info.Length > (1L << 30)) throw new InvalidDataException("The configured game executable is unavailable for the exact color-schema check.");
            long length = info.Length;
            DateTime created = info.CreationTimeUtc, modified = info.LastWriteTimeUtc;
            string sha;
            // Lowercase hex without dashes, so it matches the format of the pinned constant.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var digest = SHA256.Create()) sha = BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            FileSnapshotReader.RequireNoReparse(path);
            var after = new FileInfo(path);
            // Length and timestamps taken before hashing are compared afterwards, so a file
            // replaced while it was being hashed fails the check.
            if (after.Length != length || after.CreationTimeUtc != created || after.LastWriteTimeUtc != modified || sha != ThemeHashPins.ExactGameSha256) throw new InvalidDataException("The game build changed. This saved color encoding must be rechecked before theming bases.");
            // 6119936 is the expected archive length. The returned fingerprint is discarded; only
            // the checks inside, which throw on failure, matter here.
            new ThemeArchiveGuard(ThemeHashPins.ExactStockArchiveSha256, 6119936L).ComputeFingerprint(path);
        }
        /// <summary>
        /// Reports every capability as false and throws its setup message from every operation.
        /// </summary>
        private sealed class UnavailableThemeService : IBaseThemeService {
            private readonly string message;
            internal UnavailableThemeService(string message) { this.message = message; }
            public bool Available { get { return false; } }
            public bool SupportsGuardedSaveTransaction { get { return false; } }
            public bool RecoveryRequired { get { return false; } }
            public string AvailabilityStatus { get { return message; } }
            public BaseThemeDiscovery InspectCharacters() { throw new InvalidOperationException(message); }
            public BaseThemePreview Preview(string directory, string character, string previewToken) { throw new InvalidOperationException(message); }
            public BaseThemeResult Apply(BaseThemeRequest request) { throw new InvalidOperationException(message); }
        }
    }
}
