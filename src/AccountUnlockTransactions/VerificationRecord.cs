/*
 * Holds the outcome of one verification pass as plain fields: strings named as file hashes,
 * revisions and raw JSON, object counts, and yes/no flags. It has no logic of its own, so code
 * elsewhere in the assembly fills it in and reads it back.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace AccountUnlockTransactions
{
    internal sealed class VerificationRecord
    {
        internal string Token;
        internal string OriginalArchiveFileSha256;
        internal string ArchiveBodyRevision;
        internal string SourceBaseRevision;
        internal string DerivedPayloadFileSha256;
        internal string DerivedPayloadRevision;
        internal string DerivedPayloadPolicySha256;
        internal string NativeLoaderPoseProofSha256;
        internal string RawDerivedPayloadJson;
        /// <summary>
        /// The counts start at 0 and the flags at false until something assigns them, so a record
        /// that was never filled reads as nothing counted and nothing verified.
        /// </summary>
        internal int CompleteSourceObjects;
        internal int OrdinaryObjects;
        internal int WireObjects;
        internal int ProposedPlacementObjects;
        internal int ExcludedObjects;
        internal bool CompleteWiredAssemblyPreparedVerified;
        internal bool NativeLoaderPoseAuthorityVerified;
        internal bool NativeSocketGraphVerified;
        internal bool NativeReloadVerified;
        internal bool PoweredGameplayVerified;
        internal bool SourcePowerPolicyCopied;
    }
}
