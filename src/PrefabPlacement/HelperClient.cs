/*
 * Runs an external helper assembly under a given dotnet runtime and exchanges JSON request and
 * result files with it in a requests directory. Prepare, PrepareWithIdentity and ApplyWithIdentity
 * each build a request holding a command and the expected file hashes. Execute writes that
 * request, checks the pinned file hashes, runs the helper for up to two minutes, then validates
 * the reply's id, success flag, exit code and data file name. PrepareWithIdentity and
 * ApplyWithIdentity also require the reply to match the author evidence. The Str, Bool and Int
 * readers throw InvalidDataException on a missing or wrongly typed field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;
using NmsLiveTrainer;

namespace PrefabPlacement
{
    internal sealed class HelperClient : IThemeApplyService
    {
        private readonly string helperDirectory;
        private readonly string nomNomDirectory;
        private readonly string dotnet;
        /// <summary>
        /// Maps file path to expected hash, with case-insensitive keys; the constructor copies it
        /// into a new dictionary, so later changes to the caller's dictionary do not reach it.
        /// </summary>
        private readonly IDictionary<string, string> pins;
        private readonly bool reviewedHelperEnabled;
        /// <summary>
        /// 16 MiB matches the cap used when reading the result file in Execute.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 128 };
        /// <summary>
        /// Paths are made absolute so the keys that Pins builds with Path.Combine have the same
        /// form as the pin entries.
        /// </summary>
        internal HelperClient(string helper, string nomNom, string runtime, IDictionary<string, string> releasePins, bool helperEnabled)
        { helperDirectory = Path.GetFullPath(helper); nomNomDirectory = Path.GetFullPath(nomNom); dotnet = Path.GetFullPath(runtime); pins = new Dictionary<string, string>(releasePins, StringComparer.OrdinalIgnoreCase); reviewedHelperEnabled = helperEnabled; }
        /// <summary>
        /// Every pinned file is hashed on each call; at least five pins are needed, and any
        /// exception from Pins yields false.
        /// </summary>
        public bool Available { get { if (!reviewedHelperEnabled || pins.Count < 5) return false; try { Pins(); return true; } catch { return false; } } }
        public SaveInspection Prepare(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata)
        {
            var result = Execute(requestsDirectory, Request("inspect", directory, dataName, data, metadata, null, null));
            // An inspect reply must confirm the source snapshot is unchanged and live commit is
            // off, or nothing is returned.
            if (!Bool(result, "SourceSnapshotUnchanged") || Bool(result, "LiveCommitEnabled")) throw new InvalidDataException("The helper did not preserve the copied source.");
            // SaveName may be empty; Error is read only when the key is present, otherwise it is
            // null.
            return new SaveInspection { SaveSlot = Int(result, "SaveSlot"), SaveName = Str(result, "SaveName", true), SaveKind = Str(result, "SaveKind", false), ContextName = Str(result, "ContextName", false), Compatible = Bool(result, "Compatible"), Error = result.ContainsKey("Error") ? Str(result, "Error", false) : null };
        }
        public ColorOnlyPlan PrepareWithIdentity(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author)
        {
            var result = Execute(requestsDirectory, Request("theme-preview", directory, dataName, data, metadata, author, null));
            Author(result, author);
            // ExactPlan must be a JSON object; each count is limited to 0..100000 by Int.
            var plan = Object(result["ExactPlan"]);
            return new ColorOnlyPlan
            {
                PlanHash = Str(result, "PlanSha256", false), ExactPlan = plan,
                OwnedBases = Int(plan, "OwnedBases"), AffectedBases = Int(plan, "AffectedBases"),
                EligibleParts = Int(plan, "EligibleParts"), PartsNeedingChange = Int(plan, "PartsNeedingChange"),
                SkippedParts = Int(plan, "SkippedParts"), SkippedBases = Int(plan, "SkippedBases"),
                OwnedColorOnlyPlanVerified = Bool(result, "OwnedColorOnlyPlanVerified") && Bool(plan, "NonColourBitsPreserved") && Bool(plan, "GeometryMaterialMessageTimestampsPreserved"),
                SourceSnapshotUnchanged = Bool(result, "SourceSnapshotUnchanged")
            };
        }
        public StagedPairReceipt ApplyWithIdentity(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author, ColorOnlyPlan preview)
        {
            // Sends back the previewed plan and its hash so the helper stages that exact plan.
            var result = Execute(requestsDirectory, Request("theme-stage", directory, dataName, data, metadata, author, preview));
            Author(result, author);
            return new StagedPairReceipt
            {
                Directory = Str(result, "StagedDirectory", false), DataHash = Str(result, "StagedDataSha256", false), MetadataHash = Str(result, "StagedMetadataSha256", false), PlanHash = Str(result, "PlanSha256", false),
                WholeRootRoundtripPassed = Bool(result, "WholeRootRoundtripPassed"), UntouchedUtf8BytesPreserved = Bool(result, "UntouchedUtf8BytesPreserved"), FormatAndVersionPreserved = Bool(result, "FormatAndVersionPreserved"), MetadataLengthPreserved = Bool(result, "MetadataLengthPreserved"), SourceSnapshotUnchanged = Bool(result, "SourceSnapshotUnchanged"), VerifiedExactChanges = Bool(result, "VerifiedExactChanges")
            };
        }
        /// <summary>
        /// The data and metadata hashes go to the helper as expected values; author and plan fields
        /// are added only when supplied.
        /// </summary>
        private static Dictionary<string, object> Request(string command, string directory, string name, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author, ColorOnlyPlan preview)
        {
            var request = new Dictionary<string, object>
            {
                { "SchemaVersion", 1 }, { "Command", command }, { "SaveDirectory", directory }, { "DataFileName", name },
                { "ExpectedDataSha256", data.Hash }, { "ExpectedMetadataSha256", metadata.Hash }
            };
            if (author != null) { request.Add("AuthorUID", author.Uid); request.Add("PlatformToken", author.PlatformToken); request.Add("OwnerEvidenceToken", author.EvidenceToken); }
            if (preview != null) { request.Add("ExpectedPlanSha256", preview.PlanHash); request.Add("ExactPlan", preview.ExactPlan); }
            return request;
        }
        private void Author(Dictionary<string, object> result, SteamThemeIdentity identity)
        {
            // Throws on a null identity, a differing evidence token, a false host attestation
            // flag, or LiveWriteEnabled true.
            if (identity == null || Str(result, "OwnerEvidenceToken", false) != identity.EvidenceToken || !Bool(result, "IndependentOwnerAttestationPerformedByHost") || Bool(result, "LiveWriteEnabled")) throw new InvalidDataException("The helper receipt is not bound to the attested author evidence.");
        }
        private Dictionary<string, object> Execute(string requestsDirectory, Dictionary<string, object> request)
        {
            // Availability, including every pin hash, is checked again on each run.
            if (!Available) throw new InvalidOperationException("The dedicated theme helper/data are not enabled or their exact pins changed.");
            FileSnapshotReader.RequireOwnedDirectory(requestsDirectory, Path.Combine(helperDirectory, "requests"));
            FileSnapshotReader.RequireSafeDirectoryTree(requestsDirectory);
            // One fresh id names both files and must come back in the reply, so a leftover result
            // from another run is refused.
            string id = Guid.NewGuid().ToString("N"); request["RequestId"] = id; request["RequestDirectory"] = Path.GetFullPath(requestsDirectory);
            request["NomNomAppPath"] = nomNomDirectory;
            string requestPath = Path.Combine(requestsDirectory, "request-" + id + ".json");
            string resultPath = Path.Combine(requestsDirectory, "result-" + id + ".json");
            FileSnapshotReader.WriteUserFile(requestPath, FileSnapshotReader.Utf8NoBom(json.Serialize(request)));
            // Pins is checked again just before launch and again after the result is read, so a
            // pinned file that changes during the run rejects the reply.
            Pins();
            string helperAssembly = Path.Combine(helperDirectory, "calrafen.BaseThemeSaveHelper.dll");
            // Paths are quoted as separate arguments; the shell is bypassed and the helper runs
            // inside the requests directory.
            var startInfo = new ProcessStartInfo(dotnet, Quote(helperAssembly) + " " + Quote(requestPath) + " " + Quote(resultPath)) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = requestsDirectory };
            using (var process = Process.Start(startInfo))
            {
                // 120000 ms is two minutes; on timeout the process is killed and no result is
                // read.
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException("The copied-save check timed out. No live pair has been committed."); }
                var durable = FileSnapshotReader.ReadExistingFile(resultPath, 16 * 1024 * 1024);
                // This decoder throws on invalid UTF-8 instead of substituting characters.
                var result = Object(json.DeserializeObject(new UTF8Encoding(false, true).GetString(durable.Bytes)));
                Pins();
                // Order matters: the id is checked first, then Success, whose Error text becomes
                // the exception, and the exit code and file name only after that.
                if (Str(result, "RequestId", false) != id) throw new InvalidDataException("The helper returned a mismatched request.");
                if (!Bool(result, "Success")) throw new InvalidOperationException(Str(result, "Error", false));
                if (process.ExitCode != 0 || Str(result, "DataFileName", false) != Str(request, "DataFileName", false)) throw new InvalidDataException("The helper returned an unexpected save identity/outcome.");
                return result;
            }
        }
        private void Pins()
        {
            // All eight listed paths must be pinned, including the runtime, helper files and data
            // files.
            foreach (var item in new[] { dotnet, Path.Combine(helperDirectory, "calrafen.BaseThemeSaveHelper.dll"), Path.Combine(helperDirectory, "calrafen.BaseThemeSaveHelper.runtimeconfig.json"), Path.Combine(helperDirectory, "data", "definitions.json"), Path.Combine(helperDirectory, "data", "policy.json"), Path.Combine(nomNomDirectory, "libNOM.io.dll"), Path.Combine(nomNomDirectory, "libNOM.map.dll"), Path.Combine(nomNomDirectory, "download", "mapping.json") })
                if (!pins.ContainsKey(item)) throw new InvalidDataException("The theme helper release manifest is incomplete.");
            // Every pin is hashed, extra entries included, reading at most 64 MiB per file.
            foreach (var pin in pins) if (FileSnapshotReader.ReadExistingFile(pin.Key, 64 * 1024 * 1024).Hash != pin.Value) throw new InvalidDataException("A bound theme helper/codec resource changed.");
        }
        /// <summary>
        /// Rejects quote and control characters because the path is wrapped in quotes on the
        /// command line.
        /// </summary>
        private static string Quote(string path) { if (path.Contains("\"") || path.Any(char.IsControl)) throw new InvalidDataException("Malformed helper path."); return "\"" + path + "\""; }
        private static Dictionary<string, object> Object(object value)
        {
            var result = value as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException("Malformed helper object.");
            return result;
        }
        /// <summary>
        /// Strings are capped at 4096 characters; empty is allowed only when allowEmpty is true.
        /// </summary>
        private static string Str(Dictionary<string, object> value, string key, bool allowEmpty) { object raw; if (!value.TryGetValue(key, out raw) || !(raw is string) || ((string)raw).Length > 4096 || (!allowEmpty && string.IsNullOrEmpty((string)raw))) throw new InvalidDataException("Malformed helper string " + key + "."); return (string)raw; }
        private static bool Bool(Dictionary<string, object> value, string key) { object raw; if (!value.TryGetValue(key, out raw) || !(raw is bool)) throw new InvalidDataException("Malformed helper boolean " + key + "."); return (bool)raw; }
        /// <summary>
        /// Only values that deserialize as int are accepted, limited to 0..100000.
        /// </summary>
        private static int Int(Dictionary<string, object> value, string key) { object raw; if (!value.TryGetValue(key, out raw) || !(raw is int) || (int)raw < 0 || (int)raw > 100000) throw new InvalidDataException("Malformed helper count " + key + "."); return (int)raw; }
    }
}
