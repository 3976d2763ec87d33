using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AccountUnlockTransactions;
using NmsLiveTrainer.TravelCandidate;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Applies the profile's feature bindings to a running game whose executable matches the
    /// profile. Every write is checked before, paused, read back and rolled back on failure, and
    /// every applied feature is restored before the engine detaches. While travel runs the engine
    /// is suspended: the applied features are restored and every write is refused until a verified
    /// arrival resumes the remembered features. The travel client's origin checks guard both steps.
    /// </summary>
    internal sealed class TrainerEngine : IDisposable, ITravelMutationSuspension, ITravelSuspensionRecovery
    {
        private const string Disconnected = "Connect to a loaded save.";
        private const string SuspendedForTravel = "Trainer edits are suspended while travel runs.";

        private readonly GameProfile profile;
        private readonly string logPath;
        private readonly Action<Process> requireMemberAccess;
        private readonly Dictionary<string, GameBinding> bindings = new Dictionary<string, GameBinding>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The bytes to put back for each applied feature: a toggle's expected code, or the value
        /// that was in place before the first write.
        /// </summary>
        private readonly Dictionary<string, byte[]> applied = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private IMemoryAccess memory;
        private Process game;
        private long moduleBase;
        private long dataAddress;
        private string gamePath = String.Empty;
        private string status = "Start No Man's Sky, load your save, then connect.";
        private string lockReason;
        private string travelRequestId;
        private string resumedRequestId;
        private TravelSuspensionRecord travelRecord;
        private StreamWriter log;

        internal TrainerEngine(GameProfile profile, string logPath, Action<Process> requireMemberAccess)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            if (logPath == null) throw new ArgumentNullException("logPath");
            if (requireMemberAccess == null) throw new ArgumentNullException("requireMemberAccess");
            // Every write re-checks the session guard, so a profile without one is never used.
            if (profile.SessionGuard == null) throw new InvalidDataException("The game profile needs a session guard.");
            this.profile = profile;
            this.logPath = logPath;
            this.requireMemberAccess = requireMemberAccess;
            List<TrainerFeature> features = new List<TrainerFeature>();
            foreach (GameBinding binding in profile.Bindings)
            {
                bindings.Add(binding.Id, binding);
                TrainerFeature feature = new TrainerFeature
                {
                    Id = binding.Id,
                    Name = binding.Name,
                    Category = binding.Category,
                    Description = binding.Description,
                    IsAction = binding.Kind == GameBindingKind.Action,
                    Status = Disconnected,
                };
                if (binding.Kind == GameBindingKind.Value)
                {
                    feature.HasValue = true;
                    feature.Minimum = binding.Minimum;
                    feature.Maximum = binding.Maximum;
                    feature.DecimalPlaces = binding.DecimalPlaces;
                    feature.ValueLabel = binding.ValueLabel;
                    feature.ValuePresets = new List<TrainerValuePreset>(binding.Presets);
                    feature.Value = binding.Default;
                }
                features.Add(feature);
            }
            Features = features.AsReadOnly();
        }

        public IList<TrainerFeature> Features { get; }

        public bool IsConnected { get { return memory != null && memory.IsAlive; } }

        public string ConnectionStatus { get { return status; } }

        public string GamePath { get { return gamePath; } }

        public bool IsLocked { get { return lockReason != null; } }

        /// <summary>
        /// The travel client's checks of the trip's origin, given by the main window with the
        /// client it opens travel with. Without them no trip is suspended.
        /// </summary>
        public ITravelOriginVerifier OriginVerifier { get; set; }

        public bool SupportsGuardedSuspension { get { return OriginVerifier != null; } }

        public bool IsSuspendedForTravel { get { return travelRequestId != null; } }

        public void Connect()
        {
            RefuseWhenLocked();
            Disconnect();
            Process[] processes = Process.GetProcessesByName("NMS");
            // Zero or several matching processes are both refused; no handle is kept.
            if (processes.Length != 1)
            {
                foreach (Process candidate in processes) candidate.Dispose();
                status = processes.Length == 0
                    ? "Start No Man's Sky and load your save first."
                    : "Leave only one No Man's Sky process running.";
                Log("connect refused: " + status);
                throw new InvalidOperationException(status);
            }
            // Assigned before the try block so that a failure also disposes this handle.
            game = processes[0];
            try
            {
                string fileName = game.MainModule.FileName;
                if (!String.Equals(Path.GetFileName(fileName), "NMS.exe", StringComparison.OrdinalIgnoreCase) ||
                    !String.Equals(Sha256(fileName), profile.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("This game executable differs from the verified build " + profile.Version + ". The trainer needs a reviewed profile for it.");
                if (FileVersionInfo.GetVersionInfo(fileName).FileVersion != profile.Version)
                    throw new InvalidOperationException("The game version differs from the trainer's profile.");
                // Runs only after the executable has passed the name, hash and version checks.
                requireMemberAccess(game);
                gamePath = fileName;
                moduleBase = game.MainModule.BaseAddress.ToInt64();
                memory = new RemoteMemory(game);
                Attach();
            }
            catch (Exception error)
            {
                FailConnect(error);
                throw;
            }
        }

        internal void AttachTestSession(IMemoryAccess memory, long moduleBase)
        {
            if (memory == null) throw new ArgumentNullException("memory");
            RefuseWhenLocked();
            Disconnect();
            try
            {
                // A live session checks membership at this point, after the executable checks.
                requireMemberAccess(null);
                this.memory = memory;
                this.moduleBase = moduleBase;
                Attach();
            }
            catch (Exception error)
            {
                FailConnect(error);
                throw;
            }
        }

        /// <summary>
        /// The common attach path: the session guard, then every binding's expected code bytes.
        /// Without partial compatibility one mismatch fails the whole connection. Then the
        /// remembered intent of every available feature is applied.
        /// </summary>
        private void Attach()
        {
            dataAddress = ReadSession();
            Dictionary<TrainerFeature, bool> matches = new Dictionary<TrainerFeature, bool>();
            foreach (TrainerFeature feature in Features)
            {
                GameBinding binding = bindings[feature.Id];
                bool match = HexCodec.BytesEqual(memory.Read(moduleBase + binding.Rva, binding.Expected.Length), binding.Expected);
                if (!match && !profile.PartialCompatibility)
                    throw new InvalidOperationException("The code for " + binding.Name + " differs from the verified game build " + profile.Version + ". Nothing was applied.");
                matches.Add(feature, match);
            }
            foreach (TrainerFeature feature in Features)
            {
                feature.Available = matches[feature];
                feature.Status = feature.Available
                    ? "Ready."
                    : "Unavailable: its code differs from the verified game build " + profile.Version + ".";
            }
            int available = Features.Count(feature => feature.Available);
            status = "Connected: " + available + " of " + Features.Count + " features available.";
            Log("connect: " + (game == null ? "test session" : gamePath) + "; " + available + " of " + Features.Count + " features available");
            ApplyRemembered();
        }

        private void ApplyRemembered()
        {
            foreach (TrainerFeature feature in Features)
            {
                if (!feature.Enabled || !feature.Available || feature.IsAction || applied.ContainsKey(feature.Id)) continue;
                try
                {
                    Apply(feature);
                }
                catch (Exception error)
                {
                    Refuse(feature, error);
                }
            }
        }

        private void FailConnect(Exception error)
        {
            Log("connect refused: " + error.Message);
            Shutdown();
            status = error.Message;
        }

        public void SetEnabled(string id, bool enabled)
        {
            RefuseWhenLocked();
            TrainerFeature feature = Find(id);
            if (feature.IsAction) throw new ArgumentException(feature.Name + " is an action; run it instead.", "id");
            feature.Enabled = enabled;
            if (!IsConnected || !feature.Available || enabled == applied.ContainsKey(feature.Id)) return;
            try
            {
                if (enabled) Apply(feature);
                else Restore(feature);
            }
            catch (Exception error)
            {
                Refuse(feature, error);
                if (error is InvalidOperationException) throw;
                throw new InvalidOperationException(error.Message, error);
            }
        }

        public void SetValue(string id, decimal value)
        {
            RefuseWhenLocked();
            TrainerFeature feature = Find(id);
            if (!feature.HasValue) throw new ArgumentException(feature.Name + " takes no value.", "id");
            decimal rounded = Math.Round(value, feature.DecimalPlaces, MidpointRounding.AwayFromZero);
            feature.Value = Math.Min(feature.Maximum, Math.Max(feature.Minimum, rounded));
            if (!IsConnected || !applied.ContainsKey(feature.Id)) return;
            try
            {
                Apply(feature);
            }
            catch (Exception error)
            {
                // The new value was rolled back; the remembered original is put back as well.
                try
                {
                    Restore(feature);
                }
                catch (Exception restoreError)
                {
                    error = new InvalidOperationException(error.Message + " " + restoreError.Message, new AggregateException(error, restoreError));
                }
                Refuse(feature, error);
                if (error is InvalidOperationException) throw error;
                throw new InvalidOperationException(error.Message, error);
            }
        }

        public void Execute(string id)
        {
            RefuseWhenLocked();
            TrainerFeature feature = Find(id);
            if (!feature.IsAction) throw new ArgumentException(feature.Name + " is not an action.", "id");
            if (!IsConnected || !feature.Available)
            {
                Log("refused " + feature.Id + ": " + feature.Status);
                throw new InvalidOperationException(IsConnected ? feature.Status : Disconnected);
            }
            GameBinding binding = bindings[feature.Id];
            try
            {
                WriteChecked(binding, dataAddress + binding.Offset, binding.Patch, null, false);
            }
            catch (Exception error)
            {
                feature.Status = error.Message;
                Log("refused " + feature.Id + ": " + error.Message);
                if (error is InvalidOperationException) throw;
                throw new InvalidOperationException(error.Message, error);
            }
            feature.Status = "Done.";
            Log("apply " + feature.Id);
        }

        /// <summary>
        /// Puts back every applied feature, then releases the game. A failed restore does not stop
        /// the others; afterwards the failures are thrown together.
        /// </summary>
        public void Disconnect()
        {
            List<string> errors = Shutdown();
            if (errors.Count > 0) throw new InvalidOperationException(status);
        }

        public void Lock(string reason)
        {
            lockReason = String.IsNullOrWhiteSpace(reason) ? "Member controls are off." : reason;
            List<string> errors = Shutdown();
            Log("lock: " + lockReason);
            status = errors.Count == 0 ? lockReason : lockReason + " " + status;
        }

        /// <summary>
        /// Checks the trip's origin against the live state, restores every applied feature, then
        /// checks the origin again before the trip is reserved. An origin that changed before the
        /// restore refuses the trip with nothing restored; a restore or a later check that fails
        /// puts the remembered features back and refuses the trip. The same request may suspend
        /// again.
        /// </summary>
        public TravelSuspensionLease SuspendBeforeReserve(TravelRequest request)
        {
            if (request == null || !TravelValidation.HexToken(request.RequestId, 32)) throw new ArgumentException("The travel request has no valid id.", "request");
            if (travelRequestId != request.RequestId)
            {
                RefuseWhenLocked();
                if (OriginVerifier == null) throw new InvalidOperationException("Trainer edits cannot be suspended without the travel client's origin checks, so travel was not requested.");
                OriginVerifier.ValidateBeforeRestoration(request);
                travelRequestId = request.RequestId;
                resumedRequestId = null;
                TrainerFeature restoring = null;
                try
                {
                    foreach (TrainerFeature feature in Features.Where(item => applied.ContainsKey(item.Id)).ToList())
                    {
                        restoring = feature;
                        Restore(feature);
                    }
                    restoring = null;
                    OriginVerifier.ValidateAfterDisconnect(request);
                }
                catch (Exception error)
                {
                    travelRequestId = null;
                    if (restoring != null) Refuse(restoring, error);
                    ApplyRemembered();
                    throw new InvalidOperationException("Trainer edits could not be suspended, so travel was not requested. " + error.Message, error);
                }
                // The session and scene tokens are kept only as digests.
                travelRecord = new TravelSuspensionRecord
                {
                    RequestId = request.RequestId, ProcessId = request.ProcessId, ProcessCreationTime = request.ProcessCreationTime,
                    GalaxyIndex = request.GalaxyIndex, OriginHex = request.Origin.PortalHex,
                    SessionDigest = PrefabPlacement.SaveGate.ComputeSha256(Encoding.UTF8.GetBytes(request.SessionToken)),
                    SceneDigest = PrefabPlacement.SaveGate.ComputeSha256(Encoding.UTF8.GetBytes(request.SceneToken)),
                };
                foreach (TrainerFeature feature in Features) feature.Status = SuspendedForTravel;
                Log("suspend for travel " + request.RequestId);
            }
            return new TravelSuspensionLease { Suspended = true, RequestId = request.RequestId };
        }

        /// <summary>
        /// A trip rejected before invocation must have left the recorded origin unchanged; any
        /// other proof must match the live loaded system. Then the arrival's session is read again
        /// and the remembered features are applied to it before the lease is released; if any of
        /// that fails the engine stays suspended.
        /// </summary>
        public void ResumeAfterVerifiedLoadedState(TravelSuspensionLease lease, TravelResumeProof proof)
        {
            if (lease == null || !lease.Suspended || travelRequestId == null || lease.RequestId != travelRequestId)
                throw new InvalidOperationException("This travel lease does not hold the trainer's suspension.");
            if (proof == null || !proof.FreshStableLoadedState || !proof.NativeLoadedSystemVerified)
                throw new InvalidOperationException("Trainer edits resume only after a verified loaded state.");
            if (proof.NativeInvocationNotConsumed) OriginVerifier.VerifyUnchangedOriginWithoutInvocation(travelRecord);
            else OriginVerifier.ValidateResumeProof(proof);
            if (IsConnected) Attach();
            else foreach (TrainerFeature feature in Features) feature.Status = lockReason ?? Disconnected;
            resumedRequestId = travelRequestId;
            travelRequestId = null;
            lease.Suspended = false;
            Log("resume after travel " + resumedRequestId);
        }

        public bool IsResumeRecorded(TravelRequest request)
        {
            return request != null && resumedRequestId != null && request.RequestId == resumedRequestId;
        }

        public void Dispose()
        {
            Shutdown();
            if (log != null) log.Dispose();
            log = null;
        }

        private TrainerFeature Find(string id)
        {
            TrainerFeature feature = id == null ? null : Features.FirstOrDefault(item => String.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            if (feature == null) throw new ArgumentException("Unknown trainer feature: " + id, "id");
            return feature;
        }

        private void RefuseWhenLocked()
        {
            if (lockReason == null && travelRequestId == null) return;
            string reason = lockReason ?? SuspendedForTravel;
            Log("refused (locked): " + reason);
            throw new InvalidOperationException(reason);
        }

        private void Refuse(TrainerFeature feature, Exception error)
        {
            feature.Enabled = false;
            feature.Status = error.Message;
            Log("refused " + feature.Id + ": " + error.Message);
        }

        private void Apply(TrainerFeature feature)
        {
            GameBinding binding = bindings[feature.Id];
            if (binding.Kind == GameBindingKind.Toggle)
            {
                WriteChecked(binding, moduleBase + binding.Rva, binding.Patch, binding.Expected, false);
                applied[feature.Id] = binding.Expected;
            }
            else
            {
                byte[] value = binding.ValueType == "Single"
                    ? BitConverter.GetBytes((float)feature.Value)
                    : BitConverter.GetBytes((int)feature.Value);
                byte[] before = WriteChecked(binding, dataAddress + binding.Offset, value, null, false);
                // A rewrite keeps the value that was in place before the first write.
                if (!applied.ContainsKey(feature.Id)) applied[feature.Id] = before;
            }
            feature.Status = "On.";
            Log("apply " + feature.Id + (feature.HasValue ? " = " + feature.Value : String.Empty));
        }

        private void Restore(TrainerFeature feature)
        {
            byte[] original;
            if (!applied.TryGetValue(feature.Id, out original)) return;
            GameBinding binding = bindings[feature.Id];
            if (binding.Kind == GameBindingKind.Toggle)
                WriteChecked(binding, moduleBase + binding.Rva, original, binding.Patch, true);
            else
                WriteChecked(binding, dataAddress + binding.Offset, original, null, true);
            applied.Remove(feature.Id);
            feature.Status = feature.Available ? "Ready." : Disconnected;
            Log("restore " + feature.Id);
        }

        /// <summary>
        /// One checked write: membership, then inside the pause the session guard, the binding's
        /// expected code and the bytes required in place; then write, read back, and on any
        /// failure write the previous bytes back. Returns the previous bytes.
        /// </summary>
        private byte[] WriteChecked(GameBinding binding, long address, byte[] bytes, byte[] required, bool restoring)
        {
            if (!IsConnected) throw new InvalidOperationException("The game is disconnected. Load your save and connect again.");
            bool code = binding.Kind == GameBindingKind.Toggle;
            // Restoring skips the membership check: a lost membership must still be able to put
            // the game's own bytes back.
            if (!restoring) requireMemberAccess(game);
            using (IDisposable pause = memory.PauseForCodeWrite(new[] { new MemoryRange { Address = address, Length = bytes.Length } }))
            {
                if (pause == null) throw new InvalidOperationException("The game could not be paused for a safe write. Nothing was changed.");
                // Code bytes belong to the executable, not to the save, so putting a toggle's
                // code back does not need the loaded session.
                if (!(restoring && code)) EnsureSession();
                if (!code && !HexCodec.BytesEqual(memory.Read(moduleBase + binding.Rva, binding.Expected.Length), binding.Expected))
                    throw new InvalidOperationException("The code for " + binding.Name + " changed since connecting. Nothing was written.");
                byte[] before = memory.Read(address, bytes.Length);
                if (required != null && !HexCodec.BytesEqual(before, required))
                    throw new InvalidOperationException("The game's bytes for " + binding.Name + " are not the ones this trainer expects. Nothing was written.");
                try
                {
                    memory.Write(address, bytes, code);
                    if (!HexCodec.BytesEqual(memory.Read(address, bytes.Length), bytes))
                        throw new InvalidOperationException("The game did not keep the bytes written for " + binding.Name + "; the previous bytes were written back.");
                }
                catch (Exception error)
                {
                    try
                    {
                        memory.Write(address, before, code);
                        if (!HexCodec.BytesEqual(memory.Read(address, before.Length), before))
                            throw new InvalidOperationException("The previous bytes did not read back.");
                    }
                    catch (Exception rollbackError)
                    {
                        throw new InvalidOperationException("A write for " + binding.Name + " failed and its previous bytes could not be written back. Restart the game before playing on.", new AggregateException(error, rollbackError));
                    }
                    throw;
                }
                return before;
            }
        }

        private long ReadSession()
        {
            long session = BitConverter.ToInt64(memory.Read(moduleBase + profile.SessionGuard.DataRva, 8), 0);
            // Values outside the user address range mean no loaded session rather than an address.
            if (session < 0x10000 || session > 0x7FFFFF7FFFFFL || memory.Read(session + profile.SessionGuard.SpawnedOffset, 1)[0] != 1)
                throw new InvalidOperationException("Load your save in No Man's Sky, then connect again.");
            return session;
        }

        private void EnsureSession()
        {
            if (ReadSession() != dataAddress)
                throw new InvalidOperationException("The loaded game session changed. Connect again before changing features.");
        }

        /// <summary>
        /// Restores every applied feature while the game lives (a game that has exited took its
        /// patches with it), then releases the memory and the process. Returns the failures.
        /// </summary>
        private List<string> Shutdown()
        {
            bool wasAttached = memory != null;
            List<string> errors = new List<string>();
            Dictionary<TrainerFeature, string> failed = new Dictionary<TrainerFeature, string>();
            if (IsConnected)
            {
                foreach (TrainerFeature feature in Features.Where(item => applied.ContainsKey(item.Id)).ToList())
                {
                    try
                    {
                        Restore(feature);
                    }
                    catch (Exception error)
                    {
                        errors.Add(feature.Name + ": " + error.Message);
                        failed[feature] = "Not restored: " + error.Message;
                        Log("restore failed " + feature.Id + ": " + error.Message);
                    }
                }
            }
            applied.Clear();
            if (memory != null) memory.Dispose();
            if (game != null) game.Dispose();
            memory = null;
            game = null;
            moduleBase = dataAddress = 0;
            gamePath = String.Empty;
            foreach (TrainerFeature feature in Features)
            {
                feature.Available = false;
                string message;
                feature.Status = failed.TryGetValue(feature, out message) ? message : lockReason ?? Disconnected;
            }
            if (wasAttached) Log("disconnect" + (errors.Count == 0 ? String.Empty : "; not restored: " + String.Join("; ", errors)));
            status = errors.Count == 0
                ? "Disconnected."
                : "Disconnected, but the game may keep these changes until it restarts: " + String.Join("; ", errors);
            return errors;
        }

        private void Log(string text)
        {
            try
            {
                if (log == null)
                {
                    string full = Path.GetFullPath(logPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    log = new StreamWriter(new FileStream(full, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                }
                log.WriteLine(DateTime.UtcNow.ToString("o") + " " + text);
            }
            catch (Exception)
            {
                // A log write failure never stops the engine.
            }
        }

        private static string Sha256(string path)
        {
            // Shared access lets the hash be taken while the game has the file open.
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", String.Empty);
        }
    }
}
