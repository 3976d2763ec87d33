using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrefabPlacement
{
    /// <summary>
    /// Bounded reads, snapshot checks, path guards and create-new writes shared by every save
    /// tool. Each operation is written once; the other names its callers use forward to it.
    /// </summary>
    internal static class FileSnapshotReader
    {
        private const int MaximumTreeEntries = 20000;
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Reads a whole file of 1 to maximum bytes. Length and stamps are taken while the file is
        /// held open for shared reading and compared afterwards, so a file replaced during the
        /// read is rejected even when its content matches.
        /// </summary>
        internal static FileSnapshot Read(string path, long maximum)
        {
            RequireNoReparse(path);
            byte[] bytes;
            FileInfo before;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                before = new FileInfo(path);
                // FileInfo reads the file's data lazily, on first use; without this the "before"
                // stamps would be taken after the read, together with "after".
                before.Refresh();
                if (stream.Length < 1 || stream.Length > maximum)
                    throw new InvalidDataException("A file is empty or larger than its size bound: " + Path.GetFileName(path));
                bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0)
                        throw new EndOfStreamException();
                    offset += read;
                }
                if (stream.ReadByte() != -1)
                    throw new IOException("A file changed while it was read: " + Path.GetFileName(path));
            }
            FileInfo after = new FileInfo(path);
            if (!after.Exists || after.Length != bytes.Length || after.CreationTimeUtc != before.CreationTimeUtc || after.LastWriteTimeUtc != before.LastWriteTimeUtc)
                throw new IOException("A file changed while it was read: " + Path.GetFileName(path));
            return new FileSnapshot(bytes, Sha256(bytes), before.CreationTimeUtc, before.LastWriteTimeUtc);
        }
        internal static FileSnapshot ReadFile(string path, long maximum) { return Read(path, maximum); }
        internal static FileSnapshot ReadExact(string path, long maximum) { return Read(path, maximum); }
        internal static FileSnapshot ReadBounded(string path, long maximum) { return Read(path, maximum); }
        internal static FileSnapshot ReadExistingFile(string path, long maximum) { return Read(path, maximum); }

        /// <summary>
        /// Compares content only (length and hash). Stamps are not compared: an installed file
        /// carries the original file's restored stamps, not those of the staged copy it equals,
        /// and the transactions check restored stamps themselves.
        /// </summary>
        internal static void RequireSame(FileSnapshot expected, FileSnapshot actual)
        {
            if (expected == null || actual == null || expected.Length != actual.Length || !string.Equals(expected.Hash, actual.Hash, StringComparison.Ordinal))
                throw new IOException("A file changed since it was read. Refresh and try again.");
        }
        internal static void VerifySnapshot(FileSnapshot expected, FileSnapshot actual) { RequireSame(expected, actual); }
        internal static void RequireUnchanged(FileSnapshot expected, FileSnapshot actual) { RequireSame(expected, actual); }
        internal static void EnsureUnchanged(FileSnapshot expected, FileSnapshot actual) { RequireSame(expected, actual); }
        internal static void VerifyFile(FileSnapshot expected, FileSnapshot actual) { RequireSame(expected, actual); }

        /// <summary>
        /// Puts back the creation and write times of the original file after a replace, then
        /// reads them again; any difference throws.
        /// </summary>
        internal static void CompareAndRestoreStamps(string path, FileSnapshot original)
        {
            RequireNoReparse(path);
            File.SetCreationTimeUtc(path, original.CreatedUtc);
            File.SetLastWriteTimeUtc(path, original.WrittenUtc);
            if (File.GetCreationTimeUtc(path) != original.CreatedUtc || File.GetLastWriteTimeUtc(path) != original.WrittenUtc)
                throw new IOException("The original timestamps could not be restored: " + Path.GetFileName(path));
        }
        internal static void RestoreTimestamps(string path, FileSnapshot original) { CompareAndRestoreStamps(path, original); }

        /// <summary>
        /// The source must still equal the snapshot. The snapshot's bytes, not a second read of
        /// the source, are written to a new destination, which is then read back and compared.
        /// </summary>
        internal static void Copy(string source, string destination, FileSnapshot expected, long maximum)
        {
            RequireSame(expected, Read(source, maximum));
            WriteAtomicNew(destination, expected.Bytes);
            RequireSame(expected, Read(destination, maximum));
        }
        internal static void CopyExact(string source, string destination, FileSnapshot expected, long maximum) { Copy(source, destination, expected, maximum); }
        internal static void CopyFileNoOverwrite(string source, string destination, FileSnapshot expected, long maximum) { Copy(source, destination, expected, maximum); }
        internal static void CopyVerified(string source, string destination, FileSnapshot expected, long maximum) { Copy(source, destination, expected, maximum); }

        /// <summary>
        /// Writes a new file and never overwrites one. The bytes go to a uniquely named partial
        /// file beside the target, are flushed to disk, and the partial is then moved onto the
        /// target name, which fails if the target exists. A reader never sees a partly written
        /// file.
        /// </summary>
        internal static void WriteAtomicNew(string path, byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            string target = Path.GetFullPath(path);
            RequireNoReparse(target);
            if (File.Exists(target) || Directory.Exists(target))
                throw new IOException("The file already exists and is not overwritten: " + Path.GetFileName(target));
            string partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                using (FileStream stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                File.Move(partial, target);
            }
            finally
            {
                try
                {
                    if (File.Exists(partial))
                        File.Delete(partial);
                }
                catch
                {
                }
            }
        }
        internal static void WriteAllBytes(string path, byte[] bytes) { WriteAtomicNew(path, bytes); }
        internal static void Write(string path, byte[] bytes) { WriteAtomicNew(path, bytes); }
        internal static void WriteFile(string path, byte[] bytes) { WriteAtomicNew(path, bytes); }
        internal static void WriteUserFile(string path, byte[] bytes) { WriteAtomicNew(path, bytes); }
        internal static void WriteNew(string path, byte[] bytes) { WriteAtomicNew(path, bytes); }
        internal static void WriteAllBytesAtomic(string path, byte[] bytes) { WriteAtomicNew(path, bytes); }

        /// <summary>
        /// UTF-8 without a byte order mark; an unpaired surrogate throws instead of being replaced.
        /// </summary>
        internal static byte[] Utf8(string text)
        {
            return StrictUtf8.GetBytes(text);
        }
        internal static byte[] Encode(string text) { return Utf8(text); }
        internal static byte[] EncodeUtf8(string text) { return Utf8(text); }
        internal static byte[] ToUtf8Bytes(string text) { return Utf8(text); }
        internal static byte[] Utf8NoBom(string text) { return Utf8(text); }

        /// <summary>
        /// Lowercase hex SHA-256 without dashes, the form of every pinned digest.
        /// </summary>
        internal static string Sha256(byte[] bytes)
        {
            return ToHex(Digest(bytes));
        }
        internal static string ComputeHash(byte[] bytes) { return Sha256(bytes); }
        internal static string Hash(byte[] bytes) { return Sha256(bytes); }

        /// <summary>
        /// The raw 32-byte SHA-256 digest of the text's UTF-8 bytes.
        /// </summary>
        internal static byte[] Sha256Utf8(string text)
        {
            return Digest(Utf8(text));
        }

        internal static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static byte[] Digest(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(bytes);
        }

        /// <summary>
        /// Throws on any existing reparse point from the path up to the volume root. Missing
        /// components are skipped, so the guard can run before folders are created.
        /// </summary>
        internal static void RequireNoReparse(string path)
        {
            SaveGate.ValidatePathChain(path);
        }
        internal static void ValidatePath(string path) { RequireNoReparse(path); }
        internal static void GuardPath(string path) { RequireNoReparse(path); }
        internal static void CheckPath(string path) { RequireNoReparse(path); }
        internal static void EnsureNoReparse(string path) { RequireNoReparse(path); }
        internal static void EnsureSafeDirectory(string path) { RequireNoReparse(path); }
        internal static void RequireOrdinaryDirectory(string path) { RequireNoReparse(path); }
        internal static void GuardedPath(string path) { RequireNoReparse(path); }

        /// <summary>
        /// Returns the full path if it lies strictly inside root and no existing part of it is a
        /// reparse point. The trailing separator keeps a sibling such as "requests2" out of
        /// "requests"; a rooted or ".." name fails the same test.
        /// </summary>
        internal static string RequireContained(string path, string root)
        {
            string full = Path.GetFullPath(path);
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A path lies outside its owned folder.");
            RequireNoReparse(full);
            return full;
        }
        internal static string ResolveUnder(string path, string root) { return RequireContained(path, root); }
        internal static string ResolveInside(string path, string root) { return RequireContained(path, root); }
        internal static string ResolveContained(string path, string root) { return RequireContained(path, root); }
        internal static string RequireWithin(string path, string root) { return RequireContained(path, root); }
        internal static string EnsureNoReparseUnder(string path, string root) { return RequireContained(path, root); }
        internal static string GuardedPath(string path, string root) { return RequireContained(path, root); }

        internal static void RequireOwnedDirectory(string directory, string root)
        {
            if (!Directory.Exists(RequireContained(directory, root)))
                throw new DirectoryNotFoundException("The request folder is missing.");
        }

        /// <summary>
        /// Walks the existing tree under a folder (at most 20000 entries) and throws if any file or
        /// sub-folder is a reparse point.
        /// </summary>
        internal static void RequireSafeDirectoryTree(string directory)
        {
            RequireNoReparse(directory);
            Stack<string> pending = new Stack<string>();
            pending.Push(Path.GetFullPath(directory));
            int entries = 0;
            while (pending.Count != 0)
            {
                foreach (string child in Directory.GetFileSystemEntries(pending.Pop()))
                {
                    if (++entries > MaximumTreeEntries)
                        throw new InvalidDataException("The folder tree is too large to check.");
                    FileAttributes attributes = File.GetAttributes(child);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Reparse paths are unsupported.");
                    if ((attributes & FileAttributes.Directory) != 0)
                        pending.Push(child);
                }
            }
        }
    }
}
