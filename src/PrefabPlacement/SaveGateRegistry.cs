/*
 * Keeps one SaveGate per app root for this process, so callers that use the same root share its
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrefabPlacement
{
    internal static class SaveGateRegistry
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, SaveGate> gates = new Dictionary<string, SaveGate>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Return the one process-local saved-byte gate for an app root.</summary>
        internal static SaveGate GetGate(string appRoot)
        {
            // Keys are full paths without a trailing separator, compared case-insensitively, so
            // C:\App\ and c:\app map to one gate.
            string root = Path.GetFullPath(appRoot).TrimEnd(Path.DirectorySeparatorChar);
            lock (sync)
            {
                SaveGate value;
                if (!gates.TryGetValue(root, out value))
                {
                    value = new SaveGate(root);
                    gates.Add(root, value);
                }
                return value;
            }
        }
    }
}
