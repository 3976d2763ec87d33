/*
 * Tests the content-kit and account-unlock windows and the two installers behind them, the
 * content-kit committer and the account-unlock journal. Each window runs over StagingService,
 * which on every check builds a staged change with Plan (a backup copy and a changed save pair in
 * a fresh request folder) and on Apply hands that plan to a real committer or journal. The direct
 * tests build plans the same way and inject a failing replace or a failing final check, showing
 * that a failed swap restores the original pair, that an unresolved transaction blocks the next
 * one, and that a live pair changed after planning is refused. Click pumps window messages until
 * the status leaves "Checking", so steps run in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AccountUnlockTransactions;
using PrefabPlacement;
using Xunit;

namespace NmsLiveTrainer.Tests
{
    /// <summary>
    /// ContentKitService and AccountUnlockService check pinned helpers, tables and game files that
    /// nothing here can match, and take no collaborators. Their windows do: these tests drive the
    /// windows over a service that lays out each staged pair as the real services leave it after
    /// their helper's stage, and installs it through the real committer or journal.
    /// </summary>
    public class ContentKitTests : IDisposable
    {
        /// <summary>
        /// A whole-second UTC stamp given to every original file, so restored write times can be
        /// compared exactly.
        /// </summary>
        private static readonly DateTime Stamp = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Unique per test instance; Dispose deletes it recursively.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "content-kit-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// live holds the account folders; the two requests folders are passed to the committer and
        /// the journal and are where Plan creates its request folders.
        /// </summary>
        private readonly string live, account, kitRequests, unlockRequests;

        public ContentKitTests()
        {
            // Only the account folder is created up front; Plan creates request folders and
            // original files on demand.
            live = Path.Combine(temp, "saves");
            account = Path.Combine(live, "st_76561198000000001");
            kitRequests = Path.Combine(temp, "content-kit-helper", "requests");
            unlockRequests = Path.Combine(temp, "account-unlock-helper", "requests");
            Directory.CreateDirectory(account);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        [Fact]
        public void AddedItemsAreCheckedAndAppliedThroughTheCommitter()
        {
            // The check button stages a pair and the apply button commits it; the returned status
            // carries the committer's message.
            Assert.Contains("The verified item-only save pair was applied.", RunKitWindow("Check selected items", "Add selected · one each"));
            // The live save now holds exactly the text StagingService.Preview staged for the one
            // selected item.
            Assert.Equal("save with FORSAKEN_DOLL", File.ReadAllText(Path.Combine(account, "save2.hg")));
        }

        [Fact]
        public void GravityRecipesAreCheckedAndLearnedThroughTheCommitter()
        {
            Assert.Contains("The verified item-only save pair was applied.", RunKitWindow("Check gravity recipes", "Learn missing recipes"));
            Assert.Equal("save with gravity recipes", File.ReadAllText(Path.Combine(account, "save2.hg")));
        }

        [Fact]
        public void LarvaTankIsCheckedAndEnabledThroughTheCommitter()
        {
            Assert.Contains("The verified item-only save pair was applied.", RunKitWindow("Check Larva Tank", "Enable Larva Tank"));
            Assert.Equal("save with Larva Tank", File.ReadAllText(Path.Combine(account, "save2.hg")));
        }

        [Fact]
        public void LarvaCannonCloneClosesItsDialogAsASuccess()
        {
            // The weapon window takes the service and a character directly, with no inspect step.
            StagingService service = new StagingService(this);
            using (ContentWeaponForm form = new ContentWeaponForm(service, service.Character))
            {
                form.Show();
                Click(form, "Check clone");
                Click(form, "Create Larva Cannon");
                // On success the window closes itself with OK and exposes the result.
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("The verified item-only save pair was applied.", form.Result.Message);
            }
            Assert.Equal("save with a Larva Cannon from slot 1", File.ReadAllText(Path.Combine(account, "save2.hg")));
            // The data file's write time is still the original stamp after being replaced.
            Assert.Equal(Stamp, File.GetLastWriteTimeUtc(Path.Combine(account, "save2.hg")));
        }

        [Fact]
        public void AccountUnlocksAreCheckedAndAppliedThroughTheJournal()
        {
            using (AccountUnlockForm form = new AccountUnlockForm(new StagingService(this)))
            {
                form.Show();
                Click(form, "Check account");
                // The summary is built from Inspect's label and counts.
                Assert.Equal("Steam's verified active account · 3 titles · 5 appearance unlocks", form.Controls.Find("AccountSummary", true).Single().Text);
                ((CheckBox)form.Controls.Find("Unlock.GRUB_HAT", true).Single()).Checked = true;
                ((CheckBox)form.Controls.Find("Unlock.T_SPOOKPACKAGE", true).Single()).Checked = true;
                // The checked ids reach Preview, whose staged text below shows them in the
                // window's own order, not the order they were checked.
                Click(form, "Check selected unlocks");
                Click(form, "Apply unlocks");
                Assert.StartsWith("The verified account unlocks were applied.", Status(form));
            }
            Assert.Equal("account with T_SPOOKPACKAGE,GRUB_HAT", File.ReadAllText(Path.Combine(account, "accountdata.hg")));
            // No pending journal file remains once the commit completes.
            Assert.False(File.Exists(Path.Combine(unlockRequests, "pending-account-unlocks.json")));
        }

        [Fact]
        public void AFailingStageRestoresTheOriginalPair()
        {
            // Plan leaves the original and staged copies in a request folder; the committer swaps
            // the staged pair into the account folder.
            PairTransactionPlan plan = Plan(kitRequests, "save2.hg", "save with Larva Tank");
            // The metadata is swapped first; swapping the data then fails.
            ContentKitCommitter committer = new ContentKitCommitter(live, kitRequests, () => { }, true, (source, target) =>
            {
                // Only the metadata target is replaced; any other target throws, so the committer
                // is left with a half-done swap to undo.
                if (Path.GetFileName(target) != "mf_save2.hg") throw new IOException("The disk is full.");
                File.Replace(source, target, null);
            });

            // Both callbacks are no-ops here; the test observes only the outcome and the files.
            PairTransactionResult result = committer.Commit(plan, () => { }, () => { });

            Assert.Equal(ContentKitOutcome.OriginalPairRestored, result.Outcome);
            // Both files are back to their original bytes, and the metadata also regains its
            // original write time.
            Assert.Equal(plan.OriginalData.Bytes, File.ReadAllBytes(Path.Combine(account, "save2.hg")));
            Assert.Equal(plan.OriginalMetadata.Bytes, File.ReadAllBytes(Path.Combine(account, "mf_save2.hg")));
            Assert.Equal(Stamp, File.GetLastWriteTimeUtc(Path.Combine(account, "mf_save2.hg")));
            Assert.False(committer.RecoveryRequired);
            // Two files means data and metadata only: no temporary or backup files were left in
            // the account folder.
            Assert.Equal(2, Directory.GetFiles(account).Length);
        }

        [Fact]
        public void TheJournalRefusesASecondTransactionWhileOneIsPending()
        {
            AccountUnlockJournal journal = new AccountUnlockJournal(live, unlockRequests, () => { }, true, null);
            PairTransactionPlan first = Plan(unlockRequests, "accountdata.hg", "first unlock");
            // The receipt sits in the request folder beside the backup folder; once it exists the
            // final check throws, so the failure comes after the swap.
            string receipt = Path.Combine(Path.GetDirectoryName(first.BackupDirectory), "outcome.json");
            // The last check, after the receipt, fails: the first transaction stays unresolved.
            Assert.Equal(ContentKitOutcome.Uncertain, journal.CommitAccountUnlock(first, () => { }, () => { if (File.Exists(receipt)) throw new IOException("Interrupted."); }).Outcome);
            PairTransactionPlan second = Plan(unlockRequests, "accountdata.hg", "second unlock");

            // With the first transaction unresolved, the journal refuses the second with an
            // IOException.
            Assert.Throws<IOException>(() => journal.CommitAccountUnlock(second, () => { }, () => { }));

            // The live file holds the first transaction's content, swapped in before the
            // interrupted check, and the refused second did not change it.
            Assert.Equal("first unlock", File.ReadAllText(Path.Combine(account, "accountdata.hg")));
            Assert.True(journal.RecoveryRequired);
        }

        [Fact]
        public void AChangedSourcePairIsRefusedBeforeWriting()
        {
            PairTransactionPlan plan = Plan(unlockRequests, "accountdata.hg", "unlocked account");
            // The game rewriting the file after planning makes the live bytes differ from the
            // plan's OriginalData.
            File.WriteAllText(Path.Combine(account, "accountdata.hg"), "saved again by the game");
            AccountUnlockJournal journal = new AccountUnlockJournal(live, unlockRequests, () => { }, true, null);

            // The journal throws instead of overwriting a live pair that no longer matches the
            // plan.
            Assert.Throws<IOException>(() => journal.CommitAccountUnlock(plan, () => { }, () => { }));

            Assert.Equal("saved again by the game", File.ReadAllText(Path.Combine(account, "accountdata.hg")));
            // Nothing was started, so no recovery is needed and no extra files appear.
            Assert.False(journal.RecoveryRequired);
            Assert.Equal(2, Directory.GetFiles(account).Length);
        }

        [Fact]
        public void BothWindowsOpenFromTheMainWindowAndShowWhyTheyAreUnavailableHere()
        {
            // A real engine and main window over temporary files, so the windows opened from here
            // report why they cannot work.
            using (TrainerEngine engine = new TrainerEngine(MemberProgram.LoadProfile(), Path.Combine(temp, "trainer.log"), p => { }))
            using (TrainerForm main = new TrainerForm(engine, null, null, null, Path.Combine(temp, "trainer-settings.json")))
            {
                main.Show();
                ((Button)main.Controls.Find("AddItems", true).Single()).PerformClick();
                // The items window opens as a form owned by the main window.
                Form items = Assert.IsType<ContentKitForm>(main.OwnedForms.Single());
                Click(items, "Inspect saved characters");
                Assert.StartsWith("Adding items is unavailable:", Status(items));
                // The items window's reason names products.json.
                Assert.Contains("products.json", Status(items));
                ((Button)main.Controls.Find("TitleAndAppearance", true).Single()).PerformClick();
                Form unlocks = main.OwnedForms.OfType<AccountUnlockForm>().Single();
                Click(unlocks, "Check account");
                // The unlock window's reason names the unlock helper's dll.
                Assert.Contains("calrafen.AccountUnlockSaveHelper.dll", Status(unlocks));
                // With the account check failed, the unlock check button stays disabled.
                Assert.False(unlocks.Controls.Find("CheckUnlocks", true).Single().Enabled);
            }
        }

        /// <summary>
        /// Inspect, choose the character (and the one item), check, then apply the check.
        /// </summary>
        private string RunKitWindow(string check, string apply)
        {
            using (ContentKitForm form = new ContentKitForm(new StagingService(this)))
            {
                form.Show();
                Click(form, "Inspect saved characters");
                // Checks the first and only item, FORSAKEN_DOLL; only the item check reads the
                // selection.
                All(form).OfType<CheckedListBox>().Single().SetItemChecked(0, true);
                Click(form, check);
                Click(form, apply);
                return Status(form);
            }
        }

        /// <summary>
        /// Clicks a button and pumps the window's messages until its work has finished; every
        /// window shows a status starting "Checking" while it works.
        /// </summary>
        private static void Click(Form form, string text)
        {
            // Buttons are found by caption anywhere in the control tree; Single makes a missing or
            // repeated caption fail the test.
            Button button = All(form).OfType<Button>().Single(b => b.Text == text);
            // Fails early with the current status, since PerformClick does nothing on a disabled
            // button.
            Assert.True(button.Enabled, text + " is disabled: " + Status(form));
            button.PerformClick();
            // Waits at most 30 seconds, and stops early if the click closed the window, as the
            // weapon window does on success.
            for (Stopwatch wait = Stopwatch.StartNew(); !form.IsDisposed && Status(form).StartsWith("Checking") && wait.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(5))
                Application.DoEvents();
        }

        private static string Status(Form form)
        {
            // Each window has exactly one read-only text box, used as its status line.
            return All(form).OfType<TextBox>().Single(t => t.ReadOnly).Text;
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth-first, each control before its children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>
        /// A staged change of one live pair, as the services lay it out after their helper's
        /// stage: a verified copy under original\ and the changed pair under staged\ of a new
        /// request folder. Live stamps are whole seconds, since Mono stores restored write times
        /// in microseconds.
        /// </summary>
        private PairTransactionPlan Plan(string requests, string name, string changed)
        {
            // Original files are written only once per name, so a later plan for the same name
            // snapshots whatever the live file then holds, including an earlier commit's result.
            string data = Path.Combine(account, name), metadata = Path.Combine(account, "mf_" + name);
            if (!File.Exists(data))
            {
                File.WriteAllText(data, "original " + name);
                File.WriteAllText(metadata, "original metadata");
                File.SetLastWriteTimeUtc(data, Stamp);
                File.SetLastWriteTimeUtc(metadata, Stamp);
            }
            // Each plan gets its own request folder, so repeated checks do not overwrite each
            // other's staging.
            string request = Path.Combine(requests, "apply-" + Id());
            string backup = Path.Combine(request, "original"), staged = Path.Combine(request, "staged");
            Directory.CreateDirectory(backup);
            Directory.CreateDirectory(staged);
            File.WriteAllText(Path.Combine(staged, name), changed);
            File.WriteAllText(Path.Combine(staged, "mf_" + name), changed + " metadata");
            // The original snapshots record the live pair at planning time; the installers compare
            // the live files with them before writing, as the changed-source test shows.
            PairTransactionPlan plan = new PairTransactionPlan
            {
                RequestId = Id(), PreviewToken = Id(), LiveDirectory = account, Name = name,
                BackupDirectory = backup, StagedDirectory = staged,
                OriginalData = FileSnapshotReader.Read(data, 1024), OriginalMetadata = FileSnapshotReader.Read(metadata, 1024),
                DesiredData = FileSnapshotReader.Read(Path.Combine(staged, name), 1024),
                DesiredMetadata = FileSnapshotReader.Read(Path.Combine(staged, "mf_" + name), 1024)
            };
            // The backup copies are made against the snapshots just stored in the plan, so
            // original\ matches what the plan records.
            FileSnapshotReader.Copy(data, Path.Combine(backup, name), plan.OriginalData, 1024);
            FileSnapshotReader.Copy(metadata, Path.Combine(backup, "mf_" + name), plan.OriginalMetadata, 1024);
            return plan;
        }

        private static string Id() { return Guid.NewGuid().ToString("N"); }

        /// <summary>
        /// Each check stages its changed pair; Apply installs the last one through the real
        /// content-kit committer or account-unlock journal and reports what they return.
        /// </summary>
        private sealed class StagingService : IContentKitService, IContentRecipeService, IContentCharacterCosmeticService, IContentWeaponService, IAccountUnlockService
        {
            /// <summary>
            /// The one character every window sees, with a single inventory; the weapon test passes
            /// it straight to its window.
            /// </summary>
            internal readonly ContentKitCharacter Character = new ContentKitCharacter { Token = Id(), Label = "Slot 1 · Explorer", Inventories = new[] { new ContentKitInventory { Key = "Inventory", Label = "Exosuit cargo", FreeSlots = 5 } } };
            private readonly ContentKitTests test;
            /// <summary>
            /// The last staged plan; each check replaces it, and Apply commits whichever came last.
            /// </summary>
            private PairTransactionPlan staged;

            internal StagingService(ContentKitTests test)
            {
                this.test = test;
            }

            public IList<ContentKitItem> Items
            {
                get { return new[] { new ContentKitItem { Id = "FORSAKEN_DOLL", Name = "Forsaken doll", Category = "Curiosity" } }; }
            }

            public IList<ContentKitCharacter> InspectCharacters() { return new[] { Character }; }
            /// <summary>
            /// The staged text lists the selected ids, so tests can read what the window selected
            /// from the live file afterwards.
            /// </summary>
            public ContentKitPreview Preview(ContentKitCharacter character, ContentKitInventory inventory, IList<string> selectedIds) { return Stage("save with " + String.Join(",", selectedIds), selectedIds.Count, "Add selected · one each"); }
            public ContentKitPreview PreviewRecipes(ContentKitCharacter character) { return Stage("save with gravity recipes", 3, "Learn missing recipes"); }
            public ContentKitPreview PreviewLarvaTank(ContentKitCharacter character) { return Stage("save with Larva Tank", 1, "Enable Larva Tank"); }
            public IList<ContentToolTemplate> GetWeaponTemplates(ContentKitCharacter character) { return new[] { new ContentToolTemplate { Index = 0, Name = "Pistol" } }; }
            /// <summary>
            /// The slot number in the staged text is the template's index plus one.
            /// </summary>
            public ContentKitPreview PreviewLarvaCannon(ContentKitCharacter character, ContentToolTemplate template) { return Stage("save with a Larva Cannon from slot " + (template.Index + 1), 1, "Create Larva Cannon"); }

            public ContentKitResult Apply(ContentKitPreview preview)
            {
                // A new committer for each apply, over the test's live and kit request folders.
                PairTransactionResult result = new ContentKitCommitter(test.live, test.kitRequests, () => { }, true, null).Commit(staged, () => { }, () => { });
                return new ContentKitResult { Outcome = result.Outcome, Message = result.Message, Backup = result.Backup };
            }

            public AccountUnlockInspection Inspect() { return new AccountUnlockInspection { Label = "Steam's verified active account", TitleCount = 3, AppearanceCount = 5 }; }

            public AccountUnlockPreview Preview(IList<string> selectedIds)
            {
                // Account unlocks stage accountdata.hg instead of save2.hg, under the unlock
                // request folder.
                staged = test.Plan(test.unlockRequests, "accountdata.hg", "account with " + String.Join(",", selectedIds));
                return new AccountUnlockPreview { Token = Id(), MissingCount = selectedIds.Count, Summary = "Unlock " + selectedIds.Count + " missing selection(s)." };
            }

            public ContentKitResult Apply(AccountUnlockPreview preview)
            {
                // A new journal for each apply, over the test's live and unlock request folders.
                PairTransactionResult result = new AccountUnlockJournal(test.live, test.unlockRequests, () => { }, true, null).CommitAccountUnlock(staged, () => { }, () => { });
                return new ContentKitResult { Outcome = result.Outcome, Message = result.Message, Backup = result.Backup };
            }

            private ContentKitPreview Stage(string changed, int count, string action)
            {
                // Every content-kit check stages save2.hg under the kit request folder.
                staged = test.Plan(test.kitRequests, "save2.hg", changed);
                return new ContentKitPreview { Token = Id(), ItemCount = count, ActionLabel = action, Summary = "Checked: " + changed + "." };
            }
        }
    }
}
