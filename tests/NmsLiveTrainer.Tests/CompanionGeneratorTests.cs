/*
 * Exercises the companion generator and the save installer end to end. The tests open the
 * generator window, generate companions from presets, export them as .cmp and .pet files and
 * import those files back as presets, then add generated companions to saves written into a
 * per-test temporary folder. The constructor copies the save helper and a second set of files into
 * the app layout the installer searches, and points XDG_CONFIG_HOME at the temporary tree; Dispose
 * undoes both. Saves are written and read back through the helper's own command line (RunHelper),
 * so most assertions compare the pet entries the helper reports rather than raw bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static NmsLiveTrainer.Tests.FormControls;

namespace NmsLiveTrainer.Tests
{
    /// <summary>
    /// The installer reads the saves from ApplicationData, which these tests point at a temporary
    /// folder through XDG_CONFIG_HOME; the collection keeps them from running beside other tests
    /// that do the same.
    /// </summary>
    [Collection("Saves folder")]
    public class CompanionGeneratorTests : IDisposable
    {
        /// <summary>
        /// Two account folders that WriteSaves fills from matching fixture folders; the second
        /// one's save has no free companion slot, as the refusal test shows.
        /// </summary>
        private const string Account = "st_76561198000000001";
        private const string FullAccount = "st_76561198000000002";
        /// <summary>
        /// Unique per test instance, so repeated or overlapping runs do not share files; everything
        /// the test creates lives under it and Dispose deletes it recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "companion-" + Guid.NewGuid().ToString("N"));
        private readonly string app;
        private readonly string saves;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value, possibly
        /// null, from before the override below, and Dispose can put it back.
        /// </summary>
        private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly CompanionGenerator generator = new CompanionGenerator();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public CompanionGeneratorTests()
        {
            app = Path.Combine(root, "app");
            // The folder under the config home where the installer looks for saves, with one
            // subfolder per account.
            saves = Path.Combine(root, "config", "HelloGames", "NMS");
            Directory.CreateDirectory(Path.Combine(app, "save-helper"));
            // Each test gets its own copy of the built helper beside the app folder given to the
            // installer, so a test may add files to it, as the verification test does.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "save-helper")))
                File.Copy(file, Path.Combine(app, "save-helper", Path.GetFileName(file)));
            // The installer looks for NomNom at <app>/../NomNom-Repaired/app among other places.
            Directory.CreateDirectory(Path.Combine(root, "NomNom-Repaired", "app"));
            foreach (string file in Directory.GetFiles(StubFolder.Find("NomNom")))
                File.Copy(file, Path.Combine(root, "NomNom-Repaired", "app", Path.GetFileName(file)));
            // Set last, after all copying, so a constructor that throws while copying does not
            // leave the variable pointing at a half-built tree.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The window check and the export check use separate generations of the same preset and
        /// name.
        /// </summary>
        [Fact]
        public void GeneratorPreviewsACompanionAndExportsCmpAndPet()
        {
            using (CompanionGeneratorForm form = new CompanionGeneratorForm(generator))
            {
                // Shown so the controls are created and clicks are handled as they would be on
                // screen.
                form.Show();
                ComboBox presets = Find<ComboBox>(form, "GeneratorPreset");
                // The combo holds GeneratorPreset objects; the four built-in presets come first in
                // this order, which the import test relies on when it skips four.
                Assert.Equal(new[] { "Ember Prowler", "Tall Strider", "Moss Hopper", "Drift Jelly" }, presets.Items.Cast<GeneratorPreset>().Select(p => p.DisplayName));
                Find<TextBox>(form, "GeneratedCompanionName").Text = "Rex";
                // The preview renders the generated companion as JSON text, so the typed name
                // appears as a quoted Name property.
                Find<Button>(form, "GenerateCompanionPreview").PerformClick();
                Assert.Contains("\"Name\": \"Rex\"", Find<TextBox>(form, "GeneratorPreview").Text);
            }
            // Exported twice to paths that differ only in extension, and both results are read
            // back below as JSON.
            GeneratedCompanion rex = Generate("ember-prowler", "Rex");
            generator.Export(rex, Path.Combine(root, "rex.cmp"));
            generator.Export(rex, Path.Combine(root, "rex.pet"));

            // The .cmp file nests the pet entry under a Pet key, with AccessoryCustomisation as a
            // sibling at the top level.
            Dictionary<string, object> standard = Read(Path.Combine(root, "rex.cmp"));
            Dictionary<string, object> pet = (Dictionary<string, object>)standard["Pet"];
            Assert.Equal("Rex", pet["Name"]);
            Assert.Equal("^PROWLER", pet["CreatureID"]);
            Assert.Equal(true, pet["CustomBattleClasses"]);
            Assert.Equal("S", ((Dictionary<string, object>)pet["BattleClasses"])["Combat"]);
            // JavaScriptSerializer returns whole numbers as int, so the boxed 10 compares equal.
            Assert.Equal(10, ((Dictionary<string, object>)pet["BattleMutations"])["Health"]);
            // Compared as re-serialized JSON because the nested dictionaries would otherwise
            // compare by reference; both formats must carry identical accessory data at the top
            // level.
            Assert.Equal(json.Serialize(standard["AccessoryCustomisation"]), json.Serialize(Read(Path.Combine(root, "rex.pet"))["AccessoryCustomisation"]));
        }

        [Fact]
        public void ExportedFilesImportAsPresetsThatGenerate()
        {
            // One export in each format, so ImportPreset is exercised on both.
            generator.Export(Generate("tall-strider", "Stilts"), Path.Combine(root, "stilts.cmp"));
            generator.Export(Generate("moss-hopper", "Pip"), Path.Combine(root, "pip.pet"));

            GeneratorPreset stilts = generator.ImportPreset(Path.Combine(root, "stilts.cmp"));
            GeneratorPreset pip = generator.ImportPreset(Path.Combine(root, "pip.pet"));
            // An imported preset takes its display name from the exported companion's name and
            // keeps the source preset's species label.
            Assert.True(stilts.Imported);
            Assert.Equal("Stilts", stilts.DisplayName);
            Assert.Equal("Strider (long-legged)", stilts.Species);
            // Imported presets follow the four built-ins in import order when LoadPresets lists
            // them.
            Assert.Equal(new[] { stilts.Id, pip.Id }, generator.LoadPresets().Skip(4).Select(p => p.Id));

            // Generating from the imported id reproduces the exported creature id and seed under
            // the new name.
            GeneratedCompanion copy = Generate(pip.Id, "Pip Two");
            Assert.Equal("Pip Two", copy.PetData["Name"]);
            Assert.Equal("^HOPPER", copy.PetData["CreatureID"]);
            Assert.Equal("0x0F5E8A21C3D47B96", copy.PetData["CreatureSeed"]);
            // Accessories stay off PetData and travel on their own property; the export places
            // them beside the pet entry.
            Assert.False(copy.PetData.ContainsKey("AccessoryCustomisation"));
            Assert.NotNull(copy.AccessoryCustomisation);
        }

        [Fact]
        public void NamesMustBeNonEmptyAndFitThirtyOneUtf8Bytes()
        {
            // A name of only whitespace counts as empty.
            Assert.Equal("Enter a name for the companion.", Assert.Throws<InvalidOperationException>(() => Generate("ember-prowler", " ")).Message);
            // 16 characters fit the text box, but as 32 UTF-8 bytes they do not fit the game.
            Assert.StartsWith("The companion name is too long", Assert.Throws<InvalidOperationException>(() => Generate("ember-prowler", new string('é', 16))).Message);
            // 31 one-byte characters are accepted unchanged, which places the limit at exactly 31
            // bytes.
            Assert.Equal(new string('x', 31), Generate("ember-prowler", new string('x', 31)).Name);
        }

        [Fact]
        public void AddToGameAsksForTheCharacterBacksUpAndFillsTheNextFreeSlots()
        {
            // With two accounts FindLatestSave cannot pick one and asks, which ChooseCharacter
            // answers.
            WriteSaves(Account, FullAccount);
            string live = Path.Combine(saves, Account, "save2.hg");
            // Bytes and write time are captured first, to check that the backup holds the original
            // and that the live file keeps its timestamp.
            byte[] before = File.ReadAllBytes(live);
            DateTime written = File.GetLastWriteTimeUtc(live);
            CompanionSaveInstaller installer = new CompanionSaveInstaller(app);

            CompanionInstallResult first = installer.Add(ChooseCharacter(installer, "save2.hg"), Generate("ember-prowler", "Rex"));
            // CompanionSlot is one-based: slot 3 here is index 2 of the Pets array read below, and
            // slot 4 in the second add is index 3.
            Assert.Equal(3, first.CompanionSlot);
            // The backup folder holds the pre-change save byte for byte, with its mf_ metadata
            // file beside it.
            Assert.Equal(before, File.ReadAllBytes(Path.Combine(first.BackupDirectory, "save2.hg")));
            Assert.True(File.Exists(Path.Combine(first.BackupDirectory, "mf_save2.hg")));
            Assert.Equal(written, File.GetLastWriteTimeUtc(live));
            Assert.Equal("Rex", Pet(live, 2)["Name"]);

            // The second add re-reads the same character's save and takes the next free slot,
            // leaving the first companion in place.
            CompanionInstallResult second = installer.Add(ChooseCharacter(installer, "save2.hg"), Generate("moss-hopper", "Pip"));
            Assert.Equal(4, second.CompanionSlot);
            Assert.Equal("Rex", Pet(live, 2)["Name"]);
            Assert.Equal("Pip", Pet(live, 3)["Name"]);
            // The account's other save, save.hg, is checked too: its index 2 did not receive a
            // companion.
            Assert.Equal("^", Pet(Path.Combine(saves, Account, "save.hg"), 2)["CreatureID"]);
        }

        [Fact]
        public void ASaveWithoutAFreeSlotIsRefusedAndLeftUnchanged()
        {
            // Only the account whose save has no free slot is present.
            WriteSaves(FullAccount);
            string live = Path.Combine(saves, FullAccount, "save.hg");
            byte[] before = File.ReadAllBytes(live);

            // FindLatestSave itself throws before any target is chosen, and the live bytes stay as
            // they were.
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => new CompanionSaveInstaller(app).FindLatestSave());
            Assert.StartsWith("No supported Steam save with an empty companion slot", refused.Message);
            Assert.Equal(before, File.ReadAllBytes(live));
        }

        [Fact]
        public void AStagedPairThatDoesNotVerifyIsNotInstalled()
        {
            WriteSaves(Account);
            // An extra file with this content in the helper copy makes the helper's result
            // disagree with the prepared pair; the installer must detect that and refuse.
            File.WriteAllText(Path.Combine(app, "save-helper", "stand-in-fault.txt"), "wrong-staged-hash");
            string live = Path.Combine(saves, Account, "save2.hg");
            byte[] data = File.ReadAllBytes(live);
            byte[] metadata = File.ReadAllBytes(Path.Combine(saves, Account, "mf_save2.hg"));
            CompanionSaveInstaller installer = new CompanionSaveInstaller(app);

            // ThrowsAny because only the message is fixed here, not the exception type.
            Exception refused = Assert.ThrowsAny<Exception>(() => installer.Add(ChooseCharacter(installer, "save2.hg"), Generate("ember-prowler", "Rex")));
            Assert.Equal("The prepared companion pair does not match the verified helper result.", refused.Message);
            Assert.Equal(data, File.ReadAllBytes(live));
            Assert.Equal(metadata, File.ReadAllBytes(Path.Combine(saves, Account, "mf_save2.hg")));
            // Neither request file remains, so no pending install or save operation is left on
            // disk.
            Assert.False(File.Exists(Path.Combine(app, "save-add-requests", "pending-companion-install.json")));
            Assert.False(File.Exists(Path.Combine(app, "save-mutation", "pending-save-operation.json")));
        }

        private GeneratedCompanion Generate(string preset, string name)
        {
            // Scale is fixed at 1.5 for every companion these tests generate; only preset and name
            // vary.
            return generator.Generate(new GeneratorOptions { PresetId = preset, Name = name, Scale = 1.5 });
        }

        /// <summary>
        /// With several characters the installer asks which one; the choice is that character's
        /// newest save.
        /// </summary>
        private static CompanionSaveTarget ChooseCharacter(CompanionSaveInstaller installer, string dataFileName)
        {
            // FindLatestSave throws instead of returning when it needs a choice; the exception
            // carries the choices, matched here by data file name.
            CompanionSaveSelectionRequiredException ask = Assert.Throws<CompanionSaveSelectionRequiredException>(() => installer.FindLatestSave());
            return ask.Choices.Single(c => c.DataFileName == dataFileName);
        }

        private void WriteSaves(params string[] accounts)
        {
            // One helper run: the target saves folder, then each account's fixture folder in the
            // order given.
            RunHelper(new[] { "--write-saves", saves }.Concat(accounts.Select(a => StubFolder.Find("saves", a))).ToArray());
        }

        private Dictionary<string, object> Pet(string save, int slot)
        {
            // --read-save prints the decoded save as JSON on standard output; the pet is entry
            // slot, zero-based, of BaseContext.PlayerStateData.Pets.
            Dictionary<string, object> document = (Dictionary<string, object>)json.DeserializeObject(RunHelper("--read-save", save));
            Dictionary<string, object> player = (Dictionary<string, object>)((Dictionary<string, object>)document["BaseContext"])["PlayerStateData"];
            return (Dictionary<string, object>)((object[])player["Pets"])[slot];
        }

        /// <summary>
        /// The stand-in helper's own tooling writes and reads the stand-in saves.
        /// </summary>
        private string RunHelper(params string[] arguments)
        {
            string helper = Path.Combine(app, "save-helper", "calrafen.CompanionSaveHelper.dll");
            // Each argument is wrapped in double quotes so paths with spaces stay one argument.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + helper + "\" " + String.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A failing helper fails the test here instead of returning partial output.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private Dictionary<string, object> Read(string path)
        {
            // DeserializeObject yields nested Dictionary<string, object> and object[] values,
            // which the callers cast through.
            return (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(path));
        }
    }
}
