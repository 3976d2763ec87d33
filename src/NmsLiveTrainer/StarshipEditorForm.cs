/*
 * A Windows Forms dialog that connects an editor engine to the game and lists the ships it reads.
 * It shows the selected ship in a name box, a class list and one numeric input per stat. The ships
 * list and the list box items are filled in the same order, so a list index picks the snapshot.
 * Run wraps each engine call with a busy flag and reports errors in the status line. A one-second
 * timer re-checks the connection and clears stale ships when it drops, and closing the form
 * disconnects and disposes the engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Edits one owned starship at a time: its name, class and the base stats the engine lists as
    /// editable. Apply sends only the fields that differ from the loaded ship, so unchanged values
    /// are never rewritten.
    /// </summary>
    public sealed class StarshipEditorForm : Form
    {
        /// <summary>
        /// A ship's Class number is used directly as the index into this list, so 0 shows C and 3
        /// shows S.
        /// </summary>
        private static readonly string[] Classes = { "C", "B", "A", "S" };
        /// <summary>
        /// Each pair is an engine stat id, which keys statInputs and matches StarshipBaseStat.Id,
        /// followed by the caption shown beside its input.
        /// </summary>
        private static readonly string[][] Stats =
        {
            new[] { "SHIP_DAMAGE", "Damage" }, new[] { "SHIP_SHIELD", "Shield" },
            new[] { "SHIP_HYPERDRIVE", "Hyperdrive" }, new[] { "SHIP_AGILE", "Maneuverability" }
        };
        private readonly IStarshipEditorEngine engine;
        private readonly List<StarshipSnapshot> ships = new List<StarshipSnapshot>();
        private readonly Dictionary<string, NumericUpDown> statInputs = new Dictionary<string, NumericUpDown>();
        private readonly ListBox shipList;
        private readonly Label connection, detail, status;
        private readonly TextBox nameInput;
        private readonly ComboBox classInput;
        private readonly Button connectButton, reloadButton, applyButton;
        private readonly Timer statusTimer = new Timer { Interval = 1000 };
        private readonly ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Set while Run executes an action, blocking a second Apply, Reload or Connect until it
        /// finishes.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Once set, the timer and UpdateStates stop touching the engine, and DisposeEngine will
        /// not run again.
        /// </summary>
        private bool disposedEngine;

        public StarshipEditorForm(IStarshipEditorEngine engine)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            this.engine = engine;
            Text = "calrafen Sky · Starship editor";
            Font = new Font("Segoe UI", 9f);
            BackColor = TrainerForm.Canvas;
            ForeColor = TrainerForm.PrimaryText;
            ClientSize = new Size(860, 560);
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;

            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 16), ColumnCount = 1, RowCount = 5 };
            // Rows are header, actions, ship list with fields, footer and status; the 0 entry
            // marks the one row that takes the leftover height.
            foreach (float height in new[] { 78f, 50f, 0f, 50f, 40f })
                root.RowStyles.Add(height == 0f ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, height));
            Controls.Add(root);
            Panel header = new Panel { Dock = DockStyle.Fill };
            Label title = TrainerForm.CreateLabel("Starship editor", 23f, TrainerForm.PrimaryText, FontStyle.Bold);
            title.Dock = DockStyle.Top; title.Height = 40; header.Controls.Add(title);
            Label subtitle = TrainerForm.CreateLabel("Rename a ship, set its class and its base stats. Nothing changes until you apply.", 10f, TrainerForm.MutedText, FontStyle.Regular);
            subtitle.Dock = DockStyle.Bottom; subtitle.Height = 29; header.Controls.Add(subtitle);
            root.Controls.Add(header, 0, 0);

            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166f));
            connection = Line(String.Empty, 9f, TrainerForm.MutedText);
            actions.Controls.Add(connection, 0, 0);
            reloadButton = ActionButton("Reload", "ReloadStarships", false);
            // Reloading keeps the current ship selected by slot, or falls back to the first ship
            // when nothing is selected.
            reloadButton.Click += delegate { Run("Could not load starships: ", delegate { LoadShips(Selected == null ? -1 : Selected.SlotIndex); }); };
            actions.Controls.Add(reloadButton, 1, 0);
            connectButton = ActionButton("Connect & load", "ConnectStarships", false);
            connectButton.Click += delegate { Run("Could not load starships: ", ToggleConnection); };
            actions.Controls.Add(connectButton, 2, 0);
            root.Controls.Add(actions, 0, 1);

            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260f));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            shipList = new ListBox { Name = "StarshipList", AccessibleName = "Starships", Dock = DockStyle.Fill, Margin = new Padding(0, 4, 18, 0), BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), IntegralHeight = false };
            shipList.SelectedIndexChanged += delegate { ShowSelected(); };
            content.Controls.Add(shipList, 0, 0);
            TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            detail = Line("Connect with a save loaded to read your starships.", 10f, TrainerForm.PrimaryText);
            detail.Name = "StarshipDetail";
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            fields.Controls.Add(detail, 0, 0);
            fields.SetColumnSpan(detail, 2);
            nameInput = new TextBox { Name = "StarshipName", AccessibleName = "Ship name", BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText, BorderStyle = BorderStyle.FixedSingle };
            AddField(fields, "Name", nameInput);
            classInput = new ComboBox { Name = "StarshipClass", AccessibleName = "Ship class", DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText };
            classInput.Items.AddRange(Classes);
            AddField(fields, "Class", classInput);
            foreach (string[] stat in Stats)
            {
                // Minimum stays at the NumericUpDown default of 0, so together with Maximum the
                // input covers 0 to 1000000, the range ShownStat clamps to.
                NumericUpDown input = new NumericUpDown { Name = "Stat." + stat[0], AccessibleName = stat[1], Maximum = 1000000m, DecimalPlaces = 2, BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText, BorderStyle = BorderStyle.FixedSingle };
                toolTip.SetToolTip(input, "Editable only when the stat already exists once in each of the ship's inventories.");
                statInputs.Add(stat[0], input);
                AddField(fields, stat[1], input);
            }
            fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            content.Controls.Add(fields, 1, 0);
            root.Controls.Add(content, 0, 2);

            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185f));
            footer.Controls.Add(Line("Save in-game to keep applied changes.", 9f, TrainerForm.MutedText), 0, 0);
            applyButton = ActionButton("Apply", "ApplyStarship", true);
            applyButton.Click += delegate { Apply(); };
            footer.Controls.Add(applyButton, 1, 0);
            root.Controls.Add(footer, 0, 3);
            status = Line("Connect & load reads your starships without making changes.", 9f, TrainerForm.MutedText);
            status.Name = "StarshipEditorStatus";
            root.Controls.Add(status, 0, 4);

            statusTimer.Tick += delegate { RefreshAvailability(); };
            // The timer starts only once the form is shown and stops as closing begins.
            Shown += delegate { RefreshAvailability(); statusTimer.Start(); };
            FormClosing += delegate { statusTimer.Stop(); };
            FormClosed += delegate { DisposeEngine(); };
            // Sets the connection text and control states once before the form is first shown.
            RefreshAvailability();
        }

        /// <summary>
        /// The bounds check against ships returns null instead of throwing when no row is selected.
        /// </summary>
        private StarshipSnapshot Selected
        {
            get { return shipList.SelectedIndex < 0 || shipList.SelectedIndex >= ships.Count ? null : ships[shipList.SelectedIndex]; }
        }

        private static Label Line(string text, float size, Color color)
        {
            Label label = TrainerForm.CreateLabel(text, size, color, FontStyle.Regular);
            label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft; label.AutoEllipsis = true;
            return label;
        }

        private static Button ActionButton(string caption, string name, bool accent)
        {
            Button button = TrainerForm.CreateButton(caption, accent);
            button.Name = name; button.Dock = DockStyle.Fill; button.Margin = new Padding(5, 7, 0, 7);
            return button;
        }

        private static void AddField(TableLayoutPanel fields, string caption, Control input)
        {
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            fields.Controls.Add(Line(caption, 9f, TrainerForm.MutedText), 0, fields.RowStyles.Count - 1);
            input.Dock = DockStyle.Fill; input.Margin = new Padding(0, 8, 0, 6);
            fields.Controls.Add(input, 1, fields.RowStyles.Count - 1);
        }

        private static string ShipLabel(StarshipSnapshot ship)
        {
            // Slots are shown counting from 1: a ship in slot 0 with a blank name reads "1 ·
            // Unnamed starship".
            return (ship.SlotIndex + 1).ToString(CultureInfo.InvariantCulture) + " · " + (String.IsNullOrWhiteSpace(ship.Name) ? "Unnamed starship" : ship.Name);
        }

        /// <summary>
        /// Values the game holds outside the input's range are shown clamped; since only inputs
        /// that differ from this shown value are sent, such a stat is written only when edited.
        /// </summary>
        private static decimal ShownStat(StarshipSnapshot ship, string id)
        {
            StarshipBaseStat stat = ship.BaseStats.FirstOrDefault(s => s.Id == id);
            // A missing stat shows as 0; a stored 2500000 shows as 1000000, and -3 shows as 0.
            return stat == null ? 0m : (decimal)Math.Max(0f, Math.Min(1000000f, stat.Value));
        }

        private void ToggleConnection()
        {
            if (engine.IsConnected)
            {
                // Clearing drops the snapshots along with the connection, so nothing is left to
                // edit.
                engine.Disconnect(); Clear();
                SetStatus("Disconnected. Applied ship values remain in the game.", false);
                return;
            }
            engine.Connect();
            // -1 matches no slot, so the first ship is selected.
            LoadShips(-1);
        }

        private void LoadShips(int slot)
        {
            // Cleared first, so if ReadStarships throws, the form shows no ships rather than an
            // old list.
            Clear();
            IList<StarshipSnapshot> loaded = engine.ReadStarships();
            if (loaded == null) throw new InvalidOperationException("The starship reader returned no result.");
            ships.AddRange(loaded);
            foreach (StarshipSnapshot ship in ships) shipList.Items.Add(ShipLabel(ship));
            // FindIndex gives -1 when the slot is gone, and Math.Max turns that into 0, the first
            // ship. Setting SelectedIndex raises SelectedIndexChanged and so runs ShowSelected.
            shipList.SelectedIndex = ships.Count == 0 ? -1 : Math.Max(0, ships.FindIndex(s => s.SlotIndex == slot));
            SetStatus(ships.Count == 0 ? "No starships found." : "Loaded " + ships.Count.ToString(CultureInfo.InvariantCulture) + " starships. No game values were changed.", false);
        }

        private void Clear()
        {
            ships.Clear();
            shipList.Items.Clear();
            // Showing the empty selection resets every input to blank or 0 and disables them.
            ShowSelected();
        }

        private void ShowSelected()
        {
            StarshipSnapshot ship = Selected;
            detail.Text = ship == null ? "Connect with a save loaded to read your starships." : ShipLabel(ship) + (ship.IsPrimary ? " · primary" : String.Empty) + Environment.NewLine + ship.ModelPath;
            toolTip.SetToolTip(detail, detail.Text);
            nameInput.Text = ship == null ? String.Empty : ship.Name;
            // Class must lie in 0 to 3 to match an entry of Classes; -1 clears the choice.
            classInput.SelectedIndex = ship == null ? -1 : ship.Class;
            // Filling the inputs from the snapshot means a later Apply sees no difference for
            // fields the user did not touch.
            foreach (KeyValuePair<string, NumericUpDown> input in statInputs) input.Value.Value = ship == null ? 0m : ShownStat(ship, input.Key);
            UpdateStates();
        }

        private void Apply()
        {
            StarshipSnapshot ship = Selected;
            // Ignores clicks while another action runs or with no ship; the button is also
            // disabled in those states.
            if (busy || ship == null) return;
            // Name, Class and BaseStats are set only when they differ from the snapshot; otherwise
            // they keep their initial values.
            StarshipEdit edit = new StarshipEdit { Original = ship };
            if (nameInput.Text != ship.Name) edit.Name = nameInput.Text;
            if (classInput.SelectedIndex != ship.Class) edit.Class = classInput.SelectedIndex;
            // Only ids the ship lists as editable are considered, so a disabled input never
            // contributes; the value is narrowed from decimal to float for the engine.
            List<StarshipBaseStat> stats = statInputs.Where(input => ship.EditableBaseStatIds.Contains(input.Key) && input.Value.Value != ShownStat(ship, input.Key))
                .Select(input => new StarshipBaseStat { Id = input.Key, Value = (float)input.Value.Value }).ToList();
            if (stats.Count > 0) edit.BaseStats = stats;
            // The edit is sent even when no field changed.
            Run("Starship edit stopped: ", delegate
            {
                engine.Apply(new List<StarshipEdit> { edit });
                // Read right after Apply and before the reload, so the status line shows the
                // engine's message for this apply.
                string applied = engine.ConnectionStatus;
                try
                {
                    LoadShips(ship.SlotIndex);
                    SetStatus(applied, false);
                }
                catch (Exception exception)
                {
                    // A reload failure is caught here instead of in Run, so the message still says
                    // the changes went through. The list is cleared because later edits would
                    // compare against snapshots taken before the apply.
                    Clear();
                    SetStatus("Changes were applied, but reload failed: " + exception.Message + " Reload before making more edits.", true);
                }
            });
        }

        /// <summary>
        /// The failure text prefixes the exception's message in the status line. Controls are
        /// disabled first, and the finally step clears busy and refreshes state even after an
        /// error.
        /// </summary>
        private void Run(string failure, Action action)
        {
            // A nested or repeated call while busy does nothing.
            if (busy) return;
            busy = true;
            UpdateStates();
            try { action(); }
            catch (Exception exception) { SetStatus(failure + exception.Message, true); }
            finally { busy = false; RefreshAvailability(); }
        }

        private void RefreshAvailability()
        {
            // Timer ticks arriving after the engine is disposed must not call into it.
            if (disposedEngine) return;
            bool connected = engine.IsConnected;
            // A dropped connection makes the loaded snapshots stale, so they are cleared; the
            // ships.Count check keeps the error from being set again on every tick.
            if (!connected && ships.Count > 0)
            {
                Clear();
                SetStatus("The game connection ended. Load your save, then connect again.", true);
            }
            connection.Text = (connected ? "● CONNECTED · " : "○ DISCONNECTED · ") + (engine.ConnectionStatus ?? String.Empty);
            connection.ForeColor = connected ? TrainerForm.Accent : TrainerForm.MutedText;
            toolTip.SetToolTip(connection, connection.Text + (String.IsNullOrEmpty(engine.GamePath) ? String.Empty : Environment.NewLine + engine.GamePath));
            connectButton.Text = connected ? "Disconnect" : "Connect & load";
            UpdateStates();
        }

        private void UpdateStates()
        {
            // Everything but Connect needs a live engine, no running action and a connection.
            // Otherwise the ship is null, which disables the edit fields and Apply.
            bool ready = !disposedEngine && !busy && engine.IsConnected;
            StarshipSnapshot ship = ready ? Selected : null;
            connectButton.Enabled = !busy;
            reloadButton.Enabled = ready;
            shipList.Enabled = ready && ships.Count > 0;
            nameInput.Enabled = classInput.Enabled = applyButton.Enabled = ship != null;
            // Each stat input is enabled only if the selected ship lists its id as editable.
            foreach (KeyValuePair<string, NumericUpDown> input in statInputs) input.Value.Enabled = ship != null && ship.EditableBaseStatIds.Contains(input.Key);
        }

        private void SetStatus(string message, bool isError)
        {
            status.Text = message ?? String.Empty;
            status.ForeColor = isError ? TrainerForm.ErrorColor : TrainerForm.MutedText;
            toolTip.SetToolTip(status, status.Text);
        }

        private void DisposeEngine()
        {
            // Reached from both FormClosed and Dispose; the flag makes the second call return.
            if (disposedEngine) return;
            statusTimer.Stop();
            // Set before Disconnect, so even if Disconnect throws, RefreshAvailability and
            // UpdateStates stop using the engine. The finally still disposes it, and the exception
            // then propagates.
            disposedEngine = true;
            try { engine.Disconnect(); } finally { engine.Dispose(); }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the form without closing it still disconnects the engine before the timer
            // and tooltip are released.
            if (disposing) { DisposeEngine(); statusTimer.Dispose(); toolTip.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
