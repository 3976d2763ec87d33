/*
 * Verifies one derived geometry bundle for a single accepted archive hash and, on success, fills a
 * VerificationRecord describing it. TryLookup parses the archive JSON from PrefabLibraryReader,
 * then reads two files from the derived folder with size limits and requires each to match a fixed
 * SHA-256 hash. It cross-checks fields of the derived evidence against the archive body and its
 * layout, rejects evidence that marks any listed untested outcome as true, and requires fixed
 * membership counts. The record is built only after every check passes, carrying those hashes, the
 * decoded geometry JSON and the counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PrefabPlacement
{
    /// Validates the copied complete wired-assembly geometry bundle. This is not
    /// the normalized gameplay payload, placement authority, or trainer behavior.
    internal sealed class DerivedPayloadVerifier : global::AccountUnlockTransactions.IIdentityProbe
    {
        /// <summary>
        /// Expected hash of whole-wire-geometry.json; it is also written into the record as its
        /// Token.
        /// </summary>
        internal const string DerivedSha = "0ee12a5dac0e21b325b9b19f561fb67a3e33ca34749a36df2d7dd5a71d520167";
        internal const string LogicalRevision = "155505d601099e51beacbcc05a56661a1e47de830e6bfab38722c4b2d9a400a1";
        /// <summary>
        /// Copied into the record as the policy hash; TryLookup checks no file against it.
        /// </summary>
        internal const string PolicySha = "08b3d084e7e86d574d29327daaf271dbf0ea4db9b8da07d9eba68be9a84b57a4";
        /// <summary>
        /// Expected hash of WHOLE-WIRE-GEOMETRY-FREEZE.json, which is read and checked before the
        /// geometry file.
        /// </summary>
        internal const string LoaderProofSha = "46f05a9b939fde39d012464366bda606fd15bc389b6533d14b37a35090be2788";

        private readonly string root;
        private readonly global::AccountUnlockTransactions.PrefabLibraryReader source;

        internal DerivedPayloadVerifier(string helperDirectory)
        {
            // Every derived file is resolved under helperDirectory/prefab-library/derived, and
            // ResolveContained is given this root for each read.
            root = Path.Combine(Path.GetFullPath(helperDirectory), "prefab-library", "derived");
            source = new global::AccountUnlockTransactions.PrefabLibraryReader(helperDirectory);
        }

        /// <summary>
        /// Returns false only when the argument is not the one supported hash. Every later mismatch
        /// throws InvalidDataException instead, and record stays null on any failure.
        /// </summary>
        public bool TryLookup(string archiveFileSha256, out global::AccountUnlockTransactions.VerificationRecord record)
        {
            record = null;
            if (archiveFileSha256 != "677649b339089074ba809e35edc820f49314ef661470aa61dfaf71fff37a8eb9")
                return false;

            // The archive is parsed before any derived file is read, so a malformed archive fails
            // first.
            Dictionary<string, object> archive = global::AccountUnlockTransactions.StrictJson.Parse(source.RawArchiveJson);
            Dictionary<string, object> body = global::AccountUnlockTransactions.PrefabDtoReader.ExpectDictionary(
                global::AccountUnlockTransactions.PrefabDtoReader.GetRequiredField(archive, "Body"));

            // Read capped at 4194304 bytes (4 MiB); the geometry file below is capped at 16777216
            // bytes (16 MiB).
            FileSnapshot proof = FileSnapshotReader.ReadBounded(
                FileSnapshotReader.ResolveContained(Path.Combine(root, "WHOLE-WIRE-GEOMETRY-FREEZE.json"), root), 4194304);
            if (proof.Hash != LoaderProofSha)
                throw new InvalidDataException("The reviewed saved-wire loader evidence changed.");

            FileSnapshot derived = FileSnapshotReader.ReadBounded(
                FileSnapshotReader.ResolveContained(Path.Combine(root, "whole-wire-geometry.json"), root), 16777216);
            if (derived.Hash != DerivedSha)
                throw new InvalidDataException("The complete saved assembly derivative changed.");

            // throwOnInvalidBytes is true, so invalid UTF-8 sequences raise an exception instead
            // of being replaced.
            string derivedJson = new UTF8Encoding(false, true).GetString(derived.Bytes);
            Dictionary<string, object> payload = global::AccountUnlockTransactions.StrictJson.Parse(derivedJson);
            Dictionary<string, object> evidence = global::AccountUnlockTransactions.PrefabDtoReader.ExpectDictionary(
                global::AccountUnlockTransactions.PrefabDtoReader.GetRequiredField(payload, "Evidence"));
            Dictionary<string, object> layout = global::AccountUnlockTransactions.PrefabDtoReader.ExpectDictionary(
                global::AccountUnlockTransactions.PrefabDtoReader.GetRequiredField(body, "Layout"));

            // Ties the evidence to this exact source: its SourceArchiveFileSha256 must equal the
            // argument, its SourceBaseRevision must equal the archive body's, and its
            // SourceLayoutRevision must equal the layout's Sha256.
            if (global::AccountUnlockTransactions.PrefabDtoReader.GetText(payload, "Sha256") != LogicalRevision ||
                global::AccountUnlockTransactions.PrefabDtoReader.GetText(evidence, "Format") != "calrafen-sky-copied-whole-wire-geometry-evidence" ||
                global::AccountUnlockTransactions.PrefabDtoReader.GetCount(evidence, "Version") != 1 ||
                global::AccountUnlockTransactions.PrefabDtoReader.GetText(evidence, "SourceArchiveFileSha256") != archiveFileSha256 ||
                global::AccountUnlockTransactions.PrefabDtoReader.GetText(evidence, "SourceBaseRevision") !=
                    global::AccountUnlockTransactions.PrefabDtoReader.GetText(body, "SourceBaseRevision") ||
                global::AccountUnlockTransactions.PrefabDtoReader.GetText(evidence, "SourceLayoutRevision") !=
                    global::AccountUnlockTransactions.PrefabDtoReader.GetText(layout, "Sha256"))
                throw new InvalidDataException("Complete assembly source authority differs from the immutable capture.");

            // Each listed flag must read false in the evidence; a single true value fails the
            // whole lookup.
            string[] untestedClaims =
            {
                "EndpointOwnerIndicesInferred", "NativeSocketGraphVerified", "NativeReloadVerified",
                "DestinationOwnershipOrFitVerified", "SourcePowerPolicyCopied", "SaveWriterAuthority",
                "LivePlacementImplemented"
            };
            foreach (string claim in untestedClaims)
                if (global::AccountUnlockTransactions.PrefabDtoReader.GetBool(evidence, claim))
                    throw new InvalidDataException("Geometry evidence cannot attest an untested native outcome.");

            // The counts fit together: 1848 ordinary plus 273 wire objects give the 2121 Records
            // rows, and adding the 2 Excluded rows gives the 2123 source objects written to the
            // record.
            if (!global::AccountUnlockTransactions.PrefabDtoReader.GetBool(evidence, "FloatingEndpointsRetained") ||
                global::AccountUnlockTransactions.PrefabDtoReader.GetCount(evidence, "OrdinaryCount") != 1848 ||
                global::AccountUnlockTransactions.PrefabDtoReader.GetCount(evidence, "ExistingPowerWireCount") != 273 ||
                global::AccountUnlockTransactions.PrefabDtoReader.ExpectRows(
                    global::AccountUnlockTransactions.PrefabDtoReader.GetRequiredField(evidence, "Records")).Count != 2121 ||
                global::AccountUnlockTransactions.PrefabDtoReader.ExpectRows(
                    global::AccountUnlockTransactions.PrefabDtoReader.GetRequiredField(evidence, "Excluded")).Count != 2)
                throw new InvalidDataException("Complete experimental assembly membership changed.");

            record = new global::AccountUnlockTransactions.VerificationRecord
            {
                // NativeSocketGraphVerified, NativeReloadVerified and SourcePowerPolicyCopied are
                // set false below, matching the flags the evidence was required not to claim.
                Token = DerivedSha,
                OriginalArchiveFileSha256 = archiveFileSha256,
                ArchiveBodyRevision = global::AccountUnlockTransactions.PrefabDtoReader.GetText(archive, "Sha256"),
                SourceBaseRevision = global::AccountUnlockTransactions.PrefabDtoReader.GetText(body, "SourceBaseRevision"),
                DerivedPayloadFileSha256 = DerivedSha,
                DerivedPayloadRevision = LogicalRevision,
                DerivedPayloadPolicySha256 = PolicySha,
                NativeLoaderPoseProofSha256 = LoaderProofSha,
                RawDerivedPayloadJson = derivedJson,
                CompleteSourceObjects = 2123,
                OrdinaryObjects = 1848,
                WireObjects = 273,
                ProposedPlacementObjects = 2121,
                ExcludedObjects = 2,
                CompleteWiredAssemblyPreparedVerified = true,
                NativeLoaderPoseAuthorityVerified = true,
                NativeSocketGraphVerified = false,
                NativeReloadVerified = false,
                PoweredGameplayVerified = false,
                SourcePowerPolicyCopied = false
            };
            return true;
        }
    }
}
