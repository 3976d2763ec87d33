using System;

namespace PrefabPlacement
{
    /// <summary>
    /// One bounded read of a file: its exact bytes, their lowercase hex SHA-256, and the
    /// creation and write times the file had when it was read (restored later by the save
    /// transactions).
    /// </summary>
    public sealed class FileSnapshot
    {
        private readonly byte[] bytes;
        private readonly string hash;
        private readonly DateTime createdUtc;
        private readonly DateTime writtenUtc;

        internal FileSnapshot(byte[] content, string sha256, DateTime created, DateTime written)
        {
            bytes = content;
            hash = sha256;
            createdUtc = created;
            writtenUtc = written;
        }

        public byte[] Bytes
        {
            get { return bytes; }
        }

        public string Hash
        {
            get { return hash; }
        }

        public long Length
        {
            get { return bytes.LongLength; }
        }

        public DateTime CreatedUtc
        {
            get { return createdUtc; }
        }

        public DateTime WrittenUtc
        {
            get { return writtenUtc; }
        }
    }
}
