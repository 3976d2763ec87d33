/*
 * Checks whether the running game's local alliance cache lists a membership whose 16-byte identity
 * hashes to an expected SHA-256 value, using only reads of the game's memory. AllianceProbe
 * attaches once to a single process named NMS and pins that session by process id, creation time,
 * image path, size, write time, file hash and three instruction byte runs, keeping the open
 * handle. Each read revalidates the process and image, then takes a Snapshot: session pointers,
 * the membership list read twice, then the session again. The outcome is CachedMatch, CachedAbsent
 * or Unavailable. A session change after the first successful snapshot makes the probe unavailable
 * for good, and one lock guards all state.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Immutable outcome of one check: a status for decisions and a sentence for the user.
    /// </summary>
    public sealed class AllianceReadResult
    {
        public AllianceReadStatus Status { get; private set; }

        public string Detail { get; private set; }

        internal AllianceReadResult(AllianceReadStatus status, string detail)
        {
            Status = status;
            Detail = detail;
        }
    }

    /// <summary>
    /// Read-only verifier for the local alliance membership cache.
    /// </summary>
    public sealed class AllianceProbe : IDisposable
    {
        /// <summary>
        /// Hash of the only executable build the offsets below are written for; AttachExclusively
        /// refuses any other image.
        /// </summary>
        internal const string SupportedImageSha256 =
            "092236962EE050E419424699B5C343A0173F7773D5AD0866B7EC366D334C07D4";
        /// <summary>
        /// Access rights requested from OpenProcess; the one handle then serves memory reads,
        /// process times, the image name and the exit code.
        /// </summary>
        const uint ReadAndQuery = 0x1010;
        /// <summary>
        /// GetExitCodeProcess reports this code while the process is still running.
        /// </summary>
        const uint StillActive = 259;
        /// <summary>
        /// Offsets into the game image and its objects, valid only for the build that matches
        /// SupportedImageSha256.
        /// </summary>
        const long DataSlotRva = 0x06F6C288;
        const int PlayerSpawned = 0x0072FF40;
        const int AllianceManager = 0x0095E380;
        const int AtlasBackend = 0x0095DD08;
        const int AzureBrokerVtableRva = 0x04B225B0;
        const int BrokerStampGetterRva = 0x00372050;
        const int BrokerStamp = 0x00024784;
        /// <summary>
        /// Bytes per membership entry; each entry starts with a 16-byte identity and keeps its
        /// state byte at MemberFlag, which is also the offset of the list header from the manager.
        /// </summary>
        const int EntryStride = 0xA8;
        const int MemberFlag = 0x10;
        /// <summary>
        /// Upper bound on list capacity; it also keeps count * EntryStride at most 688128, far from
        /// int overflow.
        /// </summary>
        const int MaximumEntries = 4096;
        /// <summary>
        /// Value the provider must hold at +0x10; it matches the three 16-byte identities (0x30
        /// bytes) that MembershipIdentities accepts at most.
        /// </summary>
        const int MaximumMemberships = 3;
        const string Changed = "The No Man’s Sky session changed. Check My Alliances in the game, then reopen calrafen Sky.";
        const string MissingData = "No readable My Alliances data yet. Load your save, connect to Discovery Services, and open My Alliances in No Man’s Sky.";

        /// <summary>
        /// 32-byte digest parsed from the constructor argument; identities are compared only
        /// through their hashes.
        /// </summary>
        readonly byte[] expectedAlliance;
        static readonly byte[] ImageDigest = FromHex(SupportedImageSha256);
        /// <summary>
        /// Expected bytes at three fixed image offsets, compared once at attach to confirm the code
        /// the offsets rely on.
        /// </summary>
        static readonly byte[] DataSlotInstruction = { 0x48, 0x8B, 0x05, 0x9F, 0x8F, 0x84, 0x06 };
        static readonly byte[] ManagerInstruction = { 0x4C, 0x8D, 0xB0, 0x80, 0xE3, 0x95, 0x00 };
        static readonly byte[] MemberFlagInstruction = { 0x44, 0x88, 0x6F, 0x10 };
        /// <summary>
        /// Guards every mutable field below; ReadFromProcess, VerifiedGamePath and Dispose each
        /// take it.
        /// </summary>
        readonly object sync = new object();
        ReadHandle process;
        int processId;
        long processCreationTime;
        long imageBase;
        string imagePath;
        long imageLength;
        DateTime imageWriteTime;
        /// <summary>
        /// Session seen by the first successful snapshot; later snapshots must match it.
        /// </summary>
        Session firstSession;
        /// <summary>
        /// Set once a session change is seen after firstSession exists; from then on every read
        /// returns the Changed message.
        /// </summary>
        bool changed;
        bool disposed;

        /// <summary>
        /// Throws ArgumentException unless given exactly 64 hex characters.
        /// </summary>
        public AllianceProbe(string expectedAllianceSha256)
        {
            expectedAlliance = FromHex(expectedAllianceSha256);
        }

        public AllianceReadResult Read()
        {
            return ReadFromProcess(null);
        }

        /// <summary>
        /// Returns the attached executable's path only while the session is attached and has
        /// produced a snapshot; it first revalidates the process and file, and a failure there
        /// escapes as SessionChangedException.
        /// </summary>
        internal string VerifiedGamePath
        {
            get
            {
                lock (sync)
                {
                    if (disposed || changed || process == null || firstSession == null)
                        throw new InvalidOperationException("The verified game session is unavailable.");
                    ValidateArtifacts();
                    return imagePath;
                }
            }
        }

        /// <summary>
        /// Attaches on first use, then validates before and after the snapshot, so a game that
        /// exits or changes mid-read is not reported as a match. A non-null observedProcess must
        /// equal the attached process by id and start time. Listed failure types map to
        /// MissingData, and any other exception is rethrown.
        /// </summary>
        internal AllianceReadResult ReadFromProcess(Process observedProcess)
        {
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException(GetType().Name);
                if (changed)
                    return Unavailable(Changed);
                try
                {
                    if (process == null)
                        AttachExclusively();
                    ValidateArtifacts();
                    if (observedProcess != null && (observedProcess.Id != processId
                        || observedProcess.StartTime.ToUniversalTime().ToFileTimeUtc() != processCreationTime))
                        throw new SessionChangedException();
                    Snapshot snapshot = TakeSnapshot(ReadMemory, imageBase, expectedAlliance, firstSession);
                    ValidateArtifacts();
                    // Only the first successful snapshot fixes the session; TakeSnapshot has
                    // already checked later ones against it.
                    if (firstSession == null)
                        firstSession = snapshot.Identity;
                    return snapshot.Matches
                        ? new AllianceReadResult(AllianceReadStatus.CachedMatch, "No Man’s Sky lists you as a member of the required alliance in My Alliances.")
                        : new AllianceReadResult(AllianceReadStatus.CachedAbsent, "The required alliance does not appear as one of your memberships in the game’s My Alliances list. Check the signed-in account and open My Alliances again.");
                }
                catch (SessionChangedException)
                {
                    // Before any snapshot has succeeded, a change only drops the handle so the
                    // next read can attach afresh; after that it sets changed for good.
                    changed = firstSession != null;
                    ReleaseProcess();
                    return Unavailable(Changed);
                }
                catch (ProbeUnavailableException ex)
                {
                    return Unavailable(ex.Message);
                }
                catch (Exception ex)
                {
                    if (ex is System.ComponentModel.Win32Exception || ex is IOException || ex is UnauthorizedAccessException
                        || ex is InvalidOperationException || ex is NotSupportedException || ex is OverflowException)
                        return Unavailable(MissingData);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets disposed first so later reads throw ObjectDisposedException, then closes the handle
        /// and forgets the session.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                ReleaseProcess();
                firstSession = null;
            }
        }

        static AllianceReadResult Unavailable(string message)
        {
            return new AllianceReadResult(AllianceReadStatus.Unavailable, message);
        }

        /// <summary>
        /// Requires exactly one process named NMS. Its kernel creation time must equal the Process
        /// start time, its full image name must end in NMS.exe and equal the main module path, and
        /// the file must hash to the supported digest. Three instruction runs are then read and
        /// compared. The handle is kept only after every check passes, and the finally block
        /// disposes every Process from the lookup.
        /// </summary>
        void AttachExclusively()
        {
            Process[] processes = Process.GetProcessesByName("NMS");
            try
            {
                if (processes.Length != 1)
                    throw new ProbeUnavailableException("Open one No Man’s Sky game and load your save to check alliance access.");
                Process selected = processes[0];
                using (ReadHandle handle = OpenProcess(ReadAndQuery, false, selected.Id))
                {
                    if (handle.IsInvalid)
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    NativeFileTime creation, exit, kernel, user;
                    if (!GetProcessTimes(handle, out creation, out exit, out kernel, out user))
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    // Catches a process id that was reused between the lookup and OpenProcess.
                    if (creation.ToFileTime() != selected.StartTime.ToUniversalTime().ToFileTimeUtc())
                        throw new SessionChangedException();
                    // 32768 characters covers the longest extended path; size goes in as the
                    // capacity and comes back as the written length.
                    System.Text.StringBuilder path = new System.Text.StringBuilder(32768);
                    uint size = (uint)path.Capacity;
                    if (!QueryFullProcessImageName(handle, 0, path, ref size))
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    ProcessModule module = selected.MainModule;
                    imagePath = path.ToString();
                    if (!string.Equals(Path.GetFileName(imagePath), "NMS.exe", StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(imagePath, module.FileName, StringComparison.OrdinalIgnoreCase))
                        throw new ProbeUnavailableException("The running game does not match the supported No Man’s Sky executable.");
                    // Length and write time are recorded before hashing, so ValidateSession can
                    // later notice a replaced file.
                    imageBase = module.BaseAddress.ToInt64();
                    FileInfo imageInfo = new FileInfo(imagePath);
                    imageLength = imageInfo.Length;
                    imageWriteTime = imageInfo.LastWriteTimeUtc;
                    using (var imageStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var sha256 = System.Security.Cryptography.SHA256.Create())
                    {
                        if (!ConstantTimeEquals(sha256.ComputeHash(imageStream), ImageDigest))
                            throw new ProbeUnavailableException("This No Man’s Sky build needs a reviewed calrafen Sky alliance update.");
                    }
                    // Rechecks that the file did not change while it was being hashed.
                    ValidateSession();
                    byte[] observedData = ReadMemory(handle, imageBase + 7484130, DataSlotInstruction.Length);
                    byte[] observedManager = ReadMemory(handle, imageBase + 7484143, ManagerInstruction.Length);
                    byte[] observedFlag = ReadMemory(handle, imageBase + 3512469, MemberFlagInstruction.Length);
                    if (!ConstantTimeEquals(observedData, DataSlotInstruction)
                        || !ConstantTimeEquals(observedManager, ManagerInstruction)
                        || !ConstantTimeEquals(observedFlag, MemberFlagInstruction))
                        throw new ProbeUnavailableException("The game’s alliance instructions have changed. Restart No Man’s Sky before checking access.");
                    // Keep the validated HANDLE alive for every later guest read.
                    // It is opened separately from the Process objects, so
                    // disposing those does not close ours.
                    process = new ReadHandle(handle.DangerousGetHandle());
                    processId = selected.Id;
                    processCreationTime = creation.ToFileTime();
                    // Marking the using-scoped handle invalid means leaving the using block does
                    // not close the raw handle now owned by process.
                    handle.SetHandleAsInvalid();
                }
            }
            finally
            {
                foreach (Process selected in processes)
                    selected.Dispose();
            }
        }

        /// <summary>
        /// Throws SessionChangedException if the executable is gone or its length or UTC write time
        /// differs from the attach values.
        /// </summary>
        void ValidateSession()
        {
            var info = new FileInfo(imagePath);
            if (!info.Exists || info.Length != imageLength || info.LastWriteTimeUtc != imageWriteTime)
                throw new SessionChangedException();
        }

        /// <summary>
        /// An exit code that cannot be read is treated the same as a process that has exited.
        /// </summary>
        void ValidateArtifacts()
        {
            uint code;
            if (!GetExitCodeProcess(process, out code) || code != StillActive)
                throw new SessionChangedException();
            ValidateSession();
        }

        /// <summary>
        /// Skips a null handle, so repeated calls are harmless.
        /// </summary>
        void ReleaseProcess()
        {
            if (process != null)
                process.Dispose();
            process = null;
        }


        internal sealed class Snapshot
        {
            internal readonly Session Identity;
            internal readonly bool Matches;
            internal Snapshot(Session identity, bool matches) { Identity = identity; Matches = matches; }
        }

        /// <summary>
        /// Identifies a loaded online session by the world, backend and provider pointers and a
        /// hash of the provider's stamp bytes; SameSessionAs requires all four to match.
        /// </summary>
        internal sealed class Session
        {
            internal readonly long Data;
            readonly long backend, provider;
            readonly byte[] connectionStamp;
            internal Session(long data, long backend, long provider, byte[] stamp) { Data = data; this.backend = backend; this.provider = provider; connectionStamp = stamp; }
            internal bool SameSessionAs(Session other) { return Data == other.Data && backend == other.backend && provider == other.provider && ConstantTimeEquals(connectionStamp, other.connectionStamp); }
        }

        /// <summary>
        /// read is injected, so any byte source works. It reads the session, the list header and
        /// the list twice, then the header and the session again; any difference means the game was
        /// updating, and it reports a refresh instead of guessing. Each accepted identity is hashed
        /// and compared, and |= keeps hashing every identity after a hit.
        /// </summary>
        internal static Snapshot TakeSnapshot(Func<long, int, byte[]> read, long imageBase, byte[] expectedAlliance, Session expected)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                Session session = ReadSession(read, imageBase, sha256);
                if (expected != null && !expected.SameSessionAs(session))
                    throw new SessionChangedException();
                long manager = session.Data + AllianceManager;
                // Header layout: int capacity, int count, then a pointer to the entry array.
                byte[] observed = read(manager + MemberFlag, 16);
                int capacity = BitConverter.ToInt32(observed, 0);
                int count = BitConverter.ToInt32(observed, 4);
                long entries = BitConverter.ToInt64(observed, 8);
                // An empty list is treated as not yet loaded, not as a confirmed absence.
                if (count == 0)
                    throw new ProbeUnavailableException(MissingData);
                // Example: count 2 with capacity 4 passes and reads 2 * 0xA8 = 336 bytes; a
                // capacity above 4096 or below count is rejected.
                if (count < 0 || capacity < count || capacity > MaximumEntries || !ValidRead(entries, count * EntryStride))
                    throw new ProbeUnavailableException(MissingData);
                // Only the first count entries are scanned, even when capacity is larger.
                byte[] first = MembershipIdentities(read(entries, count * EntryStride), count);
                byte[] second = MembershipIdentities(read(entries, count * EntryStride), count);
                if (!ConstantTimeEquals(observed, read(manager + MemberFlag, 16)) || !ConstantTimeEquals(first, second))
                    throw new ProbeUnavailableException("No Man’s Sky is refreshing its alliance list. Check again after My Alliances finishes loading.");
                Session finalSession = ReadSession(read, imageBase, sha256);
                if (!session.SameSessionAs(finalSession))
                    throw new SessionChangedException();
                bool matches = false;
                // first holds up to three concatenated 16-byte identities; if no entry had state 1
                // it is empty, the loop does not run, and the result is CachedAbsent.
                for (int offset = 0; offset < first.Length; offset += 0x10)
                    matches |= ConstantTimeEquals(sha256.ComputeHash(first, offset, 0x10), expectedAlliance);
                return new Snapshot(session, matches);
            }
        }

        /// <summary>
        /// Walks from the image-relative data slot to the world object, then to the backend and
        /// provider. It rejects the walk unless the spawned byte is 1, the two bytes whose absence
        /// is reported as offline are 1, the provider's vtable and one vtable entry point to the
        /// expected image addresses, and the provider holds MaximumMemberships at +0x10. The bytes
        /// at data + 0x174 and data + 0x188 must be zero, or the list counts as refreshing.
        /// </summary>
        static Session ReadSession(Func<long, int, byte[]> read, long imageBase, HashAlgorithm sha256)
        {
            long world = ReadPointer(read, imageBase + DataSlotRva);
            if (!ValidRead(world, AllianceManager + 0x191) || read(world + PlayerSpawned, 1)[0] != 1)
                throw new ProbeUnavailableException("Load your save in No Man’s Sky before checking alliance access.");
            long data = world + AllianceManager;
            long backend = ReadPointer(read, world + AtlasBackend);
            if (!ValidRead(backend, 0x19) || read(data + 0x190, 1)[0] != 1 || read(backend + 0x18, 1)[0] != 1)
                throw new ProbeUnavailableException("No Man’s Sky is offline. Connect to Discovery Services and open My Alliances.");
            long provider = ReadPointer(read, backend + 0x10);
            if (!ValidRead(provider, BrokerStamp + 0x40)
                || ReadPointer(read, provider) != imageBase + AzureBrokerVtableRva
                || ReadPointer(read, imageBase + AzureBrokerVtableRva + 0x98) != imageBase + BrokerStampGetterRva
                || BitConverter.ToInt32(read(provider + 0x10, 4), 0) != MaximumMemberships)
                throw new ProbeUnavailableException(MissingData);
            if (read(data + 0x174, 1)[0] != 0 || ReadPointer(read, data + 0x188) != 0)
                throw new ProbeUnavailableException("No Man’s Sky is refreshing its alliance list. Check again after My Alliances finishes loading.");
            // Only the stamp's hash is kept; the finally block clears the raw bytes whether or not
            // a session is built.
            byte[] stamp = read(provider + BrokerStamp, 0x40);
            try
            {
                // A zero first byte is treated as no stamp yet.
                if (stamp[0] == 0)
                    throw new ProbeUnavailableException(MissingData);
                return new Session(world, backend, provider, sha256.ComputeHash(stamp));
            }
            finally
            {
                Array.Clear(stamp, 0, stamp.Length);
            }
        }

        /// <summary>
        /// Collects the 16-byte identity of each entry whose state byte is 1. It skips state 0 and
        /// rejects any other state, an all-zero identity, or a fourth membership. Example: states
        /// 0, 1, 1 give 32 bytes holding the identities of entries 1 and 2.
        /// </summary>
        static byte[] MembershipIdentities(byte[] entries, int capacity)
        {
            using (var membership = new MemoryStream(0x30))
            {
                for (int index = 0; index < capacity; index++)
                {
                    int offset = index * EntryStride;
                    byte state = entries[offset + MemberFlag];
                    if (state == 0)
                        continue;
                    if (state != 1 || membership.Length >= 0x30)
                        throw new ProbeUnavailableException(MissingData);
                    bool nonzero = false;
                    for (int i = 0; i < 0x10; i++)
                        nonzero |= entries[offset + i] != 0;
                    if (!nonzero)
                        throw new ProbeUnavailableException(MissingData);
                    membership.Write(entries, offset, 0x10);
                }
                return membership.ToArray();
            }
        }

        /// <summary>
        /// Reads 8 bytes as a 64-bit pointer in the machine's byte order.
        /// </summary>
        static long ReadPointer(Func<long, int, byte[]> read, long address)
        {
            return BitConverter.ToInt64(read(address, 8), 0);
        }

        byte[] ReadMemory(long address, int length)
        {
            return ReadMemory(process, address, length);
        }

        /// <summary>
        /// Rejects addresses outside the accepted range before calling the OS and treats a short
        /// read as a failure, so callers only ever see full buffers.
        /// </summary>
        static byte[] ReadMemory(ReadHandle handle, long address, int length)
        {
            if (!ValidRead(address, length))
                throw new ProbeUnavailableException(MissingData);
            byte[] bytes = new byte[length];
            UIntPtr read;
            if (!ReadProcessMemory(handle, new IntPtr(address), bytes, new UIntPtr((uint)length), out read) || (long)read.ToUInt64() != length)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return bytes;
        }

        /// <summary>
        /// Accepts only positive lengths whose span lies between 0x10000 and the top of the 47-bit
        /// user address space; writing the bound as max - length avoids overflow in address +
        /// length.
        /// </summary>
        static bool ValidRead(long address, int length)
        {
            return length > 0 && address >= 0x10000 && address <= 0x00007fffffffffff - length;
        }

        /// <summary>
        /// Parses 64 hex characters, two at a time, into 32 bytes with the invariant culture; upper
        /// and lower case both parse.
        /// </summary>
        static byte[] FromHex(string hex)
        {
            if (hex == null || hex.Length != 64)
                throw new ArgumentException("A full alliance SHA-256 fingerprint is required.", "hex");
            byte[] value = new byte[32];
            for (int i = 0; i < value.Length; i++)
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value[i]))
                    throw new ArgumentException("The alliance SHA-256 fingerprint must use hexadecimal characters.", "hex");
            return value;
        }

        /// <summary>
        /// Visits every byte instead of stopping at the first difference, so the time depends only
        /// on the length; arrays of different lengths return false at once.
        /// </summary>
        static bool ConstantTimeEquals(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
                return false;
            int difference = 0;
            for (int i = 0; i < left.Length; i++)
                difference |= left[i] ^ right[i];
            return difference == 0;
        }

        /// <summary>
        /// Carries a sentence for the user, which ReadFromProcess returns as an Unavailable result.
        /// </summary>
        internal sealed class ProbeUnavailableException : Exception
        {
            internal ProbeUnavailableException(string message) : base(message) { }
        }

        /// <summary>
        /// Signals that the attached process or session is no longer the one that was verified.
        /// </summary>
        internal sealed class SessionChangedException : Exception { }

        [StructLayout(LayoutKind.Sequential)]
        struct NativeFileTime
        {
            uint low;
            uint high;
            /// <summary>
            /// Joins the two 32-bit halves of a Windows FILETIME into the same 100-nanosecond count
            /// that ToFileTimeUtc produces.
            /// </summary>
            internal long ToFileTime() { return ((long)high << 32) | low; }
        }

        /// <summary>
        /// Releases the process handle with CloseHandle; the parameterless constructor lets
        /// P/Invoke return this type from OpenProcess.
        /// </summary>
        sealed class ReadHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            ReadHandle() : base(true) { }
            internal ReadHandle(IntPtr handle) : base(true) { SetHandle(handle); }
            protected override bool ReleaseHandle() { return CloseHandle(handle); }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern ReadHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(ReadHandle handle, uint flags, System.Text.StringBuilder path, ref uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(ReadHandle handle, out NativeFileTime creation, out NativeFileTime exit, out NativeFileTime kernel, out NativeFileTime user);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetExitCodeProcess(ReadHandle handle, out uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadProcessMemory(ReadHandle handle, IntPtr address, byte[] bytes, UIntPtr size, out UIntPtr read);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);
    }
}
