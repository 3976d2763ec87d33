using System;
using System.IO;

namespace NmsLiveTrainer.Tests
{
    internal static class StubFolder
    {
        /// <summary>
        /// A folder under stubs/, found by walking up from the test output folder.
        /// </summary>
        public static string Find(params string[] parts)
        {
            for (DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            {
                string candidate = Path.Combine(folder.FullName, "stubs", Path.Combine(parts));
                if (Directory.Exists(candidate) || File.Exists(candidate)) return candidate;
            }
            throw new DirectoryNotFoundException("stubs/" + String.Join("/", parts) + " was not found above the test folder.");
        }
    }
}
