/*
 * Tests base theming over a temporary save folder and a Steam registry file that the constructor
 * writes, with the ThemeHelper below in place of the copied-save helper. A test runs the
 * controller, or the service directly, through inspect, preview and apply, then checks the save
 * files, the receipt, the status text and the save gate. The service and the assertions share one
 * gate and one helper, so a test can see the gate's state and what the helper was handed. The
 * closedCheck delegate that NewService takes lets a test watch the gate or break in during an
 * install. The last test uses the real factory and main window with no game connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AccountUnlockTransactions;
using PrefabPlacement;
using Xunit;

namespace NmsLiveTrainer.Tests
{
    /// <summary>
    /// The theme helper and the game files are pinned, so the service is built through its
    /// constructor with the helper's receipts given by ThemeHelper below, over a save folder and a
    /// Steam configuration written here.
    /// </summary>
    public class BaseThemeTests : IDisposable
    {
        /// <summary>
        /// Base write time: WritePair adds a per-file minute offset to it, and the apply test
        /// expects the installed data file to keep its original time of Stamp plus one minute.
        /// </summary>
        private static readonly DateTime Stamp = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A fresh GUID per instance, and xUnit builds one instance per test, so each test gets its
        /// own tree, which Dispose deletes recursively.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "base-theme-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string saves;
        private readonly string active;
        private readonly string steamRegistry;
        private readonly ThemeHelper helper = new ThemeHelper();
        private readonly SaveGate gate;

        public BaseThemeTests()
        {
            saves = Path.Combine(temp, "saves");
            // The folder's st_ suffix is the SteamID64 that the registry file below names as
            // active, so saves written here pass the identity check; the other-account test writes
            // under a different ID.
            active = Path.Combine(saves, "st_76561198000000001");
            steamRegistry = Path.Combine(temp, "registry.vdf");
            Directory.CreateDirectory(saves);
            // Steam's ActiveUser is the 32-bit account id: 76561197960265728 + 39734273 is the
            // SteamID64 76561198000000001.
            File.WriteAllText(steamRegistry, "\"Registry\"\n{\n\t\"HKCU\"\n\t{\n\t\t\"Software\"\n\t\t{\n\t\t\t\"Valve\"\n\t\t\t{\n\t\t\t\t\"Steam\"\n\t\t\t\t{\n\t\t\t\t\t\"ActiveProcess\"\n\t\t\t\t\t{\n\t\t\t\t\t\t\"pid\"\t\t\"4242\"\n\t\t\t\t\t\t\"ActiveUser\"\t\t\"39734273\"\n\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n");
            File.WriteAllText(Path.Combine(temp, "app-audio-settings.json"), "{\"SchemaVersion\":1,\"Enabled\":false}");
            // The same gate object goes to the service in NewService, so tests can read
            // HeldOrRecoveryRequired during and after an operation, or hold it themselves through
            // SaveOperations.
            gate = SaveGateRegistry.GetGate(temp);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        [Fact]
        public void InspectListsTheCharactersOfTheSaveFolder()
        {
            WritePair(active, "save.hg", 1);
            WritePair(active, "save2.hg", 2);
            WritePair(active, "save3.hg", 3);
            // ThemeHelper.Prepare maps save.hg and save2.hg to slot 1 and save3.hg to (3 + 1) / 2
            // = 2, so three files give exactly two characters.
            BaseThemeController controller = new BaseThemeController(NewService(null));

            controller.Inspect();

            Assert.Equal(new[] { 1, 2 }, controller.Characters.Select(c => c.SaveSlot).OrderBy(s => s).ToArray());
            Assert.All(controller.Characters, c => Assert.True(c.SupportedLatestVersion && c.AccountLabel == "Active Steam account"));
            // Two characters means none is chosen on its own, so no preview is read.
            Assert.Null(controller.Counts);
        }

        [Fact]
        public void PreviewGivesTheCountsForTheActiveSteamAccount()
        {
            WritePair(active, "save2.hg", 1);
            BaseThemeController controller = new BaseThemeController(NewService(null));

            // With one character, Inspect selects it and reads its preview.
            controller.Inspect();

            BaseThemePreview counts = controller.Counts;
            // These are ThemeHelper's fixed values passed straight through; note that SkippedBases
            // comes before SkippedParts in this order.
            Assert.Equal(new[] { 3, 2, 40, 12, 1, 1 }, new[] { counts.OwnedBases, counts.AffectedBases, counts.EligibleParts, counts.PartsNeedingChange, counts.SkippedBases, counts.SkippedParts });
            Assert.True(controller.CanApply);
            // The identity given to PrepareWithIdentity comes from the ActiveUser in the registry
            // file, turned into a SteamID64.
            Assert.Equal("76561198000000001", helper.Author.Uid);
            Assert.Equal("ST", helper.Author.PlatformToken);
        }

        [Fact]
        public void ApplyInstallsTheStagedPairUnderTheSaveGateAndLeavesAReceipt()
        {
            WritePair(active, "save2.hg", 1);
            bool gateHeld = false;
            BaseThemeController controller = new BaseThemeController(NewService(() => gateHeld |= gate.HeldOrRecoveryRequired));
            controller.Inspect();

            controller.Apply();

            Assert.Equal("themed data", File.ReadAllText(Path.Combine(active, "save2.hg")));
            Assert.Equal("themed metadata", File.ReadAllText(Path.Combine(active, "mf_save2.hg")));
            Assert.Equal(Stamp.AddMinutes(1), File.GetLastWriteTimeUtc(Path.Combine(active, "save2.hg")));
            Assert.Contains("\"applied-verified\"", Receipt(controller));
            // The counts in the status are AffectedBases (2) and PartsNeedingChange (12), not
            // OwnedBases (3).
            Assert.StartsWith("Theme saved for 2 owned bases / 12 parts.", controller.Status);
            Assert.True(gateHeld);
            Assert.False(gate.HeldOrRecoveryRequired);
            Assert.False(controller.RecoveryRequired);
        }

        [Fact]
        public void IdentityCheckRefusesASaveFolderOfAnotherAccount()
        {
            // The only save is under account ...002 while Steam names ...001, so the folder exists
            // but belongs to another account.
            WritePair(Path.Combine(saves, "st_76561198000000002"), "save2.hg", 1);
            BaseThemeController controller = new BaseThemeController(NewService(null));

            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => controller.Inspect());

            Assert.Contains("different Steam account", refused.Message);
            Assert.Equal("Other Steam account", controller.Characters.Single().AccountLabel);
            Assert.Null(controller.Counts);
            // A null Author shows PrepareWithIdentity was never reached, so the refusal comes
            // before any identity-bound preview.
            Assert.Null(helper.Author);
        }

        [Fact]
        public void ApplyIsRefusedWhileAnotherSaveOperationHoldsTheGate()
        {
            WritePair(active, "save2.hg", 1);
            BaseThemeService service = NewService(null);
            BaseThemeDiscovery discovery = service.InspectCharacters();
            BaseThemePreview preview = service.Preview(discovery.Token, discovery.Characters[0].Token, "blackstar-legion");
            // Apply is called on the service directly, so the request carries every token the
            // preview and discovery issued.
            BaseThemeRequest request = new BaseThemeRequest { RequestId = Guid.NewGuid().ToString("N"), PreviewToken = preview.Token, DiscoveryToken = discovery.Token, CharacterToken = preview.CharacterToken, LatestVersionToken = preview.LatestVersionToken, Palette = "blackstar-legion" };

            // RunGated holds the gate for the content-kit operation while its body runs, so the
            // service's Apply meets a held gate; the IOException caught in the body is what comes
            // back as refused.
            IOException refused = SaveOperations.RunGated(gate, "content-kit", Guid.NewGuid().ToString("N"), () => { }, () => Assert.Throws<IOException>(() => service.Apply(request)), r => { }, () => { });

            Assert.Contains("Another save operation is active", refused.Message);
            Assert.Equal("save2.hg original", File.ReadAllText(Path.Combine(active, "save2.hg")));
            // Staged stays null because ApplyWithIdentity was never called, so the refusal happens
            // before anything is staged.
            Assert.Null(helper.Staged);
        }

        [Fact]
        public void AFailingInstallStageRestoresTheOriginalPair()
        {
            WritePair(active, "save2.hg", 1);
            string metadata = Path.Combine(active, "mf_save2.hg");
            bool started = false;
            // The game is reported started once, right after the metadata file was replaced.
            BaseThemeController controller = new BaseThemeController(NewService(delegate
            {
                // The started flag keeps later calls quiet, so the restore that follows the single
                // failure can run to the end.
                if (!started && File.ReadAllText(metadata) == "themed metadata")
                {
                    started = true;
                    throw new InvalidOperationException("No Man's Sky was started.");
                }
            }));
            controller.Inspect();

            // Apply does not throw here; the failure shows up only in the file contents, the
            // receipt and the status checked below.
            controller.Apply();

            Assert.True(started);
            Assert.Equal("save2.hg original", File.ReadAllText(Path.Combine(active, "save2.hg")));
            Assert.Equal("mf_save2.hg original", File.ReadAllText(metadata));
            Assert.Contains("\"original-pair-restored\"", Receipt(controller));
            Assert.Contains("Original save pair restored", controller.Status);
            Assert.False(controller.RecoveryRequired);
            Assert.False(gate.HeldOrRecoveryRequired);
        }

        [Fact]
        public void MainWindowOpensThemeMyBasesWithTheFactoryStatusAndCheckIsRefused()
        {
            // The entry passes the executable folder and the engine's game path, empty while
            // no game is connected.
            string status = ThemeServiceFactory.CreateService(AppDomain.CurrentDomain.BaseDirectory, "").AvailabilityStatus;
            // With an empty game path the factory's status text says the feature is not available;
            // this same text must appear in the window and as the Inspect error.
            Assert.StartsWith("Theme my bases", status);
            using (TrainerEngine engine = new TrainerEngine(MemberProgram.LoadProfile(), Path.Combine(temp, "trainer.log"), p => { }))
            using (TrainerForm form = new TrainerForm(engine, null, null, null, Path.Combine(temp, "trainer-settings.json")))
            {
                form.Show();
                ((Button)form.Controls.Find("ThemeMyBases", true).Single()).PerformClick();

                BaseThemeForm window = Assert.IsType<BaseThemeForm>(form.OwnedForms.Single());
                Assert.Equal(status, window.Controls.Find("BaseThemeStatus", true).Single().Text);
                // While the service is unavailable, the Check button stays disabled.
                Assert.False(window.Controls.Find("CheckBaseThemePreview", true).Single().Enabled);
            }
            BaseThemeController controller = new BaseThemeController(ThemeServiceFactory.CreateService(AppDomain.CurrentDomain.BaseDirectory, ""));
            Assert.Equal(status, Assert.Throws<InvalidOperationException>(() => controller.Inspect()).Message);
        }

        private BaseThemeService NewService(Action closedCheck)
        {
            // The requests folder lies under temp, so Dispose removes it; a null closedCheck
            // becomes a no-op, and the identity store reads only the registry file written in the
            // constructor.
            return new BaseThemeService(saves, Path.Combine(temp, "base-theme-helper", "requests"), closedCheck ?? delegate { },
                new SteamConfigurationIdentityStore(steamRegistry), helper, gate);
        }

        /// <summary>
        /// Stamps on whole seconds, because Mono restores write times to the microsecond only.
        /// </summary>
        private static void WritePair(string account, string name, int minute)
        {
            Directory.CreateDirectory(account);
            foreach (string file in new[] { name, "mf_" + name })
            {
                // Each file holds its own name plus " original", so assertions can tell the data
                // and metadata files apart and spot any write.
                File.WriteAllText(Path.Combine(account, file), file + " original");
                File.SetLastWriteTimeUtc(Path.Combine(account, file), Stamp.AddMinutes(minute));
            }
        }

        private static string Receipt(BaseThemeController controller)
        {
            // The outcome receipt is read from the folder that holds the backup the controller
            // reports.
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(controller.BackupReference), "outcome.json"));
        }

        /// <summary>
        /// The receipts of the copied-save helper: slot 1 for save.hg and save2.hg, slot 2 for
        /// save3.hg and save4.hg, fixed counts, and a staged pair of new bytes.
        /// </summary>
        private sealed class ThemeHelper : IThemeApplyService
        {
            /// <summary>
            /// Set by PrepareWithIdentity only, so null shows no identity-bound preview was made.
            /// </summary>
            internal SteamThemeIdentity Author;
            /// <summary>
            /// Set by ApplyWithIdentity only, so null shows nothing was staged.
            /// </summary>
            internal string Staged;

            public bool Available
            {
                get { return true; }
            }

            public SaveInspection Prepare(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata)
            {
                // save.hg has no number to parse, hence the special case; for save4.hg,
                // Substring(4, 8 - 7) is "4", so the slot is (4 + 1) / 2 = 2.
                int slot = dataName == "save.hg" ? 1 : (Int32.Parse(dataName.Substring(4, dataName.Length - 7)) + 1) / 2;
                return new SaveInspection { SaveSlot = slot, SaveName = "Explorer", SaveKind = "Manual", ContextName = "Main", Compatible = true };
            }

            public ColorOnlyPlan PrepareWithIdentity(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author)
            {
                Author = author;
                // Every verification flag is true and the counts are fixed, so the tests depend
                // only on the service's handling of a plan that passed.
                return new ColorOnlyPlan { PlanHash = new string('a', 64), ExactPlan = new Dictionary<string, object>(), OwnedBases = 3, AffectedBases = 2, EligibleParts = 40, PartsNeedingChange = 12, SkippedParts = 1, SkippedBases = 1, OwnedColorOnlyPlanVerified = true, SourceSnapshotUnchanged = true };
            }

            public StagedPairReceipt ApplyWithIdentity(string requestsDirectory, string directory, string dataName, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author, ColorOnlyPlan preview)
            {
                // Staging goes inside the request folder the service passes; the hashes below are
                // taken from the bytes just written, so they match what the service checks when it
                // installs the pair.
                Staged = Path.Combine(requestsDirectory, "staged");
                Directory.CreateDirectory(Staged);
                File.WriteAllText(Path.Combine(Staged, dataName), "themed data");
                File.WriteAllText(Path.Combine(Staged, "mf_" + dataName), "themed metadata");
                return new StagedPairReceipt
                {
                    Directory = Staged, PlanHash = preview.PlanHash,
                    DataHash = FileSnapshotReader.Sha256(File.ReadAllBytes(Path.Combine(Staged, dataName))),
                    MetadataHash = FileSnapshotReader.Sha256(File.ReadAllBytes(Path.Combine(Staged, "mf_" + dataName))),
                    WholeRootRoundtripPassed = true, UntouchedUtf8BytesPreserved = true, FormatAndVersionPreserved = true,
                    MetadataLengthPreserved = true, SourceSnapshotUnchanged = true, VerifiedExactChanges = true
                };
            }
        }
    }
}
