/*
 * Runs one snapshot-preparation request by starting a pinned Python worker and answering its guard
 * challenges over line-delimited JSON on stdin and stdout. Before the start, SnapshotPreparer
 * checks the request token, the specification hash, the pinned runtime files and the held lease.
 * Each PreparationGuardChallenge is matched against the durable intent file and the specification,
 * recorded through the IStateRecorder, re-verified, and answered with a PreparationGuardReply.
 * After the worker exits, its result, the receipt and the baseline are re-read by hash and checked
 * field by field. Once a worker has started, any failure makes the instance refuse every later
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PrefabPlacement;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// Result record of PrepareSnapshot; on any failure only RequestId, Message and Uncertain are
    /// set, the hashes stay null and CompleteAccountSnapshotVerified stays false.
    /// </summary>
    internal sealed class PreparationOutcome
    {
        internal string RequestId;
        internal string PreparationIntentSha256;
        internal string ReceiptSha256;
        internal string BaselineSha256;
        internal string Message;
        internal bool CompleteAccountSnapshotVerified;
        /// <summary>
        /// True only when the failure came after the worker process was started; the message then
        /// says that no retry or lease clear happens.
        /// </summary>
        internal bool Uncertain;
        internal bool SourceSaveWritesAttempted;
    }

    /// <summary>
    /// The uncertain field is never reset, so after a started worker fails, a new instance is the
    /// only way to run another preparation.
    /// </summary>
    internal sealed class SnapshotPreparer
    {
        private readonly string python;
        private readonly ReleasePolicy policy;
        private readonly IDictionary<string, string> pins;
        private readonly SaveGate gate;
        private bool uncertain;
        /// <summary>
        /// These caps apply both to each worker response line and to every hashed file; response
        /// lines are also held to 65536 characters in the read loop.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1 * 1024 * 1024, RecursionLimit = 128 };
        internal SnapshotPreparer(ReleasePolicy policy, SaveGate gate)
        {
            this.python = policy.PythonExecutable;
            this.policy = policy;
            // RuntimePins returns a copy taken at construction, or an empty map if the release was
            // unavailable then; with an empty map VerifyRuntime throws on its first required path.
            this.pins = policy.RuntimePins;
            this.gate = gate;
        }
        internal bool Available { get { return this.policy.ReleaseAvailable; } }
        internal PreparationOutcome PrepareSnapshot(string request, string specificationSha256, IStateRecorder recorder)
        {
            // Returns before any validation or process start, so Uncertain stays false and the
            // instance stays usable.
            if (!this.Available)
                return new PreparationOutcome { RequestId = request, Message = "Production snapshot preparation is disabled before source queries." };
            // Decides Uncertain in the outer catch: failures before Process.Start do not poison
            // the instance, failures after it do.
            bool started = false;
            try
            {
                // Both values must be lowercase hex of exact length (32 and 64 characters); for
                // example, a token with an uppercase "A" is refused here.
                if (this.uncertain || recorder == null || !Regex.IsMatch(request ?? "", "^[a-f0-9]{32}$")
                    || !Regex.IsMatch(specificationSha256 ?? "", "^[a-f0-9]{64}$"))
                    throw new InvalidDataException("One current bound preparation required.");
                this.VerifyRuntime();
                string specificationPath = this.policy.SpecificationPath(request, true);
                this.policy.ValidateSpecificationFile(specificationPath, request, true);
                // The specification is only read if its SHA-256 equals the caller's hash, so the
                // whole run is bound to that exact content.
                Dictionary<string, object> specification = this.ReadHashedJson(specificationPath, specificationSha256);
                this.policy.ValidatePairRequest(specification);
                this.ValidateLease(specification, request);
                string script = Path.Combine(this.policy.WorkerDirectory, "production_pair_worker.py");
                // Only the pycache prefix and script path go through Quote; the request and hash
                // are passed bare because the regex above allows only hex. -B disables bytecode
                // writes beside the sources, and the prefix points at a fresh per-request path.
                ProcessStartInfo start = new ProcessStartInfo(this.python, "-B -X " + Quote("pycache_prefix=" + this.policy.CreateBytecodeCachePath(request))
                    + " " + Quote(script) + " prepare " + request + " " + specificationSha256);
                start.UseShellExecute = false; start.CreateNoWindow = true; start.WorkingDirectory = this.policy.WorkerDirectory;
                start.RedirectStandardInput = true; start.RedirectStandardOutput = true; start.RedirectStandardError = true;
                // RoamingDirectory has already confirmed that the inherited APPDATA names the same
                // folder; the fixture variable is stripped so the worker cannot inherit it.
                start.EnvironmentVariables["APPDATA"] = this.policy.RoamingDirectory;
                start.EnvironmentVariables.Remove("PREFAB_PAIR_PATH_FIXTURE");
                start.EnvironmentVariables["PREFAB_PAIR_RELEASE_BINDING_SHA256"] = this.policy.ReleaseBindingSha256;
                using (Process process = Process.Start(start))
                {
                    if (process == null) throw new IOException("Preparation worker did not start.");
                    started = true;
                    // Standard error is drained in the background while stdout is read line by
                    // line; its text is appended to the final error only if it has already
                    // finished.
                    Task<string> errorTask = process.StandardError.ReadToEndAsync();
                    string approvedIntent = null;
                    int completed = 0;
                    HashSet<string> seenChallenges = new HashSet<string>();
                    Dictionary<string, object> result = null;
                    try
                    {
                    // At most 2048 messages are handled; if the cap is hit without a
                    // PreparationResult, result stays null and the exit check below throws.
                    for (int messages = 0; messages < 2048; messages++)
                    {
                        Task<string> output = process.StandardOutput.ReadLineAsync();
                        // Each line must arrive within 15 seconds; a timeout throws, which kills
                        // the worker and marks the instance uncertain.
                        if (!output.Wait(15000)) throw new IOException("Preparation timed out; retain lease and do not retry.");
                        string line = output.Result;
                        // A null line means stdout closed; the loop ends and the exit checks
                        // decide the outcome.
                        if (line == null) break;
                        if (line.Length < 1 || line.Length > 65536) throw new InvalidDataException("Unbounded preparation response.");
                        Dictionary<string, object> response = Object(this.json.DeserializeObject(line));
                        string kind = Required(response, "Kind");
                        if (kind == "WorkerFailure") throw new IOException(Required(response, "Error"));
                        if (kind == "PreparationResult") { result = response; break; }
                        if (kind != "PreparationGuardChallenge" || Required(response, "RequestId") != request
                            || Required(response, "Guard") != "ClosedOwnerFamily" || Required(response, "Phase") != "SnapshotPreparation")
                            throw new InvalidDataException("Unexpected preparation guard kind/phase.");
                        ReleasePolicy.EnsureExactPath(Required(response, "Path"), Required(specification, "AccountDirectory"));
                        string intent = Required(response, "PreparationIntentSha256");
                        string challenge = Required(response, "ChallengeId");
                        // Challenge ids must be unique across the run and the intent must match
                        // the first one; a second challenge carrying a different intent hash
                        // throws.
                        if (!Regex.IsMatch(intent, "^[a-f0-9]{64}$") || !Regex.IsMatch(challenge, "^[a-f0-9]{32}$")
                            || !seenChallenges.Add(challenge) || (approvedIntent != null && approvedIntent != intent))
                            throw new InvalidDataException("Changed/replayed preparation identity.");
                        approvedIntent = intent;
                        // The intent file is read by the hash the worker claims, then must name
                        // the same request, specification hash and identical specification
                        // content.
                        Dictionary<string, object> durableIntent = this.ReadHashedJson(Path.Combine(this.policy.SupportPath(request), "preparation-intent.json"), intent);
                        if (Required(durableIntent, "RequestId") != request || Required(durableIntent, "SpecificationSha256") != specificationSha256
                            || Required(durableIntent, "Outcome") != "preparation-intent" || !this.Equal(durableIntent["Specification"], specification)
                            || !this.Equal(response["Binding"], specification))
                            throw new InvalidDataException("Preparation facts differ from exact durable specification.");

                        // Guard failures are not thrown: they are sent back as Approved false with
                        // the message cut to 1024 characters, and completed is not incremented.
                        // RecordVerified runs before the re-checks, so a challenge can be recorded
                        // and then refused.
                        bool approved = false; string guardError = null;
                        try { recorder.RecordVerified(new ChallengeRecord { RequestId = request, IntentSha256 = intent, ChallengeId = challenge, Phase = "SnapshotPreparation", Path = Required(response, "Path"), Binding = Object(response["Binding"]) }); this.VerifyRuntime(); this.ReadHashedJson(specificationPath, specificationSha256); this.ValidateLease(specification, request); approved = true; completed++; }
                        catch (Exception guardException) { guardError = guardException.Message.Length > 1024 ? guardException.Message.Substring(0, 1024) : guardException.Message; }
                        Dictionary<string, object> approval = new Dictionary<string, object> { { "Kind", "PreparationGuardReply" }, { "Approved", approved }, { "Error", guardError } };
                        // The reply carries the same six fields copied from the challenge.
                        foreach (string field in new[] { "RequestId", "PreparationIntentSha256", "ChallengeId", "Guard", "Phase", "Path" }) approval.Add(field, response[field]);
                        process.StandardInput.WriteLine(this.json.Serialize(approval)); process.StandardInput.Flush();
                    }
                    // Closing stdin tells the worker no further replies will come before waiting
                    // for it to exit.
                    process.StandardInput.Close();
                    // Success needs exit code 0 within 15 seconds, a result message and at least
                    // one approved challenge.
                    if (!process.WaitForExit(15000) || process.ExitCode != 0 || result == null || completed == 0 || approvedIntent == null)
                        throw new IOException("Preparation has no approved durable completion. " + (errorTask.IsCompleted ? errorTask.Result : ""));
                    // The result must name the same request and approved intent and report zero
                    // source save writes.
                    if (Required(result, "RequestId") != request || Required(result, "PreparationIntentSha256") != approvedIntent
                        || Required(result, "Outcome") != "CompleteAccountSnapshotVerified" || Int(result, "SourceSaveWrites") != 0)
                        throw new InvalidDataException("Unbound preparation result.");
                    string receiptPath = Path.Combine(this.policy.SupportPath(request), "preparation-receipt.json");
                    ReleasePolicy.EnsureExactPath(Required(result, "ReceiptPath"), receiptPath);
                    string receiptSha256 = Required(result, "ReceiptSha256");
                    Dictionary<string, object> receipt = this.ReadHashedJson(receiptPath, receiptSha256);
                    string baseline = Required(result, "BaselineSha256");
                    this.ReadHashedJson(Path.Combine(this.policy.SupportPath(request), "backup", "baseline.json"), baseline);
                    // The three Verified flags must be present booleans and false; Bool throws if
                    // one is absent.
                    if (Int(receipt, "SchemaVersion") != 2 || Required(receipt, "PairTransactionNamespace") != ReleasePolicy.Namespace || Required(receipt, "RequestId") != request
                        || Required(receipt, "PreparationIntentSha256") != approvedIntent || Required(receipt, "SpecificationSha256") != specificationSha256
                        || Required(receipt, "Outcome") != "CompleteAccountSnapshotVerified" || Required(receipt, "BaselineSha256") != baseline
                        || Int(receipt, "SourceSaveWrites") != 0 || !this.Equal(receipt["Binding"], specification)
                        || Bool(receipt, "NativeSocketGraphVerified") || Bool(receipt, "NativeReloadVerified") || Bool(receipt, "PoweredGameplayVerified"))
                        throw new InvalidDataException("Preparation receipt does not prove exact read/copy operation.");
                    // Everything is re-verified after the worker finished, so a runtime,
                    // specification, lease or intent change during the run fails the outcome.
                    this.VerifyRuntime();
                    this.ReadHashedJson(specificationPath, specificationSha256);
                    this.ValidateLease(specification, request);
                    this.ReadHashedJson(Path.Combine(this.policy.SupportPath(request), "preparation-intent.json"), approvedIntent);
                    return new PreparationOutcome { RequestId = request, PreparationIntentSha256 = approvedIntent, ReceiptSha256 = receiptSha256,
                        BaselineSha256 = baseline, CompleteAccountSnapshotVerified = true, SourceSaveWritesAttempted = false,
                        Message = "Complete account copied; source save files were not written. Common lease remains held for final pair operation." };
                    }
                    catch { try { if (!process.HasExited) { process.Kill(); process.WaitForExit(15000); } } catch { } throw; }
                }
            }
            catch (Exception exception) { if (started) this.uncertain = true; return new PreparationOutcome { RequestId = request, Message = exception.Message + " No automatic retry or lease clear.", Uncertain = started }; }
        }
        /// <summary>
        /// The gate's marker path must equal both the policy's marker path and the specification's
        /// ExternalLeasePath. The marker must hash to ExternalLeaseSha256, belong to a prefab-paste
        /// operation for this request, and point at the Operations root.
        /// </summary>
        private void ValidateLease(Dictionary<string, object> specification, string request)
        {
            if (this.gate == null) throw new InvalidDataException("Common held lease required.");
            ReleasePolicy.EnsureExactPath(this.gate.MarkerPath, this.policy.MarkerPath);
            ReleasePolicy.EnsureExactPath(Required(specification, "ExternalLeasePath"), this.gate.MarkerPath);
            Dictionary<string, object> marker = this.ReadHashedJson(this.gate.MarkerPath, Required(specification, "ExternalLeaseSha256"));
            if (Required(marker, "Operation") != "prefab-paste" || Required(marker, "RequestId") != request)
                throw new InvalidDataException("Another lease owns this preparation.");
            ReleasePolicy.EnsureExactPath(Required(marker, "PairRequestRoot"), this.policy.Operations);
        }
        /// <summary>
        /// Requires pins for the interpreter and four worker scripts, matched case-insensitively by
        /// full path, then rehashes every pinned file with a 16 MiB cap, below the 64 MiB cap
        /// ReleasePolicy uses.
        /// </summary>
        private void VerifyRuntime()
        {
            foreach (string required in new[] { python,
                Path.Combine(this.policy.WorkerDirectory, "production_pair_worker.py"), Path.Combine(this.policy.WorkerDirectory, "production_transaction_protocol.py"),
                Path.Combine(this.policy.WorkerDirectory, "production_pair_core.py"), Path.Combine(this.policy.WorkerDirectory, "production_path_policy.py") })
                if (!this.pins.ContainsKey(required)) throw new InvalidDataException("Exact preparation runtime pins required.");
            foreach (KeyValuePair<string, string> item in this.pins) ReleasePolicy.VerifyRuntimeFile(item.Key, item.Value, 16 * 1024 * 1024);
        }
        /// <summary>
        /// Reads at most 1 MiB, compares the SHA-256 by exact string equality, decodes strictly as
        /// UTF-8 (invalid bytes throw) and requires a top-level JSON object.
        /// </summary>
        private Dictionary<string, object> ReadHashedJson(string path, string hash)
        {
            if (!Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Exact file hash required.");
            SaveGate.ValidatePathChain(path);
            byte[] bytes;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) bytes = SaveGate.ReadBoundedMarker(stream, 1024 * 1024);
            if (SaveGate.ComputeSha256(bytes) != hash) throw new InvalidDataException("Preparation file changed.");
            return Object(this.json.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)));
        }
        private static Dictionary<string, object> Object(object value)
        {
            Dictionary<string, object> result = value as Dictionary<string, object>; if (result == null) throw new InvalidDataException("JSON object required."); return result;
        }
        /// <summary>
        /// Objects must have the same key count, and each key must map to an equal value, in any
        /// order. Arrays compare element by element in order, and leaves by their serialized JSON
        /// text, so the number 2 and the string "2" differ.
        /// </summary>
        private bool Equal(object left, object right)
        {
            Dictionary<string, object> a = left as Dictionary<string, object>, b = right as Dictionary<string, object>; object other;
            if (a != null || b != null)
            {
                if (a == null || b == null || a.Count != b.Count) return false;
                foreach (KeyValuePair<string, object> item in a) if (!b.TryGetValue(item.Key, out other) || !this.Equal(item.Value, other)) return false;
                return true;
            }
            object[] la = left as object[], lb = right as object[];
            if (la != null || lb != null)
            {
                if (la == null || lb == null || la.Length != lb.Length) return false;
                for (int index = 0; index < la.Length; index++) if (!this.Equal(la[index], lb[index])) return false;
                return true;
            }
            return this.json.Serialize(left) == this.json.Serialize(right);
        }
        /// <summary>
        /// Accepts only a non-empty string; a number, null or empty value throws.
        /// </summary>
        private static string Required(Dictionary<string, object> data, string key)
        {
            object value; if (!data.TryGetValue(key, out value) || !(value is string) || ((string)value).Length == 0) throw new InvalidDataException("Missing " + key); return (string)value;
        }
        /// <summary>
        /// Accepts only a boxed int of zero or more; a fractional or out-of-range number fails the
        /// type test.
        /// </summary>
        private static int Int(Dictionary<string, object> data, string key)
        {
            object value; if (!data.TryGetValue(key, out value) || !(value is int) || Convert.ToInt32(value) < 0) throw new InvalidDataException("Invalid count " + key); return (int)value;
        }
        private static bool Bool(Dictionary<string, object> data, string key) { object value; if (!data.TryGetValue(key, out value) || !(value is bool)) throw new InvalidDataException("Missing flag " + key); return (bool)value; }
        /// <summary>
        /// Refuses embedded double quotes because the argument string has no escaping.
        /// </summary>
        private static string Quote(string value) { if (value.Contains("\"")) throw new InvalidDataException("Quoted path unsupported."); return "\"" + value + "\""; }
    }
}
