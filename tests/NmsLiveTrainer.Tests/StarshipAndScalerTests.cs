/*
 * Opens the starship editor and the placement scaler from TrainerForm and checks their effects on
 * byte maps mapped at fixed addresses. The editor lists two ships, refuses a name that is too
 * long, and writes name, class and one stat to every inventory of the selected ship. The scaler
 * applies a scale through its saved shortcut, restores it, keeps scale and shortcut across a
 * restart, refuses a preview whose original scale is not 1, and falls back to defaults when its
 * preferences file is broken. LockMembership on the main window is expected to dispose the open
 * child window.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using AccountUnlockTransactions;
using NmsLiveTrainer.Stubs;
using Xunit;
using static NmsLiveTrainer.Tests.FormControls;

namespace NmsLiveTrainer.Tests
{
    public class StarshipAndScalerTests : IDisposable
    {
        /// <summary>
        /// Memory maps place the module at ModuleBase. The pointer at each data RVA holds Data, and
        /// the records below are offsets from it.
        /// </summary>
        private const long ModuleBase = 0x140000000L, Data = 0x20000000L;
        /// <summary>
        /// Wrapper, Definition and Ghosts sit inside the mapped data block and make up the Solar
        /// preview's native records.
        /// </summary>
        private const long Wrapper = Data + 0x1000, Definition = Data + 0x2000, Ghosts = Data + 0x3000;
        /// <summary>
        /// The ghost handle is written both into the ghost array entry and into the preview record.
        /// </summary>
        private const uint Handle = 0x00080001;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "starship-scaler-" + Guid.NewGuid().ToString("N"));
        // The window keeps the scaler's preferences beside the executable, as the program does.
        private readonly string scalerSettings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "placement-scaler-settings.json");

        public StarshipAndScalerTests()
        {
            Directory.CreateDirectory(folder);
            // An audio settings file with Enabled false is placed in the test folder beside the
            // other settings.
            File.WriteAllText(Path.Combine(folder, "app-audio-settings.json"), "{\"SchemaVersion\":1,\"Enabled\":false}");
            // A file left by an earlier run is removed, so each test starts with default scaler
            // preferences.
            File.Delete(scalerSettings);
        }

        public void Dispose() { File.Delete(scalerSettings); Directory.Delete(folder, true); }

        [Fact]
        public void StarshipWindowListsTheShipsAndAppliesNameClassAndStat()
        {
            StandInGameMemory memory = StarshipMemory();
            using (TrainerEngine engine = NewEngine())
            using (TrainerForm form = Open(engine, delegate { return Starships(memory); }, null))
            {
                // The editor opens as a window owned by the main form, which is how the next line
                // finds it.
                Find<Button>(form, "StarshipEditor").PerformClick();
                Form editor = Assert.IsType<StarshipEditorForm>(form.OwnedForms.Single());
                Find<Button>(editor, "ReloadStarships").PerformClick();
                // Only slots 0 and 2 have a model path, so two ships are listed, numbered from 1.
                Assert.Equal(new[] { "1 · Ship 0", "3 · Ship 2" }, Find<ListBox>(editor, "StarshipList").Items.Cast<string>());
                // The ships carry only SHIP_DAMAGE and SHIP_SHIELD, and the SHIP_AGILE field stays
                // disabled.
                Assert.False(Find<NumericUpDown>(editor, "Stat.SHIP_AGILE").Enabled);
                // The engine refuses a name over 31 UTF-8 bytes; nothing is written.
                Find<TextBox>(editor, "StarshipName").Text = new string('é', 16);
                Find<Button>(editor, "ApplyStarship").PerformClick();
                Assert.Equal("Starship edit stopped: Ship names can contain at most 31 UTF-8 bytes.", Find<Label>(editor, "StarshipEditorStatus").Text);
                // The first seven bytes of slot 0's name still read "Ship 0" and its terminator.
                Assert.Equal("Ship 0\0", Encoding.UTF8.GetString(memory.Read(Data + StarshipEditorEngine.NamesOffset, 7)));
                Find<TextBox>(editor, "StarshipName").Text = "Nova";
                // Class index 3 is expected as the int 3 at +0x100 in every inventory of slot 0.
                Find<ComboBox>(editor, "StarshipClass").SelectedIndex = 3;
                Find<NumericUpDown>(editor, "Stat.SHIP_DAMAGE").Value = 250m;
                Find<Button>(editor, "ApplyStarship").PerformClick();
                Assert.StartsWith("Applied changes to 1 ships.", Find<Label>(editor, "StarshipEditorStatus").Text);
                Assert.Equal("Nova\0", Encoding.UTF8.GetString(memory.Read(Data + StarshipEditorEngine.NamesOffset, 5)));
                // All three inventories of slot 0, the first listed ship, get the class and a
                // damage value of 250 in the first stat entry.
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(3, BitConverter.ToInt32(memory.Read(Data + StarshipEditorEngine.InventoryOffsets[i] + 0x100, 4), 0));
                    Assert.Equal(250f, BitConverter.ToSingle(memory.Read(Data + StatsAt(0, i) + 0x10, 4), 0));
                }
                form.LockMembership("Membership was lost.");
                Assert.True(editor.IsDisposed);
            }
        }

        [Fact]
        public void ScalerAppliesFromItsSavedShortcutAndRestoresTheFreshSolarPreview()
        {
            // The pilot reads memory. session is the main window's own connection, built from the
            // member profile.
            StandInGameMemory memory = SolarMemory(1f), session = new StandInGameMemory();
            GameProfile member = MemberProgram.LoadProfile();
            // The main window's own game connection, which the scaler's host follows.
            session.Map(ModuleBase + member.SessionGuard.DataRva, BitConverter.GetBytes(Data));
            // The spawned flag and each binding's expected bytes are mapped so the session's
            // checks match.
            session.Map(Data + member.SessionGuard.SpawnedOffset, new byte[] { 1 });
            foreach (GameBinding binding in member.Bindings) session.Map(ModuleBase + binding.Rva, binding.Expected);
            using (TrainerEngine engine = NewEngine())
            using (TrainerForm form = Open(engine, null, delegate { return Pilot(memory); }))
            {
                engine.AttachTestSession(session, ModuleBase);
                Find<Button>(form, "PlacementScaler").PerformClick();
                Form scaler = Assert.IsType<PlacementScalerForm>(form.OwnedForms.Single());
                Find<TextBox>(scaler, "PlacementScalerShortcut").Text = "ctrl+1";
                Find<Button>(scaler, "SavePlacementScalerShortcut").PerformClick();
                // "ctrl+1" is saved and shown in normalized form as Ctrl+D1.
                Assert.Equal("Ctrl+D1", Find<TextBox>(scaler, "PlacementScalerShortcut").Text);
                Find<NumericUpDown>(scaler, "PlacementScale").Value = 2.5m;
                Find<CheckBox>(scaler, "EnableManualPlacementScaler").Checked = true;
                Find<Button>(scaler, "ConfirmFreshSolarPreview").PerformClick();
                // Focus goes to another button, and OnKeyDown, which is protected, is raised
                // through reflection. The shortcut still reaches the scaler while focus is
                // elsewhere.
                form.ActiveControl = Find<Button>(form, "Membership");
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { new KeyEventArgs(Keys.Control | Keys.D1) });
                // The scale float at ScaleRva now reads 2.5.
                Assert.Equal(2.5f, Scale(memory));
                Find<Button>(scaler, "RestorePlacementScale").PerformClick();
                // Restore writes back the original scale of 1.
                Assert.Equal(1f, Scale(memory));
                form.LockMembership("Membership was lost.");
                Assert.True(scaler.IsDisposed);
            }
        }

        [Fact]
        public void ScalerScaleAndShortcutSurviveARestartAndWithoutAPilotTheHostSaysSo()
        {
            using (TrainerEngine engine = NewEngine())
            using (TrainerForm form = Open(engine, null, null))
            {
                // Without a starship factory, the StarshipEditor button is hidden.
                Assert.False(Find<Button>(form, "StarshipEditor").Visible);
                Find<Button>(form, "PlacementScaler").PerformClick();
                Form scaler = form.OwnedForms.Single();
                Find<NumericUpDown>(scaler, "PlacementScale").Value = 3m;
                Find<TextBox>(scaler, "PlacementScalerShortcut").Text = "ctrl+alt+p";
                Find<Button>(scaler, "SavePlacementScalerShortcut").PerformClick();
                // The second engine and form below reread the settings file beside the executable.
                form.Close();
            }
            using (TrainerEngine engine = NewEngine())
            using (TrainerForm form = Open(engine, null, null))
            {
                Find<Button>(form, "PlacementScaler").PerformClick();
                Form scaler = form.OwnedForms.Single();
                Assert.Equal(3m, Find<NumericUpDown>(scaler, "PlacementScale").Value);
                // "ctrl+alt+p" comes back normalized as Ctrl+Alt+P.
                Assert.Equal("Ctrl+Alt+P", Find<TextBox>(scaler, "PlacementScalerShortcut").Text);
                Find<Button>(scaler, "ConfirmFreshSolarPreview").PerformClick();
                Assert.Equal("Connect to a loaded save for the experimental Solar preview pilot.", Find<Label>(scaler, "PlacementScalerStatus").Text);
                // Ctrl repeated twice is refused when saved.
                Find<TextBox>(scaler, "PlacementScalerShortcut").Text = "Ctrl+Ctrl+P";
                Find<Button>(scaler, "SavePlacementScalerShortcut").PerformClick();
                // The main window's one-second refresh leaves the refusal in place.
                typeof(TrainerForm).GetMethod("RefreshScaler", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                Assert.Equal("Use Ctrl, Alt, Shift or Win once, followed by one key.", Find<Label>(scaler, "PlacementScalerStatus").Text);
            }
        }

        [Fact]
        public void APreviewThatIsNotAFreshSolarPreviewIsNotScaled()
        {
            StandInGameMemory memory = SolarMemory(1.5f);
            // The host gets a pilot factory and keeps its preferences in the test folder.
            using (PlacementScalerSessionHost host = new PlacementScalerSessionHost(delegate { return Pilot(memory); }, new PlacementScalerJsonPreferencesStore(folder)))
            {
                host.Refresh(true, true);
                host.Controller.SetArmed(true);
                // The preview's original scale is 1.5 rather than 1, so confirmation is refused.
                Assert.Equal("Fresh Solar confirmation requires exact original scale 1. Select a new panel first.",
                    Assert.Throws<InvalidOperationException>(() => host.ConfirmFreshSolarPreview()).Message);
                // Without a confirmed preview, ApplyToPreview is refused and the scale stays at
                // 1.5.
                Assert.Throws<InvalidOperationException>(() => host.Controller.ApplyToPreview());
                Assert.Equal(1.5f, Scale(memory));
            }
        }

        [Fact]
        public void ABrokenPreferencesFileFallsBackToSessionSettingsAndKeepsThePilot()
        {
            string path = Path.Combine(folder, "placement-scaler-settings.json");
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(path, "{\"SchemaVersion\":1,\"Scale\":");
            StandInGameMemory memory = SolarMemory(1f);
            using (PlacementScalerSessionHost host = new PlacementScalerSessionHost(delegate { return Pilot(memory); }, new PlacementScalerJsonPreferencesStore(folder)))
            {
                host.Refresh(true, true);
                // The pilot still connects despite the broken preferences.
                Assert.True(host.HasClient);
                // The scale falls back to 1 for the session.
                Assert.Equal(1m, host.Controller.Preferences.Scale);
                Assert.StartsWith("Placement preferences need repair: ",
                    Assert.Throws<InvalidOperationException>(() => host.Controller.SetScale(2m)).Message);
                Assert.Equal("{\"SchemaVersion\":1,\"Scale\":", File.ReadAllText(path));
            }
        }

        /// <summary>
        /// One stat array per slot and inventory, 48 bytes apart from 0x200000. Each array holds
        /// two 24-byte entries. For example, slot 2 inventory 1 gives 0x200000 + 7 * 48 = 0x200150.
        /// </summary>
        private static int StatsAt(int slot, int inventory) { return 0x200000 + (slot * 3 + inventory) * 48; }

        // Ships in slots 0 and 2, each with SHIP_DAMAGE 100 and SHIP_SHIELD 50 in all three inventories.
        private static StandInGameMemory StarshipMemory()
        {
            // The data block runs up to SpawnedOffset, and the flag there is set to 1.
            byte[] data = new byte[StarshipEditorEngine.SpawnedOffset + 1];
            data[StarshipEditorEngine.SpawnedOffset] = 1;
            foreach (int slot in new[] { 0, 2 })
            {
                // The resource record's model path: address, then length.
                int resource = StarshipEditorEngine.ResourceOffset + slot * StarshipEditorEngine.ResourceStride, model = 0x300000 + slot * 0x40;
                Encoding.ASCII.GetBytes("MODELS/SHIP.SCENE.MBIN").CopyTo(data, model);
                // The length 22 is the byte count of "MODELS/SHIP.SCENE.MBIN".
                BitConverter.GetBytes(Data + model).CopyTo(data, resource + 0x10); BitConverter.GetBytes(22).CopyTo(data, resource + 0x18);
                Encoding.UTF8.GetBytes("Ship " + slot).CopyTo(data, StarshipEditorEngine.NamesOffset + slot * StarshipEditorEngine.NameLength);
                for (int i = 0; i < 3; i++)
                {
                    int inventory = StarshipEditorEngine.InventoryOffsets[i] + slot * StarshipEditorEngine.InventoryStride, stats = StatsAt(slot, i);
                    // Base-stat vector: size 2, count 2, then the entries' address.
                    BitConverter.GetBytes(2L | 2L << 32).CopyTo(data, inventory + 0xD0);
                    BitConverter.GetBytes(Data + stats).CopyTo(data, inventory + 0xD8);
                    // Each stat entry has its name at +0 and its float value at +0x10, and the
                    // second entry starts 24 bytes in.
                    Encoding.ASCII.GetBytes("SHIP_DAMAGE").CopyTo(data, stats); BitConverter.GetBytes(100f).CopyTo(data, stats + 0x10);
                    Encoding.ASCII.GetBytes("SHIP_SHIELD").CopyTo(data, stats + 24); BitConverter.GetBytes(50f).CopyTo(data, stats + 24 + 0x10);
                }
            }
            StandInGameMemory memory = new StandInGameMemory();
            // The data RVA holds the pointer to Data, and the whole block is mapped there.
            memory.Map(ModuleBase + StarshipEditorEngine.DataRva, BitConverter.GetBytes(Data));
            memory.Map(Data, data);
            return memory;
        }

        private StarshipEditorEngine Starships(StandInGameMemory memory)
        {
            // A profile with no bindings is enough for the editor engine, and backups go to the
            // test folder.
            StarshipEditorEngine engine = new StarshipEditorEngine(GameProfile.Parse("{\"Version\":\"180836\",\"Sha256\":\"13D5060D4EFB9D2A6A6B1B349BC4257231056CC2A055DF4BB15D816262CC3499\",\"PartialCompatibility\":false,\"Bindings\":[]}"),
                Path.Combine(folder, "starship-backups"));
            engine.AttachSession(memory, ModuleBase);
            return engine;
        }

        // A NEW Solar Panel preview whose ghost is the only element of the native ghost array.
        private static StandInGameMemory SolarMemory(float scale)
        {
            byte[] data = new byte[PatchTable.SpawnedOffset + 1], record = new byte[1424];
            data[PatchTable.SpawnedOffset] = 1;
            // The wrapper points to the definition, which carries the Solar id at +456.
            BitConverter.GetBytes(Definition).CopyTo(data, Wrapper - Data);
            Encoding.ASCII.GetBytes("U_SOLAR_S").CopyTo(data, Definition - Data + 456);
            // The ghost array entry holds the wrapper pointer and the handle.
            BitConverter.GetBytes(Wrapper).CopyTo(data, Ghosts - Data + 80); BitConverter.GetBytes(Handle).CopyTo(data, Ghosts - Data + 288);
            // Mode 2 (NEW), the Solar id, its wrapper, the ghost handle, the scale and the local owner -1.
            BitConverter.GetBytes(2).CopyTo(record, 128); Encoding.ASCII.GetBytes("U_SOLAR_S").CopyTo(record, 144);
            BitConverter.GetBytes(Wrapper).CopyTo(record, 168); BitConverter.GetBytes(Handle).CopyTo(record, 224);
            BitConverter.GetBytes(scale).CopyTo(record, 432); BitConverter.GetBytes(-1).CopyTo(record, 0x440);
            StandInGameMemory memory = new StandInGameMemory();
            memory.Map(ModuleBase + PatchTable.DataRva, BitConverter.GetBytes(Data));
            memory.Map(Data, data);
            // The preview record built above is mapped at InstanceRva.
            memory.Map(ModuleBase + PatchTable.InstanceRva, record);
            // Manager data: a count of 1 followed by the pointer to the ghost array.
            memory.Map(ModuleBase + PatchTable.ManagerRva + 484, BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(Ghosts)).ToArray());
            // Each guard's expected bytes are mapped at its RVA, so the client's guard checks
            // match.
            foreach (PatchTable.PatchRecord guard in PatchTable.Guards) memory.Map(ModuleBase + guard.Rva, guard.Bytes);
            return memory;
        }

        private static IPlacementScalerPilotClient Pilot(StandInGameMemory memory)
        {
            PlacementScalerNativeClient client = new PlacementScalerNativeClient(true);
            // ConnectSynthetic joins the client to the memory map with the same module base and
            // data address used above.
            client.ConnectSynthetic(memory, ModuleBase, Data, "stand-in");
            return client;
        }

        /// <summary>
        /// Reads the current preview scale as a float at ScaleRva.
        /// </summary>
        private static float Scale(StandInGameMemory memory) { return BitConverter.ToSingle(memory.Read(ModuleBase + PatchTable.ScaleRva, 4), 0); }

        private TrainerEngine NewEngine() { return new TrainerEngine(MemberProgram.LoadProfile(), Path.Combine(folder, "trainer.log"), p => { }); }

        private TrainerForm Open(TrainerEngine engine, Func<IStarshipEditorEngine> starships, Func<IPlacementScalerPilotClient> pilot)
        {
            // Trainer settings go to the test folder, and the form is shown before the tests act
            // on it.
            TrainerForm form = new TrainerForm(engine, null, starships, pilot, Path.Combine(folder, "trainer-settings.json"));
            form.Show();
            return form;
        }
    }
}
