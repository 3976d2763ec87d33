/*
 * Backs up a local save pair (a data file plus its mf_ metadata file) and changes it by adding
 * one-unit catalogue items to a cargo inventory, learning missing recipes, enabling a character
 * special or cloning a Multi-Tool into a vacant slot. Each public method except Items takes the
 * sync lock. InspectCharacters scans and snapshots saves and hands out per-character tokens. A
 * preview method returns a single-use token bound to a helper plan hash, and Apply stages and
 * commits that plan through ContentKitCommitter inside the save gate. All save decoding and
 * rewriting runs in a separate helper process that works only on copies under a fresh request
 * folder and exchanges request.json and result.json with this class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;
using PrefabPlacement;

namespace NmsLiveTrainer
{
    /// <summary>Backs up and allocates selected, known Product resources into the selected save's owned cargo bays.</summary>
    public sealed class ContentKitService : IContentKitService, IContentRecipeService, IContentWeaponService, IContentCharacterCosmeticService
    {
        private readonly string app;
        private readonly string helperRoot;
        private readonly string requestRoot;
        private readonly string saveRoot;
        private readonly SaveGate gate;
        private readonly ContentKitCommitter transaction;
        private readonly IThemeIdentityStore identity;
        /// <summary>
        /// Caps every document parsed here at 8 MiB of JSON text and 128 levels of nesting.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 128 };
        private readonly object sync = new object();
        /// <summary>
        /// Maps a per-inspection character token to its newest save entry. Only characters with no
        /// blocked reason get an entry, and the map is cleared by each inspection and after each
        /// Apply attempt.
        /// </summary>
        private readonly Dictionary<string, SaveEntry> targets = new Dictionary<string, SaveEntry>();
        /// <summary>
        /// Cargo options per token, in the helper's order; Preview refuses any inventory that isn't
        /// in this list.
        /// </summary>
        private readonly Dictionary<string, IList<ContentKitInventory>> inventories = new Dictionary<string, IList<ContentKitInventory>>();
        /// <summary>
        /// Helper inspection results keyed by directory, then '|', then data file name, so equal
        /// file names in different account folders stay apart.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> inspected = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Present for a token only when the helper's inspection contained a WeaponTemplates array.
        /// </summary>
        private readonly Dictionary<string, IList<ContentToolTemplate>> weaponTemplates = new Dictionary<string, IList<ContentToolTemplate>>();
        /// <summary>
        /// Vacant Multi-Tool slot (0–5) per token. There is no entry when the helper reported -1,
        /// and GetWeaponTemplates treats that as having no free slot.
        /// </summary>
        private readonly Dictionary<string, int> weaponDestinations = new Dictionary<string, int>();
        /// <summary>
        /// Holds at most one lease after any preview, because each preview clears it before adding.
        /// Apply empties it first, so each token can be applied once.
        /// </summary>
        private readonly Dictionary<string, PreviewLease> previews = new Dictionary<string, PreviewLease>();
        private readonly List<ContentKitItem> items = new List<ContentKitItem>();
        /// <summary>
        /// Snapshot of the save folder from the last inspection. Guard(false) requires the current
        /// folder to match it, and VerifyWritten compares against it after a commit.
        /// </summary>
        private FolderLease scan;
        /// <summary>
        /// Identity captured at inspection; Guard requires it to still hold, and Verify matches
        /// save directories against it.
        /// </summary>
        private SteamThemeIdentity owner;

        /// <summary>
        /// Resolves every root from the app directory and the roaming application-data folder and
        /// takes the gate registered for this app directory. It then loads the catalogue, so a
        /// changed or invalid catalogue makes construction throw.
        /// </summary>
        public ContentKitService(string appDirectory)
        {
            app = Path.GetFullPath(appDirectory);
            helperRoot = Path.Combine(app, "content-kit-helper");
            requestRoot = Path.Combine(helperRoot, "requests");
            saveRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HelloGames", "NMS");
            gate = SaveGateRegistry.GetGate(app);
            identity = SteamThemeIdentityProvider.Create();
            transaction = new ContentKitCommitter(saveRoot, requestRoot, EnsureGameNotRunning, true, null);
            LoadCatalogue();
        }

        /// <summary>
        /// Read-only view; callers can't add or remove catalogue entries.
        /// </summary>
        public IList<ContentKitItem> Items { get { return items.AsReadOnly(); } }

        private void LoadCatalogue()
        {
            string catalogue = Path.Combine(helperRoot, "products.json");
            FileSnapshot file = FileSnapshotReader.ReadFile(catalogue, 4 * 1024 * 1024);
            // Compares the snapshot hash with a fixed value before parsing, so any edit to
            // products.json stops loading.
            if (file.Hash != "b8bd56af73f4bf40d68a4b1f623a5ccbae1be57d60a4b0279d7c7bc05f24bcf2") throw new InvalidDataException("The reviewed content-item catalogue changed. Restore the complete application package.");
            // The decoder is built to throw on invalid UTF-8 bytes, so malformed text is rejected
            // rather than replaced.
            Dictionary<string, object> root = AsDocument(json.DeserializeObject(new UTF8Encoding(false, true).GetString(file.Bytes)));
            // Only schema 1 with the one pinned build id is accepted.
            if (ReadIntField(root, "schemaVersion") != 1 || ReadTextField(root, "installedBuildId") != "26271400") throw new InvalidDataException("Unsupported item catalogue build.");
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object value in ReadArrayField(root, "items"))
            {
                Dictionary<string, object> item = AsDocument(value);
                string id = ReadTextField(item, "id");
                // Accepts an entry only if its id is 1–32 uppercase letters, digits or underscores
                // and hasn't been seen before, its type is Product, and its quantity and maxAmount
                // are both 1. For example, a second "ABC" entry fails ids.Add, and the whole
                // catalogue is rejected.
                if (!Regex.IsMatch(id, "^[A-Z0-9_]{1,32}$") || !ids.Add(id) || ReadTextField(item, "inventoryType") != "Product" || ReadIntField(item, "quantity") != 1 || ReadIntField(item, "maxAmount") != 1) throw new InvalidDataException("Invalid one-unit Product item entry.");
                items.Add(new ContentKitItem { Id = id, Name = ReadTextField(item, "name"), Category = ReadTextField(item, "category") });
            }
            // The bound is checked after the loop, so 0 entries or 2001 entries fail only after
            // every entry has been parsed.
            if (items.Count < 1 || items.Count > 2000) throw new InvalidDataException("Unbounded item catalogue.");
        }

        public IList<ContentKitCharacter> InspectCharacters()
        {
            // Discards every cached token and preview first, so tokens handed out by earlier calls
            // stop working even if this call later throws.
            lock (sync)
            {
                EnsureIdle();
                targets.Clear(); inventories.Clear(); inspected.Clear(); weaponTemplates.Clear(); weaponDestinations.Clear(); previews.Clear();
                owner = identity.GetIdentity();
                scan = SaveScanner.Inspect(saveRoot);
                // Only entries the scanner marks as a complete data/metadata pair with a supported
                // name are copied and inspected.
                foreach (SaveEntry candidate in scan.Saves.Where(s => s.CompletePair && s.SupportedName))
                {
                    // Each candidate gets its own request folder. Data (up to 16 MiB) and metadata
                    // (up to 1 MiB) are snapshotted onto the entry and copied into the folder's
                    // original subfolder, and the helper reads only that copy.
                    string requestFolder = NewRequestFolder("inspect"); candidate.Data = FileSnapshotReader.ReadFile(Path.Combine(candidate.Directory, candidate.Name), 16 * 1024 * 1024); candidate.Metadata = FileSnapshotReader.ReadFile(Path.Combine(candidate.Directory, "mf_" + candidate.Name), 1024 * 1024); string workingDirectory = Backup(candidate, requestFolder);
                    Dictionary<string, object> inspection = RunHelper(requestFolder, BuildRequest("content-inspect", candidate, workingDirectory));
                    // The helper must echo the same data file name, or the whole inspection
                    // throws.
                    if (ReadTextField(inspection, "DataFileName") != candidate.Name) throw new InvalidDataException("Copied save identity differs.");
                    // A slot outside 1–30 throws instead of marking just this save as blocked.
                    candidate.SaveSlot = ReadIntField(inspection, "SaveSlot"); if (candidate.SaveSlot < 1 || candidate.SaveSlot > 30) throw new InvalidDataException("Unsupported character slot.");
                    // A result with Compatible false keeps the helper's Error text as the blocked
                    // reason.
                    candidate.SaveName = ReadTextField(inspection, "SaveName"); candidate.SaveKind = ReadTextField(inspection, "SaveKind"); candidate.BlockedReason = ReadBoolField(inspection, "Compatible") ? null : ReadTextField(inspection, "Error");
                    inspected.Add(candidate.Directory + "|" + candidate.Name, inspection);
                }
                // Re-checks processes, owner, package hashes and folder equality with the scan, so
                // a save that changes while the helper runs invalidates the whole inspection.
                Guard(false);
                List<ContentKitCharacter> result = new List<ContentKitCharacter>();
                foreach (IList<SaveEntry> account in SaveScanner.GroupCharacters(scan))
                {
                    SaveEntry newest = null; string invalid = null;
                    // An InvalidOperationException from Newest becomes the character's blocked
                    // reason instead of aborting the inspection.
                    try { newest = SaveScanner.Newest(account); } catch (InvalidOperationException exception) { invalid = exception.Message; }
                    SaveEntry target = newest;
                    // Without a newest entry, the most recently saved entry is used only for the
                    // label and the ownership check.
                    if (target == null) target = account.OrderByDescending(ContentKitService.SavedUtc).First();
                    // An ownership mismatch overrides any earlier reason.
                    if (!SteamThemeIdentityProvider.Matches(owner, target.Directory)) invalid = "This character belongs to another Steam account.";
                    string token = Guid.NewGuid().ToString("N");
                    List<ContentKitInventory> options = new List<ContentKitInventory>();
                    // Only the Inventory and FreighterInventory keys are accepted, each at most
                    // once, with 0–120 free slots. For example, FreeSlots 121 or a repeated
                    // Inventory key fails the whole inspection. Blocked characters get no options.
                    if (invalid == null) foreach (object value in ReadArrayField(inspected[target.Directory + "|" + target.Name], "Inventories")) { Dictionary<string, object> option = AsDocument(value); string key = ReadTextField(option, "Key"); int free = ReadIntField(option, "FreeSlots"); if ((key != "Inventory" && key != "FreighterInventory") || free < 0 || free > 120 || options.Any(x => x.Key == key)) throw new InvalidDataException("Invalid copied cargo result."); options.Add(new ContentKitInventory { Key = key, Label = ReadTextField(option, "Label"), FreeSlots = free }); }
                    // The label reads "Slot <slot> · <name> · <kind> · <local saved time>", with
                    // the time in the current culture's short date and time pattern.
                    result.Add(new ContentKitCharacter { Token = token, Label = "Slot " + target.SaveSlot + " · " + (target.SaveName ?? "Unnamed save") + " · " + target.SaveKind + " · " + target.SavedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), BlockedReason = invalid, Inventories = options.AsReadOnly() });
                    if (invalid == null) { 
                        // Only unblocked characters are stored, so every preview method refuses a
                        // blocked character's token.
                        targets.Add(token, newest); inventories.Add(token, options.AsReadOnly());
                        Dictionary<string, object> intake = inspected[target.Directory + "|" + target.Name];
                        // Weapon data is optional; without it this token gets neither templates
                        // nor a destination.
                        if (intake.ContainsKey("WeaponTemplates")) {
                            var templates = new List<ContentToolTemplate>();
                            // Template indices must be unique and within 0–5, or the inspection
                            // throws.
                            foreach (object value in ReadArrayField(intake, "WeaponTemplates")) { Dictionary<string, object> template = AsDocument(value); int index = ReadIntField(template, "Index"); if (index < 0 || index >= 6 || templates.Any(t => t.Index == index)) throw new InvalidDataException("Invalid copied weapon template index."); templates.Add(new ContentToolTemplate { Index = index, Name = ReadTextField(template, "Name") }); }
                            weaponTemplates.Add(token, templates.AsReadOnly());
                            // -1 means there is no vacant slot and stores nothing; 0–5 is stored;
                            // any other value throws.
                            int destination = ReadIntField(intake, "WeaponDestinationIndex"); if (destination >= 0 && destination < 6) weaponDestinations.Add(token, destination); else if (destination != -1) throw new InvalidDataException("Invalid copied vacant weapon slot.");
                        }
                    }
                }
                // A second guard confirms nothing changed while the results were being built.
                Guard(false);
                return result.AsReadOnly();
            }
        }

        public ContentKitPreview Preview(ContentKitCharacter character, ContentKitInventory inventory, IList<string> selectedIds)
        {
            lock (sync)
            {
                EnsureIdle();
                SaveEntry target;
                // The chosen inventory must be one of this token's recorded options as Contains
                // compares them, so an option from an older inspection or another character is
                // refused.
                if (character == null || inventory == null || !targets.TryGetValue(character.Token ?? "", out target) || !inventories[character.Token].Contains(inventory)) throw new InvalidOperationException("Inspect and select a supported newest character save and cargo destination.");
                string[] ids = selectedIds == null ? new string[0] : selectedIds.ToArray();
                // For example, 5 distinct known ids against 3 free slots fail, and so does an id
                // that is repeated or absent from the catalogue. An empty or null selection
                // becomes an empty array and fails the lower bound.
                if (ids.Length < 1 || ids.Length > 120 || ids.Length > inventory.FreeSlots || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length || ids.Any(IsUnknownItem)) throw new InvalidOperationException("Select 1–120 distinct items, within the destination's vacant slots.");
                // Confirms the live pair still matches the inspection snapshot before it is copied
                // again.
                Verify(target);
                string requestFolder = NewRequestFolder("preview"), workingDirectory = Backup(target, requestFolder);
                Dictionary<string, object> request = BuildRequest("content-preview", target, workingDirectory); request["InventoryKey"] = inventory.Key; request["SelectedIds"] = ids;
                Dictionary<string, object> result = RunHelper(requestFolder, request);
                // The helper must report this save, this slot, this inventory key, and an item
                // count equal to the number of selected ids.
                ValidateResult(result, target, inventory.Key, ids.Length);
                Verify(target);
                // Stores the helper's plan hash so Apply can require the staged plan to match it.
                // Clearing first leaves this as the only live preview.
                string token = Guid.NewGuid().ToString("N"); previews.Clear(); previews.Add(token, new PreviewLease { Save = target, InventoryKey = inventory.Key, Ids = ids, Count = ids.Length, PlanHash = ReadTextField(result, "PlanSha256") });
                return new ContentKitPreview { Token = token, ItemCount = ids.Length, ActionLabel = "Add selected · one each", Summary = "Add one each of " + ids.Length + " selected item(s) to " + inventory.Label + " in " + character.Label + ". Existing items and unlocked slots stay intact. A verified backup is kept. Reload the save after applying." };
            }
        }

        public ContentKitPreview PreviewRecipes(ContentKitCharacter character)
        {
            lock (sync)
            {
                EnsureIdle(); SaveEntry target;
                if (character == null || !targets.TryGetValue(character.Token ?? "", out target)) throw new InvalidOperationException("Inspect and select a supported newest character save first.");
                // Previews are cleared before any check, so even a failed recipe preview
                // invalidates an earlier token.
                previews.Clear(); Verify(target);
                string requestFolder = NewRequestFolder("recipes-preview"), workingDirectory = Backup(target, requestFolder);
                Dictionary<string, object> result = RunHelper(requestFolder, BuildRequest("recipes-preview", target, workingDirectory));
                // Only 0–3 recipes are accepted; other counts throw before the result is
                // validated.
                int count = ReadIntField(result, "ItemCount"); if (count < 0 || count > 3) throw new InvalidDataException("Unexpected gravity recipe count.");
                ValidateResult(result, target, "KnownProducts", count);
                Verify(target);
                // A count of 0 still yields a token, but Apply rejects it because the lease count
                // is below 1.
                string token = Guid.NewGuid().ToString("N"); previews.Add(token, new PreviewLease { Save = target, InventoryKey = "KnownProducts", Ids = new string[0], Count = count, Recipes = true, PlanHash = ReadTextField(result, "PlanSha256") });
                return new ContentKitPreview { Token = token, ItemCount = count, ActionLabel = "Learn missing recipes", Summary = count == 0 ? "All three gravitational building recipes are already known. No save change is needed." : "Learn " + count + " missing gravitational building recipe(s) in " + character.Label + ": Gravitational Floor, Ramp and Wall. This appends only missing KnownProducts entries, keeps existing knowledge and makes no inventory items. A verified backup is kept. Reload the save after applying." };
            }
        }

        public IList<ContentToolTemplate> GetWeaponTemplates(ContentKitCharacter character)
        {
            // Reads only cached inspection state and runs no file or helper checks. The checks run
            // in order: known token, recorded vacant slot, then a non-empty template list.
            lock (sync)
            {
                if (character == null || !targets.ContainsKey(character.Token ?? "")) throw new InvalidOperationException("Inspect and select a supported newest character first.");
                if (!weaponDestinations.ContainsKey(character.Token)) throw new InvalidOperationException("No verified vacant nonactive slot exists in the supported six-slot Multi-Tool inventory. Existing tools are never replaced.");
                IList<ContentToolTemplate> templates;
                if (!weaponTemplates.TryGetValue(character.Token, out templates) || templates.Count == 0) throw new InvalidOperationException("No complete owned ordinary Multi-Tool is available as a template.");
                return templates;
            }
        }

        public ContentKitPreview PreviewLarvaTank(ContentKitCharacter character)
        {
            lock (sync)
            {
                EnsureIdle(); SaveEntry target;
                if (character == null || !targets.TryGetValue(character.Token ?? "", out target)) throw new InvalidOperationException("Inspect and select a supported newest character first.");
                previews.Clear(); Verify(target);
                string requestFolder = NewRequestFolder("special-preview"), workingDirectory = Backup(target, requestFolder);
                Dictionary<string, object> result = RunHelper(requestFolder, BuildRequest("special-preview", target, workingDirectory));
                // The special is either already known (0) or missing (1); any other count throws.
                int count = ReadIntField(result, "ItemCount"); if (count < 0 || count > 1) throw new InvalidDataException("Unexpected character-special count.");
                ValidateResult(result, target, "KnownSpecials", count);
                Verify(target);
                // The Special flag makes Apply send the special-stage command with no inventory or
                // id fields.
                string token = Guid.NewGuid().ToString("N"); previews.Add(token, new PreviewLease { Save = target, InventoryKey = "KnownSpecials", Ids = new string[0], Count = count, Special = true, PlanHash = ReadTextField(result, "PlanSha256") });
                return new ContentKitPreview { Token = token, ItemCount = count, ActionLabel = "Enable Larva Tank", Summary = count == 0 ? "This character already knows the Larva Tank special. No save change is needed." : "Add the Larva Tank special to " + character.Label + ". This appends its native KnownSpecials flag and preserves the selected appearance. Account availability is handled separately under Title & appearance. Reload and check the Appearance Modifier in-game." };
            }
        }

        public ContentKitPreview PreviewLarvaCannon(ContentKitCharacter character, ContentToolTemplate template)
        {
            lock (sync)
            {
                EnsureIdle();
                // Re-enters the sync lock on the same thread, which C# allows. Its checks
                // guarantee that both dictionary lookups on the next line succeed.
                IList<ContentToolTemplate> templates = GetWeaponTemplates(character);
                // The template must be one of the objects from this inspection's list, as Contains
                // compares them.
                if (template == null || !templates.Contains(template)) throw new InvalidOperationException("Choose an owned template from this inspection.");
                SaveEntry target = targets[character.Token]; int destination = weaponDestinations[character.Token];
                previews.Clear(); Verify(target);
                string requestFolder = NewRequestFolder("weapon-preview"), workingDirectory = Backup(target, requestFolder);
                Dictionary<string, object> request = BuildRequest("weapon-preview", target, workingDirectory); request["TemplateIndex"] = template.Index; request["DestinationIndex"] = destination;
                Dictionary<string, object> result = RunHelper(requestFolder, request);
                // Requires a count of 1 under the Multitools key and an echo of both indices
                // before the live pair is re-verified.
                ValidateResult(result, target, "Multitools", 1); ValidateWeaponResult(result, template.Index, destination); Verify(target);
                string token = Guid.NewGuid().ToString("N");
                previews.Add(token, new PreviewLease { Save = target, InventoryKey = "Multitools", Ids = new string[0], Count = 1, Weapon = true, TemplateIndex = template.Index, DestinationIndex = destination, PlanHash = ReadTextField(result, "PlanSha256") });
                // The slot is shown one-based; for example, destination index 2 is presented as
                // slot 3.
                return new ContentKitPreview { Token = token, ItemCount = 1, ActionLabel = "Create Larva Cannon", Summary = "Clone " + template + " into vacant Multi-Tool slot " + (destination + 1) + " using the Larva Cannon model. The copy retains the template’s class, equipment, slots and stats. Your current weapon stays selected. A verified backup is kept; reload and check the model and functions in-game." };
            }
        }

        public ContentKitResult Apply(ContentKitPreview preview)
        {
            lock (sync)
            {
                EnsureIdle();
                PreviewLease lease;
                // Only the single current preview token is found, so a token from an earlier
                // preview or an earlier Apply fails here.
                if (preview == null || !previews.TryGetValue(preview.Token ?? "", out lease)) throw new InvalidOperationException("Check placement again before adding items. An earlier request cannot be resent.");
                // Zero-count leases from recipe or special previews stop here without touching the
                // gate.
                if (lease.Count < 1) throw new InvalidOperationException("No missing recipes need to be learned.");
                // Clears the lease before the write starts, so a failed attempt can't be resent
                // with the same token.
                previews.Clear();
                string requestId = Guid.NewGuid().ToString("N"); PairTransactionPlan prepared = null;
                // RunGated gets four delegates: a pre-check of the live pair and committer, the
                // stage-and-commit body, an outcome check, and one that re-checks the committer
                // and live pair. The outcome check accepts WrittenReadBackVerified only if the
                // live files carry the staged hashes and original timestamps. It accepts
                // OriginalPairRestored or RejectedWithoutWrite only if the live pair still matches
                // the inspection snapshot, and throws for anything else.
                try { ContentKitResult outcome = SaveOperations.RunGated<ContentKitResult>(gate, "content-kit", requestId, delegate { Verify(lease.Save); transaction.EnsureNoUnresolvedOutcome(); }, delegate {
                    // A fresh backup copy is taken inside the gate, and this folder becomes the
                    // plan's BackupDirectory.
                    string requestFolder = NewRequestFolder("apply"), workingDirectory = Backup(lease.Save, requestFolder);
                    // Weapon takes precedence over Special, and Special over Recipes; any other
                    // lease is an item-content stage.
                    Dictionary<string, object> request = BuildRequest(lease.Weapon ? "weapon-stage" : lease.Special ? "special-stage" : lease.Recipes ? "recipes-stage" : "content-stage", lease.Save, workingDirectory);
                    // Only weapon and item stages carry extra fields; the recipe and special
                    // commands are sent without them.
                    if (lease.Weapon) { request["TemplateIndex"] = lease.TemplateIndex; request["DestinationIndex"] = lease.DestinationIndex; } else if (!lease.Recipes && !lease.Special) { request["InventoryKey"] = lease.InventoryKey; request["SelectedIds"] = lease.Ids; }
                    // Ties staging to the previewed plan, so the helper can refuse when the save
                    // would produce a different plan.
                    request["ExpectedPlanSha256"] = lease.PlanHash;
                    Dictionary<string, object> staged = RunHelper(requestFolder, request); ValidateResult(staged, lease.Save, lease.InventoryKey, lease.Count);
                    if (lease.Weapon) ValidateWeaponResult(staged, lease.TemplateIndex, lease.DestinationIndex);
                    // All six helper proof flags must be true. For example, a false
                    // MetadataLengthPreserved stops the write before the committer is called.
                    foreach (string proof in new[] { "VerifiedExactChanges", "WholeRootRoundtripPassed", "UntouchedUtf8BytesPreserved", "FormatAndVersionPreserved", "MetadataLengthPreserved", "SourceSnapshotUnchanged" }) if (!ReadBoolField(staged, proof)) throw new InvalidDataException("Copied save did not pass " + proof + ".");
                    // The reported staged folder must resolve to this request's staged subfolder,
                    // compared case-insensitively, and its plan hash must still match the preview.
                    if (ReadTextField(staged, "PlanSha256") != lease.PlanHash || !string.Equals(Path.GetFullPath(ReadTextField(staged, "StagedDirectory")), Path.Combine(requestFolder, "staged"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Staged content request differs from its preview.");
                    Verify(lease.Save);
                    // The staged pair is re-read here rather than trusting the helper, using the
                    // same 16 MiB and 1 MiB caps as the live files.
                    FileSnapshot stagedData = FileSnapshotReader.ReadFile(Path.Combine(requestFolder, "staged", lease.Save.Name), 16 * 1024 * 1024), stagedMetadata = FileSnapshotReader.ReadFile(Path.Combine(requestFolder, "staged", "mf_" + lease.Save.Name), 1024 * 1024);
                    if (stagedData.Hash != ReadTextField(staged, "StagedDataSha256") || stagedMetadata.Hash != ReadTextField(staged, "StagedMetadataSha256")) throw new InvalidDataException("Staged pair differs from the copied helper receipt.");
                    // Original snapshots come from inspection time and desired snapshots from the
                    // staged files, so the committer can compare both before and after it writes.
                    prepared = new PairTransactionPlan { RequestId = requestId, PreviewToken = preview.Token, LiveDirectory = lease.Save.Directory, Name = lease.Save.Name, BackupDirectory = workingDirectory, StagedDirectory = Path.Combine(requestFolder, "staged"), OriginalData = lease.Save.Data, OriginalMetadata = lease.Save.Metadata, DesiredData = stagedData, DesiredMetadata = stagedMetadata };
                    // The first callback re-checks the live pair against the inspection snapshot;
                    // the second checks the save folder against the scan after writing.
                    PairTransactionResult writeResult = transaction.Commit(prepared, delegate { Verify(lease.Save); }, delegate { VerifyWritten(lease.Save); });
                    return new ContentKitResult { Outcome = writeResult.Outcome, Message = writeResult.Message, Backup = writeResult.Backup };
                }, delegate(ContentKitResult done) { transaction.EnsureNoUnresolvedOutcome(); if (done.Outcome == ContentKitOutcome.WrittenReadBackVerified && prepared != null) { VerifyWritten(lease.Save); VerifyInstalled(prepared); } else if (done.Outcome == ContentKitOutcome.OriginalPairRestored || done.Outcome == ContentKitOutcome.RejectedWithoutWrite) Verify(lease.Save); else throw new IOException("The item request is unresolved; the save lock is retained. Do not resend."); }, delegate { transaction.EnsureNoUnresolvedOutcome(); Verify(lease.Save); });
                    // Cached targets are dropped after every attempt, whether it succeeds or
                    // fails, so another inspection is needed before the next preview. In the catch
                    // below, if the gate is held or the committer needs recovery, the method
                    // returns an Uncertain result instead of throwing. That result names the
                    // plan's backup folder, or the request root when no plan was built. Other
                    // exceptions propagate.
                    targets.Clear(); inventories.Clear(); return outcome; }
                catch (Exception exception) { targets.Clear(); inventories.Clear(); if (gate.HeldOrRecoveryRequired || transaction.RecoveryRequired) return new ContentKitResult { Outcome = ContentKitOutcome.Uncertain, Message = exception.Message + " Do not resend. Review the retained request and backup.", Backup = prepared == null ? requestRoot : prepared.BackupDirectory }; throw; }
            }
        }

        private void EnsureIdle()
        {
            // Order matters: processes first, then gate state, then unresolved committer outcomes,
            // then package hashes.
            EnsureGameNotRunning();
            if (gate.HeldOrRecoveryRequired) throw new IOException("Another save edit is active or unresolved. Review its saved request first.");
            transaction.EnsureNoUnresolvedOutcome();
            VerifyInstalledPackage();
        }
        private void Guard(bool afterWrite)
        {
            // With afterWrite true, the equality check against the scan is skipped, because a
            // committed write is expected to change the folder.
            EnsureGameNotRunning(); identity.RequireIdentity(owner); VerifyInstalledPackage(); if (!afterWrite) SaveScanner.RequireSameSnapshot(scan, SaveScanner.Inspect(saveRoot));
        }
        /// <summary>
        /// Compares freshly read live bytes with the inspection snapshots of both files after
        /// checking processes, owner, package and folder.
        /// </summary>
        private void Verify(SaveEntry selected) { Guard(false); if (!SteamThemeIdentityProvider.Matches(owner, selected.Directory)) throw new IOException("Steam account routing changed."); FileSnapshotReader.VerifyFile(selected.Data, FileSnapshotReader.ReadFile(Path.Combine(selected.Directory, selected.Name), 16 * 1024 * 1024)); FileSnapshotReader.VerifyFile(selected.Metadata, FileSnapshotReader.ReadFile(Path.Combine(selected.Directory, "mf_" + selected.Name), 1024 * 1024)); }
        /// <summary>
        /// After a write, the folder must differ from the scan only as
        /// RequireExpectedAfterTransaction allows for this one save pair.
        /// </summary>
        private void VerifyWritten(SaveEntry selected) { Guard(true); if (!SteamThemeIdentityProvider.Matches(owner, selected.Directory)) throw new IOException("Steam account routing changed."); SaveScanner.RequireExpectedAfterTransaction(scan, SaveScanner.Inspect(saveRoot), selected.Directory, selected.Name); }
        /// <summary>
        /// Creation and last-write times of both live files must equal the originals. A commit with
        /// matching bytes but new timestamps still throws.
        /// </summary>
        private static void VerifyInstalled(PairTransactionPlan prepared) { FileSnapshot data = FileSnapshotReader.ReadFile(Path.Combine(prepared.LiveDirectory, prepared.Name), 16 * 1024 * 1024), metadata = FileSnapshotReader.ReadFile(Path.Combine(prepared.LiveDirectory, "mf_" + prepared.Name), 1024 * 1024); if (data.Hash != prepared.DesiredData.Hash || metadata.Hash != prepared.DesiredMetadata.Hash || data.CreatedUtc != prepared.OriginalData.CreatedUtc || data.WrittenUtc != prepared.OriginalData.WrittenUtc || metadata.CreatedUtc != prepared.OriginalMetadata.CreatedUtc || metadata.WrittenUtc != prepared.OriginalMetadata.WrittenUtc) throw new IOException("Installed content pair/timestamps differ."); }
        /// <summary>
        /// Copies both files with no overwrite, checked against the entry's snapshots. The returned
        /// original folder serves both as the helper's source and as the kept backup.
        /// </summary>
        private string Backup(SaveEntry selected, string requestFolder) { string original = Path.Combine(requestFolder, "original"); Directory.CreateDirectory(original); FileSnapshotReader.CopyFileNoOverwrite(Path.Combine(selected.Directory, selected.Name), Path.Combine(original, selected.Name), selected.Data, 16 * 1024 * 1024); FileSnapshotReader.CopyFileNoOverwrite(Path.Combine(selected.Directory, "mf_" + selected.Name), Path.Combine(original, "mf_" + selected.Name), selected.Metadata, 1024 * 1024); return original; }
        /// <summary>
        /// Folder names are the prefix, a dash and 32 hex digits of a new GUID, such as "apply-"
        /// followed by the GUID.
        /// </summary>
        private string NewRequestFolder(string prefix) { FileSnapshotReader.EnsureNoReparse(requestRoot); Directory.CreateDirectory(requestRoot); string folder = FileSnapshotReader.EnsureNoReparseUnder(Path.Combine(requestRoot, prefix + "-" + Guid.NewGuid().ToString("N")), requestRoot); Directory.CreateDirectory(folder); return folder; }
        /// <summary>
        /// The expected hashes come from the inspection snapshots, not from the copy, so the helper
        /// can tell if the copy differs from what was inspected.
        /// </summary>
        private Dictionary<string, object> BuildRequest(string command, SaveEntry selected, string sourceDirectory) { return new Dictionary<string, object> { {"SchemaVersion",1},{"Command",command},{"NomNomAppPath",NomNomApp()},{"SaveDirectory",sourceDirectory},{"DataFileName",selected.Name},{"ExpectedDataSha256",selected.Data.Hash},{"ExpectedMetadataSha256",selected.Metadata.Hash} }; }
        /// <summary>
        /// Requires the helper to echo the file name, slot, key and count, and to report both an
        /// unchanged source snapshot and compatibility.
        /// </summary>
        private static void ValidateResult(Dictionary<string, object> result, SaveEntry selected, string key, int count) { if (ReadTextField(result,"DataFileName")!=selected.Name || ReadIntField(result,"SaveSlot")!=selected.SaveSlot || ReadTextField(result,"InventoryKey")!=key || ReadIntField(result,"ItemCount")!=count || !ReadBoolField(result,"SourceSnapshotUnchanged") || !ReadBoolField(result,"Compatible")) throw new InvalidDataException("The copied content result differs from the selected save/items."); }
        /// <summary>
        /// The clone record hash must be exactly 64 lowercase hex characters.
        /// </summary>
        private static void ValidateWeaponResult(Dictionary<string, object> result, int template, int destination) { if (ReadIntField(result,"TemplateIndex")!=template || ReadIntField(result,"DestinationIndex")!=destination || !ReadBoolField(result,"TemplateStatsRetained") || !Regex.IsMatch(ReadTextField(result,"CloneRecordSha256"), "^[a-f0-9]{64}$")) throw new InvalidDataException("Copied Larva template result differs."); }
        /// <summary>
        /// Five helper package files must match fixed hashes, or an IOException is thrown. The game
        /// directory is two levels above the configured executable, so
        /// &lt;root&gt;\Binaries\game.exe gives &lt;root&gt;. A mismatch in the executable or
        /// either pak file throws InvalidOperationException instead.
        /// </summary>
        private void VerifyInstalledPackage() { if (FileSnapshotReader.ReadFile(Path.Combine(helperRoot,"products.json"), 4*1024*1024).Hash != "b8bd56af73f4bf40d68a4b1f623a5ccbae1be57d60a4b0279d7c7bc05f24bcf2" || FileSnapshotReader.ReadFile(Path.Combine(helperRoot,"recipes.json"), 1024*1024).Hash != "d7835228f53ddba780581dc3c8695faaf98db271b3a37a5d4d015d1f5cc2c3c1" || FileSnapshotReader.ReadFile(Path.Combine(helperRoot,"character-specials.json"), 1024*1024).Hash != "d9c0b1ca94ed10ffdb30d7d190f9b6f3464391b0894b86a6e67cd8c9936208ab" || FileSnapshotReader.ReadFile(Path.Combine(helperRoot,"calrafen.ContentKitSaveHelper.dll"), 4 * 1024 * 1024).Hash != "5d2cec29c5f8b34250dcb2db624be4d54a2622727691f63bc4a8522755ba3641" || FileSnapshotReader.ReadFile(Path.Combine(helperRoot,"calrafen.ContentKitSaveHelper.runtimeconfig.json"), 4096).Hash != "ed2598932801a65dafc6157c366f098e4951a2e9789d4384ac7e61c5e52b69af") throw new IOException("Content-kit package files changed."); Dictionary<string, object> profile = AsDocument(json.DeserializeObject(File.ReadAllText(Path.Combine(app,"game-profile.json"), Encoding.UTF8))); string executable = Path.GetFullPath(ReadTextField(profile, "Executable")), gameDirectory = Path.GetDirectoryName(Path.GetDirectoryName(executable)); if (FileSnapshotReader.ReadFile(executable, 128*1024*1024).Hash != "d1c7155764271eff0733c37d1849e685a11da3d54a41d685d7898fc0aad83a87" || FileSnapshotReader.ReadFile(Path.Combine(gameDirectory,"GAMEDATA","PCBANKS","NMSARC.PreCache.pak"), 64*1024*1024).Hash != "873bd4c070e46b930a729c826acf3fdddccb94e99ba84f4d98116c692f7e3105" || FileSnapshotReader.ReadFile(Path.Combine(gameDirectory,"GAMEDATA","PCBANKS","NMSARC.MetadataEtc.pak"), 64*1024*1024).Hash != "d8b508cd2454a8e4c4bf1f2cb386e6658354b8d458a739e7650f0705c8667bcc") throw new InvalidOperationException("This content operation requires the separately verified Forsaken build and stock product/customisation tables. A newer game needs its own review."); }
        private string NomNomApp()
        {
            // Candidates are tried in order: a sibling folder of the app, then two folders under
            // local application data.
            string[] candidates = { Path.GetFullPath(Path.Combine(app,"..","NomNom-Repaired","app")), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NomNom","current"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NomNom") };
            // The first candidate that holds both the runtime config and the library file wins.
            foreach (string candidate in candidates) if (File.Exists(Path.Combine(candidate,"NomNom.runtimeconfig.json")) && File.Exists(Path.Combine(candidate,"libNOM.io.dll"))) return candidate;
            throw new FileNotFoundException("The reviewed local NomNom codec installation is required. It does not need to be running.");
        }
        /// <summary>
        /// Every process handle returned for either name is disposed in the finally block, even
        /// when the check throws.
        /// </summary>
        internal static void EnsureGameNotRunning() { string[] names = {"NMS","NomNom"}; foreach (string name in names) { Process[] processes = Process.GetProcessesByName(name); try { if (processes.Length > 0) throw new InvalidOperationException("Save and close No Man's Sky and NomNom before checking or changing saves. calrafen Sky can remain open."); } finally { foreach (Process process in processes) process.Dispose(); } } }
        private Dictionary<string, object> RunHelper(string root, Dictionary<string, object> request)
        {
            // Package hashes are checked before and after each helper run. A new request id is
            // stamped so that a stale result.json can't be mistaken for this run.
            VerifyInstalledPackage(); string id = Guid.NewGuid().ToString("N"); request["RequestId"] = id; request["RequestDirectory"] = root; string requestJson = Path.Combine(root,"request.json"), resultJson=Path.Combine(root,"result.json");
            FileSnapshotReader.WriteAllBytesAtomic(requestJson, FileSnapshotReader.ToUtf8Bytes(json.Serialize(request)));
            string hostPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"dotnet","dotnet.exe");
            // Runs the helper DLL through the dotnet host under Program Files, with quoted request
            // and result paths and the request folder as working directory.
            ProcessStartInfo start = new ProcessStartInfo(hostPath, Quote(Path.Combine(helperRoot,"calrafen.ContentKitSaveHelper.dll"))+" "+Quote(requestJson)+" "+Quote(resultJson)) { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden, WorkingDirectory=root };
            // Waits 180000 ms (3 minutes), then kills the process and throws before any result is
            // read.
            using(Process process=Process.Start(start)){ if(!process.WaitForExit(180000)){ process.Kill(); throw new TimeoutException("Copied content check timed out. No prepared pair was installed."); }
                // The checks run in order: request id echo, then Success, then exit code. A helper
                // reporting failure therefore surfaces its own Error text even when it also exited
                // nonzero.
                byte[] bytes=FileSnapshotReader.ReadFile(resultJson, 8*1024*1024).Bytes; Dictionary<string, object> response=AsDocument(json.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes))); if(ReadTextField(response,"RequestId")!=id) throw new InvalidDataException("Content helper request identity differs."); if(!ReadBoolField(response,"Success")) throw new InvalidOperationException(ReadTextField(response,"Error")); if(process.ExitCode!=0) throw new IOException("Content helper exited unexpectedly."); VerifyInstalledPackage(); return response; }
        }
        /// <summary>
        /// Paths containing a double quote are refused, because the command line wraps each
        /// argument in quotes.
        /// </summary>
        private static string Quote(string value) { if(value.IndexOf('"')>=0) throw new InvalidDataException("Unexpected quote in path."); return "\""+value+"\""; }
        internal static Dictionary<string, object> AsDocument(object value) { Dictionary<string, object> result = value as Dictionary<string, object>; if(result==null) throw new InvalidDataException("Expected a content document object."); return result; }
        internal static string ReadTextField(Dictionary<string, object> values, string name) { object value; if(!values.TryGetValue(name,out value) || !(value is string)) throw new InvalidDataException("Missing text field "+name+"."); return (string)value; }
        /// <summary>
        /// The serializer boxes a JSON number as int only when it is a whole number that fits.
        /// Larger or fractional values are rejected as missing, and so are null values for every
        /// reader here.
        /// </summary>
        internal static int ReadIntField(Dictionary<string, object> values, string name) { object value; if(!values.TryGetValue(name,out value) || !(value is int)) throw new InvalidDataException("Missing integer field "+name+"."); return (int)value; }
        internal static bool ReadBoolField(Dictionary<string, object> values, string name) { object value; if(!values.TryGetValue(name,out value) || !(value is bool)) throw new InvalidDataException("Missing boolean field "+name+"."); return (bool)value; }
        internal static object[] ReadArrayField(Dictionary<string, object> values, string name) { object value; if(!values.TryGetValue(name,out value) || !(value is object[])) throw new InvalidDataException("Missing array field "+name+"."); return (object[])value; }
        /// <summary>
        /// Method group used as the key selector when ordering an account's entries by save time.
        /// </summary>
        private static DateTime SavedUtc(SaveEntry value) { return value.SavedUtc; }
        /// <summary>
        /// Compares ids with ordinal string equality in a linear scan of the catalogue.
        /// </summary>
        private bool IsUnknownItem(string id) { return !items.Any(x => x.Id == id); }
        /// <summary>
        /// Recipes, Weapon and Special pick the stage command in Apply. Count, PlanHash and
        /// InventoryKey must be matched again by the staged result.
        /// </summary>
        private sealed class PreviewLease { internal SaveEntry Save; internal string InventoryKey, PlanHash; internal string[] Ids; internal bool Recipes, Weapon, Special; internal int Count, TemplateIndex, DestinationIndex; }
    }
}
