using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace NmsLiveTrainer {
    public sealed class CompanionEditorForm : Form {
        private static readonly string[] Axes = new string[] { "Health", "Agility", "Combat" };
        private static readonly string[] Classes = new string[] { "C", "B", "A", "S" };
        private readonly ICompanionEditorEngine engine;
        private readonly List<CompanionSnapshot> companions =
            new List<CompanionSnapshot>();
        private readonly Dictionary<int, CompanionEdit> pending =
            new Dictionary<int, CompanionEdit>();
        private readonly ListBox companionList;
        private readonly Label connection, status, detail, total, pendingCount;
        private readonly CheckBox classOverrides;
        private readonly ComboBox[] classInputs = new ComboBox[3];
        private readonly NumericUpDown[] mutationInputs = new NumericUpDown[3];
        private readonly Button connectButton, reloadButton, maximumSelected;
        private readonly Button maximumAll, clearButton, applyButton;
        private readonly TextBox preview;
        private readonly Timer statusTimer;
        private readonly ToolTip toolTip = new ToolTip();
        private bool loading;
        private bool busy;
        private bool disposedEngine;
        private bool previouslyConnected;

        public CompanionEditorForm(ICompanionEditorEngine engine) {
            if (engine == null) throw new ArgumentNullException("engine");
            this.engine = engine;
            Text = "calrafen Sky · Companion editor"; Font = new Font("Segoe UI", 9f);
            BackColor = TrainerForm.Canvas; ForeColor = TrainerForm.PrimaryText;
            ClientSize = new Size(1000, 750);
            MinimumSize = new Size(900, 690);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 16), ColumnCount = 1, RowCount = 5 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            Controls.Add(root);
            var header = new Panel { Dock = DockStyle.Fill };
            var title = TrainerForm.CreateLabel("Companion editor", 23f, TrainerForm.PrimaryText, FontStyle.Bold);
            title.Dock = DockStyle.Top; title.Height = 40; header.Controls.Add(title);
            var subtitle = TrainerForm.CreateLabel("Set battle classes and mutations. Review your changes before applying.", 10f, TrainerForm.MutedText, FontStyle.Regular);
            subtitle.Dock = DockStyle.Bottom; subtitle.Height = 29; header.Controls.Add(subtitle);
            root.Controls.Add(header, 0, 0);

            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166f));
            connection = TrainerForm.CreateLabel(string.Empty, 9f, TrainerForm.MutedText, FontStyle.Regular);
            connection.Dock = DockStyle.Fill; connection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            connection.AutoEllipsis = true; actions.Controls.Add(connection, 0, 0);
            reloadButton = CreateActionButton("Reload / clear", "ReloadCompanions", false);
            reloadButton.Click += delegate { Reload(); };
            actions.Controls.Add(reloadButton, 1, 0);
            connectButton = CreateActionButton("Connect & load", "ConnectCompanions", false);
            connectButton.Click += delegate { ToggleConnection(); }; actions.Controls.Add(connectButton, 2, 0);
            root.Controls.Add(actions, 0, 1);

            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240f));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var rosterPanel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 18, 0), RowCount = 3, ColumnCount = 1 };
            rosterPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 27f));
            rosterPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rosterPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));
            var rosterTitle = TrainerForm.CreateLabel("YOUR COMPANIONS", 9f, TrainerForm.Accent, FontStyle.Bold);
            rosterTitle.Dock = DockStyle.Fill; rosterPanel.Controls.Add(rosterTitle, 0, 0);
            companionList = new ListBox { Name = "CompanionList", AccessibleName = "Companions", Dock = DockStyle.Fill, BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), IntegralHeight = false };
            companionList.SelectedIndexChanged += delegate { LoadSelected(); };
            rosterPanel.Controls.Add(companionList, 0, 1);
            var preservationNote = TrainerForm.CreateLabel("Species, appearance, moves and unspent mutation genes are preserved.", 8.5f, TrainerForm.MutedText, FontStyle.Regular);
            preservationNote.Dock = DockStyle.Fill; preservationNote.Padding = new Padding(0, 8, 0, 0);
            rosterPanel.Controls.Add(preservationNote, 0, 2);
            content.Controls.Add(rosterPanel, 0, 0);

            var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 59f));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 106f));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            form.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            detail = TrainerForm.CreateLabel("Connect with a save loaded to read your companions.", 10f, TrainerForm.PrimaryText, FontStyle.Regular);
            detail.Name = "CompanionDetail"; detail.Dock = DockStyle.Fill; detail.AutoEllipsis = true;
            detail.Padding = new Padding(0, 4, 0, 0); form.Controls.Add(detail, 0, 0);
            classOverrides = new CheckBox { Name = "UseClassOverrides", Text = "Use custom battle classes", ForeColor = TrainerForm.PrimaryText, Dock = DockStyle.Fill };
            classOverrides.CheckedChanged += delegate { StagePendingEdit(); };
            form.Controls.Add(classOverrides, 0, 1);
            toolTip.SetToolTip(classOverrides, "Enable to use the classes below instead of the companion's generated classes. S is the highest class.");
            var traitGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3 };
            for (int i = 0; i < 3; i++) traitGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));
            traitGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            traitGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            traitGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            for (int i = 0; i < 3; i++) {
                var axis = TrainerForm.CreateLabel(Axes[i].ToUpperInvariant(), 8f, TrainerForm.Accent, FontStyle.Bold);
                axis.Dock = DockStyle.Fill; traitGrid.Controls.Add(axis, i, 0);
                var cls = new ComboBox { Name = Axes[i] + "Class", AccessibleName = Axes[i] + " class", Dock = DockStyle.Fill,
                    DropDownStyle = ComboBoxStyle.DropDownList, BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText,
                    FlatStyle = FlatStyle.Flat, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 21 };
                cls.DrawItem += DrawComboItem; cls.Items.AddRange(Classes); cls.SelectedIndexChanged += delegate { StagePendingEdit(); };
                classInputs[i] = cls; traitGrid.Controls.Add(cls, i, 1);
                var mutationPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
                mutationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
                mutationPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                var mutLabel = TrainerForm.CreateLabel("Mutations", 8.5f, TrainerForm.MutedText, FontStyle.Regular);
                mutLabel.Dock = DockStyle.Fill; mutLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                mutationPanel.Controls.Add(mutLabel, 0, 0);
                var mutations = new NumericUpDown { Name = Axes[i] + "Mutations", AccessibleName = Axes[i] + " mutations", Minimum = 0, Maximum = 10,
                    BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText, BorderStyle = BorderStyle.FixedSingle,
                    Dock = DockStyle.Top, Margin = new Padding(0, 3, 3, 0) };
                mutations.ValueChanged += delegate { StagePendingEdit(); }; mutationPanel.Controls.Add(mutations, 1, 0);
                mutationInputs[i] = mutations; traitGrid.Controls.Add(mutationPanel, i, 2);
            }
            form.Controls.Add(traitGrid, 0, 2);
            total = TrainerForm.CreateLabel("Mutations: 0 / 30 · Maximum 10 per trait", 9f, TrainerForm.MutedText, FontStyle.Regular);
            total.Name = "MutationTotal"; total.Dock = DockStyle.Fill; form.Controls.Add(total, 0, 3);
            var actionGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            maximumSelected = CreateActionButton("Max selected · preview", "MaximumSelected", false);
            maximumSelected.Click += delegate { StageMaximum(false); };
            actionGrid.Controls.Add(maximumSelected, 0, 0);
            maximumAll = CreateActionButton("Max all · preview", "MaximumAll", false);
            maximumAll.Click += delegate { StageMaximum(true); };
            actionGrid.Controls.Add(maximumAll, 1, 0); form.Controls.Add(actionGrid, 0, 4);
            pendingCount = TrainerForm.CreateLabel("PENDING CHANGES · 0 COMPANIONS", 8f, TrainerForm.Accent, FontStyle.Bold);
            pendingCount.Name = "PendingCount"; pendingCount.Dock = DockStyle.Fill; form.Controls.Add(pendingCount, 0, 5);
            preview = new TextBox { Name = "PendingPreview", AccessibleName = "Pending companion change preview", Dock = DockStyle.Fill,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = TrainerForm.Surface,
                ForeColor = TrainerForm.PrimaryText, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9f),
                Text = "No changes staged. Reading and previewing do not edit the game." };
            form.Controls.Add(preview, 0, 6); content.Controls.Add(form, 1, 0);
            root.Controls.Add(content, 0, 2);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185f));
            var note = TrainerForm.CreateLabel("Leave the Holo-Arena or game table before applying.", 9f, Color.FromArgb(194, 164, 255), FontStyle.Bold);
            note.Dock = DockStyle.Fill; note.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; footer.Controls.Add(note, 0, 0);
            clearButton = CreateActionButton("Clear pending", "ClearPending", false);
            clearButton.Click += delegate { ClearPending(); };
            footer.Controls.Add(clearButton, 1, 0);
            applyButton = CreateActionButton("Apply pending", "ApplyPending", true);
            applyButton.Click += delegate { ApplyPending(); }; footer.Controls.Add(applyButton, 2, 0);
            root.Controls.Add(footer, 0, 3);
            status = TrainerForm.CreateLabel("Connect & load reads your companions without making changes.", 9f, TrainerForm.MutedText, FontStyle.Regular);
            status.Name = "CompanionEditorStatus"; status.Dock = DockStyle.Top; status.Height = 26;
            status.AutoEllipsis = true; status.Padding = new Padding(0, 5, 0, 0);
            var statusPanel = new Panel { Dock = DockStyle.Fill }; statusPanel.Controls.Add(status);
            var statusNote = TrainerForm.CreateLabel("Start a new battle to see changes; save in-game to keep them.", 8.5f, TrainerForm.MutedText, FontStyle.Regular);
            statusNote.Dock = DockStyle.Bottom; statusNote.Height = 20; statusPanel.Controls.Add(statusNote); root.Controls.Add(statusPanel, 0, 4);
            statusTimer = new Timer { Interval = 1000 }; statusTimer.Tick += delegate { RefreshAvailability(); };
            Shown += delegate { RefreshAvailability(); statusTimer.Start(); };
            FormClosing += delegate { statusTimer.Stop(); };
            FormClosed += delegate { DisposeEngineSafely(); };
            RefreshAvailability();
        }

        private static Button CreateActionButton(string caption, string name, bool accent) {
            var button = TrainerForm.CreateButton(caption, accent);
            button.Name = name; button.Dock = DockStyle.Fill; button.Margin = new Padding(5, 7, 0, 7); return button;
        }

        private static void DrawComboItem(object sender, DrawItemEventArgs e) {
            var combo = (ComboBox)sender;
            using (Brush b = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? TrainerForm.Border : TrainerForm.Surface)) {
                e.Graphics.FillRectangle(b, e.Bounds);
            }
            if (e.Index >= 0 && e.Index < combo.Items.Count) {
                TextRenderer.DrawText(e.Graphics, Convert.ToString(combo.Items[e.Index], global::System.Globalization.CultureInfo.InvariantCulture),
                    combo.Font, new Rectangle(e.Bounds.X + 5, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 5), e.Bounds.Height),
                    combo.Enabled ? TrainerForm.PrimaryText : TrainerForm.MutedText, TextFormatFlags.VerticalCenter);
            }
            e.DrawFocusRectangle();
        }

        private void ToggleConnection() {
            if (busy) return;
            busy = true;
            try {
                if (engine.IsConnected) {
                    engine.Disconnect(); previouslyConnected = false; ClearCompanions();
                    SetStatus("Disconnected. Unapplied previews were cleared.", false);
                } else {
                    engine.Connect();
                    if (!engine.IsConnected) throw new InvalidOperationException(engine.ConnectionStatus ?? "Could not connect to the game.");
                    LoadCompanions();
                }
            } catch (Exception exception) { ClearCompanions(); SetStatus("Could not load companions: " + exception.Message, true); }
            finally { busy = false; RefreshAvailability(); }
        }

        private void Reload() {
            if (busy || !engine.IsConnected) return;
            busy = true;
            try { LoadCompanions(); }
            catch (Exception exception) { ClearCompanions(); SetStatus("Could not reload companions: " + exception.Message, true); }
            finally { busy = false; RefreshAvailability(); }
        }

        private void LoadCompanions() {
            var loaded = engine.ReadCompanions(); ClearCompanions();
            if (loaded == null) throw new InvalidOperationException("The companion reader returned no result.");
            var seenSlots = new HashSet<int>();
            foreach (var item in loaded) {
                ValidateSnapshot(item);
                if (!seenSlots.Add(item.SlotIndex)) throw new InvalidOperationException("The game returned a duplicate companion slot. Reload before editing.");
                companions.Add(item);
            }
            ShowRoster(0);
            SetStatus(companions.Count == 0 ? "No companions found. Adopt a companion, then reload." : "Loaded " + companions.Count.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " companions. No game values were changed.", false);
        }

        private static void ValidateSnapshot(CompanionSnapshot item) {
            if (item == null || item.SlotIndex < 0 || string.IsNullOrEmpty(item.Identity) ||
                item.CoreClasses == null || item.CoreClasses.Length != 3 ||
                item.Mutations == null || item.Mutations.Length != 3) {
                throw new InvalidOperationException("A companion record is incomplete. Reload before editing.");
            }
            for (int i = 0; i < 3; i++) {
                if (item.CoreClasses[i] < 0 || item.CoreClasses[i] > 3 || item.Mutations[i] < 0 || item.Mutations[i] > 10) {
                    throw new InvalidOperationException("A companion has unsupported battle traits. No edits were staged.");
                }
            }
        }

        private void ClearCompanions() { companions.Clear(); pending.Clear(); loading = true; try { companionList.Items.Clear(); } finally { loading = false; } LoadSelected(); RefreshPreview(); }
        private CompanionSnapshot SelectedCompanion {
            get { return companionList.SelectedIndex < 0 || companionList.SelectedIndex >= companions.Count ? null : companions[companionList.SelectedIndex]; }
        }

        private void LoadSelected() {
            if (loading) return; loading = true;
            try {
                var snapshot = SelectedCompanion; CompanionEdit edit = null; bool hasEdit = snapshot != null && pending.TryGetValue(snapshot.SlotIndex, out edit);
                classOverrides.Checked = snapshot != null && (hasEdit ? edit.UseClassOverrides : snapshot.UseClassOverrides);
                for (int i = 0; i < 3; i++) {
                    classInputs[i].SelectedIndex = snapshot == null ? -1 : (hasEdit ? edit.CoreClasses[i] : snapshot.CoreClasses[i]);
                    mutationInputs[i].Value = snapshot == null ? 0 : (hasEdit ? edit.Mutations[i] : snapshot.Mutations[i]);
                }
                detail.Text = snapshot == null ? "Connect with a save loaded to read your companions." :
                    CompanionLabel(snapshot) + Environment.NewLine + (string.IsNullOrWhiteSpace(snapshot.Species) ? "Species unavailable" : snapshot.Species) +
                    " · Unspent genes: " + snapshot.AvailableMutations.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " (preserved)";
                toolTip.SetToolTip(detail, detail.Text); UpdateMutationTotal();
            } finally { loading = false; }
            UpdateControlStates();
        }

        private void StagePendingEdit() {
            if (loading || busy || !engine.IsConnected) return;
            CompanionSnapshot snapshot = SelectedCompanion; if (snapshot == null) return;
            int[] classes = new int[3];
            int[] mutations = new int[3];
            for (int i = 0; i < 3; i++) {
                if (classInputs[i].SelectedIndex < 0) return;
                classes[i] = classInputs[i].SelectedIndex;
                mutations[i] = decimal.ToInt32(mutationInputs[i].Value);
            }
            StagePendingEdit(snapshot, classOverrides.Checked, classes, mutations);
            UpdateMutationTotal();
            ShowRoster(companionList.SelectedIndex);
            RefreshPreview();
        }

        private void StagePendingEdit(CompanionSnapshot snapshot, bool useOverrides, int[] classes, int[] mutations) {
            bool unchanged = useOverrides == snapshot.UseClassOverrides;
            for (int i = 0; i < 3; i++) unchanged &= classes[i] == snapshot.CoreClasses[i] && mutations[i] == snapshot.Mutations[i];
            if (unchanged) { pending.Remove(snapshot.SlotIndex); return; }
            pending[snapshot.SlotIndex] = new CompanionEdit {
                Original = snapshot, UseClassOverrides = useOverrides,
                CoreClasses = (int[])classes.Clone(), Mutations = (int[])mutations.Clone()
            };
        }

        private void StageMaximum(bool all) {
            if (busy || !engine.IsConnected || companions.Count == 0) return;
            CompanionSnapshot selected = SelectedCompanion;
            foreach (CompanionSnapshot snapshot in companions) {
                if (all || ReferenceEquals(snapshot, selected)) StagePendingEdit(snapshot, true, new int[] { 3, 3, 3 }, new int[] { 10, 10, 10 });
            }
            ShowRoster(companionList.SelectedIndex); LoadSelected(); RefreshPreview();
            SetStatus("Maximum preview staged: S classes and 10 mutations per trait. Click Apply pending to write it.", false);
        }

        private void ClearPending() {
            if (busy) return; pending.Clear(); ShowRoster(companionList.SelectedIndex); LoadSelected(); RefreshPreview(); SetStatus("Pending changes cleared. No game values were changed.", false);
        }

        private void ShowRoster(int selectedIndex) {
            loading = true; companionList.BeginUpdate();
            try {
                companionList.Items.Clear();
                foreach (CompanionSnapshot item in companions) companionList.Items.Add(CompanionLabel(item) + (pending.ContainsKey(item.SlotIndex) ? "  • pending" : string.Empty));
                companionList.SelectedIndex = companions.Count == 0 ? -1 : Math.Max(0, Math.Min(companions.Count - 1, selectedIndex));
            } finally { companionList.EndUpdate(); loading = false; }
            LoadSelected();
        }

        private static string CompanionLabel(CompanionSnapshot snapshot) {
            return (snapshot.SlotIndex + 1).ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " · " + (string.IsNullOrWhiteSpace(snapshot.Name) ? "Unnamed companion" : snapshot.Name);
        }

        private void UpdateMutationTotal() {
            int sum = 0; foreach (NumericUpDown input in mutationInputs) sum += decimal.ToInt32(input.Value);
            total.Text = "Mutations: " + sum.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " / 30 · Maximum 10 per trait";
        }

        private void RefreshPreview() {
            pendingCount.Text = "PENDING CHANGES · " + pending.Count.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + (pending.Count == 1 ? " COMPANION" : " COMPANIONS");
            var text = new StringBuilder();
            foreach (CompanionSnapshot snapshot in companions) {
                CompanionEdit edit; if (!pending.TryGetValue(snapshot.SlotIndex, out edit)) continue;
                if (text.Length > 0) text.AppendLine(); text.AppendLine(CompanionLabel(snapshot));
                if (edit.UseClassOverrides != snapshot.UseClassOverrides) text.AppendLine("Custom classes: " + (snapshot.UseClassOverrides ? "on" : "off") + " → " + (edit.UseClassOverrides ? "on" : "off"));
                for (int i = 0; i < 3; i++) {
                    bool classChanged = snapshot.CoreClasses[i] != edit.CoreClasses[i];
                    if (edit.UseClassOverrides != snapshot.UseClassOverrides || classChanged) {
                        if (!snapshot.UseClassOverrides && !edit.UseClassOverrides) text.AppendLine(Axes[i] + " stored class: " + Classes[snapshot.CoreClasses[i]] + " → " + Classes[edit.CoreClasses[i]] + " (generated class stays active)");
                        else { string before = snapshot.UseClassOverrides ? Classes[snapshot.CoreClasses[i]] : "Generated"; string after = edit.UseClassOverrides ? Classes[edit.CoreClasses[i]] : "Generated"; text.AppendLine(Axes[i] + " class: " + before + " → " + after); if (!edit.UseClassOverrides && classChanged) text.AppendLine(Axes[i] + " stored class: " + Classes[snapshot.CoreClasses[i]] + " → " + Classes[edit.CoreClasses[i]]); }
                    }
                    if (snapshot.Mutations[i] != edit.Mutations[i]) text.AppendLine(Axes[i] + " mutations: " + snapshot.Mutations[i].ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " → " + edit.Mutations[i].ToString(global::System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            preview.Text = text.Length == 0 ? "No changes staged. Reading and previewing do not edit the game." : text.ToString().TrimEnd();
            UpdateControlStates();
        }

        private void ApplyPending() {
            if (busy || !engine.IsConnected || pending.Count == 0) return;
            busy = true; UpdateControlStates(); int count = pending.Count;
            try {
                var ordered = new List<CompanionEdit>(); foreach (CompanionSnapshot snapshot in companions) { CompanionEdit edit; if (pending.TryGetValue(snapshot.SlotIndex, out edit)) ordered.Add(edit); }
                engine.Apply(ordered); ClearCompanions();
                try { LoadCompanions(); SetStatus("Applied and re-read " + count.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " companion" + (count == 1 ? "." : "s.") + " Save in-game to retain your changes.", false); }
                catch (Exception exception) { ClearCompanions(); SetStatus("Changes were applied, but reload failed: " + exception.Message + ". Reload before making more edits.", true); }
            } catch (Exception exception) { SetStatus("Companion edit stopped: " + exception.Message + ". Reload if you changed saves or companions.", true); }
            finally { busy = false; RefreshAvailability(); }
        }

        private void RefreshAvailability() {
            if (disposedEngine) return; try { bool connected = engine.IsConnected; if (previouslyConnected && !connected) { ClearCompanions(); SetStatus("The game connection ended. Load your save, then connect again.", true); } previouslyConnected = connected; connection.Text = (connected ? "● CONNECTED · " : "○ DISCONNECTED · ") + (engine.ConnectionStatus ?? string.Empty); connection.ForeColor = connected ? TrainerForm.Accent : TrainerForm.MutedText; toolTip.SetToolTip(connection, connection.Text + (string.IsNullOrEmpty(engine.GamePath) ? string.Empty : Environment.NewLine + engine.GamePath)); connectButton.Text = connected ? "Disconnect" : "Connect & load"; UpdateControlStates(); }
            catch (Exception exception) { SetStatus("Could not refresh connection: " + exception.Message, true); }
        }

        private void UpdateControlStates() {
            bool ready = !disposedEngine && engine.IsConnected && !busy; bool hasSelection = ready && SelectedCompanion != null;
            connectButton.Enabled = !busy; reloadButton.Enabled = ready; companionList.Enabled = ready && companions.Count > 0;
            classOverrides.Enabled = hasSelection; for (int i = 0; i < 3; i++) { classInputs[i].Enabled = hasSelection && classOverrides.Checked; mutationInputs[i].Enabled = hasSelection; }
            maximumSelected.Enabled = hasSelection; maximumAll.Enabled = ready && companions.Count > 0;
            clearButton.Enabled = !busy && pending.Count > 0;
            applyButton.Enabled = ready && pending.Count > 0;
        }

        private void SetStatus(string message, bool isError) { status.Text = message ?? string.Empty; status.ForeColor = isError ? TrainerForm.ErrorColor : TrainerForm.MutedText; toolTip.SetToolTip(status, status.Text); }
        private void DisposeEngineSafely() { if (disposedEngine) return; statusTimer.Stop(); disposedEngine = true; try { engine.Disconnect(); } finally { engine.Dispose(); } }
        protected override void Dispose(bool disposing) { if (disposing) { DisposeEngineSafely(); statusTimer.Dispose(); toolTip.Dispose(); } base.Dispose(disposing); }
    }
}
