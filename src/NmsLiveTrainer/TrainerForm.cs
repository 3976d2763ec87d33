/*
 * Builds the trainer's main window: a connection row, a row of buttons that open member tool
 * windows, a grid with one row per engine feature, and a status line. Control changes go through
 * Change or Run, which call the engine and report caught errors in the status line. A successful
 * change saves all features to a JSON settings file, and the controls are then rewritten from the
 * engine. A one-second timer refreshes texts, enabled states and the placement scaler, while the
 * locked flag and the travel checks switch off write controls. Open tool windows are tracked in
 * one list so they can be closed together on lock or exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NmsLiveTrainer.TravelCandidate;

namespace NmsLiveTrainer
{
    /// <summary>
    /// The main window: the trainer's features and the entries to the member tools. The engine's
    /// Features are the source of truth; the controls only show them and pass changes on.
    /// </summary>
    internal sealed class TrainerForm : Form
    {
        /// <summary>
        /// Shared palette; Canvas doubles as the text color on accent buttons, and Accent marks
        /// headings and the connected state.
        /// </summary>
        public static readonly Color Canvas = Color.FromArgb(15, 19, 29);
        public static readonly Color Surface = Color.FromArgb(24, 30, 43);
        public static readonly Color Border = Color.FromArgb(47, 58, 76);
        public static readonly Color PrimaryText = Color.FromArgb(233, 239, 249);
        public static readonly Color MutedText = Color.FromArgb(170, 184, 205);
        public static readonly Color Accent = Color.FromArgb(100, 217, 199);
        public static readonly Color ErrorColor = Color.FromArgb(255, 151, 151);
        /// <summary>
        /// Fixed modifier order that Canonical sorts both pressed and saved hotkeys into before
        /// they are compared.
        /// </summary>
        private static readonly string[] ModifierOrder = { "Ctrl", "Alt", "Shift", "Win" };

        private readonly TrainerEngine engine;
        private readonly Func<ICompanionEditorEngine> companionEditorFactory;
        private readonly Func<IStarshipEditorEngine> starshipEditorFactory;
        private readonly Func<IPlacementScalerPilotClient> placementPilotFactory;
        private readonly string settingsPath;
        private readonly BrandingAudio audio;
        /// <summary>
        /// One entry per feature in grid order; RefreshState, OnHotkey and the hotkey loading walk
        /// this list.
        /// </summary>
        private readonly List<FeatureRow> rows = new List<FeatureRow>();
        /// <summary>
        /// Tool windows currently open; each removes itself on FormClosed, and CloseTools,
        /// PlacementWritesAllowed and the travel checks read it.
        /// </summary>
        private readonly List<Form> tools = new List<Form>();
        private readonly ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Ticks once a second, only after the window is shown and until it closes.
        /// </summary>
        private readonly Timer refreshTimer = new Timer { Interval = 1000 };
        private readonly Label connection, status;
        private readonly Button connectButton, disconnectButton, companionButton, contentButton;
        private readonly Button starshipButton, scalerButton, generatorButton, themeButton, prefabButton, itemsButton, unlocksButton, travelButton;
        // One generator for the session, so imported companion files stay listed when the
        // generator window is opened again.
        private readonly CompanionGenerator generator = new CompanionGenerator();
        /// <summary>
        /// Stays null until SetGameContentFactory is called; the Game content button is only
        /// enabled once it is set.
        /// </summary>
        private Func<GameContentForm> gameContentFactory;
        /// <summary>
        /// Set by OpenScaler and cleared together with scalerForm when the scaler window closes.
        /// </summary>
        private PlacementScalerSessionHost scalerHost;
        private PlacementScalerForm scalerForm;
        /// <summary>
        /// The write gate last passed to the scaler, so RefreshScaler can tell when it flipped.
        /// </summary>
        private bool scalerWritesAllowed;
        private bool companionMembership;
        /// <summary>
        /// Set once by LockMembership and never cleared here, so every enable check below starts
        /// with !locked.
        /// </summary>
        private bool locked;
        /// <summary>
        /// True while RefreshState writes controls, so their change handlers do not send the
        /// written values back to the engine and save them.
        /// </summary>
        private bool refreshing;

        public TrainerForm(TrainerEngine engine, Func<ICompanionEditorEngine> companionEditorFactory,
            Func<IStarshipEditorEngine> starshipEditorFactory, Func<IPlacementScalerPilotClient> placementPilotFactory,
            string settingsPath)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            if (String.IsNullOrWhiteSpace(settingsPath)) throw new ArgumentNullException("settingsPath");
            this.engine = engine;
            this.companionEditorFactory = companionEditorFactory;
            this.starshipEditorFactory = starshipEditorFactory;
            this.placementPilotFactory = placementPilotFactory;
            // Made absolute once; its directory is handed to the audio and also holds the travel
            // bookmarks file.
            this.settingsPath = Path.GetFullPath(settingsPath);
            audio = BrandingAudio.Create(Path.GetDirectoryName(this.settingsPath));
            Text = "calrafen Sky | Eldarel Legion";
            Font = new Font("Segoe UI", 9f);
            BackColor = Canvas;
            ForeColor = PrimaryText;
            ClientSize = new Size(1100, 720);
            MinimumSize = new Size(960, 600);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Hotkeys are read at form level while the window has focus; none is global.
            KeyPreview = true;

            // Five rows: header 78, connection 50, tools 94, the feature grid taking the remaining
            // height (the 0 marker becomes a 100 percent row), and status 40.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 12), ColumnCount = 1, RowCount = 5 };
            foreach (float height in new[] { 78f, 50f, 94f, 0f, 40f })
                root.RowStyles.Add(height == 0f ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, height));
            Controls.Add(root);
            Panel header = new Panel { Dock = DockStyle.Fill };
            Label title = CreateLabel("Live trainer", 23f, PrimaryText, FontStyle.Bold);
            title.Dock = DockStyle.Top; title.Height = 40; header.Controls.Add(title);
            Label subtitle = CreateLabel("Features apply to the running game while connected. Your choices are remembered.", 10f, MutedText, FontStyle.Regular);
            subtitle.Dock = DockStyle.Bottom; subtitle.Height = 29; header.Controls.Add(subtitle);
            root.Controls.Add(header, 0, 0);

            // The connection text takes the free width; Connect and Disconnect get 130 pixels
            // each.
            TableLayoutPanel connectionRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            connectionRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            connectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            connectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            connectionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            connection = TextLine("Connection", 9f);
            connectionRow.Controls.Add(connection, 0, 0);
            connectButton = AddButton(connectionRow, "Connect", "Connect", true);
            // RefreshState(true) runs even if Connect failed, so the buttons and rows show the
            // engine's actual state.
            connectButton.Click += delegate { Run(engine.Connect); RefreshState(true); };
            disconnectButton = AddButton(connectionRow, "Disconnect", "Disconnect", false);
            disconnectButton.Click += delegate { Run(engine.Disconnect); RefreshState(true); };
            root.Controls.Add(connectionRow, 0, 1);

            FlowLayoutPanel toolRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
            companionButton = AddButton(toolRow, "Companion editor", "CompanionEditor", false);
            // companionEditorFactory is only invoked through a click, which needs the button
            // enabled, and that needs companion membership and a non-null factory.
            companionButton.Click += delegate { OpenTool(delegate { return new CompanionEditorForm(companionEditorFactory()); }); };
            contentButton = AddButton(toolRow, "Game content", "GameContent", false);
            contentButton.Click += delegate { OpenTool(gameContentFactory); };
            generatorButton = AddButton(toolRow, "Companion generator", "CompanionGenerator", false);
            // The session's generator is passed in each time, while the installer is created anew
            // per window.
            generatorButton.Click += delegate { OpenTool(delegate { return new CompanionGeneratorForm(generator, new CompanionSaveInstaller(AppDomain.CurrentDomain.BaseDirectory)); }); };
            starshipButton = AddButton(toolRow, "Starship editor", "StarshipEditor", false);
            // Hidden, not just disabled, when no starship editor can be built.
            starshipButton.Visible = starshipEditorFactory != null;
            starshipButton.Click += delegate { OpenTool(delegate { return new StarshipEditorForm(starshipEditorFactory()); }); };
            scalerButton = AddButton(toolRow, "Placement scaler", "PlacementScaler", false);
            // Only one scaler window: a second click brings the open one forward instead of
            // building another host.
            scalerButton.Click += delegate { if (scalerForm != null) scalerForm.Activate(); else OpenTool(OpenScaler); };
            themeButton = AddButton(toolRow, "Theme my bases", "ThemeMyBases", false);
            themeButton.Click += delegate { OpenTool(delegate { return new BaseThemeForm(new BaseThemeController(AccountUnlockTransactions.ThemeServiceFactory.CreateService(AppDomain.CurrentDomain.BaseDirectory, engine.GamePath))); }); };
            prefabButton = AddButton(toolRow, "Prefab library", "PrefabLibrary", false);
            // PlacementWritesAllowed is passed as a method, so the prefab window can ask for the
            // current gate on each use.
            prefabButton.Click += delegate { OpenTool(delegate { return new PrefabLibraryForm(new PrefabLibraryController(AccountUnlockTransactions.PrefabPlacementBuilder.CreatePrefabLibraryService(AppDomain.CurrentDomain.BaseDirectory, engine.GamePath)), PlacementWritesAllowed); }); };
            itemsButton = AddButton(toolRow, "Add items", "AddItems", false);
            itemsButton.Click += delegate { OpenTool(delegate { return new ContentKitForm(UnavailableContentKitService.Open(AppDomain.CurrentDomain.BaseDirectory)); }); };
            unlocksButton = AddButton(toolRow, "Title && appearance", "TitleAndAppearance", false);
            unlocksButton.Click += delegate { OpenTool(delegate { return new AccountUnlockForm(new AccountUnlockService(AppDomain.CurrentDomain.BaseDirectory)); }); };
            travelButton = AddButton(toolRow, "Travel", "Travel", false);
            travelButton.Click += delegate { OpenTravel(); };
            Button membership = AddButton(toolRow, "Membership", "Membership", false);
            // Does nothing until the owner assigns OpenMembership; RefreshState never disables
            // this button, so it stays usable after a lock.
            membership.Click += delegate { if (OpenMembership != null) OpenMembership(); };
            CheckBox sounds = new CheckBox { Name = "Sounds", Text = "Sounds", Checked = audio.Enabled, AutoSize = true, ForeColor = PrimaryText, Margin = new Padding(8, 9, 0, 0) };
            toolTip.SetToolTip(sounds, audio.PreferenceStatus);
            sounds.CheckedChanged += delegate
            {
                // A failed preference write leaves the box as clicked and reports the audio's
                // status as an error.
                if (!audio.SetEnabled(sounds.Checked)) SetStatus(audio.PreferenceStatus, true);
                toolTip.SetToolTip(sounds, audio.PreferenceStatus);
            };
            toolRow.Controls.Add(sounds);
            root.Controls.Add(toolRow, 0, 2);

            root.Controls.Add(BuildFeatureGrid(), 0, 3);
            status = TextLine("Status", 9f);
            root.Controls.Add(status, 0, 4);

            // Settings reach the engine before anything connects, so Enabled is only recorded as
            // intent and applied by the next Connect.
            LoadSettings();
            // Hotkey boxes are filled after LoadSettings so they show the normalized loaded
            // shortcuts; RefreshState never writes them.
            foreach (FeatureRow row in rows) row.Hotkey.Text = row.Feature.Hotkey ?? String.Empty;
            // Writes the loaded Enabled and Value states into the controls under the refreshing
            // guard.
            RefreshState(true);
            KeyDown += OnHotkey;
            // Tick handlers run in the order added: the feature rows are refreshed first, then the
            // scaler.
            refreshTimer.Tick += delegate { RefreshState(false); };
            refreshTimer.Tick += delegate { RefreshScaler(); };
            // The timer starts only once the window is on screen, so no tick touches a form that
            // is still being built.
            Shown += delegate { audio.MainWindowShown(); refreshTimer.Start(); };
            // The engine is disposed by its owner after the window; the closing sound comes last.
            FormClosed += delegate { refreshTimer.Stop(); CloseTools(); audio.MainWindowClosedAfterCleanup(); };
        }

        /// <summary>
        /// Called by the Membership button; while null, the button does nothing.
        /// </summary>
        public Action OpenMembership { get; set; }

        /// <summary>
        /// AutoSize is off because each caller docks or sizes the label itself.
        /// </summary>
        public static Label CreateLabel(string text, float size, Color color, FontStyle style)
        {
            return new Label
            {
                Text = text, AutoSize = false, Font = new Font("Segoe UI", size, style),
                ForeColor = color, BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// The callers size the button themselves; under Mono its caption needs a height of 24.
        /// </summary>
        public static Button CreateButton(string text, bool accent)
        {
            // With accent set, the button is filled with Accent and its text uses Canvas;
            // otherwise it sits on Surface with a muted border.
            return new Button
            {
                Text = text, MinimumSize = new Size(0, 24), Margin = new Padding(0, 0, 8, 0), FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = accent ? Accent : Color.FromArgb(64, 78, 98) },
                BackColor = accent ? Accent : Surface, ForeColor = accent ? Canvas : PrimaryText, UseVisualStyleBackColor = false,
            };
        }

        /// <summary>
        /// RefreshState(false) only re-evaluates texts and enabled states, so a value being typed
        /// is kept.
        /// </summary>
        public void SetGameContentFactory(Func<GameContentForm> factory)
        {
            gameContentFactory = factory;
            RefreshState(false);
        }

        /// <summary>
        /// Turns on the companion editor button; it still needs a non-null companionEditorFactory
        /// and no lock.
        /// </summary>
        public void EnableCompanionMembership()
        {
            companionMembership = true;
            RefreshState(false);
        }

        /// <summary>
        /// Membership was lost: every member control stays off for the rest of the session, the
        /// engine restores the game and refuses later calls, and the tool windows close. Only the
        /// Membership button stays usable.
        /// </summary>
        public void LockMembership(string reason)
        {
            // Set before the engine call so that, even if Lock throws, later refreshes and hotkeys
            // treat the window as locked.
            locked = true;
            // The finally block closes tools and disables controls whether or not engine.Lock
            // succeeds; an exception from Lock still reaches the caller afterwards.
            try
            {
                engine.Lock(reason);
            }
            finally
            {
                CloseTools();
                RefreshState(true);
                SetStatus(reason, true);
            }
        }

        private Control BuildFeatureGrid()
        {
            // Columns: name or toggle, status text, value box or Run button, preset list, hotkey
            // box, Set button.
            TableLayoutPanel grid = new TableLayoutPanel { Name = "Features", Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 6, BackColor = Surface, Padding = new Padding(12, 6, 12, 6) };
            foreach (float width in new[] { 230f, 0f, 110f, 120f, 120f, 70f })
                grid.ColumnStyles.Add(width == 0f ? new ColumnStyle(SizeType.Percent, 100f) : new ColumnStyle(SizeType.Absolute, width));
            // GroupBy keeps the order in which categories first appear in engine.Features, and
            // features keep their order inside each group, which becomes the row order of the
            // grid.
            foreach (IGrouping<string, TrainerFeature> category in engine.Features.GroupBy(f => f.Category))
            {
                // A null category becomes an empty heading.
                Label heading = CreateLabel((category.Key ?? String.Empty).ToUpperInvariant(), 9f, Accent, FontStyle.Bold);
                heading.Dock = DockStyle.Fill; heading.TextAlign = ContentAlignment.BottomLeft;
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
                // The heading goes into the row just added, so each new row's index is the count
                // of row styles minus one.
                grid.Controls.Add(heading, 0, grid.RowStyles.Count - 1);
                grid.SetColumnSpan(heading, 6);
                foreach (TrainerFeature feature in category) AddFeature(grid, feature);
            }
            // A final filler row absorbs the spare height so feature rows keep their fixed 60
            // pixels; RowCount is then matched to the styles.
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            grid.RowCount = grid.RowStyles.Count;
            return grid;
        }

        private void AddFeature(TableLayoutPanel grid, TrainerFeature feature)
        {
            // Every control in the row is named "Feature.<id>.<part>", e.g. Feature.x.Value for
            // the value box of a feature with Id x.
            string id = feature.Id, prefix = "Feature." + id + ".";
            FeatureRow row = new FeatureRow { Feature = feature };
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            int index = grid.RowStyles.Count - 1;
            // Action features get a name label and a Run button; other features get a check box
            // that carries the name itself.
            if (feature.IsAction)
            {
                Label name = TextLine(prefix + "Name", 10f);
                name.Text = feature.Name;
                name.ForeColor = PrimaryText;
                grid.Controls.Add(name, 0, index);
                row.Execute = CreateButton("Run", true);
                row.Execute.Name = prefix + "Execute";
                row.Execute.Click += delegate { Execute(feature); };
                grid.Controls.Add(Fit(row.Execute), 2, index);
            }
            else
            {
                row.Enabled = new CheckBox { Name = prefix + "Enabled", Text = feature.Name, Dock = DockStyle.Fill, ForeColor = PrimaryText, AutoEllipsis = true };
                // The closure reads row.Enabled at event time; the engine call and save are
                // skipped while refreshing.
                row.Enabled.CheckedChanged += delegate { if (!refreshing) Change(delegate { engine.SetEnabled(id, row.Enabled.Checked); }); };
                grid.Controls.Add(row.Enabled, 0, index);
            }
            row.Status = TextLine(prefix + "Status", 8.5f);
            grid.Controls.Add(row.Status, 1, index);
            if (feature.HasValue)
            {
                // Maximum is set first so that Minimum is never raised above it.
                row.Value = new NumericUpDown { Name = prefix + "Value", Maximum = feature.Maximum, BackColor = Canvas, ForeColor = PrimaryText, BorderStyle = BorderStyle.FixedSingle };
                row.Value.Minimum = feature.Minimum;
                row.Value.DecimalPlaces = feature.DecimalPlaces;
                // Every value change, typed or from a preset, goes straight to engine.SetValue
                // and, if accepted, saves settings.
                row.Value.ValueChanged += delegate { if (!refreshing) Change(delegate { engine.SetValue(id, row.Value.Value); }); };
                toolTip.SetToolTip(row.Value, feature.ValueLabel);
                grid.Controls.Add(Fit(row.Value), 2, index);
                // Presets are optional; without them no combo box is created and row.Preset stays
                // null.
                if (feature.ValuePresets != null && feature.ValuePresets.Count > 0)
                {
                    row.Preset = new ComboBox { Name = prefix + "Preset", DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Canvas, ForeColor = PrimaryText };
                    // Items are listed in ValuePresets order, so a selected index maps straight
                    // back to the preset list.
                    row.Preset.Items.AddRange(feature.ValuePresets.ToArray());
                    // The chosen preset goes through the value box, so it is set and saved like a typed value.
                    row.Preset.SelectedIndexChanged += delegate { if (!refreshing && row.Preset.SelectedIndex >= 0) row.Value.Value = feature.ValuePresets[row.Preset.SelectedIndex].Value; };
                    grid.Controls.Add(Fit(row.Preset), 3, index);
                }
            }
            // The box only holds text until Set is pressed; nothing is normalized while typing.
            row.Hotkey = new TextBox { Name = prefix + "Hotkey", MaxLength = 64, BackColor = Canvas, ForeColor = PrimaryText, BorderStyle = BorderStyle.FixedSingle };
            toolTip.SetToolTip(row.Hotkey, "A shortcut such as Ctrl+F1 or F10, then Set. Set an empty box to clear it.");
            grid.Controls.Add(Fit(row.Hotkey), 4, index);
            row.SetHotkey = CreateButton("Set", false);
            row.SetHotkey.Name = prefix + "SetHotkey";
            row.SetHotkey.Click += delegate
            {
                // An ArgumentException from NormalizeHotkey is reported by Run; the feature's
                // hotkey then stays as it was and nothing is saved.
                Change(delegate { feature.Hotkey = PlacementScalerPreferences.NormalizeHotkey(row.Hotkey.Text); });
                // Rewrites the box from the feature, so it shows the normalized form, an empty box
                // after clearing, or the old hotkey after a rejected entry.
                row.Hotkey.Text = feature.Hotkey ?? String.Empty;
            };
            grid.Controls.Add(Fit(row.SetHotkey), 5, index);
            rows.Add(row);
        }

        /// <summary>
        /// A muted, left-aligned line that fills its cell and ends long text with an ellipsis.
        /// </summary>
        private static Label TextLine(string name, float size)
        {
            Label label = CreateLabel(String.Empty, size, MutedText, FontStyle.Regular);
            label.Name = name; label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft; label.AutoEllipsis = true;
            return label;
        }

        /// <summary>
        /// The top and bottom margins of 14 and 12 centre a control vertically in a 60-pixel
        /// feature row.
        /// </summary>
        private static Control Fit(Control control)
        {
            control.Dock = DockStyle.Fill; control.Margin = new Padding(4, 14, 4, 12);
            return control;
        }

        /// <summary>
        /// The parent type picks the layout: in a table the button fills its cell, in a flow panel
        /// it sizes itself to at least 65 by 35 pixels.
        /// </summary>
        private static Button AddButton(Control parent, string text, string name, bool accent)
        {
            Button button = CreateButton(text, accent);
            button.Name = name;
            if (parent is TableLayoutPanel)
            {
                button.Dock = DockStyle.Fill; button.Margin = new Padding(8, 7, 0, 7);
            }
            else
            {
                button.AutoSize = true; button.MinimumSize = new Size(65, 35); button.Padding = new Padding(7, 1, 7, 1);
            }
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// The timer refreshes only texts and enabled states; values and check boxes are written
        /// back only after a change, so a value being typed is not overwritten.
        /// </summary>
        private void RefreshState(bool values)
        {
            // The guard is set before any control write and cleared in finally, so an exception
            // cannot leave the change handlers silenced.
            refreshing = true;
            try
            {
                bool connected = engine.IsConnected;
                connection.Text = (connected ? "● CONNECTED · " : "○ DISCONNECTED · ") + engine.ConnectionStatus;
                connection.ForeColor = connected ? Accent : MutedText;
                toolTip.SetToolTip(connection, engine.GamePath);
                // Computed once per refresh and used for Connect and every feature row.
                bool travelling = TravelBlocksWrites();
                // Connect is also held off while travel blocks writes, but Disconnect stays
                // available then.
                connectButton.Enabled = !locked && !travelling && !connected;
                disconnectButton.Enabled = !locked && connected;
                companionButton.Enabled = !locked && companionMembership && companionEditorFactory != null;
                contentButton.Enabled = !locked && gameContentFactory != null;
                starshipButton.Enabled = !locked && starshipEditorFactory != null;
                scalerButton.Enabled = !locked;
                // These tools are gated by the lock alone, not by connection or travel.
                generatorButton.Enabled = themeButton.Enabled = prefabButton.Enabled = itemsButton.Enabled = unlocksButton.Enabled = travelButton.Enabled = !locked;
                foreach (FeatureRow row in rows)
                {
                    TrainerFeature feature = row.Feature;
                    // While disconnected every feature stays editable so the choice is kept as
                    // intent; while connected, only features the engine reports Available can be
                    // used.
                    bool usable = !locked && !travelling && (!connected || feature.Available);
                    // When Status is empty only the description shows; otherwise the status goes
                    // on a second line.
                    row.Status.Text = String.IsNullOrEmpty(feature.Status) ? feature.Description : feature.Description + Environment.NewLine + feature.Status;
                    toolTip.SetToolTip(row.Status, row.Status.Text);
                    // Hotkeys can still be edited during travel; only the lock disables them.
                    row.Hotkey.Enabled = row.SetHotkey.Enabled = !locked;
                    if (row.Execute != null) row.Execute.Enabled = usable;
                    if (row.Enabled != null)
                    {
                        row.Enabled.Enabled = usable;
                        if (values) row.Enabled.Checked = feature.Enabled;
                    }
                    // Rows without a value box have nothing further to refresh.
                    if (row.Value == null) continue;
                    row.Value.Enabled = usable;
                    if (row.Preset != null) row.Preset.Enabled = usable;
                    // A timer refresh stops here, so check states, values and presets are left as
                    // the user has them.
                    if (!values) continue;
                    // Clamped because NumericUpDown throws when Value is set outside its range:
                    // with Minimum 0, Maximum 10 and an engine value of 12 the box shows 10.
                    row.Value.Value = Math.Max(row.Value.Minimum, Math.Min(row.Value.Maximum, feature.Value));
                    // FindIndex gives -1 when no preset equals the current value, which clears the
                    // selection.
                    if (row.Preset != null) row.Preset.SelectedIndex = feature.ValuePresets.FindIndex(p => p.Value == feature.Value);
                }
            }
            finally
            {
                refreshing = false;
            }
        }

        private void OnHotkey(object sender, KeyEventArgs e)
        {
            // Typing into a text field never triggers a feature.
            if (locked || TravelBlocksWrites() || ActiveControl is TextBoxBase || ActiveControl is NumericUpDown) return;
            // Null when the keys do not form a valid shortcut, and then nothing matches.
            string pressed = PressedHotkey(e.KeyData);
            // Feature hotkeys are checked first; the first row in grid order with a matching
            // hotkey wins.
            FeatureRow row = pressed == null ? null : rows.FirstOrDefault(r =>
                !String.IsNullOrEmpty(r.Feature.Hotkey) && Canonical(r.Feature.Hotkey) == pressed);
            // Only when no feature claims the keys does the open scaler window's own shortcut get
            // them.
            if (row == null && IsScalerShortcut(pressed))
            {
                // Marking the key handled keeps it from reaching the focused control.
                e.Handled = e.SuppressKeyPress = true;
                scalerForm.ApplyFromHostShortcut();
                return;
            }
            if (row == null) return;
            e.Handled = e.SuppressKeyPress = true;
            // A toggle hotkey flips the engine's current Enabled state through Change, so it is
            // saved like a click on the check box.
            if (row.Feature.IsAction) Execute(row.Feature);
            else Change(delegate { engine.SetEnabled(row.Feature.Id, !row.Feature.Enabled); });
        }

        /// <summary>
        /// Builds a "Ctrl+Alt+Shift+Key" string from the key data: Ctrl+Shift+F1 gives the parts
        /// Ctrl, Shift and F1, which are then normalized and put into canonical order.
        /// </summary>
        private static string PressedHotkey(Keys data)
        {
            List<string> parts = new List<string>();
            if ((data & Keys.Control) != 0) parts.Add("Ctrl");
            if ((data & Keys.Alt) != 0) parts.Add("Alt");
            if ((data & Keys.Shift) != 0) parts.Add("Shift");
            // Keys.KeyCode masks off the modifier bits, leaving the key's enum name such as F10.
            parts.Add((data & Keys.KeyCode).ToString());
            try
            {
                return Canonical(PlacementScalerPreferences.NormalizeHotkey(String.Join("+", parts.ToArray())));
            }
            catch (ArgumentException)
            {
                // A modifier key on its own is not a shortcut.
                return null;
            }
        }

        /// <summary>
        /// NormalizeHotkey keeps the typed modifier order, so both sides are compared with their
        /// modifiers in one fixed order.
        /// </summary>
        private static string Canonical(string hotkey)
        {
            // "Shift+Ctrl+F1" splits into the modifiers Shift and Ctrl and the key F1 and comes
            // back as "Ctrl+Shift+F1"; "F10" alone comes back unchanged, and a modifier not in
            // ModifierOrder is dropped.
            string[] parts = hotkey.Split('+');
            string[] modifiers = parts.Take(parts.Length - 1).ToArray();
            return String.Join("+", ModifierOrder.Where(modifiers.Contains).Concat(new[] { parts[parts.Length - 1] }).ToArray());
        }

        /// <summary>
        /// The scaler's host lives as long as its window: closing the window, or LockMembership
        /// closing it, disposes the host, which restores a preview it still owns.
        /// </summary>
        private Form OpenScaler()
        {
            // The host gets the pilot factory and a preferences store in the application folder.
            scalerHost = new PlacementScalerSessionHost(placementPilotFactory, new PlacementScalerJsonPreferencesStore(AppDomain.CurrentDomain.BaseDirectory));
            // Refreshed once before the window is built, so it starts from the current connection
            // and write gate.
            RefreshScaler();
            scalerForm = new PlacementScalerForm(scalerHost.Controller, scalerHost.ConfirmFreshSolarPreview, scalerHost.Controller.SetHotkey, PlacementWritesAllowed);
            scalerForm.FormClosed += delegate
            {
                // The fields are cleared before disposing so a later tick or hotkey no longer
                // finds the host; Run reports a failed dispose in the status line.
                PlacementScalerSessionHost host = scalerHost;
                scalerHost = null; scalerForm = null;
                Run(host.Dispose);
            };
            return scalerForm;
        }

        /// <summary>
        /// The scaler's view is refreshed only when the host's refresh or the write gate changed
        /// what it shows, so a refusal the window shows stays until the user's next action.
        /// </summary>
        private void RefreshScaler()
        {
            if (scalerHost == null) return;
            PlacementScalerController controller = scalerHost.Controller;
            // A snapshot string of everything the scaler window shows; comparing two snapshots
            // detects a change without tracking each property.
            Func<string> view = delegate { return controller.Status + controller.StatusText + controller.CanApply + controller.CanRestore + controller.Preferences.Armed; };
            string before = view();
            bool allowed = PlacementWritesAllowed();
            // A failing refresh is reported through Run and does not stop the comparison below.
            Run(delegate { scalerHost.Refresh(engine.IsConnected, allowed); });
            // scalerForm is still null when OpenScaler calls this before the window exists.
            if (scalerForm != null && (view() != before || allowed != scalerWritesAllowed)) scalerForm.RefreshView();
            // Recorded even without a window, so the next comparison uses the latest gate.
            scalerWritesAllowed = allowed;
        }

        /// <summary>
        /// Placement writes wait while another write action runs: a base theme or a prefab
        /// placement in progress.
        /// </summary>
        private bool PlacementWritesAllowed()
        {
            // Checks the lock and travel first, then the IsBusy of every open base theme or prefab
            // window.
            return !locked && !TravelBlocksWrites() && !tools.Any(tool => (tool is BaseThemeForm && ((BaseThemeForm)tool).IsBusy) || (tool is PrefabLibraryForm && ((PrefabLibraryForm)tool).IsBusy));
        }

        /// <summary>
        /// One travel window at a time, over the bridge to the resident runtime, with the trainer
        /// as its suspension and the release the bridge pins.
        /// </summary>
        private void OpenTravel()
        {
            // Reuses the open travel window instead of creating a second client.
            TravelForm open = tools.OfType<TravelForm>().FirstOrDefault();
            if (open != null)
            {
                open.Activate();
                return;
            }
            OpenTool(delegate
            {
                string app = AppDomain.CurrentDomain.BaseDirectory;
                // The engine's suspension checks the trip's origin through the same client.
                BridgeTravelClient client = new BridgeTravelClient(app);
                // The engine gets this client before the travel window is created.
                engine.OriginVerifier = client;
                return new TravelForm(client,
                    new TravelBookmarkStore(Path.Combine(Path.GetDirectoryName(settingsPath), "travel-bookmarks.json")),
                    engine, new PrefabPlacement.ShipBridgeClient(app).ManifestHash);
            });
        }

        /// <summary>
        /// While travel works, holds an unresolved trip or keeps the trainer suspended, the
        /// window's write actions are off, also after the travel window has closed.
        /// </summary>
        private bool TravelBlocksWrites()
        {
            // The engine's own suspension blocks writes, as does any open travel window that is
            // busy, holds a pending trip or has mutations suspended.
            return engine.IsSuspendedForTravel || tools.OfType<TravelForm>().Any(travel => travel.IsBusy || travel.HasPendingTravel || travel.MutationsSuspended);
        }

        private bool IsScalerShortcut(string pressed)
        {
            // With no scaler window there is no scaler shortcut; scalerHost is read only when
            // scalerForm is set.
            string hotkey = scalerForm == null ? null : scalerHost.Controller.Preferences.Hotkey;
            return pressed != null && !String.IsNullOrEmpty(hotkey) && Canonical(hotkey) == pressed;
        }

        private void Execute(TrainerFeature feature)
        {
            // The success message appears only when Run caught nothing; running an action does not
            // save settings.
            if (Run(delegate { engine.Execute(feature.Id); })) SetStatus(feature.Name + " ran.", false);
            RefreshState(true);
        }

        private void OpenTool(Func<Form> build)
        {
            Form tool = null;
            // When building fails, Run has already shown the message and nothing is added or
            // shown.
            if (!Run(delegate { tool = build(); })) return;
            tools.Add(tool);
            // Each tool leaves the list on closing, so the list holds only open windows.
            tool.FormClosed += delegate { tools.Remove(tool); };
            // Shown as owned by this window, so it stays above it and minimizes with it.
            tool.Show(this);
        }

        private void CloseTools()
        {
            // A copy is iterated because each Close raises FormClosed, which removes the tool from
            // the list.
            foreach (Form tool in tools.ToArray()) tool.Close();
        }

        private void Change(Action change)
        {
            // Settings are saved only after the change succeeded; the controls are rewritten from
            // the engine either way, which undoes a rejected edit.
            if (Run(change)) SaveSettings();
            RefreshState(true);
        }

        /// <summary>
        /// Catches only these four exception types, shows the message as an error and returns
        /// false; any other exception propagates to the caller.
        /// </summary>
        private bool Run(Action action)
        {
            try { action(); return true; }
            catch (Exception exception) when (exception is InvalidOperationException || exception is InvalidDataException ||
                exception is IOException || exception is ArgumentException)
            {
                SetStatus(exception.Message, true);
                return false;
            }
        }

        private void LoadSettings()
        {
            // A missing file leaves the engine's defaults unchanged.
            if (!File.Exists(settingsPath)) return;
            try
            {
                // DeserializeObject turns a JSON object into a Dictionary<string, object>;
                // anything else, such as an array, gives null here and is rejected below.
                Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(settingsPath)) as Dictionary<string, object>;
                object version, features;
                // The version must be the integer 1 and Features an object keyed by feature Id,
                // matching what SaveSettings writes.
                if (root == null || !root.TryGetValue("SchemaVersion", out version) || !Equals(version, 1) ||
                    !root.TryGetValue("Features", out features) || !(features is Dictionary<string, object>))
                    throw new InvalidDataException("Unsupported settings format.");
                foreach (KeyValuePair<string, object> entry in (Dictionary<string, object>)features)
                {
                    TrainerFeature feature = engine.Features.FirstOrDefault(f => f.Id == entry.Key);
                    Dictionary<string, object> saved = entry.Value as Dictionary<string, object>;
                    // Features the profile no longer has are ignored.
                    if (feature == null || saved == null) continue;
                    object raw;
                    // A non-string Hotkey raises InvalidCastException, which the catch below
                    // reports.
                    if (saved.TryGetValue("Hotkey", out raw)) feature.Hotkey = PlacementScalerPreferences.NormalizeHotkey((string)raw);
                    // Convert.ToDecimal accepts the integer or decimal the serializer produced for
                    // the number.
                    if (feature.HasValue && saved.TryGetValue("Value", out raw)) engine.SetValue(feature.Id, Convert.ToDecimal(raw, CultureInfo.InvariantCulture));
                    // An exception stops the loop partway: entries read before it stay applied,
                    // later ones are skipped.
                    if (!feature.IsAction && saved.TryGetValue("Enabled", out raw)) engine.SetEnabled(feature.Id, (bool)raw);
                }
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidCastException ||
                exception is FormatException || exception is OverflowException || exception is IOException ||
                exception is UnauthorizedAccessException || exception is InvalidDataException || exception is InvalidOperationException)
            {
                // The status shows the first failure; the engine keeps whatever was already
                // applied.
                SetStatus("The trainer settings could not be read and were ignored: " + exception.Message, true);
            }
        }

        private void SaveSettings()
        {
            // Every feature gets an entry, possibly empty: toggles store Enabled, value features
            // store Value, and only set hotkeys are written.
            Dictionary<string, object> features = new Dictionary<string, object>();
            foreach (TrainerFeature feature in engine.Features)
            {
                Dictionary<string, object> entry = new Dictionary<string, object>();
                if (!feature.IsAction) entry["Enabled"] = feature.Enabled;
                if (feature.HasValue) entry["Value"] = feature.Value;
                if (!String.IsNullOrEmpty(feature.Hotkey)) entry["Hotkey"] = feature.Hotkey;
                features[feature.Id] = entry;
            }
            // Written to a sibling temporary file first, then swapped in with File.Replace, or
            // moved into place when no file exists yet, so the settings file is never left
            // half-written.
            string temporary = settingsPath + ".tmp";
            try
            {
                // Creates the folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(
                    new Dictionary<string, object> { { "SchemaVersion", 1 }, { "Features", features } }));
                if (File.Exists(settingsPath)) File.Replace(temporary, settingsPath, null);
                else File.Move(temporary, settingsPath);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // Other exception types are not caught here and reach the caller.
                SetStatus("The trainer settings could not be saved: " + exception.Message, true);
            }
        }

        private void SetStatus(string message, bool isError)
        {
            // A null message clears the status line.
            status.Text = message ?? String.Empty;
            status.ForeColor = isError ? ErrorColor : MutedText;
            toolTip.SetToolTip(status, status.Text);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer and tooltip are not in the Controls collection, so they are disposed here.
            if (disposing) { refreshTimer.Dispose(); toolTip.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Holds the controls of one grid row; fields for parts a feature does not have stay null,
        /// e.g. Execute exists only for actions and Enabled only for toggles.
        /// </summary>
        private sealed class FeatureRow
        {
            internal TrainerFeature Feature;
            internal CheckBox Enabled;
            internal NumericUpDown Value;
            internal ComboBox Preset;
            internal Button Execute, SetHotkey;
            internal TextBox Hotkey;
            internal Label Status;
        }
    }
}
