/*
 * Fingerprints the stock archive next to the game and the two mod folders, and refuses to go on
 * when either could change the base/palette table. ComputeFingerprint checks the archive against a
 * pinned length and hash. It walks both mod roots through InspectMods into one ordered entry list,
 * then reads the archive again to make sure it did not change in the meantime. InspectMods throws
 * on any .pak file, any loose BASEBUILDINGOBJECTSTABLE.* file, files that change while being read,
 * or a tree past its bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrefabPlacement;

namespace AccountUnlockTransactions {
    internal sealed class ThemeArchiveGuard {
        private readonly string expectedArchiveHash; private readonly long expectedArchiveLength;
        internal ThemeArchiveGuard(string expectedHash,long expectedLength){expectedArchiveHash=expectedHash;expectedArchiveLength=expectedLength;}
        /// <summary>
        /// Root is two levels above the executable, so C:\G\Binaries\NMS.exe gives C:\G, and the
        /// archive is read from C:\G\GAMEDATA\PCBANKS.
        /// </summary>
        internal string ComputeFingerprint(string gamePath) {
            string root=Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(gamePath))),pak=Path.Combine(root,"GAMEDATA","PCBANKS","NMSARC.Precache.pak"); FileSnapshot archive=FileSnapshotReader.Read(pak,33554432);
            if(archive.Length!=expectedArchiveLength||archive.Hash!=expectedArchiveHash) throw new InvalidDataException("The current stock base/palette table archive changed. Revalidate the theme before applying it.");
            // Both roots are always inspected in this order. A missing root still adds a
            // "missing:" entry, so whether a folder is absent changes the fingerprint.
            var entries=new List<string>(); foreach(string modRoot in new[]{Path.Combine(root,"GAMEDATA","MODS"),Path.Combine(root,"GAMEDATA","PCBANKS","MODS")}) InspectMods(modRoot,entries);
            // The second read, compared with the first, catches an archive swapped during the mod
            // walk. The result hashes the archive hash, a newline and the newline-joined entries.
            FileSnapshotReader.RequireSame(archive,FileSnapshotReader.Read(pak,33554432)); return FileSnapshotReader.Sha256(FileSnapshotReader.Utf8(archive.Hash+"\n"+String.Join("\n",entries.ToArray())));
        }
        /// <summary>
        /// Depth-first walk using a stack. Every folder popped is checked for reparse points and
        /// counted, and the 4097th folder throws.
        /// </summary>
        private static void InspectMods(string root,List<string> output) { FileSnapshotReader.RequireNoReparse(root); if(!Directory.Exists(root)){output.Add("missing:"+root.ToUpperInvariant());return;} var pending=new Stack<string>();pending.Push(root);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); int directories=0,files=0; while(pending.Count!=0){string folder=pending.Pop();FileSnapshotReader.RequireNoReparse(folder); if(++directories>4096)throw new InvalidDataException("The mod tree exceeds its inspection bound.");output.Add("directory:"+folder.ToUpperInvariant());
                // Sorting children case-insensitively makes the entry list, and so the
                // fingerprint, independent of enumeration order. More than 20000 children in
                // total, or a repeated path, throws. For a plain file, one byte is read and its
                // length and UTC times are compared with values taken beforehand, so a file
                // touched mid-check throws IOException.
                foreach(string child in Directory.GetFileSystemEntries(folder).OrderBy(item=>item,StringComparer.OrdinalIgnoreCase)){if(++files>20000||!seen.Add(child))throw new InvalidDataException("The mod inventory is too large or ambiguous.");FileSnapshotReader.RequireNoReparse(child);FileAttributes attributes=File.GetAttributes(child);if((attributes&FileAttributes.Directory)!=0)pending.Push(child);else{string name=Path.GetFileName(child);if(name.EndsWith(".pak",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("An uninspected packed mod may override the base/palette table. No mods were changed; review that pack before theming bases.");if(name.StartsWith("BASEBUILDINGOBJECTSTABLE.",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("A loose base/palette table override is present. No mods were changed; theme encoding needs revalidation.");var info=new FileInfo(child);long length=info.Length;DateTime created=info.CreationTimeUtc,modified=info.LastWriteTimeUtc;using(FileStream stream=new FileStream(child,FileMode.Open,FileAccess.Read,FileShare.Read))stream.ReadByte();FileSnapshotReader.RequireNoReparse(child);info.Refresh();if(!info.Exists||info.Length!=length||info.CreationTimeUtc!=created||info.LastWriteTimeUtc!=modified)throw new IOException("The mod inventory changed during the theme preflight.");output.Add("file:"+child.ToUpperInvariant()+":"+length+":"+created.Ticks+":"+modified.Ticks);}}
            }
        }
    }
}
