/*
 * Unpacks an embedded zip of runtime files into a folder under the state directory, checks every
 * file against a JSON inventory inside the zip, and then opens the game-content form on top of
 * that folder. BuildContentForm calls LoadRuntime. LoadRuntime reads the inventory through
 * ReadInventory, extracts into a staging folder, checks it with VerifyRuntime and moves it into
 * place. The same inventory is checked again later through a callback handed to the refresh
 * client. PathInside and VerifyAbsentReparseTarget keep every path under its root and refuse
 * linked folders or files along the way. The membership callback runs before anything touches
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NmsLiveTrainer.WorkshopCandidate;

namespace NmsLiveTrainer
{
    internal static class MemberGameContent
    {
        private const string Resource = "NmsLiveTrainer.MemberContent.zip";
        private const string Index = "content-index.json";
        /// <summary>
        /// Size limits: the embedded zip must be smaller than MaximumBundle bytes, the declared
        /// file sizes together may not exceed MaximumExtracted, and the zip may hold at most
        /// MaximumFiles entries besides the index.
        /// </summary>
        private const int MaximumBundle = 28 * 1024 * 1024;
        private const int MaximumExtracted = 64 * 1024 * 1024;
        private const int MaximumFiles = 2400;
        /// <summary>
        /// Fallback catalogue, parsed each time a form is built and kept when no saved catalogue
        /// exists or the saved one fails to load.
        /// </summary>
        private const string Empty = "{\"schemaVersion\":1,\"snapshotKind\":\"installed-baseline\",\"installedBuildId\":\"25732212\",\"targetBuildId\":\"26540391\",\"verifiedUpdateAdditions\":false,\"createsItems\":false,\"saveWriteAuthorized\":false,\"blockedAssets\":[],\"entries\":[]}";
        /// <summary>
        /// Strict UTF-8 without a byte-order mark, so invalid byte sequences in the index throw
        /// instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Both callbacks are required. checkMembership runs first and is then passed to the
        /// refresh client together with findGame, so the client can check membership again later.
        /// The runtime folder is extracted or reused, and then checked, before the form exists.
        /// </summary>
        internal static GameContentForm BuildContentForm(
            string state, Func<string> findGame, Action checkMembership)
        {
            List<Entry> inventory;
            if (findGame == null || checkMembership == null)
                throw new ArgumentNullException("A member session is required for Game content.");
            checkMembership();
            // All content lives under state\content. The path is resolved to a full path first, so
            // the prefix check in PathInside compares absolute paths.
            string root = Path.GetFullPath(Path.Combine(state, "content"));
            VerifyAbsentReparseTarget(root);
            Directory.CreateDirectory(root);
            string runtime = LoadRuntime(root, out inventory);
            GameContentRefreshClient client = new GameContentRefreshClient(
                runtime, root, findGame, checkMembership,
                delegate { VerifyRuntime(runtime, inventory); });
            // Start from the fallback catalogue; a saved catalogue replaces it only if it loads.
            GameContentCatalogue catalogue = GameContentCatalogue.Parse(Empty);
            // A missing, unreadable or malformed saved catalogue is not fatal: these three
            // exception types leave the fallback in place, while any other exception still
            // propagates.
            try
            {
                VerifyAbsentReparseTarget(client.CurrentCataloguePath);
                if (File.Exists(client.CurrentCataloguePath))
                    catalogue = GameContentCatalogue.Load(client.CurrentCataloguePath);
            }
            catch (InvalidDataException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return new GameContentForm(catalogue, client, CopyToClipboard);
        }

        /// <summary>
        /// Returns the checked runtime folder. The folder is named after the first 32 hex digits of
        /// the zip's SHA-256, so the same embedded zip always maps to the same folder and a
        /// different zip gets a new one. Extraction happens only when that folder does not exist
        /// yet, and the folder is checked in full either way.
        /// </summary>
        private static string LoadRuntime(string root, out List<Entry> inventory)
        {
            byte[] package;
            using (Stream stream = typeof(MemberGameContent).Assembly.GetManifestResourceStream(Resource))
            {
                // Rejects a missing or empty resource, or one of MaximumBundle bytes or more,
                // before it is buffered in memory.
                if (stream == null || stream.Length <= 0 || stream.Length >= MaximumBundle)
                    throw new InvalidDataException("The signed content runtime is missing or invalid.");
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    package = memory.ToArray();
                }
            }
            string bundlesFolder = Path.Combine(root, "bundles");
            string digestFolder;
            using (SHA256 sha256 = SHA256.Create())
            {
                // Example: a 64-character hex digest is cut to its first 32 characters, giving
                // bundles\ followed by those 32 characters.
                digestFolder = Path.Combine(bundlesFolder, Hex(sha256.ComputeHash(package)).Substring(0, 32));
            }
            VerifyAbsentReparseTarget(digestFolder);
            Directory.CreateDirectory(bundlesFolder);
            using (ZipArchive archive = new ZipArchive(
                new MemoryStream(package, false), ZipArchiveMode.Read))
            {
                inventory = ReadInventory(archive);
                // Files are extracted into a uniquely named staging folder and moved to the digest
                // name only after VerifyRuntime passes, so a half-written runtime never appears
                // under the final name.
                if (!Directory.Exists(digestFolder))
                {
                    string temporary = Path.Combine(bundlesFolder, "new-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(temporary);
                    try
                    {
                        foreach (Entry entry in inventory)
                        {
                            // PathInside checks each inventory path and keeps it inside the
                            // staging folder. CreateNew fails if the same file would be written
                            // twice.
                            string destination = PathInside(temporary, entry.path);
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            using (Stream source = archive.GetEntry(entry.path).Open())
                            using (FileStream output = new FileStream(
                                destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                CopyExactly(source, output, entry.size);
                        }
                        VerifyRuntime(temporary, inventory);
                        Directory.Move(temporary, digestFolder);
                    }
                    finally
                    {
                        // After a successful move the staging folder is gone; it is still present
                        // only after a failure. DeleteCreated removes it only if it sits directly
                        // under bundles.
                        if (Directory.Exists(temporary)) DeleteCreated(temporary, bundlesFolder);
                    }
                }
            }
            // Checked again whether the folder was just extracted or already existed, so a reused
            // folder with changed, extra or missing files fails here.
            VerifyRuntime(digestFolder, inventory);
            return digestFolder;
        }

        /// <summary>
        /// Reads content-index.json as a list of path, size and hash records and matches it against
        /// the archive. The index may be at most 1 MiB, and the archive must hold one entry per
        /// listed file plus the index. Paths must be unique ignoring case, hashes must be 64
        /// characters long, every listed file must exist at its declared length, and the declared
        /// sizes may total at most MaximumExtracted.
        /// </summary>
        private static List<Entry> ReadInventory(ZipArchive archive)
        {
            ZipArchiveEntry indexEntry = archive.GetEntry(Index);
            if (indexEntry == null || indexEntry.Length <= 0 || indexEntry.Length > 1024 * 1024 ||
                archive.Entries.Count > MaximumFiles + 1)
                throw new InvalidDataException("The content runtime inventory exceeds its limits.");
            List<Entry> inventory;
            using (Stream stream = indexEntry.Open())
            using (MemoryStream bytes = new MemoryStream())
            {
                // Length was limited to 1 MiB just above, so the int cast cannot overflow;
                // CopyExactly also fails if the entry yields more bytes than its header states.
                CopyExactly(stream, bytes, (int)indexEntry.Length);
                // Serializer limits match the 1 MiB index cap and restrict nesting depth.
                inventory = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 12 }
                    .Deserialize<List<Entry>>(Utf8.GetString(bytes.ToArray()));
            }
            // Example: an index listing 3 files requires exactly 4 archive entries, the fourth
            // being the index itself; an empty list is rejected.
            if (inventory == null || inventory.Count + 1 != archive.Entries.Count ||
                inventory.Count == 0)
                throw new InvalidDataException("The content runtime inventory is incomplete.");
            // Case-insensitive, matching the comparisons in VerifyRuntime and PathInside, so two
            // paths that differ only in case count as duplicates.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long bytesUsed = 0;
            foreach (Entry entry in inventory)
            {
                if (entry == null || entry.size < 0 || entry.sha256 == null ||
                    entry.sha256.Length != 64 || entry.path == null || entry.path.Length > 240 ||
                    !paths.Add(entry.path))
                    throw new InvalidDataException("Invalid content runtime inventory entry.");
                ZipArchiveEntry file = archive.GetEntry(entry.path);
                // The running total is updated before the check, so the limit applies to the sum
                // of all declared sizes rather than to each file alone.
                bytesUsed += entry.size;
                if (file == null || file.Length != entry.size || bytesUsed > MaximumExtracted)
                    throw new InvalidDataException("A content runtime file exceeds its declared size.");
            }
            // The runtime is refused unless these three files are listed.
            if (!paths.Contains("python/python.exe") ||
                !paths.Contains("game-content/refresh_catalogue.py") ||
                !paths.Contains("game-content/tools/MBINCompiler.exe"))
                throw new InvalidDataException("The content runtime is incomplete.");
            return inventory;
        }

        /// <summary>
        /// Requires root to hold exactly the inventory. It walks the tree with an explicit stack,
        /// refusing any linked entry and any file that is not listed, and then requires that every
        /// listed file was seen. Finally it hashes each file and compares its length and SHA-256
        /// with the inventory. Empty directories pass; extra files do not.
        /// </summary>
        private static void VerifyRuntime(string root, IList<Entry> inventory)
        {
            VerifyAbsentReparseTarget(root);
            HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry entry in inventory)
            {
                // Full paths built from root, in the same form as the enumerated entries, so
                // Remove below can match them.
                expected.Add(PathInside(root, entry.path));
            }
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                foreach (string path in Directory.EnumerateFileSystemEntries(pending.Pop()))
                {
                    FileAttributes attributes = File.GetAttributes(path);
                    // A linked file or folder is refused before anything under it is read or
                    // followed.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("The content runtime contains a redirected path.");
                    if ((attributes & FileAttributes.Directory) != 0) pending.Push(path);
                    else if (!expected.Remove(path)) throw new IOException(
                        "The content runtime contains an unexpected file.");
                }
            }
            if (expected.Count != 0) throw new IOException("The content runtime is incomplete.");
            using (SHA256 sha256 = SHA256.Create())
            {
                foreach (Entry entry in inventory)
                {
                    using (FileStream stream = new FileStream(
                        PathInside(root, entry.path), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // ComputeHash reads the whole stream. Hex produces lowercase, and the
                        // comparison ignores case, so either case matches the stored digest.
                        if (stream.Length != entry.size ||
                            !String.Equals(Hex(sha256.ComputeHash(stream)),
                                entry.sha256, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("A content runtime file failed its integrity check.");
                    }
                }
            }
        }

        /// <summary>
        /// Turns a slash-separated inventory path into a full path under root. Each segment must be
        /// non-empty, must not be . or .., must not end in a dot or a space, and must contain no
        /// invalid file-name characters. The joined result must still start with root plus a
        /// separator. Example: "a/../b" fails on its .. segment, while "a/b.txt" becomes
        /// root\a\b.txt.
        /// </summary>
        private static string PathInside(string root, string relative)
        {
            string[] parts = relative.Split('/');
            foreach (string part in parts)
            {
                if (part.Length == 0 || part == "." || part == ".." ||
                    part.EndsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(" ", StringComparison.Ordinal) ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException("Invalid content runtime path.");
            }
            string full = Path.GetFullPath(Path.Combine(root,
                String.Join(Path.DirectorySeparatorChar.ToString(), parts)));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The content runtime path leaves its folder.");
            return full;
        }

        private static void VerifyAbsentReparseTarget(string path)
        {
            // Walks from path up through each parent until GetDirectoryName returns null at the
            // drive root, and stops with an error at any existing component that is a reparse
            // point. Components that do not exist yet are skipped, so the check works before
            // folders are created.
            for (string partial = path; !String.IsNullOrEmpty(partial);
                    partial = Path.GetDirectoryName(partial))
                if ((File.Exists(partial) || Directory.Exists(partial)) &&
                        (File.GetAttributes(partial) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The content runtime path is redirected.");
        }

        /// <summary>
        /// Deletes a staging folder and its contents, but only when its direct parent is the given
        /// folder and no part of its path is linked.
        /// </summary>
        private static void DeleteCreated(string path, string parent)
        {
            if (!String.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
                parent, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unexpected content staging location.");
            VerifyAbsentReparseTarget(path);
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Copies exactly amount bytes in chunks of up to 8 KiB. A source that ends early throws
        /// EndOfStreamException, and one that still has a byte left after amount throws
        /// InvalidDataException. With amount zero nothing is copied, but the source must already be
        /// at its end.
        /// </summary>
        private static void CopyExactly(Stream source, Stream destination, int amount)
        {
            byte[] buffer = new byte[8192];
            int remaining = amount;
            while (remaining > 0)
            {
                int read = source.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                if (read == 0) throw new EndOfStreamException(
                    "The content runtime file is incomplete.");
                destination.Write(buffer, 0, read);
                remaining -= read;
            }
            if (source.ReadByte() != -1)
                throw new InvalidDataException("A content runtime file exceeds its size.");
        }

        /// <summary>
        /// Lowercase hex without separators; for example, bytes 0x0A 0xFF become "0aff".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static void CopyToClipboard(string text) { Clipboard.SetText(text); }

        /// <summary>
        /// Deserialization target for one index record: a relative path with forward slashes, a
        /// byte size and a hex SHA-256.
        /// </summary>
        private sealed class Entry
        {
            public string path { get; set; }
            public int size { get; set; }
            public string sha256 { get; set; }
        }
    }
}
