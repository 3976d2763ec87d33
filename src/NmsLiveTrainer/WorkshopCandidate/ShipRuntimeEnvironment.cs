/*
 * Locates the single running process named NMS, checks that its executable file is NMS.exe with
 * one fixed SHA-256 hash, and returns a record of its id, UTC start ticks, path and hash. FindGame
 * caches that record and reuses it while the process id, start time, executable path, file length
 * and last write time all match, so the hash is recomputed only when one of these changes. The
 * class can also start a separate host process and report whether it has exited, and it exposes
 * the clock and a sleep for callers that poll.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NmsLiveTrainer.WorkshopCandidate
{
    public sealed class WorkshopGameProcess
    {
        public int Pid { get; set; }
        public long StartedTicks { get; set; }
        public string ExecutablePath { get; set; }
        public string Sha256 { get; set; }
    }

    /// Narrow real-process capability. Returned primitives carry no native
    /// handles and permit no gameplay memory operation.
    public sealed class ShipRuntimeEnvironment : IShipRuntimeEnvironment
    {
        /// <summary>
        /// Set by StartHost; while it is null, HostHasExited reports false.
        /// </summary>
        private Process host;

        /// <summary>
        /// Last verified record, kept together with the executable's size and write time below;
        /// FindGame replaces all three at once.
        /// </summary>
        private WorkshopGameProcess cached;
        private long cachedLength;
        private long cachedWriteTicks;

        public WorkshopGameProcess FindGame()
        {
            Process[] matches = Process.GetProcessesByName("NMS");
            try
            {
                // Zero matches and several matches both fail, so the caller never has to choose
                // between instances.
                if (matches.Length != 1)
                    throw new InvalidOperationException("Open exactly one supported No Man’s Sky instance and load your save.");
                // Reopens the process by id; every entry of the array is still disposed in the
                // finally block.
                using (Process owner = Process.GetProcessById(matches[0].Id))
                {
                    string executable = owner.MainModule.FileName;
                    DateTime started = owner.StartTime;
                    long ticks = started.ToUniversalTime().Ticks;
                    FileInfo info = new FileInfo(executable);
                    // Example: same pid, start ticks and path, but the executable was rewritten
                    // with a new write time, so the cache is skipped and the hash is checked
                    // again.
                    if (cached != null && cached.Pid == owner.Id &&
                        cached.StartedTicks == ticks && cached.ExecutablePath == executable &&
                        cachedLength == info.Length && cachedWriteTicks == info.LastWriteTimeUtc.Ticks)
                        return cached;
                    cached = ReadWorkshopProcess(owner.Id);
                    cachedLength = info.Length;
                    cachedWriteTicks = info.LastWriteTimeUtc.Ticks;
                    return cached;
                }
            }
            finally
            {
                foreach (Process match in matches) match.Dispose();
            }
        }
        internal static WorkshopGameProcess ReadWorkshopProcess(int id)
        {
            using (Process current = Process.GetProcessById(id))
            {
                // Re-checks exit and name because the process may have ended since it was found by
                // name.
                if (current.HasExited || !string.Equals(current.ProcessName, "NMS", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The game process has ended.");
                string executable = current.MainModule.FileName;
                if (!string.Equals(Path.GetFileName(executable), "NMS.exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unexpected game executable.");
                string sha = ShipRuntimeLauncher.ComputeFileSha256(executable);
                // Any other executable hash fails with a build-not-supported error.
                if (sha != "13d5060d4efb9d2a6a6b1b349bc4257231056cc2a055df4bb15d816262cc3499")
                    throw new InvalidOperationException("This No Man’s Sky build is not supported by the ship workshop.");
                return new WorkshopGameProcess
                {
                    Pid = id,
                    StartedTicks = current.StartTime.ToUniversalTime().Ticks,
                    ExecutablePath = executable,
                    Sha256 = sha
                };
            }
        }

        public bool StartHost(ProcessStartInfo info)
        {
            // Process.Start can return null when no new process is started, so the outcome is
            // reported as a bool.
            host = Process.Start(info);
            return host != null;
        }

        public bool HostHasExited { get { return host != null && host.HasExited; } }
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
        public void Wait(int milliseconds) { System.Threading.Thread.Sleep(milliseconds); }
    }
}
