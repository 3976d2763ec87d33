/*
 * Reads and writes another process's memory through a handle opened once in the constructor and
 * closed by Dispose. After Dispose, Read, Write and PauseForCodeWrite throw
 * ObjectDisposedException. Code writes switch the target pages to execute-read-write for the
 * duration of the write and then restore them. Before such a write, PauseForCodeWrite suspends
 * each thread it finds and returns an object whose Dispose resumes them. It refuses if a thread is
 * executing inside the ranges about to change. Failures of the main Win32 calls become
 * InvalidOperationException carrying the system error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace NmsLiveTrainer
{
    /// <summary>
    /// The game's memory through kernel32 (Windows x64 only).
    /// </summary>
    internal sealed class RemoteMemory : IMemoryAccess
    {
        // PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_QUERY_INFORMATION | PROCESS_SUSPEND_RESUME
        private const int ProcessAccess = 0x0008 | 0x0010 | 0x0020 | 0x0400 | 0x0800;
        // THREAD_SUSPEND_RESUME | THREAD_GET_CONTEXT
        private const int ThreadAccess = 0x0002 | 0x0008;
        /// <summary>
        /// PAGE_EXECUTE_READWRITE, applied only for code writes and undone in the same call.
        /// </summary>
        private const uint PageExecuteReadWrite = 0x40;
        /// <summary>
        /// STILL_ACTIVE, the exit code Windows reports for a process that has not ended.
        /// </summary>
        private const int StillActive = 259;
        /// <summary>
        /// TH32CS_SNAPTHREAD: the snapshot lists threads of every process, so ThreadIds filters by
        /// owner.
        /// </summary>
        private const int SnapThread = 0x4;
        /// <summary>
        /// The Win32 ERROR_INVALID_PARAMETER code.
        /// </summary>
        private const int InvalidParameter = 87;
        // CONTEXT_AMD64 | CONTEXT_CONTROL; in the x64 CONTEXT, ContextFlags lies at 0x30 and Rip at 0xF8.
        private const int ContextControl = 0x00100001;
        /// <summary>
        /// Size of the x64 CONTEXT record that GetThreadContext fills.
        /// </summary>
        private const int ContextSize = 0x4D0;
        private const int ContextFlagsOffset = 0x30;
        private const int RipOffset = 0xF8;

        private readonly int processId;
        private IntPtr handle;

        /// <summary>
        /// A failed open reports the error OpenProcess left behind.
        /// </summary>
        internal RemoteMemory(Process process)
        {
            if (process == null) throw new ArgumentNullException("process");
            processId = process.Id;
            handle = OpenProcess(ProcessAccess, false, processId);
            if (handle == IntPtr.Zero) throw Failure("The game process could not be opened");
        }

        /// <summary>
        /// False after Dispose, once the process has an exit code other than STILL_ACTIVE, or when
        /// the query itself fails.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                int code;
                return handle != IntPtr.Zero && GetExitCodeProcess(handle, out code) && code == StillActive;
            }
        }

        /// <summary>
        /// A short read counts as failure, so a returned array is always filled to length bytes.
        /// </summary>
        public byte[] Read(long address, int length)
        {
            RequireOpen();
            if (length < 0) throw new ArgumentOutOfRangeException("length");
            byte[] buffer = new byte[length];
            IntPtr done;
            if (!ReadProcessMemory(handle, new IntPtr(address), buffer, new IntPtr(length), out done) || done.ToInt64() != length)
                throw Failure("The game's memory at 0x" + address.ToString("X") + " could not be read");
            return buffer;
        }

        /// <summary>
        /// When code is true the pages are made writable first. The finally block restores the
        /// previous protection and flushes the instruction cache even if the write fails, so the
        /// processor does not run stale instructions.
        /// </summary>
        public void Write(long address, byte[] data, bool code)
        {
            RequireOpen();
            if (data == null) throw new ArgumentNullException("data");
            IntPtr target = new IntPtr(address);
            IntPtr size = new IntPtr(data.Length);
            uint protect = 0;
            if (code && !VirtualProtectEx(handle, target, size, PageExecuteReadWrite, out protect))
                throw Failure("The game's code at 0x" + address.ToString("X") + " could not be made writable");
            try
            {
                IntPtr done;
                if (!WriteProcessMemory(handle, target, data, size, out done) || done.ToInt64() != data.Length)
                    throw Failure("The game's memory at 0x" + address.ToString("X") + " could not be written");
            }
            finally
            {
                if (code)
                {
                    uint ignored;
                    VirtualProtectEx(handle, target, size, protect, out ignored);
                    FlushInstructionCache(handle, target, size);
                }
            }
        }

        /// <summary>
        /// Suspends every thread of the game, taking new snapshots until no unsuspended thread is
        /// left, and refuses while any thread's instruction pointer lies inside a range.
        /// </summary>
        public IDisposable PauseForCodeWrite(IEnumerable<MemoryRange> ranges)
        {
            RequireOpen();
            List<MemoryRange> list = ranges.ToList();
            ThreadPause pause = new ThreadPause();
            // Allocated 16 bytes larger so the pointer can be rounded up to the 16-byte boundary
            // an x64 CONTEXT needs.
            IntPtr context = Marshal.AllocHGlobal(ContextSize + 16);
            try
            {
                // Rounds up to a multiple of 16, e.g. 0x1008 becomes 0x1010 and 0x1010 stays.
                IntPtr aligned = new IntPtr((context.ToInt64() + 15) & ~15L);
                bool found = true;
                // Repeats the snapshot until a full pass suspends no new thread, because a thread
                // still running during one pass can start another that the earlier snapshot
                // missed. Ids already paused are skipped so none is suspended twice.
                while (found)
                {
                    found = false;
                    foreach (int threadId in ThreadIds().Where(id => !pause.Ids.Contains(id)))
                    {
                        IntPtr thread = OpenThread(ThreadAccess, false, threadId);
                        if (thread == IntPtr.Zero)
                        {
                            // The thread ended after the snapshot.
                            if (Marshal.GetLastWin32Error() == InvalidParameter) continue;
                            throw Failure("A game thread could not be opened");
                        }
                        if (SuspendThread(thread) == -1)
                        {
                            // The error is built before CloseHandle so the reported Win32 error is
                            // SuspendThread's, not the close's.
                            InvalidOperationException error = Failure("A game thread could not be paused");
                            CloseHandle(thread);
                            throw error;
                        }
                        // Recorded before the context is read, so if a later step throws, the
                        // catch still resumes this thread.
                        pause.Add(threadId, thread);
                        found = true;
                        // Zeroed for each thread because the one buffer is reused; only
                        // ContextFlags is then set, asking for the control registers that include
                        // Rip.
                        for (int i = 0; i < ContextSize; i += 8) Marshal.WriteInt64(aligned, i, 0);
                        Marshal.WriteInt32(aligned, ContextFlagsOffset, ContextControl);
                        if (!GetThreadContext(thread, aligned)) throw Failure("A game thread's position could not be read");
                        long rip = Marshal.ReadInt64(aligned, RipOffset);
                        // Ranges are half-open: with Address 0x1000 and Length 0x10, Rip 0x100F
                        // refuses and Rip 0x1010 passes.
                        if (list.Any(range => rip >= range.Address && rip < range.Address + range.Length))
                            throw new InvalidOperationException("The game is running the code being changed. Try again in a moment.");
                    }
                }
                // The caller owns the pause and must dispose it to resume the threads; the context
                // buffer is freed either way.
                return pause;
            }
            catch
            {
                // Resumes whatever was suspended before the failure, then rethrows it.
                pause.Dispose();
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(context);
            }
        }

        /// <summary>
        /// Zeroing the handle makes a second call do nothing and makes later reads and writes throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (handle != IntPtr.Zero) CloseHandle(handle);
            handle = IntPtr.Zero;
        }

        private void RequireOpen()
        {
            if (handle == IntPtr.Zero) throw new ObjectDisposedException("RemoteMemory");
        }

        private List<int> ThreadIds()
        {
            // A failed snapshot is reported as the invalid handle value -1, not zero.
            IntPtr snapshot = CreateToolhelp32Snapshot(SnapThread, 0);
            if (snapshot == new IntPtr(-1)) throw Failure("The game's threads could not be listed");
            try
            {
                List<int> ids = new List<int>();
                // Size must be set before Thread32First, which checks it against the structure it
                // expects.
                ThreadEntry entry = new ThreadEntry { Size = Marshal.SizeOf(typeof(ThreadEntry)) };
                for (bool more = Thread32First(snapshot, ref entry); more; more = Thread32Next(snapshot, ref entry))
                    if (entry.OwnerProcessId == processId) ids.Add(entry.ThreadId);
                return ids;
            }
            finally
            {
                CloseHandle(snapshot);
            }
        }

        /// <summary>
        /// Must run straight after the failed call, while the last Win32 error still belongs to it.
        /// </summary>
        private static InvalidOperationException Failure(string message)
        {
            Win32Exception error = new Win32Exception(Marshal.GetLastWin32Error());
            return new InvalidOperationException(message + ": " + error.Message, error);
        }

        /// <summary>
        /// Resumes every suspended thread on Dispose, and throws afterwards if any resume failed.
        /// </summary>
        private sealed class ThreadPause : IDisposable
        {
            private readonly List<IntPtr> threads = new List<IntPtr>();
            internal readonly HashSet<int> Ids = new HashSet<int>();

            internal void Add(int id, IntPtr thread)
            {
                Ids.Add(id);
                threads.Add(thread);
            }

            /// <summary>
            /// Each thread is resumed and its handle closed even after a resume fails. The failure
            /// is raised only at the end, and clearing the list makes a second Dispose do nothing.
            /// </summary>
            public void Dispose()
            {
                bool failed = false;
                foreach (IntPtr thread in threads)
                {
                    if (ResumeThread(thread) == -1) failed = true;
                    CloseHandle(thread);
                }
                threads.Clear();
                if (failed) throw new InvalidOperationException("A game thread could not be resumed. Restart the game.");
            }
        }

        /// <summary>
        /// Matches the THREADENTRY32 layout of seven 32-bit fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ThreadEntry
        {
            public int Size;
            public int Usage;
            public int ThreadId;
            public int OwnerProcessId;
            public int BasePriority;
            public int DeltaPriority;
            public int Flags;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out int exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, [Out] byte[] buffer, IntPtr size, out IntPtr done);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr done);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualProtectEx(IntPtr process, IntPtr address, IntPtr size, uint protect, out uint oldProtect);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FlushInstructionCache(IntPtr process, IntPtr address, IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(int flags, int processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Thread32First(IntPtr snapshot, ref ThreadEntry entry);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Thread32Next(IntPtr snapshot, ref ThreadEntry entry);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenThread(int access, bool inherit, int threadId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int SuspendThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadContext(IntPtr thread, IntPtr context);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
