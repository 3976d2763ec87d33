/*
 * Converts between whitespace-separated hexadecimal text and byte arrays, and compares byte arrays
 * by content.
 */
using System;
using System.CodeDom;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace AccountUnlockTransactions
{
    internal static class HexCodec
    {
        /// <summary>
        /// Each whitespace-separated token is parsed as one base-16 byte, so "0a ff" gives {0x0A,
        /// 0xFF}. A token above ff or with non-hex characters makes Convert.ToByte throw, and blank
        /// input is refused before splitting.
        /// </summary>
        public static byte[] ParseHex(string serialized)
        {
            if (string.IsNullOrWhiteSpace(serialized)) throw new InvalidDataException("Missing expected instruction bytes.");
            string[] parts = serialized.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] result = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++) result[i] = Convert.ToByte(parts[i], 16);
            return result;
        }
        /// <summary>
        /// Null on either side counts as unequal, even when both are null.
        /// </summary>
        public static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        /// <summary>
        /// Output is upper-case pairs joined by single spaces, so {0x0A, 0xFF} gives "0A FF", which
        /// ParseHex reads back.
        /// </summary>
        public static string FormatHex(byte[] value) { return BitConverter.ToString(value).Replace('-', ' '); }
    }
}
