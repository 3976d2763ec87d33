/*
 * Attaches to one running game process whose executable matches a pinned hash and version, reads
 * the occupied companion records among 30 slots from its memory, and writes back each companion's
 * class-override flag, three classes and three mutation counts. Connect, or AttachTestSession in
 * tests, sets moduleBase, memory and dataAddress, and every later address is derived from them;
 * Disconnect clears them again. ReadCompanions returns snapshots that carry the whole original
 * record and a hash identity. Apply turns edits against those snapshots into before/after byte
 * blocks, rechecks them against live memory and writes a backup. It then writes inside a paused
 * region, verifies each write by reading it back, and rolls back in reverse order on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;

namespace NmsLiveTrainer
{
    public sealed class CompanionEditorEngine : ICompanionEditorEngine, IDisposable
    {
        /// <summary>
        /// Added to moduleBase to locate an 8-byte session pointer; SpawnedOffset, PetArrayOffset
        /// and CurrentTableGenerationOffset are offsets from that pointer, while EditOffset is an
        /// offset inside one record.
        /// </summary>
        internal const long DataRva = 0x6F6C288L;
        internal const int SpawnedOffset = 0x72FF40;
        internal const int PetArrayOffset = 0xE1130;
        /// <summary>
        /// Slot n starts at dataAddress + PetArrayOffset + n * PetStride, so slot 2 lies 2 * 0x24A0
        /// = 0x4940 bytes after slot 0.
        /// </summary>
        internal const int PetStride = 0x24A0;
        internal const int EditOffset = 0x2404;
        /// <summary>
        /// The edited block is the flag byte at 0, three Int32 classes at 4–15 and three Int32
        /// mutations at 16–27; the available-mutation count at EditOffset + 28 falls just outside
        /// it and is never written.
        /// </summary>
        internal const int EditLength = 28;
        /// <summary>
        /// Module-relative Int32 that EnsureCurrentSpawn requires to equal 10, the same upper bound
        /// used when validating mutations.
        /// </summary>
        internal const long MutationCapRva = 0x5329944L;
        internal const int CurrentTableGenerationOffset = 0x72B4C4;
        private const string SupportedVersion = "185034";
        private const string SupportedHash = "092236962EE050E419424699B5C343A0173F7773D5AD0866B7EC366D334C07D4";

        private readonly GameProfile profile;
        private readonly string backupRoot;
        /// <summary>
        /// Invoked with the game process before and around reads and writes; whatever it throws
        /// aborts the current operation.
        /// </summary>
        private readonly Action<Process> requireMemberAccess;
        private IMemoryAccess memory;
        private Process game;
        private string gamePath = String.Empty;
        private long moduleBase;
        private long dataAddress;
        private string status = "Load a save, then connect to read companions.";
        /// <summary>
        /// Set only by AttachTestSession; it skips the layout recheck in Apply and the save-file
        /// copies in CreateBackup.
        /// </summary>
        private bool testMode;

        internal CompanionEditorEngine(GameProfile profile, string backupRoot, Action<Process> requireMemberAccess)
        {
            if (requireMemberAccess == null) throw new ArgumentNullException("memberAccess");
            // The profile must match the pinned version and hash before an instance exists, and
            // backupRoot is made absolute now, so later changes to the current directory do not
            // move backups.
            if (profile == null || profile.Version != SupportedVersion ||
                !String.Equals(profile.Sha256, SupportedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This companion layout is only validated for game executable 185034.");
            this.profile = profile;
            this.backupRoot = Path.GetFullPath(backupRoot);
            this.requireMemberAccess = requireMemberAccess;
        }

        /// <summary>
        /// Test sessions count as connected too, because this depends only on the memory object.
        /// </summary>
        public bool IsConnected { get { return memory != null && memory.IsAlive; } }

        public string ConnectionStatus { get { return status; } }

        public string GamePath { get { return gamePath; } }

        public void Connect()
        {
            // Releases any earlier handles first; the catch below disconnects again, so a failed
            // connect leaves no partial state.
            Disconnect();
            Process[] processes = Process.GetProcessesByName("NMS");
            // Exactly one process must match; with zero or several, all handles are disposed and
            // nothing is kept.
            if (processes.Length != 1)
            {
                foreach (Process candidate in processes) candidate.Dispose();
                throw new InvalidOperationException(processes.Length == 0
                    ? "Start No Man's Sky and load your save first."
                    : "Leave only one No Man's Sky process running.");
            }
            Process process = processes[0];
            // Stored before validation so the catch's Disconnect also disposes this process.
            game = process;
            try
            {
                string fileName = process.MainModule.FileName;
                if (!String.Equals(Path.GetFileName(fileName), "NMS.exe", StringComparison.OrdinalIgnoreCase) ||
                    !String.Equals(Sha256(fileName), SupportedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("This game executable has changed. Companion editing needs a validated update.");
                // The file version must match as well as the name and hash.
                if (FileVersionInfo.GetVersionInfo(fileName).FileVersion != profile.Version)
                    throw new InvalidOperationException("The game version differs from this companion editor's profile.");
                requireMemberAccess(process);
                gamePath = fileName;
                moduleBase = process.MainModule.BaseAddress.ToInt64();
                memory = new RemoteMemory(process);
                // The code bytes are checked before the session pointer is trusted, so a
                // mismatched image fails before any data read.
                VerifyLayout();
                dataAddress = ReadCurrentSession();
                EnsureCurrentSpawn();
                // Used here to confirm that every occupied record parses and to count them; the
                // status it sets is replaced on the next line.
                IList<CompanionSnapshot> companions = ReadCompanions();
                status = companions.Count + " companions loaded. Changes take effect in the next battle; save in-game to keep them.";
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Compares bytes at eight module-relative addresses with fixed patterns and throws on the
        /// first mismatch; it runs on connect and, outside test mode, again just before writing.
        /// </summary>
        private void VerifyLayout()
        {
            Expect(0x5866BFL, "49 81 C0 30 11 0E 00");
            Expect(0x5866E1L, "48 69 C9 A0 24 00 00");
            Expect(0x1230E7AL, "48 83 B9 10 23 00 00 00");
            Expect(0x1231113L, "8B 83 14 24 00 00 89 87 90 02 00 00");
            Expect(0x1231137L, "0F B6 83 04 24 00 00 88 87 F0 02 00 00");
            Expect(0x1231144L, "8B 83 08 24 00 00 89 87 84 02 00 00");
            Expect(0x51A041L, "3B 15 FD F8 E0 04");
            Expect(0x13ACA2DL, "8B 88 C4 B4 72 00 83 F9 FF");
        }

        private void Expect(long rva, string hex)
        {
            byte[] pattern = HexCodec.ParseHex(hex);
            // Reads exactly as many bytes as the pattern holds.
            byte[] actual = memory.Read(moduleBase + rva, pattern.Length);
            if (!HexCodec.BytesEqual(actual, pattern))
                throw new InvalidOperationException("The running companion layout differs from the verified game build. No edits were applied.");
        }

        /// <summary>
        /// Test attach with no process: game stays null, so requireMemberAccess receives null in
        /// later calls.
        /// </summary>
        internal void AttachTestSession(IMemoryAccess memory, long moduleBase)
        {
            Disconnect();
            testMode = true;
            this.memory = memory;
            this.moduleBase = moduleBase;
            dataAddress = ReadCurrentSession();
            EnsureCurrentSpawn();
        }

        private long ReadCurrentSession()
        {
            long session = BitConverter.ToInt64(memory.Read(moduleBase + DataRva, 8), 0);
            // Rejects implausible pointers: a zero pointer or anything below 0x10000 or above
            // 0x7FFFFF7FFFFF throws.
            if (session < 0x10000 || session > 0x7FFFFF7FFFFFL)
                throw new InvalidOperationException("The game has no valid loaded companion session.");
            return session;
        }

        /// <summary>
        /// Requires a live connection, the same session pointer seen at connect, a spawned flag
        /// byte of 1 and a mutation cap of 10; loading another save changes the pointer and
        /// invalidates every snapshot.
        /// </summary>
        private void EnsureCurrentSpawn()
        {
            if (!IsConnected) throw new InvalidOperationException("The game is disconnected. Load a save and reconnect.");
            if (ReadCurrentSession() != dataAddress || memory.Read(dataAddress + SpawnedOffset, 1)[0] != 1)
                throw new InvalidOperationException("The loaded game session changed. Reload companions before editing.");
            if (BitConverter.ToInt32(memory.Read(moduleBase + MutationCapRva, 4), 0) != 10)
                throw new InvalidOperationException("The game's mutation limit differs from the verified limit of 10 per stat.");
        }

        /// <summary>
        /// On top of EnsureCurrentSpawn, requires the Int32 at CurrentTableGenerationOffset to be
        /// -1, which the message ties to leaving the Holo-Arena or game table.
        /// </summary>
        private void EnsureWritableTable()
        {
            EnsureCurrentSpawn();
            int generation = BitConverter.ToInt32(memory.Read(dataAddress + CurrentTableGenerationOffset, 4), 0);
            if (generation != -1)
                throw new InvalidOperationException("Leave the Holo-Arena or game table before applying companion changes.");
        }

        /// <summary>
        /// Stops at the first zero byte or after length bytes; bytes 41 42 43 00 … give "ABC", and
        /// a field with no zero decodes all length bytes.
        /// </summary>
        internal static string ReadUtf8String(byte[] data, int offset, int length)
        {
            int end = 0;
            while (end < length && data[offset + end] != 0) end++;
            return Encoding.UTF8.GetString(data, offset, end);
        }

        /// <summary>
        /// The range must lie within data; Buffer.BlockCopy throws otherwise.
        /// </summary>
        internal static byte[] CopyBytes(byte[] data, int offset, int length)
        {
            byte[] value = new byte[length];
            Buffer.BlockCopy(data, offset, value, 0, length);
            return value;
        }

        /// <summary>
        /// Hashes 16 + 9 + 9 + 16 = 50 bytes from four fixed regions, none overlapping the edit
        /// block at 0x2404–0x241F, so writing an edit leaves Identity unchanged; VerifyStillMatches
        /// and rollback rely on that.
        /// </summary>
        internal static string ComputeRecordHash(byte[] record)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(record, 0x2310, 16);
                stream.Write(record, 0x2330, 9);
                stream.Write(record, 0x2340, 9);
                stream.Write(record, 0x23B8, 16);
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", String.Empty);
            }
        }

        internal static bool IsOccupiedRecord(byte[] record)
        {
            // A slot counts as occupied if any of the 16 bytes also read as the species name is
            // nonzero.
            for (int i = 0x2310; i < 0x2320; i++) if (record[i] != 0) return true;
            return false;
        }

        private CompanionSnapshot ReadSnapshot(int slotIndex, byte[] record)
        {
            string species = ReadUtf8String(record, 0x2310, 16);
            string name = ReadUtf8String(record, 0x1D00, 32);
            // Falls back from the name at 0x1D00 to the one at 0x1CE0, then to a label; slot index
            // 4 with species X becomes "X · slot 5".
            if (String.IsNullOrWhiteSpace(name)) name = ReadUtf8String(record, 0x1CE0, 32);
            if (String.IsNullOrWhiteSpace(name)) name = species + " · slot " + (slotIndex + 1);
            int[] classes = new int[3];
            int[] mutations = new int[3];
            // The flag must be 0 or 1, classes 0–3 and mutations 0–10; one out-of-range record
            // makes the whole ReadCompanions call throw.
            if (record[EditOffset] > 1) throw new InvalidDataException("Unexpected companion class-override flag.");
            for (int i = 0; i < 3; i++)
            {
                classes[i] = BitConverter.ToInt32(record, EditOffset + 4 + i * 4);
                mutations[i] = BitConverter.ToInt32(record, EditOffset + 16 + i * 4);
                if (classes[i] < 0 || classes[i] > 3 || mutations[i] < 0 || mutations[i] > 10)
                    throw new InvalidDataException("A companion already has values outside the supported class/mutation ranges.");
            }
            int available = BitConverter.ToInt32(record, EditOffset + 28);
            // Read from just past the edit block and only checked for being non-negative.
            if (available < 0) throw new InvalidDataException("Unexpected negative available-mutation count.");
            return new CompanionSnapshot
            {
                SlotIndex = slotIndex,
                Name = name,
                Species = species,
                Identity = ComputeRecordHash(record),
                UseClassOverrides = record[EditOffset] != 0,
                CoreClasses = classes,
                Mutations = mutations,
                AvailableMutations = available,
                RecordAddress = dataAddress + PetArrayOffset + slotIndex * PetStride,
                OriginalRecord = (byte[])record.Clone(),
                SessionAddress = dataAddress,
            };
        }

        public IList<CompanionSnapshot> ReadCompanions()
        {
            // The checks run before and after the scan, so a session change during the 30 reads
            // throws instead of returning mixed data.
            EnsureCurrentSpawn();
            requireMemberAccess(game);
            List<CompanionSnapshot> companions = new List<CompanionSnapshot>();
            for (int slot = 0; slot < 30; slot++)
            {
                byte[] record = memory.Read(dataAddress + PetArrayOffset + slot * PetStride, PetStride);
                if (IsOccupiedRecord(record)) companions.Add(ReadSnapshot(slot, record));
            }
            EnsureCurrentSpawn();
            requireMemberAccess(game);
            status = companions.Count + " companions loaded; no changes applied.";
            return companions;
        }

        private PreparedEdit Prepare(CompanionEdit edit)
        {
            if (edit == null || edit.Original == null) throw new ArgumentException("A companion selection is missing.");
            CompanionSnapshot snapshot = edit.Original;
            // Rejects snapshots from another session, with a moved address, a wrong-size record,
            // an Identity that no longer matches its own stored record, or an empty slot.
            if (snapshot.SlotIndex < 0 || snapshot.SlotIndex >= 30 || snapshot.SessionAddress != dataAddress ||
                snapshot.RecordAddress != dataAddress + PetArrayOffset + snapshot.SlotIndex * PetStride ||
                snapshot.OriginalRecord == null || snapshot.OriginalRecord.Length != PetStride ||
                snapshot.Identity != ComputeRecordHash(snapshot.OriginalRecord) || !IsOccupiedRecord(snapshot.OriginalRecord))
                throw new InvalidOperationException("This companion selection is stale or invalid. Reload companions.");
            if (edit.CoreClasses == null || edit.CoreClasses.Length != 3 || edit.Mutations == null || edit.Mutations.Length != 3)
                throw new ArgumentException("Provide all three class and mutation values.");
            // After starts as a copy of the original block, so bytes 1–3 and anything not set
            // below keep their original values.
            byte[] before = CopyBytes(snapshot.OriginalRecord, EditOffset, EditLength);
            byte[] after = (byte[])before.Clone();
            after[0] = (byte)(edit.UseClassOverrides ? 1 : 0);
            for (int i = 0; i < 3; i++)
            {
                // A value out of range throws before anything is written, since only copies have
                // been changed so far.
                if (edit.CoreClasses[i] < 0 || edit.CoreClasses[i] > 3 || edit.Mutations[i] < 0 || edit.Mutations[i] > 10)
                    throw new ArgumentOutOfRangeException("edit", "Classes must be C–S and mutations 0–10 per stat.");
                // Values are stored in the machine's byte order; on x86, class 3 in slot i sets
                // after[4 + i*4 .. 7 + i*4] to 03 00 00 00.
                Buffer.BlockCopy(BitConverter.GetBytes(edit.CoreClasses[i]), 0, after, 4 + i * 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(edit.Mutations[i]), 0, after, 16 + i * 4, 4);
            }
            return new PreparedEdit
            {
                Snapshot = snapshot,
                Address = snapshot.RecordAddress + EditOffset,
                Before = before,
                After = after,
            };
        }

        private void VerifyStillMatches(PreparedEdit prepared)
        {
            // Rereads the whole record and requires it to be occupied, with the same identity and
            // an edit block still equal to Before.
            byte[] record = memory.Read(prepared.Snapshot.RecordAddress, PetStride);
            if (!IsOccupiedRecord(record) || ComputeRecordHash(record) != prepared.Snapshot.Identity ||
                !HexCodec.BytesEqual(CopyBytes(record, EditOffset, EditLength), prepared.Before))
                throw new InvalidOperationException("A selected companion changed since it was loaded. Reload before applying.");
        }

        public void Apply(IList<CompanionEdit> edits)
        {
            EnsureWritableTable();
            requireMemberAccess(game);
            // Between 1 and 30 edits are accepted, and a repeated slot is rejected on the next
            // lines.
            if (edits == null || edits.Count < 1 || edits.Count > 30) throw new ArgumentException("Select between 1 and 30 companions.");
            HashSet<int> slots = new HashSet<int>();
            List<PreparedEdit> prepared = new List<PreparedEdit>();
            foreach (CompanionEdit edit in edits)
            {
                PreparedEdit item = Prepare(edit);
                if (!slots.Add(item.Snapshot.SlotIndex)) throw new ArgumentException("The same companion appears twice.");
                VerifyStillMatches(item);
                // Edits that change no byte are dropped; if all are dropped, the method returns
                // without a backup or any write.
                if (!HexCodec.BytesEqual(item.Before, item.After)) prepared.Add(item);
            }
            if (prepared.Count == 0)
            {
                status = "These companions already have the requested values.";
                return;
            }
            // The backup is written before any memory write, so a backup failure leaves the game
            // untouched.
            string recovery = CreateBackup(prepared);
            List<MemoryRange> protection = prepared.Select(item => new MemoryRange { Address = item.Address, Length = EditLength }).ToList();
            requireMemberAccess(game);
            // Memory stays paused, with the edited ranges passed in, for the whole write and
            // rollback; the checks inside repeat those done before because the backup may have
            // taken time.
            using (IDisposable busy = memory.PauseForCodeWrite(protection))
            {
                EnsureWritableTable();
                if (!testMode) VerifyLayout();
                foreach (PreparedEdit item in prepared) VerifyStillMatches(item);
                List<PreparedEdit> written = new List<PreparedEdit>();
                try
                {
                    foreach (PreparedEdit item in prepared)
                    {
                        requireMemberAccess(game);
                        // Added before writing, so a write that throws partway is still rolled
                        // back.
                        written.Add(item);
                        memory.Write(item.Address, item.After, false);
                        if (!HexCodec.BytesEqual(memory.Read(item.Address, EditLength), item.After))
                            throw new InvalidOperationException("Companion changes did not pass read-back verification.");
                    }
                    EnsureCurrentSpawn();
                    requireMemberAccess(game);
                }
                catch (Exception error)
                {
                    List<Exception> rollbackErrors = new List<Exception>();
                    // Undoes writes newest first and keeps going past individual failures,
                    // collecting them.
                    for (int i = written.Count - 1; i >= 0; i--)
                    {
                        PreparedEdit item = written[i];
                        try
                        {
                            EnsureCurrentSpawn();
                            byte[] current = memory.Read(item.Snapshot.RecordAddress, PetStride);
                            if (ComputeRecordHash(current) != item.Snapshot.Identity)
                                throw new InvalidOperationException("Companion identity changed before rollback.");
                            byte[] editable = CopyBytes(current, EditOffset, EditLength);
                            // Every byte must still equal either Before or After; any other value
                            // means a different writer, and that companion is left as it is.
                            for (int byteIndex = 0; byteIndex < editable.Length; byteIndex++)
                                if (editable[byteIndex] != item.Before[byteIndex] && editable[byteIndex] != item.After[byteIndex])
                                    throw new InvalidOperationException("Another edit changed this companion; rollback refused to overwrite it.");
                            memory.Write(item.Address, item.Before, false);
                            if (!HexCodec.BytesEqual(memory.Read(item.Address, EditLength), item.Before))
                                throw new InvalidOperationException("Companion rollback verification failed.");
                        }
                        catch (Exception rollbackError)
                        {
                            rollbackErrors.Add(rollbackError);
                        }
                    }
                    // If any rollback failed, the original error comes first in the
                    // AggregateException and the status names the recovery file.
                    if (rollbackErrors.Count > 0)
                    {
                        rollbackErrors.Insert(0, error);
                        status = "An edit failed and could not fully roll back. Recovery record: " + recovery;
                        throw new AggregateException(status, rollbackErrors);
                    }
                    status = "The edit failed; the original companion values were restored.";
                    throw new InvalidOperationException(status, error);
                }
            }
            status = "Applied to " + prepared.Count + " companions. Start a new battle to see the stats, then save in-game. Recovery record: " + recovery;
        }

        /// <summary>
        /// The folder name adds a UTC timestamp and 8 hex characters of a new GUID, so two backups
        /// in the same second get separate folders.
        /// </summary>
        private string CreateBackup(IList<PreparedEdit> edits)
        {
            string directory = Path.Combine(backupRoot, "companion-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(directory);
            List<object> records = edits.Select(item => (object)new
            {
                slot = item.Snapshot.SlotIndex,
                name = item.Snapshot.Name,
                species = item.Snapshot.Species,
                identity = item.Snapshot.Identity,
                original = HexCodec.FormatHex(item.Before),
                intended = HexCodec.FormatHex(item.After),
            }).ToList();
            List<string> savePairs = new List<string>();
            // Outside test mode, save files from each st_* account folder under the roaming
            // profile are copied too; accounts with no matching files are skipped.
            if (!testMode)
            {
                string accounts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HelloGames", "NMS");
                if (Directory.Exists(accounts))
                {
                    foreach (string account in Directory.GetDirectories(accounts, "st_*"))
                    {
                        string[] files = Directory.GetFiles(account, "*.hg").Where(IsSavePayload).ToArray();
                        if (files.Length == 0) continue;
                        string destination = Path.Combine(directory, Path.GetFileName(account));
                        Directory.CreateDirectory(destination);
                        bool stable = false;
                        // Makes up to three copy attempts; a copy is stable when every source hash
                        // is unchanged after copying and every copy matches it; after three
                        // failures it throws.
                        for (int attempt = 0; attempt < 3 && !stable; attempt++)
                        {
                            Dictionary<string, string> before = files.ToDictionary(f => f, Sha256);
                            foreach (string file in files) File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
                            stable = files.All(f => Sha256(f) == before[f] && Sha256(Path.Combine(destination, Path.GetFileName(f))) == before[f]);
                        }
                        if (!stable) throw new IOException("The game saved during backup. Wait a moment, reload companions, and apply again.");
                        savePairs.Add(destination);
                    }
                }
            }
            // The JSON path is returned and appears in Apply's status messages as the recovery
            // record.
            string path = Path.Combine(directory, "companion-edit.json");
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(new
            {
                createdUtc = DateTime.UtcNow.ToString("o"),
                expectedGameHash = SupportedHash,
                edits = records,
                savePairs,
                note = "Original class/mutation data before the requested live edit. Backed-up HG save pairs are for restoration with the game closed.",
            }), Encoding.UTF8);
            return path;
        }

        private static bool IsSavePayload(string file)
        {
            string name = Path.GetFileName(file);
            // Only names starting with "save" or "mf_save", in any letter case, are copied.
            return name.StartsWith("save", StringComparison.OrdinalIgnoreCase) || name.StartsWith("mf_save", StringComparison.OrdinalIgnoreCase);
        }

        private static string Sha256(string path)
        {
            // Opened with read, write and delete sharing, so files the game holds open can still
            // be hashed; the result is uppercase hex without dashes.
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", String.Empty);
        }

        public void Disconnect()
        {
            // Null checks let this run repeatedly; it also clears testMode and the addresses, so
            // later checks fail until a new connect.
            if (memory != null) memory.Dispose();
            if (game != null) game.Dispose();
            memory = null;
            game = null;
            dataAddress = moduleBase = 0;
            testMode = false;
            status = "Disconnected. Applied companion values remain until changed or a prior save is loaded.";
        }

        public void Dispose() { Disconnect(); }

        /// <summary>
        /// Address is the record address plus EditOffset; Before and After are the EditLength-byte
        /// blocks written and restored there.
        /// </summary>
        private sealed class PreparedEdit
        {
            internal CompanionSnapshot Snapshot;
            internal long Address;
            internal byte[] Before;
            internal byte[] After;
        }
    }
}
