/*
 * Scales a local building-preview record inside another process, reading and writing through
 * IMemoryAccess. Connect, or ConnectSynthetic for injected access, pins the target's identity: the
 * executable path and hash, PE headers, a data pointer and the guard instruction bytes.
 * ReadPreview and ConfirmFreshSolarPreview read the preview record twice and fingerprint it into a
 * SHA-256 key. Submit writes one four-byte float only if the session token, preview token,
 * confirmed key and expected before-value all still match, does so inside a paused-thread lease,
 * and rolls back if verification fails. Public members other than the constructor run under one
 * static lock, and an uncertain outcome leaves a per-process hold in a static map that blocks
 * further use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AccountUnlockTransactions;

namespace NmsLiveTrainer
{
    public sealed class PlacementScalerNativeClient : IPlacementScalerPilotClient, IPlacementScalerClient, IDisposable
    {
        /// <summary>
        /// Sixteen-byte identity compared byte for byte against the record at offset 144 and
        /// against definition identities at offset 456, so the padding length matters.
        /// </summary>
        private static readonly byte[] SolarId = System.Text.Encoding.ASCII.GetBytes("U_SOLAR_S\0\0\0\0\0\0\0");
        /// <summary>
        /// Offset and length pairs of record bytes that make up the selection key; for example
        /// {96,16} covers bytes 96 to 111. Together they cover 92 bytes, and none overlaps the
        /// scale float at 432 to 435, so writing the scale leaves the key unchanged.
        /// </summary>
        private static readonly int[][] KeyRanges = new[]
        {
            new[] { 96, 16 }, new[] { 128, 12 }, new[] { 144, 16 }, new[] { 164, 4 }, new[] { 168, 8 },
            new[] { 224, 4 }, new[] { 1088, 12 }, new[] { 1352, 1 }, new[] { 1354, 2 }, new[] { 1360, 16 }, new[] { 1376, 1 }
        };
        /// <summary>
        /// Upper bound on the ghost array entry count; at 320 bytes per entry this caps the span
        /// check at 2,621,440 bytes.
        /// </summary>
        private const int ArrayCap = 8192;

        private readonly bool enabled;
        private IMemoryAccess memory;
        private Process process;
        private bool ownsMemory;
        private bool testMode;
        private bool disposed;
        private long moduleBase;
        private long dataAddress;
        /// <summary>
        /// Process start time in UTC ticks, recorded at Connect and rechecked in ValidateBase so
        /// that a restarted process with a reused id is rejected.
        /// </summary>
        private long creationTicks;
        /// <summary>
        /// Loaded header bytes captured at Connect; ValidateBase compares the live module headers
        /// against them on every check outside test mode.
        /// </summary>
        private byte[] rawHeaders;
        private string sessionToken;
        private string status = "Solar preview scaling is disabled until the pilot adapter is reviewed.";
        /// <summary>
        /// Rotated by ClearPreview, so a request built against an earlier preview no longer
        /// matches.
        /// </summary>
        private string previewToken;
        /// <summary>
        /// Key of the selection the user confirmed; Submit writes only while the current key equals
        /// it.
        /// </summary>
        private string confirmedKey;
        private SolarSelection observed;
        /// <summary>
        /// Selection captured at confirmation; its Scalar holds the original bytes, which the first
        /// write and a restore are checked against.
        /// </summary>
        private SolarSelection owned;
        /// <summary>
        /// Bytes of the last successful write, or null before any write; ReadStable compares them
        /// with the live scalar to notice outside changes.
        /// </summary>
        private byte[] lastWritten;
        /// <summary>
        /// Process id and start ticks joined by a colon, used as the key into RecoveryHolds.
        /// </summary>
        private string processKey;
        /// <summary>
        /// Every accepted RequestId is kept here and never removed, so an id can be used once per
        /// client, up to 4096 ids.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> usedRequests = new System.Collections.Generic.HashSet<string>();
        private static readonly object GlobalLock = new object();
        /// <summary>
        /// Maps a process key to the message that blocks it. The dictionary is static and private,
        /// and nothing in this class removes an entry, so a hold outlives this client and any
        /// reconnect to the same process.
        /// </summary>
        private static readonly Dictionary<string, string> RecoveryHolds = new Dictionary<string, string>();
        /// <summary>
        /// Address ranges, built from the module base, that are passed to PauseForCodeWrite when
        /// Submit takes its thread lease.
        /// </summary>
        private List<MemoryRange> pauseRanges;

        public PlacementScalerNativeClient(bool enableReviewedSolarPilot)
        {
            this.enabled = enableReviewedSolarPilot;
        }

        public bool Available
        {
            get
            {
                // False while the current process key is held, even if memory access is still
                // alive.
                lock (GlobalLock) { return enabled && !disposed && memory != null && memory.IsAlive && !HeldLocked(); }
            }
        }
        public string AvailabilityStatus
        {
            get
            {
                // A hold message takes precedence over the ordinary status text.
                lock (GlobalLock) { return HeldLocked() ? RecoveryHolds[processKey] : status; }
            }
        }
        private bool HeldLocked() { return processKey != null && RecoveryHolds.ContainsKey(processKey); }
        /// <summary>
        /// Also stores the message in status, so a later Receipt that uses status carries the hold
        /// text.
        /// </summary>
        private void HoldLocked(string message)
        {
            if (processKey != null) RecoveryHolds[processKey] = message;
            status = message;
        }
        /// <summary>
        /// Requires address ≥ 65536 and address + length ≤ 0x7FFFFFFFFFFF, tested by subtraction so
        /// the sum can't overflow. For example, address 0x7FFFFFFFFFF0 passes with length 15 but
        /// fails with length 16, whose limit is 0x7FFFFFFFFFEF.
        /// </summary>
        private static bool InRange(long address, int length) { return address >= 65536L && length >= 0 && !(address > 0x7FFFFFFFFFFFL - length); }
        /// <summary>
        /// Valid only if some bit at position 19 or above is set and the low 19 bits are not all
        /// ones. For example, 0x80000 is valid, 0x7FFFF fails the high-bit test, and 0xFFFFF fails
        /// the low-bits test.
        /// </summary>
        private static bool IsValidHandle(uint value) { return value >> 19 != 0u && (value & 0x7FFFFu) != 0x7FFFFu; }
        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static byte[] Slice(byte[] data, int offset, int length)
        {
            var result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }
        private static long ReadInt64(byte[] data, int offset) { return BitConverter.ToInt64(data, offset); }
        private static uint ReadUInt32(byte[] data, int offset) { return BitConverter.ToUInt32(data, offset); }
        /// <summary>
        /// Every remote read goes through here: a range check, a length of 1 to 65536, and a result
        /// of exactly that length, otherwise it throws.
        /// </summary>
        private byte[] ReadBounded(long address, int length)
        {
            if (!InRange(address, length) || length <= 0 || length > 65536) throw new InvalidOperationException("A bounded preview read is invalid.");
            var data = memory.Read(address, length);
            if (data == null || data.Length != length) throw new InvalidOperationException("A preview read was incomplete.");
            return data;
        }
        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                // Gives 64 lowercase hex characters, the form compared against PatchTable.ExeSha.
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        public void Connect(Process selectedProcess)
        {
            lock (GlobalLock)
            {
            if (!enabled) throw new InvalidOperationException(status);
            if (selectedProcess == null) throw new ArgumentNullException("selectedProcess");
            // Drops any previous connection first, so a failure later in this method leaves no
            // memory handle open.
            Disconnect();
            disposed = false;
            var executablePath = Path.GetFullPath(selectedProcess.MainModule.FileName);
            // The main module path must equal one pinned install path, compared case-insensitively
            // after both sides are normalised with GetFullPath.
            if (!string.Equals(executablePath, Path.GetFullPath(@"C:\Program Files (x86)\Steam\steamapps\common\No Man's Sky\Binaries\NMS.exe"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The exact verified NMS executable is required.");
            var executable = File.ReadAllBytes(executablePath);
            if (Sha256(executable) != PatchTable.ExeSha)
                throw new InvalidOperationException("This NMS executable differs from the reviewed Solar pilot build.");
            // Offset 60 of the file is the DOS e_lfanew field, which points at the PE signature.
            int pe = BitConverter.ToInt32(executable, 60), fileHeaders, imageSize;
            // Checks the "PE\0\0" signature, the AMD64 machine value 0x8664 and the PE32+
            // optional-header magic 0x20B; pe + 136 keeps the header reads below inside the file.
            if (pe < 64 || pe + 136 > executable.Length || ReadUInt32(executable, pe) != 0x00004550U || BitConverter.ToUInt16(executable, pe + 4) != 0x8664 || BitConverter.ToUInt16(executable, pe + 24) != 0x20B)
                throw new InvalidOperationException("The pinned executable PE layout is invalid.");
            // Optional header offset 60 is SizeOfHeaders, and offset 56 is SizeOfImage, which must
            // equal the loaded module size.
            fileHeaders = checked((int)ReadUInt32(executable, pe + 24 + 60));
            imageSize = checked((int)ReadUInt32(executable, pe + 24 + 56));
            if (fileHeaders < pe + 136 || fileHeaders > 65536 || imageSize != selectedProcess.MainModule.ModuleMemorySize)
                throw new InvalidOperationException("The pinned module/header size differs.");
            moduleBase = selectedProcess.MainModule.BaseAddress.ToInt64();
            creationTicks = selectedProcess.StartTime.ToUniversalTime().Ticks;
            // The hold check runs before any memory handle is created, so a held process is
            // refused early.
            processKey = selectedProcess.Id.ToString() + ":" + creationTicks.ToString();
            if (HeldLocked()) throw new InvalidOperationException(RecoveryHolds[processKey]);
            process = selectedProcess;
            memory = new RemoteMemory(selectedProcess); ownsMemory = true;
            try {
                // Compares the loaded header bytes with the file's header bytes and keeps the
                // loaded copy for later identity checks.
                rawHeaders = ReconstructPeHeaders(Slice(executable, 0, fileHeaders), ReadBounded(moduleBase, fileHeaders), moduleBase);
                dataAddress = ReadInt64(ReadBounded(moduleBase + PatchTable.DataRva, 8), 0);
                sessionToken = System.Guid.NewGuid().ToString("N");
                pauseRanges = PatchTable.GetMemoryRanges(moduleBase);
                // Session and pause ranges must be set before validation; the status text is set
                // only once every check has passed.
                ValidateBase(); ValidateGuards(); status = "Select a fresh NEW Solar Panel preview, then confirm this selection. Experimental scale 1–20.";
            } catch { Disconnect(); throw; }
            }
        }
        /// <summary>
        /// Accepts loaded headers that differ from the file only in the 8-byte ImageBase field at
        /// pe + 48, and only if that field holds the preferred base or the actual load base; it
        /// returns an unmodified copy of the loaded bytes.
        /// </summary>
        internal static byte[] ReconstructPeHeaders(byte[] expectedFile, byte[] observed, long loadedBase)
        {
            if (expectedFile == null || observed == null || expectedFile.Length != observed.Length || expectedFile.Length < 128 || expectedFile.Length > 65536 || expectedFile[0] != (byte)'M' || expectedFile[1] != (byte)'Z' || !InRange(loadedBase, expectedFile.Length))
                throw new InvalidOperationException("Bounded exact PE headers are required.");
            int pe = BitConverter.ToInt32(expectedFile, 60);
            // pe + 84 is SizeOfHeaders, which must equal the length of the supplied header block.
            if (pe < 64 || pe > expectedFile.Length - 136 || ReadUInt32(expectedFile, pe) != 0x00004550U || BitConverter.ToUInt16(expectedFile, pe + 4) != 0x8664 || BitConverter.ToUInt16(expectedFile, pe + 24) != 0x20B || ReadUInt32(expectedFile, pe + 84) != expectedFile.Length)
                throw new InvalidOperationException("Pinned PE64 header layout is invalid.");
            var normalized = (byte[])observed.Clone();
            long preferred = ReadInt64(expectedFile, pe + 48), actual = ReadInt64(normalized, pe + 48);
            if (actual != preferred && actual != loadedBase) throw new InvalidOperationException("Loaded ImageBase is neither the pinned preferred base nor exact validated module base.");
            // Copies the file's ImageBase into the working copy, so the full comparison below
            // ignores only that field.
            Buffer.BlockCopy(expectedFile, pe + 48, normalized, pe + 48, 8);
            if (!HexCodec.BytesEqual(normalized, expectedFile)) throw new InvalidOperationException("Loaded headers differ outside the documented eight-byte ImageBase field.");
            return (byte[])observed.Clone();
        }
        /// <summary>
        /// Test entry point: uses caller-owned access, which Disconnect will not dispose, and sets
        /// testMode, so ValidateBase skips the process and header checks that rawHeaders (null
        /// here) would need.
        /// </summary>
        internal void ConnectSynthetic(IMemoryAccess access, long baseAddress, long dataAddress, string key)
        {
            lock (GlobalLock)
            {
            if (!enabled || access == null) throw new InvalidOperationException("Explicit synthetic pilot access is required.");
            Disconnect(); disposed = false; testMode = true; memory = access; ownsMemory = false;
            moduleBase = baseAddress; this.dataAddress = dataAddress; processKey = key; sessionToken = Guid.NewGuid().ToString("N");
            rawHeaders = null; pauseRanges = PatchTable.GetMemoryRanges(moduleBase);
            ValidateBase(); ValidateGuards();
            }
        }
        private void ValidateBase()
        {
            // Reports the current hold or status text as the exception message.
            if (!enabled || disposed || memory == null || !memory.IsAlive || HeldLocked()) throw new InvalidOperationException(AvailabilityStatus);
            // The data pointer at DataRva must still equal the address captured at connect, and
            // the byte at SpawnedOffset must be 1.
            if (!InRange(dataAddress,0x72F821) || ReadInt64(ReadBounded(moduleBase+PatchTable.DataRva,8),0)!=dataAddress || ReadBounded(dataAddress+PatchTable.SpawnedOffset,1)[0]!=1)
                throw new InvalidOperationException("The loaded Solar preview session changed.");
            if(!testMode){if(process==null||process.HasExited||process.StartTime.ToUniversalTime().Ticks!=creationTicks||!HexCodec.BytesEqual(ReadBounded(moduleBase,rawHeaders.Length),rawHeaders))throw new InvalidOperationException("The exact process/module identity changed.");}
        }
        private void ValidateGuards()
        {
            // Each guard's bytes must match exactly at its RVA; one mismatch stops the operation.
            foreach (PatchTable.PatchRecord guard in PatchTable.Guards)
                if(!HexCodec.BytesEqual(ReadBounded(moduleBase+guard.Rva,guard.Bytes.Length),guard.Bytes))throw new InvalidOperationException("A verified placement instruction changed.");
        }
        private static void ValidateRecord(byte[] record)
        {
            ValidateRecord(record, true);
        }
        private static void ValidateRecord(byte[] record, bool fresh)
        {
            // The record must have the value 2 at offset 128 and the identity bytes at 144.
            if(ReadUInt32(record,128)!=2||!HexCodec.BytesEqual(Slice(record,144,16),SolarId))throw new InvalidOperationException("Only the local NEW Solar ghost route is supported; leave inactive, move, copy and existing-part modes.");
            if(BitConverter.ToInt32(record,0x440)!=-1)throw new InvalidOperationException("This pilot requires the local owner-index sentinel -1; peer actor-context routes are unsupported.");
            for(int i=96;i<112;i++)if(record[i]!=0)throw new InvalidOperationException("An existing-part captured source is present.");
            if(ReadUInt32(record,164)!=0)throw new InvalidOperationException("Existing-derived copy/move operation state is unsupported; select a fresh NEW Solar preview.");
            // The handle at 224 must be valid and the handle at 0x448 invalid; bytes 1352 and 1355
            // must be 0, and bytes 1354 and 1376 at most 1.
            if(!IsValidHandle(ReadUInt32(record,224))||IsValidHandle(ReadUInt32(record,0x448))||record[1352]!=0||record[1355]!=0||record[1354]>1||record[1376]>1)throw new InvalidOperationException("Existing-part handle, preserve state or unknown preview policy failed.");
            var scale=BitConverter.ToSingle(record,432);
            // With fresh false (used during rollback), the scale may be anything, so a
            // half-written or out-of-range value doesn't block restoring the original.
            if(fresh&&(!IsFinite(scale)||scale<.25f||scale>20f))throw new InvalidOperationException("The selected preview scalar is outside the bounded pilot range.");
        }
        private void ValidateDefn(long wrapper,long definition,byte[] expectedId)
        {
            // The wrapper must still point at the same definition, the identity must be unchanged,
            // and the byte at definition + 604 must be 0.
            if(ReadInt64(ReadBounded(wrapper,8),0)!=definition||!HexCodec.BytesEqual(ReadBounded(definition+456,16),expectedId)||ReadBounded(definition+604,1)[0]!=0)throw new InvalidOperationException("The exact stock Solar definition changed.");
        }
        /// <summary>
        /// Builds a selection by following pointers: instance record, then wrapper, then
        /// definition, and the manager's ghost array, then the single entry whose handle matches,
        /// then that entry's wrapper and definition. It then hashes the key windows and the
        /// resolved addresses into Key.
        /// </summary>
        private SolarSelection ReadContext()
        {
            ValidateBase(); ValidateGuards();
            var selection=new SolarSelection();
            selection.Raw=ReadBounded(moduleBase+PatchTable.InstanceRva,1424);ValidateRecord(selection.Raw);
            selection.Wrapper=ReadInt64(selection.Raw,168);
            selection.Definition=ReadInt64(ReadBounded(selection.Wrapper,8),0);selection.DefinitionId=ReadBounded(selection.Definition+456,16);
            if(!HexCodec.BytesEqual(selection.DefinitionId,SolarId))throw new InvalidOperationException("Selected Solar definition identity differs.");
            ValidateDefn(selection.Wrapper,selection.Definition,selection.DefinitionId);
            // Twelve bytes: a 32-bit count at 0 followed by a 64-bit array pointer at 4.
            var array=ReadBounded(moduleBase+PatchTable.ManagerRva+484,12);
            selection.Count=checked((int)ReadUInt32(array,0));selection.Array=ReadInt64(array,4);
            if(selection.Count<1||selection.Count>ArrayCap||!InRange(selection.Array,selection.Count*320))throw new InvalidOperationException("Native ghost array exceeds the diagnostic work bound.");
            // Scans every entry and requires exactly one whose field at +288 equals the record's
            // handle at 224; zero or several matches are rejected.
            int matches=0;for(int i=0;i<selection.Count;i++)if(ReadUInt32(ReadBounded(selection.Array+(long)i*320+288,4),0)==ReadUInt32(selection.Raw,224)){selection.Index=i;matches++;}
            if(matches!=1)throw new InvalidOperationException("The local Solar ghost has no unique native array membership.");
            selection.Ghost=selection.Array+(long)selection.Index*320;selection.GhostWrapper=ReadInt64(ReadBounded(selection.Ghost+80,8),0);
            selection.GhostDefinition=ReadInt64(ReadBounded(selection.GhostWrapper,8),0);selection.GhostId=ReadBounded(selection.GhostDefinition+456,16);
            if(selection.GhostDefinition!=selection.Definition||!HexCodec.BytesEqual(selection.GhostId,SolarId))throw new InvalidOperationException("Solar ghost and selected definition are not the same native definition.");
            selection.Scalar=Slice(selection.Raw,432,4);
            using(var stream=new MemoryStream()){using(var writer=new BinaryWriter(stream)){
                foreach(var range in KeyRanges)writer.Write(Slice(selection.Raw,range[0],range[1]));
                // The resolved pointers, count and index are hashed as well, so a relocated array
                // or definition yields a different key even if the record bytes are unchanged.
                writer.Write(selection.Wrapper);writer.Write(selection.Definition);writer.Write(selection.Array);writer.Write(selection.Count);writer.Write(selection.Index);writer.Write(selection.Ghost);
                writer.Write(selection.GhostWrapper);writer.Write(selection.GhostDefinition);writer.Write(selection.DefinitionId);writer.Write(selection.GhostId);writer.Flush();
                selection.Key=Sha256(stream.ToArray());
            }}
            VerifySelection(selection,selection.Scalar);ValidateGuards();ValidateBase();
            return selection;
        }
        private void VerifySelection(SolarSelection selection, byte[] expected)
        {
            VerifySelection(selection, expected, true);
        }
        /// <summary>
        /// Rereads the live record and requires the key windows to be unchanged, the scalar to
        /// equal expected, and the ghost array, entry and definitions to resolve exactly as when
        /// the selection was captured.
        /// </summary>
        private void VerifySelection(SolarSelection selection, byte[] expected, bool fresh)
        {
            ValidateBase();var record=ReadBounded(moduleBase+PatchTable.InstanceRva,1424);ValidateRecord(record,fresh);foreach(var range in KeyRanges)for(int i=0;i<range[1];i++)if(record[range[0]+i]!=selection.Raw[range[0]+i])throw new InvalidOperationException("The full Solar selection changed.");
            if(!HexCodec.BytesEqual(Slice(record,432,4),expected))throw new InvalidOperationException("The Solar scalar changed before this action.");
            var array=ReadBounded(moduleBase+PatchTable.ManagerRva+484,12);if((int)ReadUInt32(array,0)!=selection.Count||ReadInt64(array,4)!=selection.Array||selection.Index<0||selection.Index>=selection.Count||selection.Ghost!=selection.Array+(long)selection.Index*320||ReadUInt32(ReadBounded(selection.Ghost+288,4),0)!=ReadUInt32(selection.Raw,224)||ReadInt64(ReadBounded(selection.Ghost+80,8),0)!=selection.GhostWrapper)throw new InvalidOperationException("Solar ghost membership/generation changed.");
            ValidateDefn(selection.Wrapper,selection.Definition,selection.DefinitionId);ValidateDefn(selection.GhostWrapper,selection.GhostDefinition,selection.GhostId);ValidateBase();
        }
        /// <summary>
        /// A new preview token is issued each time, so requests built against the earlier preview
        /// are rejected as stale.
        /// </summary>
        private void ClearPreview(){confirmedKey=null;owned=null;lastWritten=null;previewToken=Guid.NewGuid().ToString("N");}
        private SolarSelection ReadStable()
        {
            // Two full reads in a row must agree on key and scalar before the result is used.
            var first=ReadContext();var second=ReadContext();
            if(first.Key!=second.Key||!HexCodec.BytesEqual(first.Scalar,second.Scalar))throw new InvalidOperationException("Solar selection was unstable; select the part again.");
            // Resets confirmation when this is the first observation, when the key changed, or
            // when the live scalar no longer equals what this client last wrote.
            if(observed==null||observed.Key!=second.Key||(lastWritten!=null&&!HexCodec.BytesEqual(lastWritten,second.Scalar)))ClearPreview();
            observed=second;if(previewToken==null)previewToken=Guid.NewGuid().ToString("N");return second;
        }
        private PlacementPreview Preview(SolarSelection selection)
        {
            var confirmed=confirmedKey==selection.Key;
            return new PlacementPreview{SessionToken=sessionToken,PreviewToken=previewToken,PartName="Solar Panel",Scale=selection.Scale,
                Disposition=PlacementPreviewDisposition.EligibleNewPreview,
                NativeIdentityAndModeVerified=confirmed,WriterLeaseVerified=confirmed,
                Status=confirmed?"Experimental Solar preview ready. Apply once, then place using normal game controls.":"Confirm that this is a freshly selected NEW Solar Panel preview. No move/copy or existing-part edit."
            };
        }
        public PlacementPreview ReadPreview()
        {
            lock(GlobalLock){if(!Available){return new PlacementPreview{Disposition=PlacementPreviewDisposition.Unavailable,Status=AvailabilityStatus};}
            // Any failure clears the preview and the observed selection, and the message becomes
            // the status.
            try{return Preview(ReadStable());}catch(Exception ex){ClearPreview();observed=null;status=ex.Message;return new PlacementPreview{Disposition=PlacementPreviewDisposition.Unavailable,Status=status};}}
        }
        public PlacementPreview ConfirmFreshSolarPreview()
        {
            PlacementPreview result;
            lock(GlobalLock){if(!Available)throw new InvalidOperationException(AvailabilityStatus);
            // Compares raw bytes with the bytes of 1f, so a nearly equal value such as 1.0000001
            // is refused.
            var selected=ReadStable();if(!HexCodec.BytesEqual(selected.Scalar,BitConverter.GetBytes(1f)))throw new InvalidOperationException("Fresh Solar confirmation requires exact original scale 1. Select a new panel first.");
            confirmedKey=selected.Key;owned=selected;lastWritten=null;result=Preview(selected);}return result;
        }
        private PlacementScaleReceipt Receipt(PlacementScaleRequest request,PlacementWriteOutcome outcome,bool proven,float before,float after,string message)
        {
            return new PlacementScaleReceipt{RequestId=request.RequestId,SessionToken=request.SessionToken,PreviewToken=request.PreviewToken,Outcome=outcome,
                ExactSingleFloatOperationVerified=proven,NoWriteAttemptedVerified=outcome==PlacementWriteOutcome.RejectedWithoutWrite,
                ExpectedBeforeRestoredVerified=outcome==PlacementWriteOutcome.RolledBackToExpectedBefore,Before=before,After=after,Message=message
            };
        }
        public PlacementScaleReceipt Submit(PlacementScaleRequest r)
        {
            if(r==null)throw new ArgumentNullException("r");
            lock(GlobalLock){
            string rejected=null;if(!Available)rejected=AvailabilityStatus;
            // The checks run in order and each one overwrites rejected, so when several fail the
            // receipt reports the last.
            if(string.IsNullOrEmpty(r.RequestId) || r.RequestId.Length>128 || usedRequests.Contains(r.RequestId) || usedRequests.Count>=4096)rejected="This request is missing, duplicate, or exceeds the bounded request history; it cannot be resent.";
            if(!IsFinite(r.ExpectedBefore) || !IsFinite(r.DesiredScale) || r.DesiredScale<1f || r.DesiredScale>20f)rejected="Requested absolute scale must be finite and within 1–20.";
            // A request against a held process is reported as Uncertain rather than as rejected
            // without a write.
            if(rejected!=null)return Receipt(r,HeldLocked()?PlacementWriteOutcome.Uncertain:PlacementWriteOutcome.RejectedWithoutWrite,false,r.ExpectedBefore,r.ExpectedBefore,rejected);
            // The id is recorded before the stale checks, so even a request rejected below cannot
            // be resent.
            usedRequests.Add(r.RequestId);
            // A restore needs the live scalar to equal this client's last write and DesiredScale
            // to equal the captured original. The first non-restore write needs the live scalar
            // still at the original; later writes rely on ExpectedBefore matching the live value.
            SolarSelection selection;try{selection=ReadStable();if(r.SessionToken!=sessionToken||r.PreviewToken!=previewToken||confirmedKey!=selection.Key||owned==null||owned.Key!=selection.Key||!HexCodec.BytesEqual(selection.Scalar,BitConverter.GetBytes(r.ExpectedBefore)))throw new InvalidOperationException("The confirmed preview or expected scalar is stale.");if(r.RestoreCapturedOriginal&&(lastWritten==null||!HexCodec.BytesEqual(selection.Scalar,lastWritten)||!HexCodec.BytesEqual(BitConverter.GetBytes(r.DesiredScale),owned.Scalar)))throw new InvalidOperationException("This client does not own the requested original restoration.");if(!r.RestoreCapturedOriginal&&lastWritten==null&&!HexCodec.BytesEqual(selection.Scalar,owned.Scalar))throw new InvalidOperationException("The captured fresh original was overwritten.");}catch(Exception ex){return Receipt(r,PlacementWriteOutcome.RejectedWithoutWrite,false,r.ExpectedBefore,r.ExpectedBefore,ex.Message);}
            var before=(byte[])selection.Scalar.Clone();var target=BitConverter.GetBytes(r.DesiredScale);bool covered=false,written=false,rolled=false;Exception captured=null,cleanup=null;IDisposable paused=null;
            try{paused=memory.PauseForCodeWrite(pauseRanges);if(paused==null)throw new InvalidOperationException("A verified paused thread lease was not acquired.");
                ValidateGuards();VerifySelection(selection,before);
                // Writes only when the target differs from the current bytes; covered marks that a
                // write was attempted and that rollback may be needed.
                if(!HexCodec.BytesEqual(before,target)){covered=true;memory.Write(moduleBase+PatchTable.ScaleRva,target,false);}
                VerifySelection(selection,target);ValidateGuards();
                written=true;
            }catch(Exception ex){captured=ex;if(covered&&paused!=null){try{ValidateGuards();var now=ReadBounded(moduleBase+PatchTable.ScaleRva,4);for(int b=0;b<4;b++)if(now[b]!=before[b]&&now[b]!=target[b])throw new InvalidOperationException("Unknown scalar byte conflict; rollback refused.");VerifySelection(selection,now,false);memory.Write(moduleBase+PatchTable.ScaleRva,before,false);VerifySelection(selection,before);ValidateGuards();rolled=true;}catch(Exception rollbackEx){captured=new AggregateException(ex,rollbackEx);}}}
            finally{if(paused!=null)try{paused.Dispose();}catch(Exception resumeEx){cleanup=resumeEx;}} if(cleanup!=null||(covered&&!written&&!rolled)||(captured!=null&&RollbackFailed(captured))){HoldLocked("Solar transaction outcome or thread resume is uncertain. Restart BOTH NMS and calrafen Sky before using placement scaling again.");return Receipt(r,PlacementWriteOutcome.Uncertain,false,r.ExpectedBefore,r.DesiredScale,status);}if(captured!=null){return Receipt(r,rolled?PlacementWriteOutcome.RolledBackToExpectedBefore:PlacementWriteOutcome.RejectedWithoutWrite,false,r.ExpectedBefore,r.ExpectedBefore,rolled?"The preview action failed and its original scalar was restored.":captured.Message);}
            // With no exception captured but the write not confirmed, the process is still held.
            if(!written){HoldLocked("Solar transaction verification is uncertain. Restart BOTH NMS and calrafen Sky before retrying.");return Receipt(r,PlacementWriteOutcome.Uncertain,false,r.ExpectedBefore,r.DesiredScale,status);}
            // A restore clears ownership and confirmation, so any further change needs a new fresh
            // confirmation.
            lastWritten=(byte[])target.Clone();if(r.RestoreCapturedOriginal){owned=null;lastWritten=null;confirmedKey=null;}status=r.RestoreCapturedOriginal?"Original preview scale restored.":"Applied only to the local Solar preview. Place normally; saved size still needs the disposable reload test.";return Receipt(r,PlacementWriteOutcome.Applied,true,r.ExpectedBefore,r.DesiredScale,status);}
        }
        /// <summary>
        /// True when the exception or any exception in its InnerException chain is an
        /// AggregateException.
        /// </summary>
        private static bool RollbackFailed(Exception ex)
        {
            if (ex is AggregateException) return true;
            return ex.InnerException != null && RollbackFailed(ex.InnerException);
        }

        private void Disconnect()
        {
        ClearPreview();
            observed=null;sessionToken=null;
            // Only memory created by Connect is disposed; access injected through ConnectSynthetic
            // belongs to the caller.
            if(ownsMemory&&memory!=null)memory.Dispose();
            // processKey and moduleBase are kept, so Available and AvailabilityStatus still report
            // a hold after disconnecting.
            memory=null;process=null;ownsMemory=false;testMode=false;
        }
        public void Dispose(){lock(GlobalLock){Disconnect();disposed=true;}}

        /// <summary>
        /// Snapshot of one resolved preview: the raw 1424-byte record, the pointer chain, the ghost
        /// array position and the fingerprint key.
        /// </summary>
        private sealed class SolarSelection
        {
            internal byte[] Raw;
            internal byte[] DefinitionId;
            internal byte[] GhostId;
            internal byte[] Scalar;
            internal long Wrapper;
            internal long Definition;
            internal long Array;
            internal long Ghost;
            internal long GhostWrapper;
            internal long GhostDefinition;
            internal int Count;
            internal int Index;
            internal string Key;
            /// <summary>
            /// Decodes the four captured scalar bytes as a float.
            /// </summary>
            internal float Scale { get { return BitConverter.ToSingle(Scalar, 0); } }
        }
    }
}
