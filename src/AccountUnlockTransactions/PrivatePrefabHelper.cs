/*
 * Runs a copy-only prefab pipeline by driving two pinned external programs, a .NET helper and a
 * Python planning gateway, through JSON request and result files, then checking each returned
 * receipt against the hashes, counts and flags the caller supplied. InspectCopiedSave reads a
 * copied save's root JSON, BuildPayload sends that root and the owner facts to the gateway for a
 * plan, ApplyPayload stages an archived append, and StageWiredAssembly followed by
 * VerifyWiredAssembly stage and then recheck a wired assembly without writing. Every exchange goes
 * through Run, which rechecks the pinned runtime file hashes before launching and again after
 * exit. BoundedJsonWriter serializes requests and receipts within depth and size limits, and the
 * result classes carry staged paths, hashes and flags back to callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;
using NmsLiveTrainer;
using PrefabPlacement;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// Writes JSON by hand for a closed set of value types, so a request can hold only strings,
    /// booleans, finite numbers, string-keyed dictionaries and sequences of those.
    /// </summary>
    internal static class BoundedJsonWriter
    {
        /// <summary>
        /// Starts the recursion at depth 0 into one shared builder, so a failure anywhere throws
        /// and no partial text is returned.
        /// </summary>
        internal static string Serialize(object value)
        {
            StringBuilder builder = new StringBuilder();
            Serialize(value, builder, 0);
            return builder.ToString();
        }

        private static void Serialize(object value, StringBuilder builder, int depth)
        {
            // Runs on entry to every value, so the root is depth 0 and a value nested 129 levels
            // down throws. The 32 MiB length is checked before each value is written, not after
            // it.
            if (depth > 128 || builder.Length > 32 * 1024 * 1024)
                throw new InvalidDataException("Bounded prefab JSON exceeded.");
            if (value == null)
            {
                builder.Append("null");
                return;
            }
            string text = value as string;
            if (text != null)
            {
                // Strings are quoted and escaped by JavaScriptSerializer with the same limits as
                // the reader, so a string holding a double quote comes out with that quote
                // backslash-escaped.
                builder.Append(new JavaScriptSerializer
                {
                    MaxJsonLength = 32 * 1024 * 1024,
                    RecursionLimit = 128
                }.Serialize(text));
                return;
            }
            // Checked before the numeric branches because a boxed bool matches none of them and
            // would otherwise reach the rejection at the end.
            if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
                return;
            }
            if (value is double)
            {
                double finite = (double)value;
                if (double.IsNaN(finite) || double.IsInfinity(finite))
                    throw new InvalidDataException("Nonfinite JSON rejected.");
                // G17 gives enough digits to round-trip any double, and the invariant culture
                // keeps "." as the separator, so 0.1 is written as 0.10000000000000001.
                builder.Append(finite.ToString("G17", CultureInfo.InvariantCulture));
                return;
            }
            if (value is float)
            {
                float finite = (float)value;
                if (float.IsNaN(finite) || float.IsInfinity(finite))
                    throw new InvalidDataException("Nonfinite JSON rejected.");
                // G9 is the round-trip precision for float, matching how the double branch uses
                // G17.
                builder.Append(finite.ToString("G9", CultureInfo.InvariantCulture));
                return;
            }
            // A boxed enum is not matched by these type tests, so enums fall through to the final
            // rejection rather than being written as numbers.
            if (value is decimal || value is byte || value is sbyte || value is short || value is ushort ||
                value is int || value is uint || value is long || value is ulong)
            {
                builder.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
                return;
            }
            // Only IDictionary<string, object> is matched here; keys go through the string branch
            // so they are escaped, and members are written in the dictionary's enumeration order.
            IDictionary<string, object> dictionary = value as IDictionary<string, object>;
            if (dictionary != null)
            {
                builder.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> pair in dictionary)
                {
                    if (!first) builder.Append(',');
                    first = false;
                    Serialize(pair.Key, builder, depth + 1);
                    builder.Append(':');
                    Serialize(pair.Value, builder, depth + 1);
                }
                builder.Append('}');
                return;
            }
            // Strings were handled above, so they are never written as character arrays. A
            // dictionary of another value type, such as Dictionary<string, string>, lands here and
            // its KeyValuePair entries then hit the rejection below.
            System.Collections.IEnumerable items = value as System.Collections.IEnumerable;
            if (items != null)
            {
                builder.Append('[');
                bool first = true;
                foreach (object item in items)
                {
                    if (!first) builder.Append(',');
                    first = false;
                    Serialize(item, builder, depth + 1);
                }
                builder.Append(']');
                return;
            }
            // Reached by char, enum, DateTime, Guid and any other object, so callers must reduce
            // data to the accepted primitives and containers first.
            throw new InvalidDataException("Only explicit private JSON primitives/DTOs accepted.");
        }
    }

    /// <summary>
    /// Result of InspectCopiedSave. RootJson is filled only when Compatible is true; Error is read only
    /// when it is false.
    /// </summary>
    internal sealed class PrefabSaveInspection
    {
        /// <summary>
        /// Copied from the helper's "SaveSlot" count and later sent back to the gateway unchanged
        /// in BuildPayload's facts.
        /// </summary>
        internal int SaveSlot;
        internal bool Compatible;
        internal string SaveName;
        internal string SaveKind;
        internal string ContextName;
        internal string Error;
        /// <summary>
        /// Kept as opaque text and forwarded verbatim as "RootRawJson" in BuildPayload, which
        /// refuses to run when it is null or empty.
        /// </summary>
        internal string RootJson;
    }

    /// <summary>
    /// Returned by ApplyPayload only after every receipt check has passed, since any mismatch
    /// throws before the object is built.
    /// </summary>
    internal sealed class ArchivedAppendResult
    {
        internal string Directory;
        internal string DataHash;
        internal string MetadataHash;
        /// <summary>
        /// Always set to true on the single path that returns this object.
        /// </summary>
        internal bool ExactArchivedAppendAndPairVerified;
    }

    /// <summary>
    /// Filled by both StageWiredAssembly and VerifyWiredAssembly; in each, the three verified flags
    /// are set true and the four native, reload, gameplay and power flags are set false.
    /// </summary>
    internal sealed class WiredAssemblyResult
    {
        internal string Directory;
        internal string DataHash;
        internal string MetadataHash;
        internal string PlanFileHash;
        internal string ArchiveFileHash;
        internal string DerivedFileHash;
        /// <summary>
        /// The receipt re-serialized through BoundedJsonWriter, not the bytes the helper wrote to
        /// its result file.
        /// </summary>
        internal string RawReceiptJson;
        internal int ExistingObjects;
        internal int AppendedObjects;
        internal int AppendedElectricalConnections;
        internal int ExpectedTotalObjects;
        internal bool ExactCompleteAppendAndPairVerified;
        internal bool CompleteWiredAssemblyPreparedVerified;
        internal bool NativeLoaderPoseAuthorityVerified;
        internal bool NativeSocketGraphVerified;
        internal bool NativeReloadVerified;
        internal bool PoweredGameplayVerified;
        internal bool SourcePowerPolicyCopied;
    }
}

namespace PrefabTransport
{
    internal sealed class PrefabHelperClient : IThemeKitBridge, IThemeKitService
    {
        /// <summary>
        /// Stored as full paths so the file list built in RequireRuntime produces the same strings
        /// as the normalized pin keys.
        /// </summary>
        private readonly string helperDirectory, gatewayDirectory, nomNomDirectory, dotnet, python;
        /// <summary>
        /// Keys are full paths compared case-insensitively; values are compared with string
        /// inequality against the computed hash, so letter case in the value matters.
        /// </summary>
        private readonly IDictionary<string, string> pins;
        private readonly bool privateEnabled;
        /// <summary>
        /// Parses result files in Run with the same 32 MiB and depth-128 limits that
        /// BoundedJsonWriter applies to requests.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer
        {
            MaxJsonLength = 32 * 1024 * 1024,
            RecursionLimit = 128
        };

        internal PrefabHelperClient(
            string helper,
            string gateway,
            string nomNom,
            string dotnetPath,
            string pythonPath,
            IDictionary<string, string> pinnedHashes,
            bool privateRuntimeEnabled)
        {
            // GetFullPath resolves relative inputs against the process's current directory at
            // construction, so later changes of directory do not move these paths.
            helperDirectory = Path.GetFullPath(helper);
            gatewayDirectory = Path.GetFullPath(gateway);
            nomNomDirectory = Path.GetFullPath(nomNom);
            dotnet = Path.GetFullPath(dotnetPath);
            python = Path.GetFullPath(pythonPath);
            pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are normalized before Add, so two entries that name the same file, such as
            // "a\b" and "a\.\b" or the same path in another case, make the constructor throw.
            foreach (KeyValuePair<string, string> entry in pinnedHashes)
                pins.Add(Path.GetFullPath(entry.Key), entry.Value);
            privateEnabled = privateRuntimeEnabled;
        }

        /// <summary>
        /// Returns false at once when disabled; otherwise it runs the full RequireRuntime check,
        /// rehashing every pinned file, on each read. Each public method reads it first, so every
        /// call pays that cost.
        /// </summary>
        public bool Available
        {
            get
            {
                if (!privateEnabled) return false;
                // Any failure in the manifest or hash check is turned into false rather than
                // thrown.
                try { RequireRuntime(); return true; } catch { return false; }
            }
        }

        /// <summary>
        /// Sends "prefab-inspect" with no owner, so BaseRequest omits the owner fields;
        /// writableDirectory must lie under the helper's "requests" folder, because BackendRequest
        /// checks that.
        /// </summary>
        public PrefabSaveInspection InspectCopiedSave(
            string writableDirectory,
            string sourceDirectory,
            string dataFileName,
            FileSnapshot data,
            FileSnapshot metadata)
        {
            Dictionary<string, object> raw = BackendRequest(writableDirectory,
                BaseRequest("prefab-inspect", sourceDirectory, dataFileName, data, metadata, null));
            PrefabSaveInspection inspection = new PrefabSaveInspection
            {
                SaveSlot = PrefabDtoReader.GetCount(raw, "SaveSlot"),
                SaveName = PrefabDtoReader.GetText(raw, "SaveName"),
                SaveKind = PrefabDtoReader.GetText(raw, "SaveKind"),
                ContextName = PrefabDtoReader.GetText(raw, "ContextName"),
                Compatible = PrefabDtoReader.GetBool(raw, "Compatible")
            };
            // A compatible answer is accepted only with all three proof flags set; an incompatible
            // one carries just the helper's error text and no root.
            if (inspection.Compatible)
            {
                if (!PrefabDtoReader.GetBool(raw, "DecodedRawJsonExactVerified") ||
                    !PrefabDtoReader.GetBool(raw, "RawMappedRootUniqueVerified") ||
                    !PrefabDtoReader.GetBool(raw, "CopiedBaseArrayAndContextVerified"))
                    throw new InvalidDataException("Unique exact raw root/base context proof missing.");
                // Read as opaque JSON so the root bytes reach BuildPayload unchanged.
                inspection.RootJson = PrefabDtoReader.GetOpaqueJson(raw, "RootRawJson");
            }
            else inspection.Error = PrefabDtoReader.GetText(raw, "Error");
            return inspection;
        }

        /// <summary>
        /// Runs the Python gateway rather than the .NET helper, so BackendRequest's save-identity
        /// checks do not apply here, only Run's. Returns the gateway's "Result" dictionary with
        /// exact JSON text attached for later file writes.
        /// </summary>
        public Dictionary<string, object> BuildPayload(
            string requestCommand,
            PrefabSaveInspection inspection,
            FileSnapshot data,
            FileSnapshot metadata,
            SteamThemeIdentity owner,
            string snapshotToken,
            int reviewedTotalBudget,
            Dictionary<string, object> options)
        {
            // Available is evaluated first, so the pinned runtime is rehashed before the
            // inspection and owner are even checked.
            if (!Available || inspection == null || !inspection.Compatible || string.IsNullOrEmpty(inspection.RootJson) || owner == null)
                throw new InvalidOperationException("Private copied planner prerequisites missing.");
            // The host token must pass the same ValidateHash check used for staged hashes
            // elsewhere in this class.
            PrefabDtoReader.ValidateHash(snapshotToken);
            // The fixed fields state copy-only, no live commit and an unchanged source for the
            // gateway, alongside the data and metadata hashes from the snapshots.
            Dictionary<string, object> request = new Dictionary<string, object>
            {
                { "SchemaVersion", 1 },
                { "Command", requestCommand },
                { "LiveCommitEnabled", false },
                { "RootRawJson", inspection.RootJson },
                { "Facts", new Dictionary<string, object>
                    {
                        { "SaveSlot", inspection.SaveSlot },
                        { "ContextName", inspection.ContextName },
                        { "SaveName", inspection.SaveName },
                        { "Compatible", true },
                        { "CopyOnly", true },
                        { "LiveCommitEnabled", false },
                        { "SourceSnapshotUnchanged", true },
                        { "DataSha256", data.Hash },
                        { "MetadataSha256", metadata.Hash }
                    }
                },
                { "Owner", new Dictionary<string, object>
                    {
                        { "UID", owner.Uid },
                        { "PTK", owner.PlatformToken },
                        { "EvidenceToken", owner.EvidenceToken }
                    }
                },
                { "HostSnapshotToken", snapshotToken },
                { "ReviewedTotalBudget", reviewedTotalBudget }
            };
            // Options are merged after the fixed fields, so an option reusing a fixed key throws.
            // The "Archive" entry is replaced by its exact JSON text under "ArchiveJson", so it
            // must be a dictionary that carries "_ExactJson", such as one returned by an earlier
            // call.
            foreach (KeyValuePair<string, object> pair in options)
            {
                if (request.ContainsKey(pair.Key)) throw new InvalidDataException("Duplicate planner field.");
                if (pair.Key == "Archive")
                    request.Add("ArchiveJson",
                        PrefabDtoReader.GetOpaqueJson(PrefabDtoReader.ExpectDictionary(pair.Value), "_ExactJson"));
                else request.Add(pair.Key, pair.Value);
            }
            // Each call gets its own folder, "plan-" plus 32 hex digits from the GUID, under the
            // gateway's "gateway-requests" folder, so concurrent plans never share request files.
            string requestRoot = Path.Combine(gatewayDirectory, "gateway-requests");
            // The path is checked before any directory is created on it.
            FileSnapshotReader.GuardPath(requestRoot);
            Directory.CreateDirectory(requestRoot);
            // The folder used is the path RequireWithin returns after confirming it lies under the
            // request root.
            string requestDirectory = FileSnapshotReader.RequireWithin(
                Path.Combine(requestRoot, "plan-" + Guid.NewGuid().ToString("N")), requestRoot);
            Directory.CreateDirectory(requestDirectory);
            // The Python executable triggers Run's bytecode-cache flags and its absence checks
            // around the launch.
            Dictionary<string, object> raw = Run(python, Path.Combine(gatewayDirectory, "prefab_plan_gateway.py"),
                requestDirectory, request);
            // The gateway's answer must hold a dictionary under "Result"; anything else throws.
            Dictionary<string, object> result = PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(raw, "Result"));
            // The exact JSON text is attached under "_ExactJson". That is the key ApplyPayload and
            // StageWiredAssembly read when writing the plan and archive files, so those files carry the
            // gateway's bytes, not a re-serialization.
            if (result.ContainsKey("Archive"))
                PrefabDtoReader.ExpectDictionary(result["Archive"])["_ExactJson"] =
                    PrefabDtoReader.GetOpaqueJson(result, "ArchiveJson");
            // Same treatment as the archive: the envelope dictionary gets the gateway's exact
            // "EnvelopeJson" text under "_ExactJson".
            if (result.ContainsKey("Envelope"))
                PrefabDtoReader.ExpectDictionary(result["Envelope"])["_ExactJson"] =
                    PrefabDtoReader.GetOpaqueJson(result, "EnvelopeJson");
            return result;
        }

        /// <summary>
        /// Writes the plan and archive into writableDirectory, rereads them for their hashes, asks
        /// the helper for "prefab-archived-stage", and accepts the receipt only when it echoes
        /// those hashes and proves a single-insertion append.
        /// </summary>
        public ArchivedAppendResult ApplyPayload(
            string writableDirectory,
            string sourceDirectory,
            string dataFileName,
            FileSnapshot data,
            FileSnapshot metadata,
            SteamThemeIdentity owner,
            Dictionary<string, object> plan,
            Dictionary<string, object> archive)
        {
            if (!Available) throw new InvalidOperationException("Private archive helper unavailable.");
            string planFile = Path.Combine(writableDirectory, "declared-plan.json");
            string archiveFile = Path.Combine(writableDirectory, "archived-layout.json");
            // Both files are written from "_ExactJson", so plan and archive must be dictionaries
            // that carry it, as BuildPayload's results do.
            FileSnapshotReader.Write(planFile, FileSnapshotReader.Encode(PrefabDtoReader.GetOpaqueJson(plan, "_ExactJson")));
            FileSnapshotReader.Write(archiveFile, FileSnapshotReader.Encode(PrefabDtoReader.GetOpaqueJson(archive, "_ExactJson")));

            Dictionary<string, object> request = BaseRequest(
                "prefab-archived-stage", sourceDirectory, dataFileName, data, metadata, owner);
            request.Add("PlanFileName", "declared-plan.json");
            // The expected hash is read back from disk, so it covers the bytes actually written
            // rather than the string in memory; each file is capped at 16 MiB.
            request.Add("ExpectedPlanFileSha256", FileSnapshotReader.Read(planFile, 16 * 1024 * 1024).Hash);
            request.Add("ArchiveFileName", "archived-layout.json");
            request.Add("ExpectedArchiveFileSha256", FileSnapshotReader.Read(archiveFile, 16 * 1024 * 1024).Hash);
            Dictionary<string, object> receipt = BackendRequest(writableDirectory, request);

            // All of these receipt flags must be true; any false one rejects the whole receipt.
            string[] requiredTrue = { "ArchivedSourceVerified", "VerificationWitnessNeverSaved",
                "VerifiedAppendOnly", "ExistingObjectPrefixPreserved", "WholeRootRoundtripPassed",
                "UntouchedUtf8BytesPreserved", "FormatAndVersionPreserved", "MetadataLengthPreserved",
                "SourceSnapshotUnchanged", "CopiedUtcTimestampsPreserved" };
            // A replacement count of 0 and a suffix insertion count of 1 mean the save changed
            // only by one appended block, never by edits to existing bytes.
            if (requiredTrue.Any(key => !PrefabDtoReader.GetBool(receipt, key)) ||
                PrefabDtoReader.GetCount(receipt, "RawReplacementCount") != 0 ||
                PrefabDtoReader.GetCount(receipt, "RawSuffixInsertionCount") != 1 ||
                PrefabDtoReader.GetText(receipt, "ArchiveFileSha256") != PrefabDtoReader.GetText(request, "ExpectedArchiveFileSha256") ||
                PrefabDtoReader.GetText(receipt, "PlanFileSha256") != PrefabDtoReader.GetText(request, "ExpectedPlanFileSha256") ||
                PrefabDtoReader.GetText(receipt, "OwnerEvidenceToken") != owner.EvidenceToken)
                throw new InvalidDataException("Exact archived append receipt incomplete.");

            // Counts are taken from plan.Plan.Document here. StageWiredAssembly and VerifyWiredAssembly
            // read the top-level plan fields "ExistingObjects" and "ExpectedObjectCount" instead.
            Dictionary<string, object> planDocument = PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(
                PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(plan, "Plan")), "Document"));
            // Each pair uses the same key on both sides; with a receipt ExistingObjectCount of 40,
            // a plan document value of 40 passes and 41 throws.
            foreach (string[] pair in new[] { new[] { "ExistingObjectCount", "ExistingObjectCount" },
                new[] { "AppendedObjectCount", "AppendedObjectCount" }, new[] { "ExpectedObjectCount", "ExpectedObjectCount" } })
                if (PrefabDtoReader.GetCount(receipt, pair[0]) != PrefabDtoReader.GetCount(planDocument, pair[1]))
                    throw new InvalidDataException("Archived append counts differ.");

            // The staged hashes must pass ValidateHash before they are handed back to callers.
            return new ArchivedAppendResult
            {
                Directory = PrefabDtoReader.GetText(receipt, "StagedDirectory"),
                DataHash = PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(receipt, "StagedDataSha256")),
                MetadataHash = PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(receipt, "StagedMetadataSha256")),
                ExactArchivedAppendAndPairVerified = true
            };
        }

        /// <summary>
        /// Stages the reviewed wired assembly: writes plan, archive and derived files, proves the
        /// archive and derived bytes match the review's recorded hashes, runs "prefab-wired-stage",
        /// and binds the receipt to the review's counts and proof hashes.
        /// </summary>
        public WiredAssemblyResult StageWiredAssembly(
            string writableDirectory,
            string sourceDirectory,
            string dataFileName,
            FileSnapshot data,
            FileSnapshot metadata,
            SteamThemeIdentity owner,
            Dictionary<string, object> plan,
            string archivedLayoutJson,
            VerificationRecord review)
        {
            // The review must claim a prepared assembly and loader pose authority while claiming
            // none of the native, reload, gameplay or power results; a review with
            // NativeReloadVerified set is refused.
            if (!Available || review == null || !review.CompleteWiredAssemblyPreparedVerified ||
                !review.NativeLoaderPoseAuthorityVerified || review.NativeSocketGraphVerified ||
                review.NativeReloadVerified || review.PoweredGameplayVerified || review.SourcePowerPolicyCopied)
                throw new InvalidOperationException("Complete experimental saved assembly and loader evidence required.");
            string planFile = Path.Combine(writableDirectory, "declared-plan.json");
            string archiveFile = Path.Combine(writableDirectory, "archived-layout.json");
            string derivedFile = Path.Combine(writableDirectory, "derived-wired-layout.json");
            FileSnapshotReader.Write(planFile, FileSnapshotReader.Encode(PrefabDtoReader.GetOpaqueJson(plan, "_ExactJson")));
            // The archive comes from the caller's text and the derived layout from the review, not
            // from the plan, so both are hashed and checked below.
            FileSnapshotReader.Write(archiveFile, FileSnapshotReader.Encode(archivedLayoutJson));
            FileSnapshotReader.Write(derivedFile, FileSnapshotReader.Encode(review.RawDerivedPayloadJson));
            // The plan has no reviewed hash to match, so its on-disk hash becomes the expected
            // value sent to the helper.
            string planHash = FileSnapshotReader.Read(planFile, 16 * 1024 * 1024).Hash;
            // Catches any difference between the text passed in and the bytes the review hashed,
            // including encoding changes, before the helper runs.
            if (FileSnapshotReader.Read(archiveFile, 16 * 1024 * 1024).Hash != review.OriginalArchiveFileSha256 ||
                FileSnapshotReader.Read(derivedFile, 16 * 1024 * 1024).Hash != review.DerivedPayloadFileSha256)
                throw new InvalidDataException("Immutable source or derivative bytes changed in transport.");

            Dictionary<string, object> request = BaseRequest(
                "prefab-wired-stage", sourceDirectory, dataFileName, data, metadata, owner);
            request.Add("PlanFileName", "declared-plan.json");
            request.Add("ExpectedPlanFileSha256", planHash);
            request.Add("ArchiveFileName", "archived-layout.json");
            request.Add("ExpectedArchiveFileSha256", review.OriginalArchiveFileSha256);
            request.Add("DerivedFileName", "derived-wired-layout.json");
            request.Add("ExpectedDerivedFileSha256", review.DerivedPayloadFileSha256);
            Dictionary<string, object> receipt = BackendRequest(writableDirectory, request);

            // Extends ApplyPayload's list with the two assembly flags the review already had to
            // carry.
            string[] required = { "ArchivedSourceVerified", "VerificationWitnessNeverSaved",
                "VerifiedAppendOnly", "ExistingObjectPrefixPreserved", "WholeRootRoundtripPassed",
                "UntouchedUtf8BytesPreserved", "FormatAndVersionPreserved", "MetadataLengthPreserved",
                "SourceSnapshotUnchanged", "CopiedUtcTimestampsPreserved",
                "CompleteWiredAssemblyPreparedVerified", "NativeLoaderPoseAuthorityVerified" };
            // The exception names the first key found false, which points straight to the missing
            // proof.
            foreach (string key in required)
                if (!PrefabDtoReader.GetBool(receipt, key))
                    throw new InvalidDataException("Complete assembly paired-codec receipt missing: " + key);
            // These must stay false in the receipt, matching the gate on the review at the top.
            string[] forbidden = { "NativeSocketGraphVerified", "NativeReloadVerified",
                "PoweredGameplayVerified", "SourcePowerPolicyCopied" };
            foreach (string key in forbidden)
                if (PrefabDtoReader.GetBool(receipt, key)) throw new InvalidDataException("Native connections/power/reload remain untested.");
            // Binds the receipt to the review's derived payload, revision, policy and pose proof,
            // and its counts: existing and expected totals to the plan's top-level fields,
            // appended objects and connections to the review.
            if (PrefabDtoReader.GetText(receipt, "DerivedPayloadFileSha256") != review.DerivedPayloadFileSha256 ||
                PrefabDtoReader.GetText(receipt, "DerivedPayloadRevision") != review.DerivedPayloadRevision ||
                PrefabDtoReader.GetText(receipt, "DerivedPayloadPolicySha256") != review.DerivedPayloadPolicySha256 ||
                PrefabDtoReader.GetText(receipt, "NativeLoaderPoseProofSha256") != review.NativeLoaderPoseProofSha256 ||
                PrefabDtoReader.GetCount(receipt, "RawReplacementCount") != 0 ||
                PrefabDtoReader.GetCount(receipt, "RawSuffixInsertionCount") != 1 ||
                PrefabDtoReader.GetText(receipt, "ArchiveFileSha256") != review.OriginalArchiveFileSha256 ||
                PrefabDtoReader.GetText(receipt, "PlanFileSha256") != planHash ||
                PrefabDtoReader.GetText(receipt, "OwnerEvidenceToken") != owner.EvidenceToken ||
                PrefabDtoReader.GetCount(receipt, "ExistingObjectCount") != PrefabDtoReader.GetCount(plan, "ExistingObjects") ||
                PrefabDtoReader.GetCount(receipt, "AppendedObjectCount") != review.ProposedPlacementObjects ||
                PrefabDtoReader.GetCount(receipt, "ExpectedObjectCount") != PrefabDtoReader.GetCount(plan, "ExpectedObjectCount") ||
                PrefabDtoReader.GetCount(receipt, "AppendedElectricalConnections") != review.WireObjects)
                throw new InvalidDataException("Exact full-assembly source/count/proof binding differs.");
            // Counts come from the plan and review rather than the receipt, which is equivalent
            // only because the check above proved them equal.
            return new WiredAssemblyResult
            {
                Directory = PrefabDtoReader.GetText(receipt, "StagedDirectory"),
                DataHash = PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(receipt, "StagedDataSha256")),
                MetadataHash = PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(receipt, "StagedMetadataSha256")),
                PlanFileHash = planHash,
                ArchiveFileHash = review.OriginalArchiveFileSha256,
                DerivedFileHash = review.DerivedPayloadFileSha256,
                ExistingObjects = PrefabDtoReader.GetCount(plan, "ExistingObjects"),
                AppendedObjects = review.ProposedPlacementObjects,
                AppendedElectricalConnections = review.WireObjects,
                ExpectedTotalObjects = PrefabDtoReader.GetCount(plan, "ExpectedObjectCount"),
                ExactCompleteAppendAndPairVerified = true,
                CompleteWiredAssemblyPreparedVerified = true,
                NativeLoaderPoseAuthorityVerified = true,
                NativeSocketGraphVerified = false,
                NativeReloadVerified = false,
                PoweredGameplayVerified = false,
                SourcePowerPolicyCopied = false,
                RawReceiptJson = BoundedJsonWriter.Serialize(receipt)
            };
        }

        /// <summary>
        /// Runs a second, nonwriting "prefab-wired-verify" pass against a pair already staged; it
        /// expects sourceDirectory to be writableDirectory\original and the staged pair in
        /// writableDirectory\staged.
        /// </summary>
        public WiredAssemblyResult VerifyWiredAssembly(
            string writableDirectory,
            string sourceDirectory,
            string dataFileName,
            FileSnapshot data,
            FileSnapshot metadata,
            SteamThemeIdentity owner,
            Dictionary<string, object> plan,
            string archivedLayoutJson,
            VerificationRecord review,
            string stagedDataSha256,
            string stagedMetadataSha256)
        {
            if (!Available || review == null) throw new InvalidOperationException("Reviewed copied-pair verifier unavailable.");
            // These paths are not normalized but are compared with a full path, so they match only
            // when writableDirectory is already an absolute normalized path.
            string original = Path.Combine(writableDirectory, "original");
            string staged = Path.Combine(writableDirectory, "staged");
            // The staged files are hashed before the helper runs; for a data file "slot.dat" the
            // metadata is "mf_slot.dat", read with a 64 MiB and a 1 MiB cap respectively.
            if (!string.Equals(Path.GetFullPath(sourceDirectory), original, StringComparison.OrdinalIgnoreCase) ||
                FileSnapshotReader.Read(Path.Combine(staged, dataFileName), 64 * 1024 * 1024).Hash != PrefabDtoReader.ValidateHash(stagedDataSha256) ||
                FileSnapshotReader.Read(Path.Combine(staged, "mf_" + dataFileName), 1024 * 1024).Hash != PrefabDtoReader.ValidateHash(stagedMetadataSha256))
                throw new InvalidDataException("Fresh verifier receives only exact copied original/staged siblings.");
            string planFile = Path.Combine(writableDirectory, "declared-plan.json");
            string archiveFile = Path.Combine(writableDirectory, "archived-layout.json");
            string derivedFile = Path.Combine(writableDirectory, "derived-wired-layout.json");
            // Rewrites the same three files as StageWiredAssembly, so the plan hash is recomputed
            // here rather than taken from the staging result.
            FileSnapshotReader.Write(planFile, FileSnapshotReader.Encode(PrefabDtoReader.GetOpaqueJson(plan, "_ExactJson")));
            FileSnapshotReader.Write(archiveFile, FileSnapshotReader.Encode(archivedLayoutJson));
            FileSnapshotReader.Write(derivedFile, FileSnapshotReader.Encode(review.RawDerivedPayloadJson));
            string planHash = FileSnapshotReader.Read(planFile, 16 * 1024 * 1024).Hash;
            if (FileSnapshotReader.Read(archiveFile, 16 * 1024 * 1024).Hash != review.OriginalArchiveFileSha256 ||
                FileSnapshotReader.Read(derivedFile, 16 * 1024 * 1024).Hash != review.DerivedPayloadFileSha256)
                throw new InvalidDataException("Verifier source/derivative changed.");
            Dictionary<string, object> request = BaseRequest("prefab-wired-verify", sourceDirectory, dataFileName,
                data, metadata, owner);
            request.Add("PlanFileName", "declared-plan.json");
            request.Add("ExpectedPlanFileSha256", planHash);
            request.Add("ArchiveFileName", "archived-layout.json");
            request.Add("ExpectedArchiveFileSha256", review.OriginalArchiveFileSha256);
            request.Add("DerivedFileName", "derived-wired-layout.json");
            request.Add("ExpectedDerivedFileSha256", review.DerivedPayloadFileSha256);
            // Passing the staged hashes lets the helper prove it examined the same pair this
            // method hashed.
            request.Add("ExpectedStagedDataSha256", stagedDataSha256);
            request.Add("ExpectedStagedMetadataSha256", stagedMetadataSha256);
            Dictionary<string, object> receipt = BackendRequest(writableDirectory, request);
            // Adds "VerificationOnly" and "NoSaveDataOrMetadataWrites" to the staging flags, so a
            // receipt from a run that wrote anything is refused.
            foreach (string k in new[] {"VerificationOnly","NoSaveDataOrMetadataWrites","ArchivedSourceVerified","VerificationWitnessNeverSaved","VerifiedAppendOnly","ExistingObjectPrefixPreserved","WholeRootRoundtripPassed","UntouchedUtf8BytesPreserved","FormatAndVersionPreserved","MetadataLengthPreserved","SourceSnapshotUnchanged","CopiedUtcTimestampsPreserved","CompleteWiredAssemblyPreparedVerified","NativeLoaderPoseAuthorityVerified"})
                if (!PrefabDtoReader.GetBool(receipt, k)) throw new InvalidDataException("Fresh nonwriting pair proof missing: " + k);
            foreach (string k in new[] {"NativeSocketGraphVerified","NativeReloadVerified","PoweredGameplayVerified","SourcePowerPolicyCopied"})
                if (PrefabDtoReader.GetBool(receipt, k)) throw new InvalidDataException("Native graph/power/reload still require the first gameplay test.");
            // On top of the staging bindings, the receipt's staged hashes must equal the caller's
            // and its staged directory must resolve to this method's staged folder.
            if (PrefabDtoReader.GetText(receipt, "DerivedPayloadFileSha256") != review.DerivedPayloadFileSha256 ||
                PrefabDtoReader.GetText(receipt, "DerivedPayloadRevision") != review.DerivedPayloadRevision ||
                PrefabDtoReader.GetText(receipt, "DerivedPayloadPolicySha256") != review.DerivedPayloadPolicySha256 ||
                PrefabDtoReader.GetText(receipt, "NativeLoaderPoseProofSha256") != review.NativeLoaderPoseProofSha256 ||
                PrefabDtoReader.GetText(receipt, "ArchiveFileSha256") != review.OriginalArchiveFileSha256 ||
                PrefabDtoReader.GetText(receipt, "PlanFileSha256") != planHash ||
                PrefabDtoReader.GetText(receipt, "OwnerEvidenceToken") != owner.EvidenceToken ||
                PrefabDtoReader.GetCount(receipt, "AppendedElectricalConnections") != review.WireObjects ||
                PrefabDtoReader.GetCount(receipt, "ExistingObjectCount") != PrefabDtoReader.GetCount(plan, "ExistingObjects") ||
                PrefabDtoReader.GetCount(receipt, "AppendedObjectCount") != review.ProposedPlacementObjects ||
                PrefabDtoReader.GetCount(receipt, "ExpectedObjectCount") != PrefabDtoReader.GetCount(plan, "ExpectedObjectCount") ||
                PrefabDtoReader.GetCount(receipt, "RawReplacementCount") != 0 || PrefabDtoReader.GetCount(receipt, "RawSuffixInsertionCount") != 1 ||
                PrefabDtoReader.GetText(receipt, "StagedDataSha256") != stagedDataSha256 ||
                PrefabDtoReader.GetText(receipt, "StagedMetadataSha256") != stagedMetadataSha256 ||
                !string.Equals(Path.GetFullPath(PrefabDtoReader.GetText(receipt, "StagedDirectory")), staged, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Nonwriting verification receipt changed its bound complete pair/assembly.");
            // Directory and hashes are the locally checked values, which the receipt was just
            // proved to echo.
            return new WiredAssemblyResult{Directory=staged,DataHash=stagedDataSha256,MetadataHash=stagedMetadataSha256,PlanFileHash=planHash,ArchiveFileHash=review.OriginalArchiveFileSha256,DerivedFileHash=review.DerivedPayloadFileSha256,ExistingObjects=PrefabDtoReader.GetCount(plan,"ExistingObjects"),AppendedObjects=review.ProposedPlacementObjects,AppendedElectricalConnections=review.WireObjects,ExpectedTotalObjects=PrefabDtoReader.GetCount(plan,"ExpectedObjectCount"),ExactCompleteAppendAndPairVerified=true,CompleteWiredAssemblyPreparedVerified=true,NativeLoaderPoseAuthorityVerified=true,NativeSocketGraphVerified=false,NativeReloadVerified=false,PoweredGameplayVerified=false,SourcePowerPolicyCopied=false,RawReceiptJson=BoundedJsonWriter.Serialize(receipt)};
        }

        /// <summary>
        /// Sends a request to the .NET helper and also requires the answer to echo the data file
        /// name and confirm the source snapshot was unchanged.
        /// </summary>
        private Dictionary<string, object> BackendRequest(
            string requestDirectory,
            Dictionary<string, object> request)
        {
            // Every backend request folder must sit under the helper's "requests" folder, which
            // limits where the helper reads and writes.
            FileSnapshotReader.RequireWithin(requestDirectory, Path.Combine(helperDirectory, "requests"));
            // Added here, so callers must not set this key themselves; Add would throw on a
            // duplicate.
            request.Add("NomNomAppPath", nomNomDirectory);
            Dictionary<string, object> raw = Run(dotnet, Path.Combine(helperDirectory, "calrafen.PrefabLibraryCopiedHelper.dll"),
                requestDirectory, request);
            // These checks come on top of Run's identity, success and scope checks.
            if (PrefabDtoReader.GetText(raw, "DataFileName") != PrefabDtoReader.GetText(request, "DataFileName") ||
                !PrefabDtoReader.GetBool(raw, "SourceSnapshotUnchanged"))
                throw new InvalidDataException("Copied helper source/save identity proof missing.");
            return raw;
        }

        /// <summary>
        /// Builds the fields shared by all helper commands; owner fields are added only for a
        /// non-null owner, which InspectCopiedSave relies on.
        /// </summary>
        private static Dictionary<string, object> BaseRequest(
            string command,
            string sourceDirectory,
            string dataFileName,
            FileSnapshot data,
            FileSnapshot metadata,
            SteamThemeIdentity owner)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["SchemaVersion"] = 1;
            request["Command"] = command;
            request["SaveDirectory"] = sourceDirectory;
            request["DataFileName"] = dataFileName;
            request["ExpectedDataSha256"] = data.Hash;
            request["ExpectedMetadataSha256"] = metadata.Hash;
            if (owner != null)
            {
                request.Add("AuthorUID", owner.Uid);
                request.Add("PlatformToken", owner.PlatformToken);
                request.Add("OwnerEvidenceToken", owner.EvidenceToken);
            }
            return request;
        }

        /// <summary>
        /// Writes request-&lt;id&gt;.json, launches the executable with the entry point, request
        /// path and result path, waits up to 60 seconds, then reads and checks
        /// result-&lt;id&gt;.json.
        /// </summary>
        private Dictionary<string, object> Run(
            string executable,
            string entrypoint,
            string requestDirectory,
            Dictionary<string, object> request)
        {
            // The runtime is verified before launch and again after exit, so a pinned file changed
            // while the process ran is caught.
            RequireRuntime();
            FileSnapshotReader.GuardPath(requestDirectory);
            string requestToken = Guid.NewGuid().ToString("N");
            // Add throws if the dictionary already holds these keys, so each request dictionary
            // can pass through Run only once.
            request.Add("RequestId", requestToken);
            request.Add("RequestDirectory", Path.GetFullPath(requestDirectory));
            string requestFile = Path.Combine(requestDirectory, "request-" + requestToken + ".json");
            string resultFile = Path.Combine(requestDirectory, "result-" + requestToken + ".json");
            byte[] encoded = FileSnapshotReader.Encode(BoundedJsonWriter.Serialize(request));
            // The encoded byte length is bounded separately, since the writer's limit counts
            // characters.
            if (encoded.Length > 32 * 1024 * 1024) throw new InvalidDataException("Private request exceeds bound.");
            FileSnapshotReader.Write(requestFile, encoded);

            // This path must never exist: Python's -B flag stops bytecode files being written and
            // -X pycache_prefix points any cache here, so its absence before and after shows
            // nothing was cached.
            string pycache = Path.Combine(requestDirectory, "unused-bytecode");
            FileSnapshotReader.GuardPath(pycache);
            // The check applies only when executable is the exact Python path string given at
            // construction.
            if (executable == python && (File.Exists(pycache) || Directory.Exists(pycache)))
                throw new InvalidDataException("Private Python cache prefix must be absent.");
            // Python gets -s to skip the user site-packages folder and -B to disable bytecode
            // writing; the .NET runtime gets only the three quoted paths.
            string prefix = executable == python ? "-s -B -X " + Quote("pycache_prefix=" + pycache) + " " : "";
            string arguments = prefix + Quote(entrypoint) + " " + Quote(requestFile) + " " + Quote(resultFile);
            ProcessStartInfo info = new ProcessStartInfo(executable, arguments);
            // UseShellExecute must be false so the executable is started directly with these
            // arguments and no shell association.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.WorkingDirectory = requestDirectory;
            using (Process process = Process.Start(info))
            {
                // After 60000 ms, that is 60 seconds, the process is killed and the result file is
                // never read.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("Private copied check timed out; no live commit exists.");
                }
                // The result must be valid UTF-8 under 32 MiB; the strict decoder throws on
                // invalid bytes instead of substituting characters.
                FileSnapshot result = FileSnapshotReader.Read(resultFile, 32 * 1024 * 1024);
                Dictionary<string, object> raw = PrefabDtoReader.ExpectDictionary(json.DeserializeObject(
                    new UTF8Encoding(false, true).GetString(result.Bytes)));
                RequireRuntime();
                FileSnapshotReader.GuardPath(pycache);
                if (executable == python && (File.Exists(pycache) || Directory.Exists(pycache)))
                    throw new InvalidDataException("Private bytecode-cache absence changed.");
                // The echoed RequestId ties the result to this request, so a result file left by
                // another request is refused.
                if (PrefabDtoReader.GetText(raw, "RequestId") != requestToken)
                    throw new InvalidDataException("Private helper request identity differs.");
                // The result is parsed before the exit code is checked, so a failing process must
                // still write a readable result file; its "Error" text becomes the exception
                // message when present.
                if (!PrefabDtoReader.GetBool(raw, "Success") || process.ExitCode != 0)
                    throw new InvalidDataException(raw.ContainsKey("Error") ? PrefabDtoReader.GetText(raw, "Error")
                        : "Private copied helper failed.");
                // The helper must report the copy-only scope with live commit off; either flag
                // wrong rejects the result.
                if (PrefabDtoReader.GetBool(raw, "LiveCommitEnabled") || !PrefabDtoReader.GetBool(raw, "CopyOnly"))
                    throw new InvalidDataException("Private helper scope differs.");
                return raw;
            }
        }

        /// <summary>
        /// Every listed runtime file must be pinned, and then every pin, including any extra ones,
        /// must still hash to its recorded value.
        /// </summary>
        private void RequireRuntime()
        {
            if (!privateEnabled)
                throw new InvalidOperationException("No production prefab transport is enabled.");
            // Built from the normalized directories so these strings match pin keys under the
            // case-insensitive comparer.
            string[] files = { python, dotnet,
                Path.Combine(helperDirectory, "calrafen.PrefabLibraryCopiedHelper.dll"),
                Path.Combine(helperDirectory, "calrafen.PrefabLibraryCopiedHelper.runtimeconfig.json"),
                Path.Combine(helperDirectory, "data", "definitions.json"),
                Path.Combine(helperDirectory, "data", "mapping.json"),
                Path.Combine(gatewayDirectory, "prefab_plan_gateway.py"),
                Path.Combine(gatewayDirectory, "prefab_library_backend.py"),
                Path.Combine(nomNomDirectory, "libNOM.io.dll"),
                Path.Combine(nomNomDirectory, "libNOM.map.dll"),
                Path.Combine(nomNomDirectory, "download", "mapping.json") };
            foreach (string file in files)
                if (!pins.ContainsKey(file)) throw new InvalidDataException("Private prefab manifest incomplete.");
            // Each pinned file is hashed afresh with a 64 MiB cap on every call.
            foreach (KeyValuePair<string, string> pin in pins)
                if (Hash(pin.Key, 64 * 1024 * 1024) != pin.Value)
                    throw new InvalidDataException("Pinned prefab helper/planner/codec changed.");
        }

        /// <summary>
        /// Non-empty files are hashed through FileSnapshotReader.Read; empty files take a separate
        /// path that proves the file stayed empty while it was read.
        /// </summary>
        private static string Hash(string path, int maximumBytes)
        {
            FileSnapshotReader.GuardPath(path);
            FileInfo before = new FileInfo(path);
            if (!before.Exists || before.Length > maximumBytes)
                throw new InvalidDataException("Pinned runtime file is absent or exceeds its bound.");
            // For a zero-length file the hash is computed over an empty array, after confirming
            // the stream really has no bytes.
            if (before.Length == 0)
            {
                DateTime createdUtc = before.CreationTimeUtc;
                DateTime writtenUtc = before.LastWriteTimeUtc;
                string hash;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // ReadByte returns -1 only at end of stream, so any byte present means the
                    // file grew after the first check.
                    if (stream.Length != 0 || stream.ReadByte() != -1)
                        throw new IOException("Empty pinned runtime file changed while reading.");
                    hash = FileSnapshotReader.Hash(new byte[0]);
                }
                FileSnapshotReader.GuardPath(path);
                FileInfo after = new FileInfo(path);
                // Existence, length and both timestamps must match what was seen before, or the
                // empty file is treated as changed.
                if (!after.Exists || after.Length != 0 || after.CreationTimeUtc != createdUtc ||
                    after.LastWriteTimeUtc != writtenUtc)
                    throw new IOException("Empty pinned runtime file changed.");
                return hash;
            }
            return FileSnapshotReader.Read(path, maximumBytes).Hash;
        }

        /// <summary>
        /// Wraps a value in double quotes for the argument string, so a path such as C:\a b\c.json
        /// stays one argument. Values with quotes or control characters are refused, because an
        /// embedded quote would end the argument early.
        /// </summary>
        private static string Quote(string value)
        {
            if (value.Contains("\"") || value.Any(char.IsControl))
                throw new InvalidDataException("Malformed private helper path.");
            return "\"" + value + "\"";
        }
    }
}
