/*
 * Attaches to one running game process whose executable name, hash and version match the supplied
 * profile, reads the owned-starship table from its memory, and writes name, class and base-stat
 * edits back into it. Connect, or AttachSession for an injected memory source, resolves the
 * session data pointer that nearly every later read and write is relative to. ReadStarships builds
 * snapshots that keep the raw bytes of each occupied slot. Apply turns edits of those snapshots
 * into byte-level pending writes, checks the captured bytes against live memory again, and backs
 * up save files and a write record. It then writes inside a PauseForCodeWrite scope with read-back
 * checks and rolls back in reverse order if anything fails. Disconnect clears the session, so
 * snapshots from an earlier session no longer match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Holds one session at a time; memory, process, moduleBase and data are set together by
    /// Connect or AttachSession and cleared together by Disconnect.
    /// </summary>
    public sealed class StarshipEditorEngine : IStarshipEditorEngine, IDisposable
    {
        /// <summary>
        /// DataRva and the fixed offsets in Connect are relative to the module base; the other
        /// offsets are relative to the session data pointer. They apply only to the executable
        /// whose hash the constructor accepts.
        /// </summary>
        internal const long DataRva = 0x6E8D708L;
        internal const int PlayerStateOffset = 0xB940;
        internal const int SpawnedOffset = 0x72F820;
        internal const int ResourceOffset = 0x23820;
        internal const int ResourceStride = 0x48;
        internal const int NamesOffset = 0x266D3;
        internal const int NameLength = 0x20;
        internal const int InventoryOffset = 0x12D98;
        /// <summary>
        /// Each slot has three inventories; slot s of inventory i starts at data +
        /// InventoryOffsets[i] + s * InventoryStride.
        /// </summary>
        internal readonly static int[] InventoryOffsets = new[] { 0x12D98, 0x14908, 0x16468 };
        internal const int InventoryStride = 0x248;
        internal const int PrimaryOffset = 0x23BE0;
        internal const int OwnershipOffset = 0xD5F60;
        internal const int CacheFlagsOffset = 0x18ACC;
        internal const int CacheLookupStride = 0x1068;
        /// <summary>
        /// The only stat ids Apply may change, and only by overwriting entries that already exist.
        /// </summary>
        internal readonly static string[] WritableStatIds = new[] { "SHIP_DAMAGE", "SHIP_SHIELD", "SHIP_HYPERDRIVE", "SHIP_AGILE" };
        /// <summary>
        /// Compared with the uppercase, dash-free hex that ComputeSha256 returns; the constructor
        /// compares it ignoring case.
        /// </summary>
        private const string SupportedHash = "13D5060D4EFB9D2A6A6B1B349BC4257231056CC2A055DF4BB15D816262CC3499";
        /// <summary>
        /// Passing true for throwOnInvalidBytes makes malformed UTF-8 in a name or resource string
        /// throw instead of being replaced; passing false omits the byte order mark.
        /// </summary>
        private readonly static UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly GameProfile profile;
        private readonly string backupRoot;
        /// <summary>
        /// The executable path of the attached process; empty until Connect succeeds, and not
        /// cleared by Disconnect.
        /// </summary>
        private string gamePath = string.Empty;
        private string status = "Load a save and connect to inspect owned starships.";
        private IMemoryAccess memory;
        private Process process;
        private long moduleBase;
        /// <summary>
        /// The session data pointer captured at connect time. ValidateSession compares it with a
        /// fresh read to detect that the loaded session changed.
        /// </summary>
        private long data;
        /// <summary>
        /// When set, CreateBackup skips the save-folder copy and writes only the record file.
        /// </summary>
        private bool testMode;

        /// <summary>
        /// One planned overwrite. Before holds the bytes captured when the snapshot was read, and
        /// After holds the replacement. Snapshot is null for stat-cache flag entries, which belong
        /// to no ship.
        /// </summary>
        private sealed class PendingWrite
        {
            internal StarshipSnapshot Snapshot;
            internal long Address;
            internal byte[] Before;
            internal byte[] After;
        }

        /// <summary>
        /// Rejects any profile whose hash differs from the supported one. The backup root is made
        /// absolute here, so a later change of working directory does not move it.
        /// </summary>
        public StarshipEditorEngine(GameProfile compatibility, string backups)
        {
            if (compatibility == null || !string.Equals(compatibility.Sha256, SupportedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This starship layout is validated only for executable 180836.");
            profile = compatibility;
            backupRoot = Path.GetFullPath(backups);
        }
        public bool IsConnected { get { return memory != null && memory.IsAlive; } }
        public string ConnectionStatus { get { return status; } }
        public string GamePath { get { return gamePath; } }

        /// <summary>
        /// Drops any previous session first. It then requires exactly one matching process and
        /// checks the file name, file hash and file version before touching memory. Next it
        /// compares fixed code bytes and two integers, and finally parses the ship table. Any
        /// failure after the process is taken disconnects and rethrows, so no half-open session
        /// remains.
        /// </summary>
        public void Connect()
        {
            Disconnect();
            Process[] found = Process.GetProcessesByName("NMS");
            if (found.Length != 1)
            {
                // With zero or several matches, every handle is disposed here. With exactly one,
                // the handle is kept in process and released by Disconnect.
                foreach (Process candidate in found) candidate.Dispose();
                throw new InvalidOperationException(found.Length == 0 ? "Start No Man's Sky and load a save first." : "Leave only one No Man's Sky process running.");
            }
            try
            {
                process = found[0];
                gamePath = process.MainModule.FileName;
                if (!string.Equals(Path.GetFileName(gamePath), "NMS.exe", StringComparison.OrdinalIgnoreCase) || ComputeSha256(gamePath) != SupportedHash || FileVersionInfo.GetVersionInfo(gamePath).FileVersion != profile.Version)
                    throw new InvalidOperationException("The game executable changed. Starship editing needs a validated update.");
                moduleBase = process.MainModule.BaseAddress.ToInt64();
                memory = new RemoteMemory(process);
                // Captured once; later checks compare against this value rather than following the
                // pointer again.
                data = ReadPointer(moduleBase + DataRva);
                ValidateSession();
                // Each listed module offset must hold exactly the expected bytes or integer. A
                // single mismatch stops the connect before any ship data is read.
                if (!HexCodec.BytesEqual(memory.Read(moduleBase + 0x57E2B9L, 23), HexCodec.ParseHex("31 DB 31 C9 88 4D EC C7 45 E8 7E 4A 00 00 48 89 5D F0 BA 01 00 00 00")) || !HexCodec.BytesEqual(memory.Read(moduleBase + 0x5C46F9L, 6), HexCodec.ParseHex("39 0D 08 7D 8C 01")) || !HexCodec.BytesEqual(memory.Read(moduleBase + 0x47DF0EL, 6), HexCodec.ParseHex("39 0D 54 CC FF 01")) || !HexCodec.BytesEqual(memory.Read(moduleBase + 0x54F4B0L, 6), HexCodec.ParseHex("39 15 12 3A D7 01")) || !HexCodec.BytesEqual(memory.Read(moduleBase + 0x54F61EL, 6), HexCodec.ParseHex("39 15 3C 39 D7 01")) || BitConverter.ToInt32(memory.Read(moduleBase + 0x4A1B448L + 0xD68L, 4), 0) != 2 || BitConverter.ToInt32(memory.Read(moduleBase + 0x4A64A18L + 8L, 4), 0) != 4)
                    throw new InvalidOperationException("Starship layout instructions differ from the verified profile.");
                // The returned list is discarded; this call only proves the table parses and sets
                // the status text.
                ReadStarships();
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Test-only attach: it does no process lookup, hash check or code-byte check and does not
        /// read ships. testMode is set after Disconnect because Disconnect resets it to false.
        /// </summary>
        internal void AttachSession(IMemoryAccess test, long testModuleBase)
        {
            Disconnect();
            testMode = true;
            memory = test;
            moduleBase = testModuleBase;
            data = ReadPointer(moduleBase + DataRva);
            ValidateSession();
        }

        /// <summary>
        /// Accepts values from 0x10000 through 0x7FFFFF6FFFFF, so zero and other low values throw
        /// instead of being dereferenced later.
        /// </summary>
        private long ReadPointer(long address)
        {
            long value = BitConverter.ToInt64(memory.Read(address, 8), 0);
            if (value < 0x10000L || value > 0x7FFFFF6FFFFFL) throw new InvalidOperationException("Invalid game data pointer.");
            return value;
        }

        /// <summary>
        /// A session counts as valid only while memory is alive, the data pointer still equals the
        /// captured one, and the byte at SpawnedOffset is exactly 1.
        /// </summary>
        private void ValidateSession()
        {
            if (!IsConnected || ReadPointer(moduleBase + DataRva) != data || memory.Read(data + SpawnedOffset, 1)[0] != 1)
                throw new InvalidOperationException("The loaded session changed. Reconnect and reload starships.");
        }

        /// <summary>
        /// Adds two checks to ValidateSession: a byte and a 32-bit integer in the ownership block
        /// must both be zero. Apply calls this before building writes and again inside the paused
        /// scope.
        /// </summary>
        private void ValidateNoPendingCacheRead()
        {
            ValidateSession();
            if (memory.Read(data + OwnershipOffset + 0xA9F0L, 1)[0] != 0 || BitConverter.ToInt32(memory.Read(data + OwnershipOffset + 0xA9F4L, 4), 0) != 0)
                throw new InvalidOperationException("Wait for the game's ship appearance update to finish, then reload starships.");
        }

        /// <summary>
        /// A string field is an 8-byte pointer followed by a 4-byte length at the given offset.
        /// Length 0 returns empty without a read. Otherwise the length must be 1 to 1024 and the
        /// pointer must leave room for it below the address limit. Text stops at the first NUL; for
        /// example, length 12 with a NUL at index 9 yields 9 bytes of text.
        /// </summary>
        private string ReadResourceString(byte[] slot, int offset)
        {
            long pointer = BitConverter.ToInt64(slot, offset);
            int length = BitConverter.ToInt32(slot, offset + 8);
            if (length == 0) return string.Empty;
            if (length < 0 || length > 1024 || pointer < 0x10000L || pointer > 0x7FFFFFFFFFFFL - length) throw new InvalidDataException("Unexpected starship resource string.");
            byte[] bytes = memory.Read(pointer, length);
            int nul = Array.IndexOf<byte>(bytes, 0);
            return Utf8.GetString(bytes, 0, nul < 0 ? bytes.Length : nul);
        }

        /// <summary>
        /// The 32-byte field must contain a NUL, so a name holds at most 31 bytes of text. A field
        /// of 32 non-zero bytes throws.
        /// </summary>
        private static string ReadName(byte[] raw)
        {
            int nul = Array.IndexOf<byte>(raw, 0);
            if (nul < 0) throw new InvalidDataException("The ship name is not terminated within its 32-byte field.");
            return Utf8.GetString(raw, 0, nul);
        }

        /// <summary>
        /// Hashes the first 0x40 bytes of the resource slot, then the model and alternate strings
        /// joined by a NUL, as UTF-8. Bytes 0x40 to 0x47 of the slot are left out. Equal identities
        /// mean the slot still holds the same ship data.
        /// </summary>
        private static string CreateIdentity(byte[] slot, string model, string alternate)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(slot, 0, 0x40);
                byte[] strings = Utf8.GetBytes(model + "\0" + alternate);
                stream.Write(strings, 0, strings.Length);
                using (SHA256 sha = SHA256.Create()) return HexCodec.FormatHex(sha.ComputeHash(stream.ToArray()));
            }
        }

        /// <summary>
        /// Reads the whole control block and takes the 16-byte header at 0xD0: a size int, a count
        /// int and an entry pointer. Each entry is 24 bytes, a 16-byte NUL-terminated ASCII key
        /// followed by a float at 0x10. For example, count 5 reads 120 bytes. The header is read
        /// again at the end, and any difference throws, because the entries may have moved.
        /// </summary>
        private IList<StarshipBaseStat> ReadInventoryStats(long inventory, out byte[] controlRaw, out byte[] statsRaw)
        {
            controlRaw = memory.Read(inventory, InventoryStride);
            byte[] vector = Slice(controlRaw, 0xD0, 0x10);
            int size = BitConverter.ToInt32(vector, 0);
            int count = BitConverter.ToInt32(vector, 4);
            long address = BitConverter.ToInt64(vector, 8);
            // Count must be 0 to 64 and no larger than size, and size at most 4096. A non-empty
            // vector also needs a pointer leaving count * 24 bytes below the address limit.
            // Because count is capped at 64, count * 24 stays at most 1536 and cannot overflow.
            if (count < 0 || count > 64 || size < count || size > 4096 || (count > 0 && (address < 0x10000L || address > 0x7FFFFFFFFFFFL - count * 24))) throw new InvalidDataException("Unexpected base-stat vector; reconnect after the game finishes loading.");
            List<StarshipBaseStat> values = new List<StarshipBaseStat>();
            // An empty array rather than null, so every snapshot has three non-null entry arrays
            // even for empty vectors.
            statsRaw = new byte[0];
            if (count == 0) return values;
            statsRaw = memory.Read(address, count * 24);
            for (int i = 0; i < count; i++)
            {
                byte[] key = new byte[0x10];
                Buffer.BlockCopy(statsRaw, i * 24, key, 0, 0x10);
                int nul = Array.IndexOf<byte>(key, 0);
                float value = BitConverter.ToSingle(statsRaw, i * 24 + 0x10);
                // A nul of -1 (no terminator in 16 bytes) or 0 (empty key) is rejected, as is a
                // NaN or infinite value.
                if (nul < 1 || float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Unexpected ship base-stat entry.");
                values.Add(new StarshipBaseStat { Id = Encoding.ASCII.GetString(key, 0, nul), Value = value });
            }
            if (!HexCodec.BytesEqual(vector, memory.Read(inventory + 0xD0L, 0x10))) throw new InvalidOperationException("The ship inventory changed while reading. Reload starships.");
            return values;
        }

        private static byte[] Slice(byte[] buffer, int offset, int count)
        {
            byte[] value = new byte[count];
            Buffer.BlockCopy(buffer, offset, value, 0, count);
            return value;
        }

        /// <summary>
        /// Returns null for a slot whose model string is empty, which marks it as unoccupied.
        /// Otherwise it reads the name and all three inventories, each of which must hold a class
        /// of 0 to 3. The resource is read again to catch a change during the read. The reported
        /// class comes from the first inventory only.
        /// </summary>
        private StarshipSnapshot ReadSnapshot(int slot, int primary)
        {
            byte[] resource = memory.Read(data + ResourceOffset + slot * ResourceStride, ResourceStride);
            string model = ReadResourceString(resource, 0x10);
            if (string.IsNullOrEmpty(model)) return null;
            string alternate = ReadResourceString(resource, 0x00);
            byte[] nameRaw = memory.Read(data + NamesOffset + slot * NameLength, NameLength);
            byte[][] controlRaw = new byte[3][], statsRaw = new byte[3][];
            var inventoryStats = new IList<StarshipBaseStat>[3];
            for (int i = 0; i < 3; i++)
            {
                long inventory = data + InventoryOffsets[i] + slot * InventoryStride;
                inventoryStats[i] = ReadInventoryStats(inventory, out controlRaw[i], out statsRaw[i]);
                int shipClass = BitConverter.ToInt32(controlRaw[i], 0x100);
                if (shipClass < 0 || shipClass > 3) throw new InvalidDataException("Unexpected ship class.");
            }
            int classLegacy = BitConverter.ToInt32(controlRaw[0], 0x100);
            // The byte at 0x38 of the resource slot must be 0 or 1.
            if (resource[0x38] > 1) throw new InvalidDataException("Unexpected ship seed flag.");
            if (!HexCodec.BytesEqual(resource, memory.Read(data + ResourceOffset + slot * ResourceStride, ResourceStride))) throw new InvalidOperationException("The ship resource changed while reading. Reload starships.");
            // A stat id is editable only when it occurs exactly once in each of the three
            // inventories, the same rule BuildWriteEntries enforces. The seed is the 64-bit value
            // at 0x30, shown as 16 hex digits.
            return new StarshipSnapshot
            {
                SlotIndex = slot, Name = ReadName(nameRaw), ModelPath = model, AlternateId = alternate, SeedHex = BitConverter.ToUInt64(resource, 0x30).ToString("X16"), IsPrimary = slot == primary,
                Class = classLegacy, BaseStats = inventoryStats[0], CanEditClass = true, EditableBaseStatIds = WritableStatIds.Where(id => inventoryStats.All(entries => entries.Count(stat => stat.Id == id) == 1)).ToArray(), Identity = CreateIdentity(resource, model, alternate),
                SessionAddress = data, OriginalResource = resource, OriginalName = nameRaw, OriginalInventories = controlRaw, OriginalStatEntries = statsRaw
            };
        }

        /// <summary>
        /// Scans all 12 slots. The primary index is read before and after the scan, and the session
        /// is validated at both ends, so a change mid-scan throws instead of returning mixed data.
        /// </summary>
        public IList<StarshipSnapshot> ReadStarships()
        {
            ValidateSession();
            // Must be 0 to 11; IsPrimary marks the snapshot whose slot equals this index.
            int primary = BitConverter.ToInt32(memory.Read(data + PrimaryOffset, 4), 0);
            if (primary < 0 || primary >= 12) throw new InvalidDataException("Unexpected primary ship slot.");
            List<StarshipSnapshot> ships = new List<StarshipSnapshot>();
            for (int slot = 0; slot < 12; slot++)
            {
                StarshipSnapshot snapshot = ReadSnapshot(slot, primary);
                if (snapshot != null) ships.Add(snapshot);
            }
            ValidateSession();
            if (primary != BitConverter.ToInt32(memory.Read(data + PrimaryOffset, 4), 0)) throw new InvalidOperationException("The primary ship changed while reading. Reload starships.");
            status = ships.Count + " owned starships loaded. Name, class and existing base-stat editing available; class/stat gameplay validation pending.";
            return ships;
        }

        /// <summary>
        /// Checks that the snapshot belongs to the current session and has the expected buffer
        /// sizes. It also recomputes the identity from the stored bytes, so a snapshot with altered
        /// fields is refused. It then plans name, class and stat writes in that order, and AddEntry
        /// drops any write that changes nothing.
        /// </summary>
        private IList<PendingWrite> BuildWriteEntries(StarshipEdit edit)
        {
            if (edit == null || edit.Original == null)
                throw new ArgumentException("Select a starship first.");

            StarshipSnapshot original = edit.Original;
            if (original.SlotIndex < 0 || original.SlotIndex >= 12 || original.SessionAddress != data || original.OriginalResource == null || original.OriginalResource.Length != ResourceStride || original.OriginalName == null || original.OriginalName.Length != NameLength || original.OriginalInventories == null || original.OriginalInventories.Length != 3 || original.OriginalStatEntries == null || original.OriginalStatEntries.Length != 3 || original.OriginalInventories.Any(value => value == null || value.Length != InventoryStride) || original.OriginalStatEntries.Any(value => value == null || value.Length % 24 != 0) || CreateIdentity(original.OriginalResource, original.ModelPath, original.AlternateId) != original.Identity)
                throw new InvalidOperationException("This ship selection is stale. Reload starships.");

            // A null Name keeps the stored name, which is decoded again and checked by the same
            // rules.
            string desiredName = edit.Name ?? ReadName(original.OriginalName);
            if (desiredName.Any(character => char.IsControl(character))) throw new ArgumentException("Ship names cannot contain control characters.");
            // A new name is copied into a zeroed 32-byte buffer, so leftover bytes of a longer old
            // name are cleared. For example, "Star" becomes 4 text bytes and 28 zeros. The 31-byte
            // limit leaves room for the terminator.
            byte[] encoded = Utf8.GetBytes(desiredName);
            if (encoded.Length > 31) throw new ArgumentException("Ship names can contain at most 31 UTF-8 bytes.");
            // With no name change the clone equals OriginalName, so AddEntry adds nothing.
            byte[] nameAfter = edit.Name == null ? (byte[])original.OriginalName.Clone() : new byte[NameLength];
            if (edit.Name != null) Buffer.BlockCopy(encoded, 0, nameAfter, 0, encoded.Length);

            List<PendingWrite> entries = new List<PendingWrite>();
            AddEntry(entries, original, data + NamesOffset + original.SlotIndex * NameLength, original.OriginalName, nameAfter);

            if (edit.Class.HasValue)
            {
                if (edit.Class.Value < 0 || edit.Class.Value > 3) throw new ArgumentException("Ship class must be C, B, A or S.");
                // The class is written as a 4-byte integer at 0x100 of every inventory, so all
                // three agree after the edit.
                for (int inventoryIndex = 0; inventoryIndex < 3; inventoryIndex++)
                    AddEntry(entries, original, data + InventoryOffsets[inventoryIndex] + original.SlotIndex * InventoryStride + 0x100, Slice(original.OriginalInventories[inventoryIndex], 0x100, 4), BitConverter.GetBytes(edit.Class.Value));
            }

            if (edit.BaseStats != null)
            {
                // Counted before duplicates are checked, so five entries are refused even if some
                // repeat.
                if (edit.BaseStats.Count > WritableStatIds.Length) throw new ArgumentException("Only the four supported base stats can be edited.");
                HashSet<string> identifiers = new HashSet<string>(StringComparer.Ordinal);
                foreach (StarshipBaseStat change in edit.BaseStats)
                {
                    // Each change must be non-null, a supported id not seen earlier in this edit,
                    // and finite within 0 to 1,000,000 inclusive.
                    if (change == null || !WritableStatIds.Contains(change.Id) || !identifiers.Add(change.Id) || float.IsNaN(change.Value) || float.IsInfinity(change.Value) || change.Value < 0f || change.Value > 1000000f) throw new ArgumentException("Provide distinct supported base stats with finite values from 0 to 1,000,000.");
                    for (int inventoryIndex = 0; inventoryIndex < 3; inventoryIndex++)
                    {
                        byte[] raw = original.OriginalStatEntries[inventoryIndex];
                        List<int> indexes = new List<int>();
                        for (int i = 0; i < raw.Length / 24; i++)
                        {
                            byte[] key = Slice(raw, i * 24, 0x10);
                            int nul = Array.IndexOf<byte>(key, 0);
                            if (nul > 0 && Encoding.ASCII.GetString(key, 0, nul) == change.Id) indexes.Add(i);
                        }
                        // Existing entries are only overwritten; a stat that is missing or
                        // repeated in any inventory refuses the whole edit.
                        if (indexes.Count != 1) throw new InvalidOperationException("This stat must already exist exactly once in every ship inventory. No entries are allocated.");
                        // The target uses the entry pointer captured in the snapshot's header
                        // (offset 0xD8, the pointer half of the 0xD0 header). For example, entry
                        // index 2 gives value offset 2 * 24 + 16 = 64.
                        long vectorPointer = BitConverter.ToInt64(original.OriginalInventories[inventoryIndex], 0xD8);
                        int valueOffset = indexes[0] * 24 + 0x10;
                        AddEntry(entries, original, vectorPointer + valueOffset, Slice(raw, valueOffset, 4), BitConverter.GetBytes(change.Value));
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Adds a write only when the bytes differ. Before is cloned, so the rollback bytes do not
        /// depend on later changes to the snapshot's arrays.
        /// </summary>
        private static void AddEntry(IList<PendingWrite> entries, StarshipSnapshot owner, long address, byte[] before, byte[] after)
        {
            if (!HexCodec.BytesEqual(before, after)) entries.Add(new PendingWrite { Snapshot = owner, Address = address, Before = (byte[])before.Clone(), After = after });
        }

        /// <summary>
        /// Always checks that the slot identity matches and that each inventory's vector header is
        /// unchanged. With includeResource true, it also requires the name, the class bytes and
        /// every stat entry to equal the snapshot. With false, it compares only the 16 key bytes of
        /// each entry, so values already written may differ, which lets a rollback go ahead.
        /// </summary>
        private void ValidateForRollback(StarshipSnapshot original, bool includeResource)
        {
            byte[] resource = memory.Read(data + ResourceOffset + original.SlotIndex * ResourceStride, ResourceStride);
            string model = ReadResourceString(resource, 0x10);
            string alternate = ReadResourceString(resource, 0x00);
            if (CreateIdentity(resource, model, alternate) != original.Identity) throw new InvalidOperationException("A selected ship changed. Reload starships.");
            if (includeResource && !HexCodec.BytesEqual(memory.Read(data + NamesOffset + original.SlotIndex * NameLength, NameLength), original.OriginalName)) throw new InvalidOperationException("A selected ship name changed. Reload starships.");
            for (int inventoryIndex = 0; inventoryIndex < 3; inventoryIndex++)
            {
                long address = data + InventoryOffsets[inventoryIndex] + original.SlotIndex * InventoryStride;
                byte[] originalControl = original.OriginalInventories[inventoryIndex];
                if (!HexCodec.BytesEqual(memory.Read(address + 0xD0L, 0x10), Slice(originalControl, 0xD0, 0x10))) throw new InvalidOperationException("A ship base-stat vector moved or resized. Reload starships.");
                if (includeResource)
                {
                    if (!HexCodec.BytesEqual(memory.Read(address + 0x100L, 4), Slice(originalControl, 0x100, 4))) throw new InvalidOperationException("A ship class changed. Reload starships.");
                    byte[] originalStats = original.OriginalStatEntries[inventoryIndex];
                    if (originalStats.Length > 0 && !HexCodec.BytesEqual(memory.Read(BitConverter.ToInt64(originalControl, 0xD8), originalStats.Length), originalStats)) throw new InvalidOperationException("A ship base-stat entry changed. Reload starships.");
                }
                else
                {
                    byte[] originalStats = original.OriginalStatEntries[inventoryIndex];
                    if (originalStats.Length > 0)
                    {
                        byte[] current = memory.Read(BitConverter.ToInt64(originalControl, 0xD8), originalStats.Length);
                        // i % 24 below 0x10 selects the key bytes of each 24-byte entry and skips
                        // the value and trailing bytes.
                        for (int i = 0; i < originalStats.Length; i++)
                            if ((i % 24) < 0x10 && current[i] != originalStats[i]) throw new InvalidOperationException("A ship base-stat identity changed before rollback.");
                    }
                }
            }
        }

        /// <summary>
        /// Each current byte must equal either the Before or the After byte. Any other value means
        /// something else wrote there, and the rollback of this entry is refused. Cache-flag
        /// entries have no snapshot and skip the ship checks.
        /// </summary>
        private void ValidateEntryForRollback(PendingWrite written)
        {
            if (written.Snapshot != null) ValidateForRollback(written.Snapshot, false);
            byte[] current = memory.Read(written.Address, written.Before.Length);
            for (int index = 0; index < current.Length; index++)
                if (current[index] != written.Before[index] && current[index] != written.After[index]) throw new InvalidOperationException("Another ship edit conflicts with rollback.");
        }

        /// <summary>
        /// Every edit is validated and planned before anything is written. Overlapping targets are
        /// refused, and a backup is made. The writes then run inside the paused scope, each one
        /// read back and checked. If any write fails, the writes made so far are undone newest
        /// first.
        /// </summary>
        public void Apply(IList<StarshipEdit> edits)
        {
            ValidateNoPendingCacheRead();
            if (edits == null || edits.Count < 1 || edits.Count > 12) throw new ArgumentException("Select between 1 and 12 starships.");
            List<PendingWrite> entries = new List<PendingWrite>();
            HashSet<int> selectedSlots = new HashSet<int>();
            List<StarshipSnapshot> originals = new List<StarshipSnapshot>();
            foreach (StarshipEdit edit in edits)
            {
                IList<PendingWrite> ownEntries = BuildWriteEntries(edit);
                // BuildWriteEntries runs first, so an invalid edit reports its own error before a
                // duplicate slot is detected.
                if (!selectedSlots.Add(edit.Original.SlotIndex)) throw new ArgumentException("A ship was selected twice.");
                ValidateForRollback(edit.Original, true);
                originals.Add(edit.Original);
                entries.AddRange(ownEntries);
            }
            // Pairwise half-open overlap test: ranges [a, a + n) and [b, b + m) overlap when a < b
            // + m and b < a + n. For example, 100 to 104 and 102 to 106 overlap.
            for (int first = 0; first < entries.Count; first++)
                for (int second = first + 1; second < entries.Count; second++)
                    if (entries[first].Address < entries[second].Address + entries[second].After.Length && entries[second].Address < entries[first].Address + entries[first].After.Length) throw new InvalidOperationException("Selected ship fields alias the same storage. Reload and edit one ship at a time.");
            // Nothing differs, so no backup is made and nothing is written.
            if (entries.Count == 0) { status = "The selected ship values already match."; return; }

            // Class and stat writes are 4 bytes and name writes are 32, so only class or stat
            // edits set the cache flags.
            bool invalidateCache = entries.Any(entry => entry.Before.Length == 4);
            // Taken before any write, so the recovery record exists even if the process state is
            // lost. Cache-flag entries are added later and are not in it.
            string recovery = CreateBackup(entries);
            List<MemoryRange> ranges = entries.Select(entry => new MemoryRange { Address = entry.Address, Length = entry.Before.Length }).ToList();
            // The six flag bytes are included in the ranges passed to PauseForCodeWrite, whose
            // scope covers all writes and any rollback.
            if (invalidateCache) for (int faction = 0; faction < 6; faction++) ranges.Add(new MemoryRange { Address = data + CacheFlagsOffset + faction * CacheLookupStride, Length = 1 });
            using (memory.PauseForCodeWrite(ranges))
            {
                // Checked again inside the scope, because the game may have changed state between
                // the backup and the pause.
                ValidateNoPendingCacheRead();
                foreach (StarshipSnapshot original in originals) ValidateForRollback(original, true);
                if (invalidateCache)
                {
                    for (int faction = 0; faction < 6; faction++)
                    {
                        long flag = data + CacheFlagsOffset + faction * CacheLookupStride;
                        byte[] flagBytes = memory.Read(flag, 1);
                        // A flag must be 0 or 1; AddEntry adds a write only for flags still at 0.
                        if (flagBytes[0] > 1) throw new InvalidOperationException("Unexpected ship stat-cache state.");
                        AddEntry(entries, null, flag, flagBytes, new byte[] { 1 });
                    }
                }
                List<PendingWrite> written = new List<PendingWrite>();
                try
                {
                    foreach (PendingWrite entry in entries)
                    {
                        // Recorded before writing, so a write that fails partway is still rolled
                        // back.
                        written.Add(entry);
                        memory.Write(entry.Address, entry.After, false);
                        if (!HexCodec.BytesEqual(memory.Read(entry.Address, entry.After.Length), entry.After)) throw new IOException("The ship edit failed read-back verification.");
                    }
                    // A session change detected after the last write also triggers the rollback.
                    ValidateSession();
                }
                catch (Exception apply)
                {
                    List<Exception> rollbackFailures = new List<Exception>();
                    // Undoes writes in reverse order. Each entry has its own try block, so one
                    // failed restore does not skip the rest, and every failure is collected.
                    foreach (PendingWrite entry in written.AsEnumerable().Reverse())
                    {
                        try
                        {
                            ValidateSession();
                            ValidateEntryForRollback(entry);
                            memory.Write(entry.Address, entry.Before, false);
                            if (!HexCodec.BytesEqual(memory.Read(entry.Address, entry.Before.Length), entry.Before)) throw new IOException("Ship rollback failed verification.");
                        }
                        catch (Exception rollback) { rollbackFailures.Add(rollback); }
                    }
                    if (rollbackFailures.Count > 0)
                    {
                        // The original failure is placed first, ahead of the rollback failures.
                        rollbackFailures.Insert(0, apply);
                        status = "An edit failed and could not fully roll back. Recovery: " + recovery;
                        throw new AggregateException(status, rollbackFailures);
                    }
                    status = "The edit failed; original ship values were restored.";
                    throw new IOException(status, apply);
                }
            }
            status = "Applied changes to " + originals.Count + " ships. Class/stat gameplay checks remain pending; save in-game to keep changes. Recovery: " + recovery;
        }

        /// <summary>
        /// Creates a unique folder from the UTC time and 8 hex digits of a new GUID. Outside test
        /// mode it copies the save files of every st_* profile folder under the game's save root in
        /// roaming application data, and at least one profile must yield files. It then writes a
        /// JSON record of every planned write and returns its path, which is reported as the
        /// recovery path.
        /// </summary>
        private string CreateBackup(IList<PendingWrite> entries)
        {
            string directory = Path.Combine(backupRoot, "starship-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(directory);
            List<string> saveDirectories = new List<string>();
            if (!testMode)
            {
                string saveRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HelloGames", "NMS");
                if (!Directory.Exists(saveRoot)) throw new IOException("No Steam save folder was found; a save backup is required before editing.");
                foreach (string saveDirectory in Directory.GetDirectories(saveRoot, "st_*"))
                {
                    // Keeps only .hg files whose names start with "save" or "mf_save", ignoring
                    // case; folders without such files are skipped.
                    string[] saveFiles = Directory.GetFiles(saveDirectory, "*.hg").Where(path => Path.GetFileName(path).StartsWith("save", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).StartsWith("mf_save", StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (saveFiles.Length == 0) continue;
                    string target = Path.Combine(directory, Path.GetFileName(saveDirectory));
                    Directory.CreateDirectory(target);
                    bool verified = false;
                    // Up to three attempts: hash the sources, copy them, then require each source
                    // to still match its first hash and each copy to match too. A save rewritten
                    // during the copy forces another attempt.
                    for (int attempt = 0; attempt < 3 && !verified; attempt++)
                    {
                        Dictionary<string, string> hashes = saveFiles.ToDictionary(path => path, path => ComputeSha256(path));
                        foreach (string file in saveFiles) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                        verified = saveFiles.All(file => hashes[file] == ComputeSha256(file) && hashes[file] == ComputeSha256(Path.Combine(target, Path.GetFileName(file))));
                    }
                    if (!verified) throw new IOException("A save changed during backup. Wait, reload ships and apply again.");
                    saveDirectories.Add(target);
                }
                if (saveDirectories.Count == 0) throw new IOException("No Steam save files were found; a save backup is required before editing.");
            }
            string recordPath = Path.Combine(directory, "starship-edit.json");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string written = DateTime.UtcNow.ToString("o");
            // Every entry here has a snapshot, because the cache-flag entries are appended only
            // later, inside the paused scope.
            var records = entries.Select(entry => new { entry.Snapshot.SlotIndex, entry.Snapshot.Identity, Address = entry.Address.ToString("X"), Before = HexCodec.FormatHex(entry.Before), After = HexCodec.FormatHex(entry.After) }).ToArray();
            File.WriteAllText(recordPath, serializer.Serialize(new { WrittenUtc = written, ExecutableSha256 = SupportedHash, Entries = records, Saves = saveDirectories, Note = "Private original ship field records; addresses apply only to this process session. Restore backed-up save pairs only with the game closed. Native cache invalidation flags are ephemeral, captured within the paused transaction." }), Encoding.UTF8);
            return recordPath;
        }

        private static string ComputeSha256(string path)
        {
            // Opened with read, write and delete sharing, so a file that another process holds
            // open can still be hashed. The result is uppercase hex without dashes.
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Can be called repeatedly. It releases the memory and process handles and zeroes the
        /// session pointer, so snapshots from an earlier session fail the session-address check.
        /// </summary>
        public void Disconnect()
        {
            if (memory != null) memory.Dispose();
            if (process != null) process.Dispose();
            memory = null; process = null; data = 0L; moduleBase = 0L; testMode = false;
            status = "Disconnected. Applied ship values remain until changed or a previous save is loaded.";
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
