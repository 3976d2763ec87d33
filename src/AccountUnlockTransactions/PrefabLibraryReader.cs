using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NmsLiveTrainer;
using PrefabPlacement;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// Reads the one captured layout, Prefab One, from the library folder beside the program. The
    /// archive is pinned by SHA-256, so every read returns the reviewed text or throws.
    /// </summary>
    internal sealed class PrefabLibraryReader
    {
        internal const string ArchiveSha256 = "677649b339089074ba809e35edc820f49314ef661470aa61dfaf71fff37a8eb9";
        internal const string LayoutName = "Prefab One";
        /// <summary>
        /// The pinned archive holds 2123 objects: 2121 that are placed (1848 ordinary parts and 273
        /// power wires) and 2 that are excluded. DerivedPayloadVerifier asserts the same counts
        /// against the derived wire geometry.
        /// </summary>
        private const int SourceObjects = 2123;
        private const int PlacedObjects = 2121;
        private const int PowerWires = 273;

        private readonly string archivePath;

        internal PrefabLibraryReader(string appDirectory)
        {
            archivePath = Path.Combine(Path.GetFullPath(appDirectory), "prefab-library", "prefab-one.json");
        }

        /// <summary>
        /// The exact archive text, decoded strictly from the bytes whose hash was checked. It is
        /// forwarded to the helpers as it is and never serialized again.
        /// </summary>
        internal string RawArchiveJson
        {
            get
            {
                FileSnapshot archive;
                try
                {
                    archive = FileSnapshotReader.Read(archivePath, 16777216);
                }
                catch (Exception missing) when (missing is FileNotFoundException || missing is DirectoryNotFoundException)
                {
                    throw new InvalidOperationException("The saved layout " + LayoutName + " is not installed beside the trainer (prefab-library" + Path.DirectorySeparatorChar + "prefab-one.json). No save was read or changed.");
                }
                if (archive.Hash != ArchiveSha256)
                    throw new InvalidDataException("The saved layout " + LayoutName + " differs from the reviewed capture. No save was read or changed.");
                return new UTF8Encoding(false, true).GetString(archive.Bytes);
            }
        }

        /// <summary>
        /// A new object on every call, since the library service completes it with the verified
        /// payload's counts.
        /// </summary>
        internal PrefabLayoutInfo BuildLayoutInfo()
        {
            return Describe(ArchiveSha256, StrictJson.Parse(RawArchiveJson));
        }

        /// <summary>
        /// The layout's token is the archive file's hash: the derived payload is looked up by it
        /// and placement requires it. Deployable connections and the wiring flags stay unset until
        /// the derived payload is verified.
        /// </summary>
        internal static PrefabLayoutInfo Describe(string archiveSha256, Dictionary<string, object> archive)
        {
            PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(archive, "Sha256"));
            Dictionary<string, object> body = PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(archive, "Body"));
            PrefabDtoReader.ValidateHash(PrefabDtoReader.GetText(PrefabDtoReader.ExpectDictionary(PrefabDtoReader.GetRequiredField(body, "Layout")), "Sha256"));
            return new PrefabLayoutInfo
            {
                Token = PrefabDtoReader.ValidateHash(archiveSha256),
                Name = LayoutName,
                SourceLabel = "Slot " + PrefabDtoReader.GetCount(body, "SaveSlot") + " base",
                ContextLabel = PrefabDtoReader.GetText(body, "SourceContext"),
                SourceObjects = SourceObjects,
                IncludedObjects = PlacedObjects,
                ExcludedObjects = SourceObjects - PlacedObjects,
                ProposedPlacementObjects = PlacedObjects,
                PreservedElectricalConnections = PowerWires,
                PayloadAndSourceProvenanceVerified = true
            };
        }
    }
}
