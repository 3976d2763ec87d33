/*
 * Drives TrainerForm windows over TrainerEngine instances whose member check never fails.
 * Settings, sounds and logs live in a per-test temp folder. The tests cover saving the value,
 * intent and hotkey and reloading them in a new window and engine, falling back when the settings
 * file is truncated, locking through LockMembership, and opening the companion editor only for
 * members. Controls are found by their names through FormControls.Find, and the only state carried
 * between two windows in one test is the settings file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NmsLiveTrainer.Stubs;
using Xunit;
using static NmsLiveTrainer.Tests.FormControls;

namespace NmsLiveTrainer.Tests
{
    public class TrainerFormTests : IDisposable
    {
        private const long ModuleBase = 0x140000000L;
        /// <summary>
        /// Data here differs from the engine tests; it is used only by this file's memory layouts.
        /// </summary>
        private const long Data = 0x20000000L;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "trainer-form-" + Guid.NewGuid().ToString("N"));
        private readonly GameProfile profile = MemberProgram.LoadProfile();

        public TrainerFormTests()
        {
            // The settings file for each test must live in a folder that exists before the window
            // reads or writes it.
            Directory.CreateDirectory(folder);
            // The window's sounds stay off during tests.
            File.WriteAllText(Path.Combine(folder, "app-audio-settings.json"), "{\"SchemaVersion\":1,\"Enabled\":false}");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ValueHotkeyAndIntentSurviveReopeningAndTheHotkeyToggles()
        {
            using (TrainerEngine engine = NewEngine())
            using (TrainerForm form = Open(engine, null))
            {
                // Index 1 picks the preset that shows as 9999 once the window is reopened.
                Find<ComboBox>(form, "Feature.placeholder-value.Preset").SelectedIndex = 1;
                Find<CheckBox>(form, "Feature.placeholder-toggle.Enabled").Checked = true;
                // Leading spaces, lower case and spaced plus signs are stored as the normalised
                // Ctrl+F1 shown after reopening.
                Find<TextBox>(form, "Feature.placeholder-toggle.Hotkey").Text = " ctrl + f1";
                Find<Button>(form, "Feature.placeholder-toggle.SetHotkey").PerformClick();
                // Closing the window ends the first engine and window pair, so the second pair can
                // only learn these choices from the settings file.
                form.Close();
            }
            using (TrainerEngine engine = NewEngine())
            using (TrainerForm form = Open(engine, null))
            {
                TrainerFeature toggle = engine.Features.Single(f => f.Id == "placeholder-toggle");
                Assert.Equal(9999m, engine.Features.Single(f => f.Id == "placeholder-value").Value);
                Assert.Equal(9999m, Find<NumericUpDown>(form, "Feature.placeholder-value.Value").Value);
                Assert.True(toggle.Enabled);
                Assert.Equal("Ctrl+F1", Find<TextBox>(form, "Feature.placeholder-toggle.Hotkey").Text);

                // The active control is a button, not an editable box, when the key arrives.
                form.ActiveControl = Find<Button>(form, "Membership");
                // OnKeyDown is protected, so it is called through reflection to deliver Ctrl+F1 to
                // the form as a real key press would.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { new KeyEventArgs(Keys.Control | Keys.F1) });
                Assert.False(toggle.Enabled);
                // The hotkey flip is saved straight away, keeping the hotkey next to the new
                // Enabled false.
                Assert.Contains("\"placeholder-toggle\":{\"Enabled\":false,\"Hotkey\":\"Ctrl+F1\"}",
                    File.ReadAllText(Path.Combine(folder, "trainer-settings.json")));
            }
        }

        [Fact]
        public void UnreadableSettingsAreReportedAndIgnored()
        {
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(Path.Combine(folder, "trainer-settings.json"), "{\"SchemaVersion\":1,\"Features\":[");
            using (TrainerEngine engine = NewEngine())
            using (TrainerForm form = Open(engine, null))
            {
                Label status = Find<Label>(form, "Status");
                Assert.StartsWith("The trainer settings could not be read", status.Text);
                Assert.Equal(TrainerForm.ErrorColor, status.ForeColor);
                // The ignored file leaves the profile's value of 100 in place.
                Assert.Equal(100m, engine.Features.Single(f => f.Id == "placeholder-value").Value);
            }
        }

        [Fact]
        public void LockRestoresTheGameAndLeavesOnlyMembershipUsable()
        {
            StandInGameMemory memory = new StandInGameMemory();
            // The pointer, spawned flag and an eight-byte zero block at Data+0x1000 give the
            // engine a loaded save, and the bindings' Expected bytes give unpatched code.
            memory.Map(ModuleBase + profile.SessionGuard.DataRva, BitConverter.GetBytes(Data));
            memory.Map(Data + profile.SessionGuard.SpawnedOffset, new byte[] { 1 });
            memory.Map(Data + 0x1000, new byte[8]);
            foreach (GameBinding binding in profile.Bindings) memory.Map(ModuleBase + binding.Rva, binding.Expected);
            using (TrainerEngine engine = NewEngine())
            {
                engine.AttachTestSession(memory, ModuleBase);
                using (TrainerForm form = Open(engine, null))
                {
                    CheckBox toggle = Find<CheckBox>(form, "Feature.placeholder-toggle.Enabled");
                    toggle.Checked = true;
                    // Checking the box writes the toggle's EB 05 patch at its Rva.
                    Assert.Equal(new byte[] { 0xEB, 0x05 }, memory.Read(ModuleBase + 0x1000, 2));

                    // Locking puts the Expected 74 05 back, and only the Membership button stays
                    // usable.
                    form.LockMembership("Membership was lost.");
                    Assert.Equal(new byte[] { 0x74, 0x05 }, memory.Read(ModuleBase + 0x1000, 2));
                    Assert.False(toggle.Enabled);
                    Assert.False(Find<NumericUpDown>(form, "Feature.placeholder-value.Value").Enabled);
                    Assert.False(Find<Button>(form, "Connect").Enabled);
                    Assert.True(Find<Button>(form, "Membership").Enabled);
                    Assert.Equal("Membership was lost.", Find<Label>(form, "Status").Text);
                }
            }
        }

        [Fact]
        public void CompanionEditorOpensOnlyForMembersReadsTheCompanionsAndClosesOnLock()
        {
            StandInGameMemory memory = new StandInGameMemory();
            memory.Map(ModuleBase + CompanionEditorEngine.DataRva, BitConverter.GetBytes(Data));
            memory.Map(Data + CompanionEditorEngine.SpawnedOffset, new byte[] { 1 });
            memory.Map(ModuleBase + CompanionEditorEngine.MutationCapRva, BitConverter.GetBytes(10));
            // The buffer holds 30 pet slots with names placed inside it; the list check below
            // expects exactly one entry.
            byte[] pets = new byte[30 * CompanionEditorEngine.PetStride];
            System.Text.Encoding.UTF8.GetBytes("Rex").CopyTo(pets, 0x1D00);
            System.Text.Encoding.UTF8.GetBytes("Quad").CopyTo(pets, 0x2310);
            memory.Map(Data + CompanionEditorEngine.PetArrayOffset, pets);
            using (TrainerEngine engine = NewEngine())
            using (TrainerForm form = Open(engine, delegate
            {
                CompanionEditorEngine editor = new CompanionEditorEngine(profile, Path.Combine(folder, "companion-backups"), p => { });
                editor.AttachTestSession(memory, ModuleBase);
                return editor;
            }))
            {
                Button entry = Find<Button>(form, "CompanionEditor");
                // The entry stays disabled until companion membership is enabled.
                Assert.False(entry.Enabled);
                form.EnableCompanionMembership();
                entry.PerformClick();
                // The editor opens as a window owned by the form, which lets LockMembership find
                // it later.
                Form editorForm = Assert.IsType<CompanionEditorForm>(form.OwnedForms.Single());
                Find<Button>(editorForm, "ReloadCompanions").PerformClick();
                Assert.Equal("1 · Rex", Find<ListBox>(editorForm, "CompanionList").Items.Cast<object>().Single().ToString());

                form.LockMembership("Membership was lost.");
                // The lock disposes the open editor and disables its entry again.
                Assert.True(editorForm.IsDisposed);
                Assert.False(entry.Enabled);
            }
        }

        private TrainerEngine NewEngine()
        {
            return new TrainerEngine(profile, Path.Combine(folder, "trainer.log"), p => { });
        }

        private TrainerForm Open(TrainerEngine engine, Func<ICompanionEditorEngine> companions)
        {
            // The two null arguments leave those parts of the window unused in these tests.
            TrainerForm form = new TrainerForm(engine, companions, null, null, Path.Combine(folder, "trainer-settings.json"));
            // Show creates the window's controls so that clicks, focus and key events behave as
            // they do at run time.
            form.Show();
            return form;
        }
    }
}
