/*
 * Edits the game's account-wide save pair, a data file and its 432-byte metadata file, in three
 * steps that must run in order. Inspect finds the one save folder owned by the verified active
 * identity and snapshots both files. Preview asks an external helper process which of two
 * selectable unlocks are missing and issues a one-time token. Apply has the helper stage the
 * change, then commits it through the journal inside the save gate. Each helper call writes
 * request.json into a new per-request folder, runs the helper with dotnet and reads back
 * result.json. State is shared across calls under one lock and rechecked against the live files
 * and pinned hashes around every run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;
using PrefabPlacement;
using UnlockRequest = AccountUnlockTransactions.PairTransactionPlan;
using UnlockResult = AccountUnlockTransactions.PairTransactionResult;
namespace NmsLiveTrainer
{
    public sealed class AccountUnlockService : IAccountUnlockService
    {
        /// <summary>
        /// Name is the data file and Metadata its companion; both names are reused for the live,
        /// original and staged copies.
        /// </summary>
        const string Name = "accountdata.hg", Metadata = "mf_accountdata.hg";
        /// <summary>
        /// helper is a subfolder of the app directory, and requests sits under helper, where every
        /// helper run gets its own subfolder; saveRoot is under roaming application data.
        /// </summary>
        readonly string app, helper, requests, saveRoot;
        /// <summary>
        /// The 8 MiB JSON limit matches the size cap Run uses when reading result.json.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 128 };
        /// <summary>
        /// sync serializes Inspect, Preview and Apply over the shared fields below; the gate is
        /// looked up per app directory.
        /// </summary>
        readonly SaveGate gate; readonly AccountUnlockJournal transaction; readonly IThemeIdentityStore identity; readonly object sync = new object();
        /// <summary>
        /// owner, scan, directory, data and metadata are set by Inspect and read by Validate and
        /// VerifyLivePair; they are null before Inspect and after a failed Inspect or a completed
        /// Apply. previewToken, planHash and selected are set only by a Preview that found
        /// something to write.
        /// </summary>
        FolderLease scan; SteamThemeIdentity owner; string directory; FileSnapshot data, metadata; string previewToken, planHash;
        string[] selected;
        /// <summary>
        /// Only derives paths and creates the identity store and journal; the journal is given
        /// EnsureGameNotRunning as a callback, and nothing is read from disk here.
        /// </summary>
        public AccountUnlockService(string appDirectory) { app = Path.GetFullPath(appDirectory); helper = Path.Combine(app, "account-unlock-helper"); requests = Path.Combine(helper, "requests"); saveRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HelloGames", "NMS"); gate = SaveGateRegistry.GetGate(app); identity = SteamThemeIdentityProvider.CreateStore(); transaction = new AccountUnlockJournal(saveRoot, requests, ContentKitService.EnsureGameNotRunning, true, null); }
        public AccountUnlockInspection Inspect()
        {
            // EnsureIdle runs before any state is reset, so an unresolved earlier transaction blocks
            // even inspection. A failed Inspect clears the folder and its snapshots again, so it
            // leaves nothing Validate will accept.
            lock (sync) { EnsureIdle(); DiscardPreview(); directory = null; data = null; metadata = null; try { owner = identity.GetIdentity(); scan = SaveScanner.Inspect(saveRoot);
                // Only folders the current identity owns count, and exactly one is required: zero
                // owned folders, or two, throw rather than picking one.
                string[] live = scan.Accounts.Where(e => OwnsFolder(e)).ToArray(); if (live.Length != 1) throw new InvalidOperationException("Exactly one save folder for Steam's verified active account is required."); directory = live[0];
                // Reads are capped at 4 MiB for data and 432 bytes for metadata, and the metadata
                // must be exactly 432 bytes, so a shorter file is rejected.
                data = FileSnapshotReader.Read(Path.Combine(directory, Name), 4L * 1024L * 1024L); metadata = FileSnapshotReader.Read(Path.Combine(directory, Metadata), 432L); if (metadata.Length != 432) throw new InvalidDataException("This account's metadata format needs separate verification.");
                // The helper works on the verified copy in the request's original folder, never on
                // the live folder.
                string transactionDirectory = NewRequestFolder("inspect"), snapshot = Snapshot(transactionDirectory);
                Dictionary<string, object> result = Run(transactionDirectory, Request("account-inspect", snapshot));
                // The second VerifyLivePair, after the helper ran, proves the live pair still
                // matches the snapshots taken above.
                Check(result); VerifyLivePair(); var counts = ContentKitService.AsDocument(result["ExistingCounts"]);
                return new AccountUnlockInspection { Label = "Steam's verified active account", TitleCount = ContentKitService.ReadIntField(counts, "UserSettingsData.UnlockedTitles"), AppearanceCount = ContentKitService.ReadIntField(counts, "UserSettingsData.UnlockedSpecials") };
                } catch { directory = null; data = null; metadata = null; throw; }
            }
        }
        public AccountUnlockPreview Preview(IList<string> selectedIds)
        {
            // The old preview is cleared before the selection is checked, so even a rejected
            // selection invalidates an earlier token; a null list becomes empty and fails the
            // check below.
            lock (sync) { EnsureIdle(); VerifyLivePair(); DiscardPreview(); string[] ids = selectedIds == null ? new string[0] : selectedIds.ToArray();
                // One or two distinct ids from the fixed pair are allowed; for example
                // ["GRUB_HAT","GRUB_HAT"] has one distinct value against a length of 2 and is
                // rejected.
                if (ids.Length < 1 || ids.Length > 2 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length || ids.Any(e => e != "T_SPOOKPACKAGE" && e != "GRUB_HAT")) throw new InvalidOperationException("Choose Mind Harvester, Larva Tank, or both.");
                string transactionDirectory = NewRequestFolder("preview"), snapshot = Snapshot(transactionDirectory);
                var input = Request("account-preview", snapshot); input["SelectedIds"] = ids;
                Dictionary<string, object> result = Run(transactionDirectory, input);
                // The helper must echo the same ids in the same order, and AppendCount must lie
                // between 0 and the number selected.
                Check(result); VerifyLivePair(); Check(result, ids); int count = ContentKitService.ReadIntField(result, "AppendCount"); if (count < 0 || count > ids.Length) throw new InvalidDataException("Invalid account unlock count.");
                // A token is minted only when something is missing; with count 0 the returned
                // Token is null and MissingCount is 0, which Apply rejects.
                if (count > 0) { previewToken = Guid.NewGuid().ToString("N"); planHash = Digest(result, "PlanSha256"); selected = ids; }
                string summary = count == 0 ? "All selected account unlocks are already present. No write is needed." : "Unlock " + count + " missing selection(s) on Steam's verified active account. Existing titles, special unlocks and character saves are preserved. A backup of the account pair is kept.";
                if (ids.Contains("GRUB_HAT")) summary += " Larva Tank also needs its character unlock under Add items.";
                return new AccountUnlockPreview { Token = previewToken, MissingCount = count, Summary = summary };
            }
        }
        public ContentKitResult Apply(AccountUnlockPreview preview)
        {
            lock (sync)
            {
                EnsureIdle(); VerifyLivePair();
                // Only the token from the most recent Preview is accepted; any later Inspect or
                // Preview clears it.
                if (preview == null || preview.MissingCount < 1 || String.IsNullOrEmpty(previewToken) || preview.Token != previewToken) throw new InvalidOperationException("Check the selected account unlocks again before applying.");
                // The preview is consumed before any work starts, so each token allows one Apply
                // attempt even if that attempt fails.
                string token = previewToken, expectedPlan = planHash; string[] ids = selected; DiscardPreview();
                // prepared is captured by both delegates and the catch block; it stays null until
                // staging has passed every check.
                string requestId = Guid.NewGuid().ToString("N"); UnlockRequest prepared = null;
                try {
                    // RunGated is given Precheck, the staging-and-commit work, an outcome check
                    // and Recheck, all under the gate with this request id.
                    ContentKitResult done = SaveOperations.RunGated<ContentKitResult>(gate, "account-unlocks", requestId, Precheck, delegate() {
                        string request = NewRequestFolder("apply"), backup = Snapshot(request);
                        // ExpectedPlanSha256 requests that the helper stage the same plan whose
                        // hash was reviewed at preview.
                        Dictionary<string, object> input = Request("account-stage", backup); input["SelectedIds"] = ids; input["ExpectedPlanSha256"] = expectedPlan;
                        Dictionary<string, object> result = Run(request, input); Check(result); Check(result, ids);
                        // Every listed flag must be true in the helper result; the first false one
                        // is named in the error.
                        foreach (var flag in new[] { "VerifiedExactChanges", "WholeRootRoundtripPassed", "UntouchedUtf8BytesPreserved", "FormatAndVersionPreserved", "MetadataLengthPreserved", "MetadataHeaderAndDescriptorPreserved", "MetadataHashAndSizeRegeneratedByCodec", "SourceSnapshotUnchanged" }) if (!ContentKitService.ReadBoolField(result, flag)) throw new InvalidDataException("The copied account failed " + flag + ".");
                        string reviewedPlan = Digest(result, "PlanSha256"), staged = ContentKitService.ReadTextField(result, "StagedDirectory");
                        // The reported staged folder must resolve, case-insensitively, to the
                        // staged subfolder of this request.
                        if (reviewedPlan != expectedPlan || !String.Equals(Path.GetFullPath(staged), Path.Combine(request, "staged"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Account stage differs from its preview.");
                        // VerifyLivePair runs again before the staged files are read, proving the live pair
                        // did not change while the helper ran.
                        VerifyLivePair(); FileSnapshot stagedData = FileSnapshotReader.Read(Path.Combine(request, "staged", Name), 4L * 1024L * 1024L), stagedMetadata = FileSnapshotReader.Read(Path.Combine(request, "staged", Metadata), 432L);
                        // The staged files are reread and hashed here, and both hashes must equal
                        // the ones the helper reported.
                        if (stagedMetadata.Length != 432 || stagedData.Hash != Digest(result, "StagedDataSha256") || stagedMetadata.Hash != Digest(result, "StagedMetadataSha256")) throw new InvalidDataException("The staged account pair differs from its receipt.");
                        // The Inspect snapshots and the staged snapshots together form the plan
                        // the journal commits.
                        prepared = new UnlockRequest { RequestId = requestId, PreviewToken = token, LiveDirectory = directory, Name = Name, BackupDirectory = backup, StagedDirectory = Path.Combine(request, "staged"), OriginalData = data, OriginalMetadata = metadata, DesiredData = stagedData, DesiredMetadata = stagedMetadata };
                        // The journal gets VerifyLivePair and Validate as callbacks for its own
                        // checks during the commit.
                        UnlockResult transactionResult = transaction.CommitAccountUnlock(prepared, VerifyLivePair, Validate);
                        return new ContentKitResult { Outcome = transactionResult.Outcome, Message = transactionResult.Message, Backup = transactionResult.Backup };
                    }, delegate(ContentKitResult outcome) {
                        transaction.ThrowIfRecoveryRequired();
                        // After a commit, Verify requires the live hashes to equal the staged pair
                        // and the created and written times to equal the original files' times.
                        if (outcome.Outcome == ContentKitOutcome.Committed && prepared != null) { Validate(); Verify(prepared); }
                        else if (outcome.Outcome == ContentKitOutcome.OriginalPairRestored || outcome.Outcome == ContentKitOutcome.RejectedWithoutWrite) VerifyLivePair();
                        else throw new IOException("Account unlock outcome is unresolved. Do not resend.");
                    }, Recheck);
                    // A finished Apply clears the folder and snapshots, so Validate fails until
                    // the next Inspect.
                    directory = null; data = null; metadata = null; return done;
                } catch (Exception ex) { if (gate.HeldOrRecoveryRequired || transaction.RecoveryRequired) return new ContentKitResult { Outcome = ContentKitOutcome.Uncertain, Message = ex.Message + " Do not resend. Review the retained account request and backup.", Backup = prepared == null ? requests : prepared.BackupDirectory }; throw; }
            }
        }
        void DiscardPreview() { previewToken = null; planHash = null; selected = null; }
        /// <summary>
        /// Requires the game to be closed, no active or unresolved gated operation, no pending
        /// journal recovery and an unchanged pinned helper package.
        /// </summary>
        void EnsureIdle() {
            ContentKitService.EnsureGameNotRunning(); if (gate.HeldOrRecoveryRequired) throw new IOException("A save operation is active or unresolved. Review that request before another edit.");
            transaction.ThrowIfRecoveryRequired(); VerifyInstalledPackage();
        }
        /// <summary>
        /// Requires Inspect state, the same identity, a fresh save scan matching the stored one and
        /// continued ownership of the chosen folder.
        /// </summary>
        void Validate() { ContentKitService.EnsureGameNotRunning(); if (owner == null || scan == null || directory == null) throw new InvalidOperationException("Inspect the active Steam account first."); identity.RequireIdentity(owner); VerifyInstalledPackage(); SaveScanner.RequireSameSnapshot(scan, SaveScanner.Inspect(saveRoot)); if (!SteamThemeIdentityProvider.OwnsSaveFolder(owner, directory)) throw new IOException("The Steam account routing changed."); }
        /// <summary>
        /// Compares fresh reads of both live files with the Inspect snapshots, using the same size
        /// caps.
        /// </summary>
        void VerifyLivePair() {
            Validate();
            FileSnapshotReader.EnsureUnchanged(data, FileSnapshotReader.Read(Path.Combine(directory, Name), 4L * 1024L * 1024L));
            FileSnapshotReader.EnsureUnchanged(metadata, FileSnapshotReader.Read(Path.Combine(directory, Metadata), 432L));
        }
        /// <summary>
        /// Precheck and Recheck make the same two checks in opposite order.
        /// </summary>
        void Precheck() { VerifyLivePair(); transaction.ThrowIfRecoveryRequired(); }
        void Recheck() { transaction.ThrowIfRecoveryRequired(); VerifyLivePair(); }
        /// <summary>
        /// Reads from the plan's own live directory, so it does not depend on the instance fields
        /// that Apply clears.
        /// </summary>
        static void Verify(UnlockRequest prepared) {
            FileSnapshot liveData = FileSnapshotReader.Read(Path.Combine(prepared.LiveDirectory, Name), 4L * 1024L * 1024L), liveMetadata = FileSnapshotReader.Read(Path.Combine(prepared.LiveDirectory, Metadata), 432L);
            if (liveData.Hash != prepared.DesiredData.Hash || liveMetadata.Hash != prepared.DesiredMetadata.Hash || liveData.CreatedUtc != prepared.OriginalData.CreatedUtc || liveData.WrittenUtc != prepared.OriginalData.WrittenUtc || liveMetadata.CreatedUtc != prepared.OriginalMetadata.CreatedUtc || liveMetadata.WrittenUtc != prepared.OriginalMetadata.WrittenUtc) throw new IOException("Installed account pair or timestamps differ.");
        }
        /// <summary>
        /// The requests folder is checked before it is created, and each new folder, such as
        /// preview- followed by 32 hex digits, must resolve inside it.
        /// </summary>
        string NewRequestFolder(string action) { FileSnapshotReader.EnsureSafeDirectory(requests); Directory.CreateDirectory(requests); string folder = FileSnapshotReader.ResolveInside(Path.Combine(requests, action + "-" + Guid.NewGuid().ToString("N")), requests); Directory.CreateDirectory(folder); return folder; }
        /// <summary>
        /// Each copy is verified against its snapshot and size cap; the returned original folder is
        /// what the helper receives.
        /// </summary>
        string Snapshot(string requestFolder) { string original = Path.Combine(requestFolder, "original"); Directory.CreateDirectory(original); FileSnapshotReader.CopyVerified(Path.Combine(directory, Name), Path.Combine(original, Name), data, 4L * 1024L * 1024L); FileSnapshotReader.CopyVerified(Path.Combine(directory, Metadata), Path.Combine(original, Metadata), metadata, 432L); return original; }
        Dictionary<string, object> Request(string command, string saveDirectory)
        {
            // The expected hashes come from the Inspect snapshots, so the helper can confirm its
            // copy matches them.
            return new Dictionary<string, object> { { "SchemaVersion", 1 }, { "Command", command }, { "NomNomAppPath", NomNomApp() }, { "SaveDirectory", saveDirectory }, { "DataFileName", Name }, { "ExpectedDataSha256", data.Hash }, { "ExpectedMetadataSha256", metadata.Hash } };
        }
        Dictionary<string, object> Run(string request, Dictionary<string, object> input)
        {
            // The package is verified before every launch and again after the run.
            VerifyInstalledPackage();
            // A fresh RequestId per run is compared with the result's RequestId, so a result.json
            // from any other run is rejected.
            string requestId = Guid.NewGuid().ToString("N"); input["RequestId"] = requestId; input["RequestDirectory"] = request;
            string requestFile = Path.Combine(request, "request.json"), resultFile = Path.Combine(request, "result.json");
            // dotnet is taken from Program Files, and every path argument is quoted through Quote.
            FileSnapshotReader.WriteFile(requestFile, FileSnapshotReader.EncodeUtf8(json.Serialize(input))); string dotnet = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
            ProcessStartInfo start = new ProcessStartInfo(dotnet, Quote(Path.Combine(helper, "calrafen.AccountUnlockSaveHelper.dll")) + " " + Quote(requestFile) + " " + Quote(resultFile)) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = request };
            using (Process process = Process.Start(start))
            {
                // 180000 ms is three minutes; on timeout the process is killed and nothing staged
                // is used.
                if (!process.WaitForExit(180000)) { process.Kill(); throw new TimeoutException("The copied account check timed out; no staged pair was applied."); }
                // The strict UTF-8 decoder throws on invalid bytes; result.json is capped at 8
                // MiB.
                Dictionary<string, object> result = ContentKitService.AsDocument(json.DeserializeObject(new UTF8Encoding(false, true).GetString(FileSnapshotReader.Read(resultFile, 8L * 1024L * 1024L).Bytes)));
                if (ContentKitService.ReadTextField(result, "RequestId") != requestId) throw new InvalidDataException("Account helper request identity differs.");
                // Success is read before the exit code so the helper's own error message surfaces.
                // VerifyInstalledPackage runs again to prove the pinned files did not change during the run.
                if (!ContentKitService.ReadBoolField(result, "Success")) throw new InvalidOperationException(ContentKitService.ReadTextField(result, "Error")); if (process.ExitCode != 0) throw new IOException("The account helper exited unexpectedly."); VerifyInstalledPackage(); return result;
            }
        }
        void VerifyInstalledPackage() {
            FileSnapshot dll = FileSnapshotReader.Read(Path.Combine(helper, "calrafen.AccountUnlockSaveHelper.dll"), 4L * 1024L * 1024L), config = FileSnapshotReader.Read(Path.Combine(helper, "calrafen.AccountUnlockSaveHelper.runtimeconfig.json"), 4096L);
            // Both helper files must match fixed hashes before it may run.
            if (dll.Hash != "a0a477ee014222e037dcc41ebaa2e27d3336399e9fa61aaae8ac266689fb9c58" || config.Hash != "ed2598932801a65dafc6157c366f098e4951a2e9789d4384ac7e61c5e52b69af") throw new IOException("The reviewed account helper is unavailable or changed.");
            // This hash must also equal NativeSourceDataSha256 in every helper result, which Check
            // enforces.
            if (FileSnapshotReader.Read(Path.Combine(helper, "native-unlocks.json"), 1048576L).Hash != "5f7550a23422ad5f4a966d2dc3131aa85d1c1812c40f68880f96b9bf4cabc217") throw new IOException("The verified native account unlock facts changed.");
            // The game root is two directory levels above the executable; for C:\Game\Bin\Game.exe
            // it is C:\Game.
            var profile = ContentKitService.AsDocument(json.DeserializeObject(new UTF8Encoding(false, true).GetString(FileSnapshotReader.Read(Path.Combine(app, "game-profile.json"), 4L * 1024L * 1024L).Bytes))); string executable = Path.GetFullPath(ContentKitService.ReadTextField(profile, "Executable")), game = Path.GetDirectoryName(Path.GetDirectoryName(executable));
            // The executable and the data archive are hashed with caps of 128 MiB and 64 MiB and
            // must match fixed hashes.
            if (FileSnapshotReader.Read(executable, 128L * 1024L * 1024L).Hash != "d1c7155764271eff0733c37d1849e685a11da3d54a41d685d7898fc0aad83a87" || FileSnapshotReader.Read(Path.Combine(game, "GAMEDATA", "PCBANKS", "NMSARC.Precache.pak"), 64L * 1024L * 1024L).Hash != "873bd4c070e46b930a729c826acf3fdddccb94e99ba84f4d98116c692f7e3105") throw new InvalidOperationException("Account unlocks require the separately reviewed Forsaken executable and stock unlock tables.");
        }
        string NomNomApp() {
            // Candidates are tried in order, and the first folder holding both required files is
            // used.
            string[] candidates = {
                Path.GetFullPath(Path.Combine(app, "..", "NomNom-Repaired", "app")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomNom", "current"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomNom")
            };
            foreach (string candidate in candidates)
                if (File.Exists(Path.Combine(candidate, "NomNom.runtimeconfig.json")) && File.Exists(Path.Combine(candidate, "libNOM.io.dll"))) return candidate;
            // Reached only when no candidate holds both files.
            throw new FileNotFoundException("The reviewed local NomNom save libraries are required; keep NomNom closed.");
        }
        static void Check(Dictionary<string, object> result)
        {
            // The native source hash must equal the pinned native-unlocks.json hash that VerifyInstalledPackage
            // checks.
            if (ContentKitService.ReadTextField(result, "DataFileName") != Name || !ContentKitService.ReadBoolField(result, "AccountWide") || !ContentKitService.ReadBoolField(result, "Compatible") || !ContentKitService.ReadBoolField(result, "SourceSnapshotUnchanged") || Digest(result, "NativeSourceDataSha256") != "5f7550a23422ad5f4a966d2dc3131aa85d1c1812c40f68880f96b9bf4cabc217") throw new InvalidDataException("The copied account result is incompatible or changed.");
        }
        /// <summary>
        /// The comparison is order-sensitive, and any non-string entry fails it.
        /// </summary>
        static void Check(Dictionary<string, object> result, string[] ids) { object[] received = ContentKitService.ReadArrayField(result, "SelectedIds"); if (received.Length != ids.Length || received.Where((value, i) => !(value is string) || (string)value != ids[i]).Any()) throw new InvalidDataException("The account unlock selection differs."); }
        bool OwnsFolder(string folder) { return SteamThemeIdentityProvider.OwnsSaveFolder(owner, folder); }
        /// <summary>
        /// Only 64 lower-case hex digits pass, so an upper-case digest is rejected.
        /// </summary>
        static string Digest(Dictionary<string, object> result, string field) { string value = ContentKitService.ReadTextField(result, field); if (!Regex.IsMatch(value, "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid account result digest."); return value; }
        /// <summary>
        /// A path containing a double quote cannot be wrapped in quotes as one argument, so it is
        /// rejected.
        /// </summary>
        static string Quote(string value) { if (value.IndexOf('"') >= 0) throw new InvalidDataException("Unexpected quote in a path."); return "\"" + value + "\""; }
    }
}
