/*
 * Decides whether the release is enabled and derives every fixed path from the application base
 * directory. ReleaseAvailable re-runs ValidateBinding on each read: release-binding.json in the
 * worker directory must hash to a compiled constant, pass VerifyBindingDocument, and pin each
 * listed runtime file, which is then rehashed. Only then are the resolved pins stored.
 * ReleaseBindingSha256, RuntimePins, RoamingDirectory and ValidatePairRequest consult
 * ReleaseAvailable first, so each access repeats these file checks. The static EnsureExactPath,
 * VerifyBindingDocument and VerifyRuntimeFile are shared with SnapshotPreparer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using PrefabPlacement;

namespace AccountUnlockTransactions
{
    internal sealed class ReleasePolicy
    {
        /// <summary>
        /// These three are compared with fields in specification, receipt and request documents;
        /// changing one invalidates every existing document.
        /// </summary>
        internal const string Namespace = "PrefabOwnedPlanetaryAppendV1";
        internal const string ProductionMode = "WindowsRoamingSteamOwnedV1";
        internal const string FixtureMode = "IsolatedProductionPolicyFixtureV1";
        /// <summary>
        /// Both must be 64 lowercase hex characters or ReleaseAvailable returns false before any
        /// file is read.
        /// </summary>
        internal const string ApprovedBindingSha256 = "38f3a2c9c25810b213b6e7c14f7b39bd7718eb949fa4f7e4c2261837e5da58e4";
        internal const string ApprovedHostPreparationSha256 = "dc04541f28bf436235a26a524ba4bbc1cfe5d06b745e800c85b232fd27c65dc0";
        /// <summary>
        /// Compared with the three freeze fields of the binding document.
        /// </summary>
        internal const string HelperFreeze = "d6a91fdfd59a39af6fb10eb0efb4df6cd3e373d7931b618bfa6481e7836f7a15";
        internal const string HooksFreeze = "315a9cfeea37ea58ab0276642f84356d4a314192647f1d1846b1fc7107ab8914";
        internal const string PortableFreeze = "503b570dd944086a573f92448baa77fc369126f700d5511a7db6c89ba03359d4";
        private readonly string app;
        /// <summary>
        /// Null until a successful ValidateBinding; keys are full paths compared
        /// case-insensitively.
        /// </summary>
        private IDictionary<string, string> runtimePins;
        internal ReleasePolicy()
        {
            // Every path this class builds is rooted here.
            this.app = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        }
        internal bool IsSyntheticFixture { get { return false; } }
        internal bool ReleaseAvailable
        {
            get
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(ApprovedBindingSha256, "^[a-f0-9]{64}$")
                    || !System.Text.RegularExpressions.Regex.IsMatch(ApprovedHostPreparationSha256, "^[a-f0-9]{64}$"))
                {
                    return false;
                }
                // Any exception from the binding checks becomes false, so the cause is not
                // surfaced.
                try { this.ValidateBinding(); return true; }
                catch { return false; }
            }
        }
        internal string PythonExecutable
        {
            get { return Path.Combine(this.app, "ship-runtime", "python", "python.exe"); }
        }
        internal string ReleaseBindingSha256
        {
            get
            {
                if (!this.ReleaseAvailable) throw new InvalidOperationException("Reviewed release binding is unavailable.");
                return ApprovedBindingSha256;
            }
        }
        internal IDictionary<string, string> RuntimePins
        {
            get
            {
                // Returns a fresh copy, so callers cannot change the stored pins.
                return this.ReleaseAvailable
                    ? new Dictionary<string, string>(this.runtimePins, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>();
            }
        }
        internal string WorkerDirectory { get { return Path.Combine(this.app, "prefab-pair-worker"); } }
        internal string Operations
        {
            get { return Path.Combine(this.app, "prefab-pair-requests", "operations"); }
        }
        internal string MarkerPath
        {
            get { return Path.Combine(this.app, "save-mutation", "pending-save-operation.json"); }
        }
        /// <summary>
        /// Pair requests must carry this exact mode string.
        /// </summary>
        internal string PathAuthorityMode { get { return ProductionMode; } }
        internal string RoamingDirectory
        {
            get
            {
                if (!this.ReleaseAvailable) throw new InvalidOperationException("Production roaming path resolution is disabled before review.");
                // A missing, relative or different APPDATA value throws rather than being used.
                string value = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                EnsureExactPath(Environment.GetEnvironmentVariable("APPDATA"), value);
                return Path.GetFullPath(value);
            }
        }
        internal string SpecificationPath(string request, bool preparation)
        {
            ValidateToken(request);
            // For a valid token and preparation true this gives
            // specifications\prepare-<token>.json under prefab-pair-requests.
            return Path.Combine(this.app, "prefab-pair-requests", "specifications", (preparation ? "prepare-" : "spec-") + request + ".json");
        }
        internal string SupportPath(string request)
        {
            ValidateToken(request);
            return Path.Combine(this.app, "prefab-pair-requests", "support", request);
        }
        internal string CreateBytecodeCachePath(string request)
        {
            // The path is not created here; an existing file or directory is refused rather than
            // reused or cleared.
            string value = Path.Combine(this.SupportPath(request), "unused-bytecode");
            SaveGate.ValidatePathChain(value);
            if (File.Exists(value) || Directory.Exists(value))
                throw new IOException("A bytecode cache path already exists; it is never adopted or cleared.");
            return value;
        }
        internal void ValidateSpecificationFile(string path, string request, bool preparation)
        {
            // The supplied path must equal the computed one before its directory chain is checked.
            EnsureExactPath(path, this.SpecificationPath(request, preparation));
            SaveGate.ValidatePathChain(path);
        }
        internal void ValidateReceiptFile(string path, string request)
        {
            // The receipt must sit at operations\<token>\receipt.json.
            EnsureExactPath(path, Path.Combine(this.Operations, request, "receipt.json"));
            SaveGate.ValidatePathChain(path);
        }
        internal void ValidatePairRequest(IDictionary<string, object> raw)
        {
            if (!this.ReleaseAvailable)
                throw new InvalidOperationException("No reviewed production path release is enabled.");
            // A missing SchemaVersion key throws KeyNotFoundException from the indexer rather than
            // InvalidDataException.
            if (!(raw["SchemaVersion"] is int) || (int)raw["SchemaVersion"] != 2
                || Required(raw, "PairTransactionNamespace") != Namespace
                || Required(raw, "PathAuthorityMode") != this.PathAuthorityMode)
                throw new InvalidDataException("Version/namespace/path authority mismatch.");
            string request = Required(raw, "RequestId"), author = Required(raw, "AuthorUID"), save = Required(raw, "SelectedSave");
            ValidateToken(request);
            // The author must be exactly 17 digits. The save pattern accepts save.hg and save2.hg
            // through save30.hg; save1.hg and save31.hg fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(author, "^[0-9]{17}$") || Required(raw, "PlatformToken") != "ST"
                || !System.Text.RegularExpressions.Regex.IsMatch(save, @"^save(?:[2-9]|[12][0-9]|30)?\.hg$"))
                throw new InvalidDataException("Current supported Steam character required.");
            // Each of the five paths in the request must resolve exactly to these policy-derived
            // locations; the account directory is built from the roaming folder and the author.
            Dictionary<string, string> expected = new Dictionary<string, string>
            {
                { "AccountDirectory", Path.Combine(this.RoamingDirectory, "HelloGames", "NMS", "st_" + author) },
                { "RequestRoot", this.Operations },
                { "BackupDirectory", Path.Combine(this.SupportPath(request), "backup") },
                { "StageDirectory", Path.Combine(this.SupportPath(request), "stage") },
                { "ExternalLeasePath", this.MarkerPath }
            };
            // All equality checks finish before any path-chain validation runs.
            foreach (var entry in expected) EnsureExactPath(Required(raw, entry.Key), entry.Value);
            foreach (var entry in expected) SaveGate.ValidatePathChain(entry.Value);
        }
        internal static void EnsureExactPath(string observed, string expected)
        {
            // Both sides are normalized and compared case-insensitively, so C:\App\.\x equals
            // c:\app\x; a relative expected value resolves against the current directory.
            if (string.IsNullOrEmpty(observed) || !Path.IsPathRooted(observed)
                || !string.Equals(Path.GetFullPath(observed), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unexpected exact prefab namespace path.");
        }
        private static void ValidateToken(string value)
        {
            if (!Regex.IsMatch(value ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException("Exact request token required.");
        }
        private static string Required(IDictionary<string, object> data, string key)
        {
            object value; if (!data.TryGetValue(key, out value) || !(value is string) || ((string)value).Length == 0)
                throw new InvalidDataException("Missing namespace field " + key); return (string)value;
        }
        /// <summary>
        /// Casts of the parsed JSON throw InvalidCastException if the document or RuntimeFiles is
        /// not an object; ReleaseAvailable turns that into false.
        /// </summary>
        private void ValidateBinding()
        {
            string bindingPath = Path.Combine(this.WorkerDirectory, "release-binding.json");
            SaveGate.ValidatePathChain(bindingPath);
            byte[] bindingBytes;
            using (FileStream stream = new FileStream(bindingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                bindingBytes = SaveGate.ReadBoundedMarker(stream, 1024 * 1024);
            if (SaveGate.ComputeSha256(bindingBytes) != ApprovedBindingSha256)
                throw new InvalidDataException("Exact release binding changed.");
            Dictionary<string, object> binding = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(bindingBytes));
            VerifyBindingDocument(binding, ApprovedHostPreparationSha256);
            Dictionary<string, object> runtime = (Dictionary<string, object>)binding["RuntimeFiles"];
            Dictionary<string, string> pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> dependency in runtime)
            {
                string relative = dependency.Key;
                // Keys such as prefab-pair-worker/production_pair_worker.py are normalized by
                // GetFullPath, so the required-list lookup below matches full paths.
                if (Path.IsPathRooted(relative) || relative.Contains("..") || relative.Contains(":"))
                    throw new InvalidDataException("Only exact app-relative dependency paths permitted.");
                string full = Path.GetFullPath(Path.Combine(this.app, relative));
                // The resolved path must sit strictly below the app directory, with a separator
                // after it, so a sibling folder sharing the prefix is refused.
                if (!full.StartsWith(this.app.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Release dependency escaped app.");
                string hash = dependency.Value as string;
                if (!Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$"))
                    throw new InvalidDataException("Exact dependency pin required.");
                // Add throws on a duplicate full path, for example two keys differing only in
                // case.
                pins.Add(full, hash);
            }
            foreach (string required in new[] { "prefab-pair-worker/production_pair_worker.py", "prefab-pair-worker/production_transaction_protocol.py",
                "prefab-pair-worker/production_pair_core.py", "prefab-pair-worker/production_path_policy.py",
                "ship-runtime/python/python.exe", "ship-runtime/python/python312.dll", "ship-runtime/python/python312._pth",
                "prefab-helper/helper/calrafen.PrefabLibraryCopiedHelper.dll" })
            {
                // All eight listed files must be pinned; extra pinned files are allowed and are
                // also rehashed.
                if (!pins.ContainsKey(Path.GetFullPath(Path.Combine(this.app, required))))
                    throw new InvalidDataException("Required final runtime dependency missing.");
            }
            // Every pinned file is rehashed with a 64 MiB cap, and the map is stored only if all
            // of them match.
            foreach (KeyValuePair<string, string> pin in pins) VerifyRuntimeFile(pin.Key, pin.Value, 64 * 1024 * 1024);
            this.runtimePins = pins;
        }
        internal static void VerifyBindingDocument(IDictionary<string, object> binding, string hostPreparationSha256)
        {
            // Schema version 1, the binding namespace, the three freeze hashes and the host
            // preparation hash must all match; missing keys throw KeyNotFoundException.
            if (!(binding["SchemaVersion"] is int) || (int)binding["SchemaVersion"] != 1 || Required(binding, "BindingNamespace") != "PrefabPlanetaryReleaseBindingV1"
                || Required(binding, "WiredHelperFreezeSha256") != HelperFreeze || Required(binding, "SharedHooksFreezeSha256") != HooksFreeze
                || Required(binding, "PortableAdapterFreezeSha256") != PortableFreeze
                || !System.Text.RegularExpressions.Regex.IsMatch(hostPreparationSha256 ?? "", "^[a-f0-9]{64}$")
                || Required(binding, "HostPreparationFreezeSha256") != hostPreparationSha256)
                throw new InvalidDataException("Reviewed helper/hooks/portable/host binding required.");
            // Each flag must be a boolean and false; true or missing fails.
            foreach (string complete in new[] { "NativeSocketGraphVerified", "NativeReloadVerified", "PoweredGameplayVerified" })
                if (!(binding[complete] is bool) || (bool)binding[complete]) throw new InvalidDataException("Runtime graph/reload/power remain unverified.");
            Dictionary<string, object> runtime = binding["RuntimeFiles"] as Dictionary<string, object>;
            if (runtime == null) throw new InvalidDataException("Final dependency pins required.");
            foreach (KeyValuePair<string, object> dependency in runtime)
            {
                if (Path.IsPathRooted(dependency.Key) || dependency.Key.Contains("..") || dependency.Key.Contains(":")
                    || !System.Text.RegularExpressions.Regex.IsMatch(dependency.Value as string ?? "", "^[a-f0-9]{64}$"))
                    throw new InvalidDataException("Exact app-relative dependency hashes required.");
            }
            // Here the required keys are matched as literal forward-slash strings in the document,
            // unlike the full-path check in ValidateBinding.
            foreach (string required in new[] { "prefab-pair-worker/production_pair_worker.py", "prefab-pair-worker/production_transaction_protocol.py",
                "prefab-pair-worker/production_pair_core.py", "prefab-pair-worker/production_path_policy.py",
                "ship-runtime/python/python.exe", "ship-runtime/python/python312.dll", "ship-runtime/python/python312._pth",
                "prefab-helper/helper/calrafen.PrefabLibraryCopiedHelper.dll" })
                if (!runtime.ContainsKey(required)) throw new InvalidDataException("Missing fixed release dependency.");
        }
        internal static void VerifyRuntimeFile(string path, string hash, int limit)
        {
            if (!Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Exact runtime pin required.");
            SaveGate.ValidatePathChain(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Length is checked before reading; an empty file is hashed as zero bytes without
                // calling ReadBoundedMarker.
                if (stream.Length > limit) throw new InvalidDataException("Runtime file exceeds bound.");
                byte[] bytes = stream.Length == 0L ? new byte[0] : SaveGate.ReadBoundedMarker(stream, limit);
                if (SaveGate.ComputeSha256(bytes) != hash) throw new InvalidDataException("Pinned runtime file changed.");
            }
        }
    }
}
