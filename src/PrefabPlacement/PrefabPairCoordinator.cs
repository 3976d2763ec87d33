/*
 * Runs an external Python worker that appends objects and wires to a game save pair, and vets
 * every step it takes. Execute and RecoverReadOnly take a lock, then Run checks the runtime file
 * pins and the request (spec file and shared lease), starts the worker and reads its JSON lines.
 * Each guard challenge is checked, passed to the host's IStateRecorder and answered. The final
 * result must match the approved guards and a hashed durable receipt. Once the worker has started,
 * any failure sets a sticky uncertain flag, and Execute refuses all later work while it is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;

namespace PrefabPlacement
{
    /// <summary>
    /// Every public entry point locks on sync, so worker runs, the uncertain flag and pendingRoots
    /// are never touched by two callers at once.
    /// </summary>
    internal sealed class PrefabPairCoordinator : ICharacterPlacementService
    {
        private readonly string python;
        private readonly string workerRoot;
        /// <summary>
        /// Maps each runtime file path to the expected value that Preflight hands to
        /// ReleasePolicy.VerifyRuntimeFile.
        /// </summary>
        private readonly IDictionary<string, string> pins;
        private readonly ReleasePolicy pathPolicy;
        private readonly SaveGate sharedGate;
        /// <summary>
        /// Sticky: it is set when an outcome cannot be confirmed, and nothing in this class clears
        /// it.
        /// </summary>
        private bool uncertain;
        private readonly object sync = new object();
        /// <summary>
        /// JSON text is capped at 1 MiB (1048576) and nesting at 128 levels for the spec, the
        /// lease, the intent, the receipt and each worker line.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 128 };
        /// <summary>
        /// Request roots seen by Run, compared case-insensitively as Windows paths are;
        /// RecoveryRequired looks for a pending marker only under these roots.
        /// </summary>
        private readonly HashSet<string> pendingRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The gate may be null; RecoveryRequired then skips it, but ValidateRequest rejects every
        /// request.
        /// </summary>
        internal PrefabPairCoordinator(ReleasePolicy policy, SaveGate gate) { python = policy.PythonExecutable; pathPolicy = policy; workerRoot = policy.WorkerDirectory; pins = policy.RuntimePins; sharedGate = gate; }
        public bool Available { get { return pathPolicy.ReleaseAvailable; } }
        public string AvailabilityStatus { get { return Available ? "Reviewed experimental owned planetary save append; close the game before choosing a destination." : "Final release binding is unavailable; no source query or write is attempted."; } }
        /// <summary>
        /// True when a run was left uncertain, when the shared gate reports held or recovery, or
        /// when a pending-prefab-pair.json marker exists under any root this instance has used.
        /// </summary>
        public bool RecoveryRequired { get { lock (sync) { if (uncertain || (sharedGate != null && sharedGate.HeldOrRecoveryRequired)) { return true; } return PendingMarkerExists(); } } }
        /// <summary>
        /// Validates the path chain of each candidate marker before File.Exists, so a bad chain
        /// throws rather than returning false.
        /// </summary>
        private bool PendingMarkerExists() { foreach (string root in pendingRoots) { string pending = Path.Combine(root, "pending-prefab-pair.json"); SaveGate.ValidatePathChain(pending); if (File.Exists(pending)) { return true; } } return false; }
        /// <summary>
        /// Refuses to run while uncertain or while a marker is pending, and throws instead of
        /// returning a receipt so the caller cannot mistake it for a clean rejection. The whole
        /// worker run happens inside the lock.
        /// </summary>
        public WriteReceipt Execute(AppendPlan request, IStateRecorder guard) { lock (sync) { if (!Available) return Rejected(request, "Live paired-save commit is disabled; no worker/lease/source operation was attempted."); if (uncertain || PendingMarkerExists()) throw new IOException("A prefab pair operation is uncertain. Do not resend it."); return Run("execute", Copy(request), guard); } }
        /// <summary>
        /// Unlike Execute, it does not stop on the uncertain flag or a pending marker, so
        /// diagnostics can still run after a failed execute.
        /// </summary>
        public WriteReceipt RecoverReadOnly(AppendPlan request, IStateRecorder guard) { lock (sync) { if (!Available) return Rejected(request, "Live recovery diagnostics are not enabled in this fixture candidate."); return Run("recover-read-only", Copy(request), guard); } }
        private static AppendPlan Copy(AppendPlan request)
        {
            // Takes a field-by-field snapshot, so later changes to the caller's object cannot
            // alter a run in progress. A null request throws here, before Run's try block, so
            // Execute and RecoverReadOnly propagate it instead of returning a receipt.
            if (request == null) throw new InvalidDataException("Exact pair specification required."); return new AppendPlan { RequestId = request.RequestId, PreviewToken = request.PreviewToken, RequestJsonPath = request.RequestJsonPath, SpecSha256 = request.SpecSha256, ExistingObjects = request.ExistingObjects, AppendedObjects = request.AppendedObjects, AppendedWires = request.AppendedWires, SourceWires = request.SourceWires, CompleteWiredAssemblyPreparedVerified = request.CompleteWiredAssemblyPreparedVerified, NativeLoaderPoseAuthorityVerified = request.NativeLoaderPoseAuthorityVerified, ExperimentalPilotAcknowledged = request.ExperimentalPilotAcknowledged, NativeSocketGraphVerified = request.NativeSocketGraphVerified, NativeReloadVerified = request.NativeReloadVerified, PoweredGameplayVerified = request.PoweredGameplayVerified };
        }
        private WriteReceipt Run(string mode, AppendPlan request, IStateRecorder guard)
        {
            // Decides how failures are reported. Before the worker process exists, a failure
            // becomes a RejectedWithoutWriteVerified receipt. After it starts, the outer catch
            // sets uncertain and returns an Uncertain receipt, because the worker may already have
            // written.
            bool started = false; 
            try {
                // The guard check comes after request validation, so a missing guard is still
                // reported as a plain rejection.
                Preflight(); Dictionary<string, object> spec = ValidateRequest(request); if (guard == null) throw new InvalidDataException("Host fresh-owner/family and exact derived append validator required.");
                // The root is registered before the worker starts, so a marker the worker leaves
                // there is later seen by RecoveryRequired.
                string requestRoot = Text(spec, "RequestRoot"); ReleasePolicy.EnsureExactPath(requestRoot, pathPolicy.Operations); pendingRoots.Add(requestRoot);
                // Builds a command line of the form -B -X "pycache_prefix=<cache>"
                // "<workerRoot>\production_pair_worker.py" execute <id> <sha>. Paths go through
                // Quote. The id and hash are unquoted, but ValidateRequest has already limited
                // them to lowercase hex.
                var info = new ProcessStartInfo(python, "-B -X " + Quote("pycache_prefix=" + pathPolicy.CreateBytecodeCachePath(request.RequestId)) + " " + Quote(Path.Combine(workerRoot, "production_pair_worker.py")) + " " + mode + " " + request.RequestId + " " + request.SpecSha256)
                { WorkingDirectory = workerRoot, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, }; info.EnvironmentVariables["APPDATA"] = pathPolicy.RoamingDirectory;
                // Removes the variable so a value in the host environment is not inherited by the
                // worker.
                info.EnvironmentVariables.Remove("PREFAB_PAIR_PATH_FIXTURE");
                info.EnvironmentVariables["PREFAB_PAIR_RELEASE_BINDING_SHA256"] = pathPolicy.ReleaseBindingSha256;
                using (var process = Process.Start(info))
                {
                    if (process == null) throw new IOException("Pair worker did not start.");
                    started = true;
                    // Stderr is drained asynchronously so a full stderr pipe cannot stall the
                    // worker while stdout is read line by line. approved holds ChallengeIds
                    // already used; approvedGuards holds "Guard|Phase|PATH" keys for callbacks the
                    // guard accepted.
                    var stderr = process.StandardError.ReadToEndAsync(); var approved = new HashSet<string>(); var approvedGuards = new HashSet<string>(); Dictionary<string, object> result = null;
                    string intent = null;
                    // If anything in the protocol throws, the catch below kills a still-running
                    // worker, waits up to 15 seconds, and rethrows to the outer handler, which
                    // marks the run uncertain.
                    try
                    {
                        // At most 2048 frames are read. If the loop ends without a Result frame,
                        // result stays null and the exit check below throws.
                        for (int i = 0; i < 2048; i++)
                        {
                            var reading = process.StandardOutput.ReadLineAsync();
                            // Each line must arrive within 15 seconds; a stalled worker counts as
                            // uncertain, not rejected.
                            if (!reading.Wait(15000)) throw new IOException("Pair worker timed out; keep durable state and do not retry.");
                            string line = reading.Result;
                            // Null means the worker closed stdout, so the exit code and result
                            // check decide the outcome.
                            if (line == null) break;
                            // Empty lines and lines over 64 KiB (65536) are protocol errors.
                            if (line.Length < 1 || line.Length > 65536) throw new InvalidDataException("Unbounded worker response.");
                            Dictionary<string, object> message = Object(json.DeserializeObject(line));
                            string kind = Text(message, "Kind");
                            if (kind == "Result") { result = message; break; }
                            if (kind == "WorkerFailure") throw new IOException(Text(message, "Error"));
                            // Only three frame kinds are accepted: Result ends the loop,
                            // WorkerFailure throws the worker's error, and GuardChallenge is
                            // answered.
                            if (kind != "GuardChallenge") throw new InvalidDataException("Unexpected worker protocol frame.");
                            ValidateChallenge(message, spec, request, approved);
                            // The first challenge fixes the intent hash, and every later challenge
                            // and the final result must carry the same one.
                            if (intent == null) intent = Text(message, "IntentSha256");
                            else if (Text(message, "IntentSha256") != intent) throw new InvalidDataException("Guard intent changed mid-operation.");
                            bool ok = false; string guardError = null;
                            try
                            {
                                var challenge = new ChallengeRecord { RequestId = Text(message, "RequestId"), IntentSha256 = Text(message, "IntentSha256"), ChallengeId = Text(message, "ChallengeId"), Phase = Text(message, "Phase"), Path = Text(message, "Path"), Binding = Object(message["Binding"]) };
                                // ValidateChallenge lets only ClosedOwnerFamily and
                                // ExactWiredAppendPair through, so the else branch handles only
                                // ExactWiredAppendPair challenges.
                                if (Text(message, "Guard") == "ClosedOwnerFamily") guard.RecordVerified(challenge); else guard.RecordRestored(challenge);
                                // Pins and the spec file hash are checked again after the host
                                // callback, so a change during the callback turns the approval
                                // into a refusal.
                                Preflight(); Hash(request.RequestJsonPath, request.SpecSha256, 1048576);
                                // The path is uppercased to match the keys
                                // ValidateSafeOwnerCallback builds, e.g.
                                // "ClosedOwnerFamily|Original|C:\SAVES\ACC".
                                ok = true; approvedGuards.Add(Text(message, "Guard") + "|" + Text(message, "Phase") + "|" + Path.GetFullPath(Text(message, "Path")).ToUpperInvariant());
                            }
                            catch (Exception guardException) { guardError = guardException.Message.Length > 1024 ? guardException.Message.Substring(0, 1024) : guardException.Message; }
                            // A refused guard is answered with Approved false and an error of at
                            // most 1024 characters, not thrown, so the worker decides how to stop.
                            var reply = new Dictionary<string, object> { { "Kind", "GuardReply" }, { "Approved", ok }, { "Error", guardError } };
                            // The identity fields are echoed from the challenge so the worker can
                            // pair the reply with its request.
                            foreach (string k in new[] { "RequestId", "IntentSha256", "ChallengeId", "Guard", "Phase", "Path" }) reply.Add(k, message[k]);
                            process.StandardInput.WriteLine(json.Serialize(reply)); process.StandardInput.Flush();
                        }
                        // Closing stdin tells the worker no more replies will come; an exit not
                        // confirmed within 15 seconds is treated as uncertain.
                        process.StandardInput.Close(); if (!process.WaitForExit(15000)) throw new IOException("Pair worker exit is unconfirmed; do not retry.");
                        // Stderr is appended only if it has already finished, so building the
                        // message never blocks.
                        if (process.ExitCode != 0 || result == null) throw new IOException("Pair worker did not provide a final verified response. " + (stderr.IsCompleted ? stderr.Result : ""));
                        if (intent != null && Text(result, "IntentSha256") != intent) throw new InvalidDataException("Final result intent differs from guard challenges.");
                        // The callback check runs before the receipt is read, so a result that no
                        // approved guard covers never reaches ValidateResult.
                        ValidateSafeOwnerCallback(mode, result, spec, approvedGuards); return ValidateResult(result, spec, request);
                    }
                    catch { try { if (!process.HasExited) { process.Kill(); process.WaitForExit(15000); } } catch { } throw; }
                }
            } catch (Exception failure) { if (started) { uncertain = true; return new WriteReceipt { RequestId = request.RequestId, Outcome = PairWriteOutcome.Uncertain, NoPublicationReplay = true, Message = failure.Message + " Durable history/lease must be reviewed; no automatic resend." }; } return Rejected(request, failure.Message); }
        }
        /// <summary>
        /// Checks that a non-uncertain result is covered by guard callbacks the host accepted
        /// during this run, using keys in the "Guard|Phase|UPPERCASED FULL PATH" form.
        /// </summary>
        private static void ValidateSafeOwnerCallback(string mode, Dictionary<string, object> result, Dictionary<string, object> spec, HashSet<string> approvedGuards)
        {
            // Uncertain results skip these checks; ValidateResult turns them into an Uncertain
            // receipt.
            if (Text(result, "Outcome") == "Uncertain") return;
            string expectedAccount = Path.GetFullPath(Text(spec, "AccountDirectory")).ToUpperInvariant();
            string expectedStage = Path.GetFullPath(Text(spec, "StageDirectory")).ToUpperInvariant();
            // Every safe result, whether rejected, restored or applied, needs an approved
            // owner/family check on the account directory in the phase that matches the mode.
            string familyGuard = (mode == "execute" ? "ClosedOwnerFamily|Original|" : "ClosedOwnerFamily|RecoveryReadOnly|");
            if (!approvedGuards.Contains(familyGuard + expectedAccount)) throw new InvalidDataException("Safe result lacks an approved bound owner/family callback.");
            if (Text(result, "Outcome") == "AppliedPairVerified")
            {
                // An applied execute also needs the owned-pair phase on the account and semantic
                // validation on both the stage and the account. An applied recovery needs only the
                // recovery semantic check on the account.
                if (mode == "execute") { if (!approvedGuards.Contains("ClosedOwnerFamily|OwnedPairPhase|" + expectedAccount) || !approvedGuards.Contains("ExactWiredAppendPair|SemanticValidation|" + expectedStage) || !approvedGuards.Contains("ExactWiredAppendPair|SemanticValidation|" + expectedAccount)) throw new InvalidDataException("Applied result lacks approved staged/committed derived-payload checks."); }
                else if (!approvedGuards.Contains("ExactWiredAppendPair|RecoverySemanticValidation|" + expectedAccount)) throw new InvalidDataException("Applied recovery lacks approved account semantic check.");
            }
        }
        /// <summary>
        /// Cross-checks the caller's plan against the hashed spec file and the shared lease, and
        /// returns the parsed spec that later checks bind to.
        /// </summary>
        internal Dictionary<string, object> ValidateRequest(AppendPlan request)
        {
            // Ids must be exactly 32 and the hash exactly 64 lowercase hex characters; a null
            // becomes "" and fails.
            if (!Regex.IsMatch(request.RequestId ?? "", "^[a-f0-9]{32}$") || !Regex.IsMatch(request.PreviewToken ?? "", "^[a-f0-9]{32}$") || !Regex.IsMatch(request.SpecSha256 ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Exact request/preview/hash required.");
            // The three preparation flags must be true and the three native flags false. Counts
            // need AppendedObjects > 0, ExistingObjects >= 0, and AppendedWires equal to
            // SourceWires within 0..AppendedObjects. For example, with 3 objects, 2 wires passes
            // and 4 fails.
            if (!(request.CompleteWiredAssemblyPreparedVerified && request.NativeLoaderPoseAuthorityVerified && request.ExperimentalPilotAcknowledged) || request.NativeSocketGraphVerified || request.NativeReloadVerified || request.PoweredGameplayVerified || request.AppendedObjects <= 0 || request.ExistingObjects < 0 || request.AppendedWires != request.SourceWires || request.AppendedWires < 0 || request.AppendedWires > request.AppendedObjects) throw new InvalidDataException("Truthful complete experimental wire-pose payload and exact counts required.");
            // The file is hashed before it is parsed, so the parsed content is exactly the bytes
            // the hash names.
            pathPolicy.ValidateSpecificationFile(request.RequestJsonPath, request.RequestId, false); Hash(request.RequestJsonPath, request.SpecSha256, 1048576);
            // The UTF-8 decoder is set to throw on invalid bytes instead of replacing them.
            var spec = Object(json.DeserializeObject(new UTF8Encoding(false, true).GetString(Read(request.RequestJsonPath, 1048576)))); pathPolicy.ValidatePairRequest(spec);
            foreach (string key in new[] { "RequestId", "PreviewToken" }) if (Text(spec, key) != (key == "RequestId" ? request.RequestId : request.PreviewToken)) throw new InvalidDataException("Opaque request token changed.");
            // Counts in the file must equal the plan's counts one by one.
            foreach (var pair in new[] { new KeyValuePair<string, int>("ExistingObjects", request.ExistingObjects), new KeyValuePair<string, int>("AppendedObjects", request.AppendedObjects), new KeyValuePair<string, int>("AppendedWires", request.AppendedWires), new KeyValuePair<string, int>("SourceWires", request.SourceWires) }) if (Int(spec, pair.Key) != pair.Value) throw new InvalidDataException("Request count mismatch.");
            foreach (string key in new[] { "CompleteWiredAssemblyPreparedVerified", "NativeLoaderPoseAuthorityVerified", "ExperimentalPilotAcknowledged" }) if (!Bool(spec, key)) throw new InvalidDataException("Required experimental preparation proof missing.");
            foreach (string key in new[] { "NativeSocketGraphVerified", "NativeReloadVerified", "PoweredGameplayVerified" }) if (Bool(spec, key)) throw new InvalidDataException("Unproved native gameplay flags cannot be set.");
            // The spec must name the gate's own marker file, compared as full paths ignoring case.
            if (sharedGate == null || !string.Equals(Path.GetFullPath(Text(spec, "ExternalLeasePath")), sharedGate.MarkerPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The fixed shared operation gate is required.");
            // The lease is read with a 4096-byte cap and must match the hash recorded in the spec.
            Hash(sharedGate.MarkerPath, Text(spec, "ExternalLeaseSha256"), 4096);
            var lease = Object(json.DeserializeObject(new UTF8Encoding(false, true).GetString(Read(sharedGate.MarkerPath, 4096))));
            // The lease must be a prefab-paste for this request id and this request root.
            if (Text(lease, "Operation") != "prefab-paste" || Text(lease, "RequestId") != request.RequestId || !string.Equals(Path.GetFullPath(Text(lease, "PairRequestRoot")), Path.GetFullPath(Text(spec, "RequestRoot")), StringComparison.OrdinalIgnoreCase)) throw new IOException("Durable shared operation belongs to another request/root; no new client may bypass it.");
            return spec;
        }
        /// <summary>
        /// Rejects a challenge unless it is new, bound to this request, uses an allowed
        /// guard/phase/path combination, and its intent file and binding match the spec.
        /// </summary>
        private void ValidateChallenge(Dictionary<string, object> message, Dictionary<string, object> specification, AppendPlan request, HashSet<string> seen)
        {
            // seen.Add fails on a repeated ChallengeId, so each challenge can be answered once per
            // run.
            if (Text(message, "RequestId") != request.RequestId || !Regex.IsMatch(Text(message, "IntentSha256"), "^[a-f0-9]{64}$") || !Regex.IsMatch(Text(message, "ChallengeId"), "^[a-f0-9]{32}$") || !seen.Add(Text(message, "ChallengeId"))) throw new InvalidDataException("Unbound or replayed guard challenge.");
            string path = Path.GetFullPath(Text(message, "Path")); string kind = Text(message, "Guard");
            string account = Path.GetFullPath(Text(specification, "AccountDirectory")), stage = Path.GetFullPath(Text(specification, "StageDirectory")); string phase = Text(message, "Phase");
            // Owner/family challenges must target the account directory. Semantic challenges
            // target the account or the stage, except recovery semantic checks, which must target
            // the account.
            if (kind == "ClosedOwnerFamily") { if (!string.Equals(path, account, StringComparison.OrdinalIgnoreCase) || (phase != "Original" && phase != "OwnedPairPhase" && phase != "RecoveryReadOnly")) throw new InvalidDataException("Unexpected owner/family phase/path."); }
            else if (kind == "ExactWiredAppendPair") { if (phase == "RecoverySemanticValidation") { if (!string.Equals(path, account, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Recovery semantic path must be exact account."); } else if (phase != "SemanticValidation" || (!string.Equals(path, account, StringComparison.OrdinalIgnoreCase) && !string.Equals(path, stage, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Unexpected semantic phase/path."); }
            else throw new InvalidDataException("Unknown guard kind.");
            // The intent file under RequestRoot\<RequestId>\intent.json must hash to the
            // challenge's IntentSha256.
            string intent = Path.Combine(Text(specification, "RequestRoot"), request.RequestId, "intent.json"); Hash(intent, Text(message, "IntentSha256"), 1048576);
            var intentObject = Object(json.DeserializeObject(new UTF8Encoding(false, true).GetString(Read(intent, 1048576))));
            // Schema 2 is the only intent version accepted.
            if (Int(intentObject, "SchemaVersion") != 2 || Text(intentObject, "RequestId") != request.RequestId || Text(intentObject, "SpecSha256") != request.SpecSha256 || Text(intentObject, "Status") != "pair-intent") throw new InvalidDataException("Actual durable intent does not bind this request.");
            // Each binding value must equal the spec value under the same key when both are
            // serialized to JSON; a key absent from the spec is rejected.
            var binding = Object(message["Binding"]); foreach (var item in binding) { object expected; if (!specification.TryGetValue(item.Key, out expected) || json.Serialize(expected) != json.Serialize(item.Value)) throw new InvalidDataException("Guard binding differs from exact specification."); }
            // The binding must also contain every listed key, so a challenge that binds only a few
            // harmless fields is refused.
            foreach (string key in new[] { "RequestId", "PreviewToken", "OwnerEvidenceToken", "RawFamilyRevision", "ArchiveFileSha256", "DerivedPayloadFileSha256", "DerivedPayloadRevision", "DerivedPayloadPolicySha256", "NativeLoaderPoseProofSha256", "EnvelopeRevision", "DestinationBaseRevision", "AnchorRevision", "ExistingObjects", "AppendedObjects", "AppendedWires", "SourceWires", "SnapshotPreparationReceiptSha256", "ExpectedOriginalDataSha256", "ExpectedOriginalMetadataSha256" }) if (!binding.ContainsKey(key)) throw new InvalidDataException("Incomplete guard binding.");
        }
        /// <summary>
        /// Turns the worker's final result into a receipt only after the hashed durable receipt
        /// file agrees with the result, the spec and the plan.
        /// </summary>
        private WriteReceipt ValidateResult(Dictionary<string, object> result, Dictionary<string, object> spec, AppendPlan request)
        {
            // The result must echo this request id and claim NoPublicationReplay.
            if (Text(result, "RequestId") != request.RequestId || !Bool(result, "NoPublicationReplay")) throw new InvalidDataException("Result/request identity mismatch."); string outcome = Text(result, "Outcome");
            // A worker-declared uncertain outcome sets the sticky flag and blocks later Execute
            // calls.
            if (outcome == "Uncertain") { uncertain = true; return new WriteReceipt { RequestId = request.RequestId, Outcome = PairWriteOutcome.Uncertain, NoPublicationReplay = true, Message = "Uncertain pair outcome; do not resend." }; }
            if (!Bool(result, "PairVerified")) throw new InvalidDataException("Pair result has no verification proof.");
            // The receipt path is checked by the release policy before its hash is checked.
            string receiptPath = Text(result, "ReceiptPath"), receiptHash = Text(result, "ReceiptSha256"); pathPolicy.ValidateReceiptFile(receiptPath, request.RequestId); Hash(receiptPath, receiptHash, 1048576);
            var receipt = Object(json.DeserializeObject(new UTF8Encoding(false, true).GetString(Read(receiptPath, 1048576))));
            // Schema, namespace, path mode, snapshot receipt, ids, intent and outcome must all
            // match, and the receipt must restate the verification and no-replay flags.
            if (Int(receipt, "SchemaVersion") != 2 || Text(receipt, "PairTransactionNamespace") != "PrefabOwnedPlanetaryAppendV1" || Text(receipt, "PathAuthorityMode") != pathPolicy.PathAuthorityMode || Text(receipt, "SnapshotPreparationReceiptSha256") != Text(spec, "SnapshotPreparationReceiptSha256") || Text(receipt, "RequestId") != request.RequestId || Text(receipt, "SpecSha256") != request.SpecSha256 || Text(receipt, "IntentSha256") != Text(result, "IntentSha256") || Text(receipt, "Outcome") != outcome || !Bool(receipt, "PairVerified") || !Bool(receipt, "NoPublicationReplay")) throw new InvalidDataException("Durable receipt does not prove this exact outcome.");
            foreach (string key in new[] { "ArchiveFileSha256", "DerivedPayloadFileSha256", "DerivedPayloadRevision", "DerivedPayloadPolicySha256", "NativeLoaderPoseProofSha256", "EnvelopeRevision" }) if (Text(receipt, key) != Text(spec, key)) throw new InvalidDataException("Durable derived-payload binding changed.");
            // A receipt that claims any native gameplay proof is rejected, just as requests making
            // such a claim are.
            if (Int(receipt, "ExistingObjects") != request.ExistingObjects || Int(receipt, "AppendedObjects") != request.AppendedObjects || Int(receipt, "AppendedWires") != request.AppendedWires || Bool(receipt, "NativeSocketGraphVerified") || Bool(receipt, "NativeReloadVerified") || Bool(receipt, "PoweredGameplayVerified")) throw new InvalidDataException("Receipt count/gameplay claim mismatch.");
            // The outcome text must name a PairWriteOutcome member; Uncertain was handled above,
            // so reaching it here is an error.
            PairWriteOutcome parsed; if (!Enum.TryParse(outcome, out parsed) || parsed == PairWriteOutcome.Uncertain) throw new InvalidDataException("Unknown durable outcome.");
            // Exactly one of the three verified flags can be true, chosen by the parsed outcome.
            return new WriteReceipt { RequestId = request.RequestId, IntentSha256 = Text(result, "IntentSha256"), ReceiptSha256 = receiptHash, BackupReference = Text(receipt, "BackupDirectory"), Outcome = parsed, ExactAppendAndWirePairVerified = parsed == PairWriteOutcome.AppliedPairVerified, NoWriteAttemptedVerified = parsed == PairWriteOutcome.RejectedWithoutWriteVerified, OriginalPairRestoredVerified = parsed == PairWriteOutcome.OriginalPairRestoredVerified, NoPublicationReplay = true, Message = "Verified append-only save pair; native graph/reload/power remain unproved." };
        }
        /// <summary>
        /// The interpreter and all four worker scripts must be pinned. Every pin, including any
        /// extra ones, is then verified with a 16 MiB read cap.
        /// </summary>
        private void Preflight() { string[] fixedPins = { python, Path.Combine(workerRoot, "production_pair_worker.py"), Path.Combine(workerRoot, "production_transaction_protocol.py"), Path.Combine(workerRoot, "production_pair_core.py"), Path.Combine(workerRoot, "production_path_policy.py") }; foreach (string file in fixedPins) { if (!pins.ContainsKey(file)) throw new InvalidDataException("Exact Python/production worker/protocol/core/path pins required."); } foreach (var item in pins) ReleasePolicy.VerifyRuntimeFile(item.Key, item.Value, 16777216); }
        /// <summary>
        /// A null request gives a null RequestId.
        /// </summary>
        private static WriteReceipt Rejected(AppendPlan request, string message) { return new WriteReceipt { RequestId = request == null ? null : request.RequestId, Outcome = PairWriteOutcome.RejectedWithoutWriteVerified, NoWriteAttemptedVerified = true, NoPublicationReplay = true, Message = message }; }
        private static void Resolve(string path, string root) { string full = Path.GetFullPath(path); string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Private fixture path escaped."); SaveGate.ValidatePathChain(full); }
        /// <summary>
        /// Opens the file with FileShare.Read, so other writers are refused while it is read, and
        /// reads at most max bytes through SaveGate.
        /// </summary>
        private static byte[] Read(string path, int max) { SaveGate.ValidatePathChain(path); using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return SaveGate.ReadBoundedMarker(f, max); }
        /// <summary>
        /// An expected value that is not 64 lowercase hex fails at once. Otherwise it is compared
        /// by exact string equality with SaveGate.ComputeSha256 over the bounded bytes.
        /// </summary>
        private static void Hash(string path, string expected, int max) { if (!Regex.IsMatch(expected ?? "", "^[a-f0-9]{64}$") || SaveGate.ComputeSha256(Read(path, max)) != expected) throw new IOException("Pinned transaction file changed."); }
        /// <summary>
        /// A double quote inside a path would end the argument early, so such paths are refused
        /// instead of escaped.
        /// </summary>
        private static string Quote(string path) { if (path.IndexOf('"') >= 0) throw new InvalidDataException("Quoted paths unsupported."); return "\"" + path + "\""; }
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt;; arrays,
        /// strings and numbers fail here.
        /// </summary>
        private static Dictionary<string, object> Object(object value) { var result = value as Dictionary<string, object>; if (result == null) throw new InvalidDataException("Exact JSON object required."); return result; }
        /// <summary>
        /// An empty string counts as missing.
        /// </summary>
        private static string Text(Dictionary<string, object> o, string key) { object v; if (!o.TryGetValue(key, out v) || !(v is string) || string.IsNullOrEmpty((string)v)) throw new InvalidDataException("Missing text field " + key); return (string)v; }
        private static bool Bool(Dictionary<string, object> o, string key) { object v; if (!o.TryGetValue(key, out v) || !(v is bool)) throw new InvalidDataException("Missing boolean field " + key); return (bool)v; }
        /// <summary>
        /// Integers may deserialize as int or long; fractional values are refused, and so is
        /// anything outside 0..int.MaxValue (e.g. 3000000000).
        /// </summary>
        private static int Int(Dictionary<string, object> o, string key) { object v; if (!o.TryGetValue(key, out v) || !(v is int || v is long)) throw new InvalidDataException("Missing integer field " + key); long n = Convert.ToInt64(v); if (n < 0 || n > int.MaxValue) throw new InvalidDataException("Count bound " + key); return (int)n; }
    }
}
