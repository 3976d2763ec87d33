/*
 * Builds the destination side of prefab placement behind a lazy wrapper.
 * CreatePrefabLibraryService returns at once, and CreateDestination runs only when the wrapper
 * first needs a destination. In order, CreateDestination checks the release binding, confirms the
 * game and editor processes are closed and the executable matches its pin, finds the app libraries
 * and the runtime, builds the path-to-digest pin map, and shares one save gate among the placement
 * parts. Most failed checks throw before the helper client is constructed.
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
using PrefabTransport;

namespace AccountUnlockTransactions {
    /// <summary>
    /// Exact Prefab One bridge. A captured package is preserved as it is; placement runs through the
    /// pinned helper and the save gate. Capture of a new package is rejected.
    /// </summary>
    internal static class PrefabPlacementBuilder {
        /// <summary>
        /// The helper path is made absolute once and reused by the reader, the verifier and the
        /// factory. gamePath is captured by the lambda and is not checked until the factory runs.
        /// </summary>
        internal static IPrefabLibraryService CreatePrefabLibraryService(string helperDirectory, string gamePath) { var helper = Path.GetFullPath(helperDirectory); return new LazyPrefabLibraryService(new PrefabLibraryReader(helper), new DerivedPayloadVerifier(helper), () => CreateDestination(helper, gamePath)); }
        private static IPrefabLibraryService CreateDestination(string helper, string gamePath) {
            var release = new ReleasePolicy();
            // Runs before the release availability check and before every game or file check.
            ReleasePolicy.EnsureExactPath(Path.Combine(helper, "prefab-pair-worker"), release.WorkerDirectory);
            if (!release.ReleaseAvailable) throw new InvalidOperationException("The exact reviewed prefab release binding is unavailable. No save was read or changed.");
            EnsureGameClosedAndVerified(gamePath);
            string helperBin = Path.Combine(helper, "prefab-helper", "helper");
            string packageRoot = Path.Combine(helper, "prefab-helper");
            string app = LocateNomNomApp(helper);
            string runtime = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
            if (!File.Exists(runtime)) throw new InvalidOperationException("Prefab placement requires the installed .NET10 runtime and the matching local NomNom save libraries. Your other trainer tools remain available.");
            // The runtime's digest comes from its current bytes and is pinned after the release's
            // runtime pins.
            var pins = BuildPinnedDependencies(helper, app, runtime, FileSnapshotReader.Read(runtime, 16777216).Hash, release.RuntimePins);
            var helperClient = new PrefabHelperClient(helperBin, packageRoot, app, runtime, release.PythonExecutable, pins, true);
            if (!helperClient.Available) throw new InvalidOperationException("The complete pinned prefab helper, portable runtime or matching local NomNom libraries are unavailable. No save was read or changed.");
            // The same gate instance goes to the preparer, the coordinator, the placement service
            // and the HeldOrRecoveryRequired callback below, so they all share its state.
            var gate = SaveGateRegistry.GetGate(helper);
            var preparer = new SnapshotPreparer(release, gate);
            var coordinator = new PrefabPairCoordinator(release, gate);
            var placement = new PrefabPlacementService(release, gate, preparer, coordinator, helperClient, Path.Combine(helperBin, "requests"), PrefabPins.HelperReviewSha256);
            // The game check is passed as a callback rather than as a result, so the wired service
            // can repeat it. The requests folder is the same one given to the placement service.
            return new WiredPrefabLibraryService(Path.Combine(release.RoamingDirectory, "HelloGames", "NMS"), Path.Combine(helperBin, "requests"), () => EnsureGameClosedAndVerified(gamePath), SteamThemeIdentityProvider.ReadFromSteamConfiguration(), helperClient, new PrefabLibraryReader(helper), new DerivedPayloadVerifier(helper), placement, () => gate.HeldOrRecoveryRequired, 10000, true);
        }
        /// <summary>
        /// Returns a map from absolute path to digest with case-insensitive keys, filled in this
        /// order: helper table entries under the helper directory, codec pins under the app
        /// directory, runtime pins as given, then the runtime executable itself. Only runtimePins
        /// is null-checked.
        /// </summary>
        internal static IDictionary<string, string> BuildPinnedDependencies(string helper, string app, string runtime, string runtimeHash, IDictionary<string, string> runtimePins) {
            if (runtimePins == null) throw new InvalidDataException("Complete runtime pins are required.");
            var pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pin in PrefabPins.HelperAndPlannerPins) AddPin(pins, Path.Combine(helper, pin.Key), pin.Value);
            foreach (var pin in ThemeHashPins.CodecPins) AddPin(pins, Path.Combine(app, pin.Key), pin.Value);
            foreach (var pin in runtimePins) AddPin(pins, pin.Key, pin.Value);
            AddPin(pins, runtime, runtimeHash); return pins;
        }
        private static void AddPin(IDictionary<string, string> pins, string path, string hash) {
            var full = Path.GetFullPath(path); var digest = PrefabDtoReader.ValidateHash(hash); string existing;
            // A repeated path is accepted only with an identical digest. Because keys ignore case,
            // C:\App\x.dll and c:\app\X.dll count as one path. The runtime entry added last throws
            // if a runtime pin already named that path with another hash.
            if (pins.TryGetValue(full, out existing)) { if (!string.Equals(existing, digest, StringComparison.Ordinal)) throw new InvalidDataException("Conflicting hashes for one canonical prefab dependency path."); return; }
            pins.Add(full, digest);
        }
        /// <summary>
        /// Returns the first candidate directory that holds both NomNom.dll and libNOM.io.dll.
        /// Candidates are tried in this order: a NomNomAppPath string from the helper's settings
        /// JSON, NomNom-Repaired\app beside the helper, then two folders under local application
        /// data.
        /// </summary>
        private static string LocateNomNomApp(string helper) {
            var candidates = new List<string>();
            string note = Path.Combine(helper, "companion-import-settings.json");
            FileSnapshot settingsFile;
            Dictionary<string, object> payload;
            object appPath;
            // Decoding throws on invalid UTF-8. JSON that is not an object yields a null payload,
            // and the settings candidate is then skipped.
            if (File.Exists(note)) { settingsFile = FileSnapshotReader.Read(note, 1048576); payload = new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(settingsFile.Bytes)) as Dictionary<string, object>;
                if (payload != null && payload.TryGetValue("NomNomAppPath", out appPath) && appPath is string) candidates.Add((string)appPath); }
            candidates.Add(Path.GetFullPath(Path.Combine(helper, "..", "NomNom-Repaired", "app")));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomNom", "current"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomNom"));
            foreach (var candidate in candidates) { if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(Path.Combine(candidate, "NomNom.dll"))
                    || !File.Exists(Path.Combine(candidate, "libNOM.io.dll"))) continue; FileSnapshotReader.ValidatePath(candidate); return Path.GetFullPath(candidate); }
            throw new InvalidOperationException("Locate the matching local NomNom installation once using the companion tools. Prefab placement reuses its installed save libraries; NomNom stays closed.");
        }
        /// <summary>
        /// Throws while any process named NMS or NomNom is running. It then requires gamePath to be
        /// an NMS.exe of 1024 bytes to 1 GiB (1073741824) whose SHA-256 equals the pinned game
        /// digest.
        /// </summary>
        private static void EnsureGameClosedAndVerified(string gamePath) {
            foreach (var name in new[] { "NMS", "NomNom" }) {
                var processes = Process.GetProcessesByName(name);
                try { if (processes.Length != 0) throw new InvalidOperationException("Save and close No Man's Sky and NomNom before checking or placing the prefab. Keep Steam and calrafen Sky open."); }
                finally { foreach (var process in processes) process.Dispose(); }
            }
            FileSnapshotReader.ValidatePath(gamePath);
            var before = new FileInfo(gamePath);
            if (!before.Exists || !string.Equals(before.Name, "NMS.exe", StringComparison.OrdinalIgnoreCase) || before.Length < 1024L || before.Length > 1073741824L) throw new InvalidDataException("The configured game executable is unavailable for the prefab build check.");
            // Size and timestamps are recorded before hashing, so a file replaced or rewritten
            // during the read fails the comparison after it.
            long length = before.Length; DateTime created = before.CreationTimeUtc; DateTime written = before.LastWriteTimeUtc;
            string hash;
            // The digest is written as lowercase hex without dashes so it can match the pinned
            // string.
            using (var stream = new FileStream(gamePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            FileSnapshotReader.ValidatePath(gamePath);
            var after = new FileInfo(gamePath);
            if (after.Length != length || after.CreationTimeUtc != created || after.LastWriteTimeUtc != written || hash != ThemeHashPins.ExactGameSha256) throw new InvalidDataException("The game build changed. Recheck the prefab schema before placement.");
            new ThemeArchiveGuard(ThemeHashPins.ExactStockArchiveSha256, 6119936L).ComputeFingerprint(gamePath);
        }
    }
}
