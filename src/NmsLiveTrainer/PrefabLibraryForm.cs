/*
 * Runs a Windows Forms window that saves a whole owned base as a named layout and appends copies
 * of saved layouts to an owned destination, with all save-file work done by
 * PrefabLibraryController. Every button and selection goes through StartOperation, which locks the
 * inputs and hands an operation name and value to DoWork on a BackgroundWorker thread. DoWork
 * calls the matching controller method, and on completion RefreshView rebuilds every list, count,
 * enabled state and status line from the controller. The controller holds all selections and
 * results; the form keeps only the loading flag, which stops its own repopulation from firing
 * selection requests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace NmsLiveTrainer {
    public sealed class PrefabLibraryForm : Form {
        private readonly PrefabLibraryController controller;
        private readonly System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Checked before every operation. A null argument becomes a delegate that always allows,
        /// so StartOperation can call it without a null check.
        /// </summary>
        private readonly Func<bool> actionAllowed;
        private readonly ComboBox character, source, layout, destination, anchor;
        private readonly TextBox layoutName, exclusions;
        private readonly Button inspect, capture, preview, place;
        private readonly Label characterLabel, captureCounts, placementCounts, status;
        private readonly TabControl tabs;
        private readonly CheckBox pilot;
        /// <summary>
        /// True only while RefreshView refills the combos. Each refill changes SelectedIndex, and
        /// without this flag those changes would start new worker requests.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Lets an owner see that a prefab request is still in flight.
        /// </summary>
        public bool IsBusy { get { return worker.IsBusy; } }
        public PrefabLibraryForm(PrefabLibraryController controller) : this(controller, null) { }
        public PrefabLibraryForm(PrefabLibraryController controller, Func<bool> actionAllowed) {
            if (controller == null) throw new ArgumentNullException("controller");
            this.controller = controller; this.actionAllowed = actionAllowed ?? delegate() { return true; };
            Text = "calrafen Sky · Prefab library"; Font = new System.Drawing.Font("Segoe UI", 9F);
            BackColor = TrainerForm.Canvas; ForeColor = TrainerForm.PrimaryText;
            ClientSize = new System.Drawing.Size(820, 680); MinimumSize = new System.Drawing.Size(836, 719);
            StartPosition = FormStartPosition.CenterParent;
            AddLabel(this, "Prefab library", 24, 18, 770, 42, 22F, System.Drawing.FontStyle.Bold);
            AddLabel(this, "Choose a saved layout and an owned destination. Reuse the structure, placed interiors and saved wire spans.", 26, 70, 766, 26, 10F, System.Drawing.FontStyle.Regular);
            AddLabel(this, "OFFLINE · Save and close No Man's Sky and NomNom first. Placement changes a saved pair; reload to see it. Inventories, jobs, NPCs and terrain do not travel.", 26, 104, 766, 44, 9F, System.Drawing.FontStyle.Regular);
            inspect = TrainerForm.CreateButton("Check newest save", false); inspect.Name = "InspectPrefabSaves"; inspect.SetBounds(26, 158, 205, 34); inspect.Click += delegate { StartOperation("inspect", null); }; Controls.Add(inspect);
            character = CreateCombo("PrefabCharacter", 245, 158, 548); Controls.Add(character);
            // Shares the character combo's bounds; RefreshView shows the combo only when there is
            // more than one character and shows this label otherwise.
            characterLabel = AddLabel(this, "Character: check the newest save first.", 245, 158, 548, 34, 9F, System.Drawing.FontStyle.Regular);
            // Each selection handler passes the chosen item's Token as the operation value, so the
            // controller receives the token rather than the display text.
            character.SelectedIndexChanged += delegate { if (!loading && character.SelectedItem != null) StartOperation("character", ((BaseThemeCharacter)character.SelectedItem).Token); };
            tabs = new TabControl { Location = new System.Drawing.Point(26, 208), Size = new System.Drawing.Size(766, 354) }; Controls.Add(tabs);
            // The place and capture buttons go on these two tab pages.
            TabPage placeTab = CreateTab("Place a saved layout"), captureTab = CreateTab("Save a building");
            tabs.TabPages.Add(placeTab); tabs.TabPages.Add(captureTab);
            AddLabel(placeTab, "Saved layout", 14, 15, 128, 24, 9F, System.Drawing.FontStyle.Bold); layout = CreateCombo("PrefabLayout", 148, 12, 584); placeTab.Controls.Add(layout);
            AddLabel(placeTab, "Owned destination", 14, 60, 128, 24, 9F, System.Drawing.FontStyle.Bold); destination = CreateCombo("PrefabDestination", 148, 57, 584); placeTab.Controls.Add(destination);
            AddLabel(placeTab, "Place at", 14, 105, 128, 24, 9F, System.Drawing.FontStyle.Bold); anchor = CreateCombo("PrefabAnchor", 148, 102, 584); placeTab.Controls.Add(anchor);
            pilot = new CheckBox { Name = "PrefabExperimentalPilot", Text = "I understand that wire connections and power need checking after reload.", ForeColor = TrainerForm.MutedText }; pilot.SetBounds(14, 185, 718, 24); placeTab.Controls.Add(pilot);
            // Runs on the UI thread, not the worker. A failure is reported through
            // controller.ReadFailed so it appears as status, and RefreshView then resets the box
            // to the controller's acknowledged state.
            pilot.CheckedChanged += delegate { if (!loading) { try { controller.AcknowledgeExperimentalPilot(pilot.Checked); } catch (Exception error) { controller.ReadFailed(error.Message); } RefreshView(); } };
            placementCounts = AddLabel(placeTab, "Choose a saved layout, owned planetary destination and saved origin or stock marker.", 14, 147, 718, 36, 10F, System.Drawing.FontStyle.Regular); placementCounts.Name = "PrefabPlacementCounts";
            preview = TrainerForm.CreateButton("Check placement", false); preview.Name = "PreviewPrefabPlacement"; preview.SetBounds(14, 212, 254, 38); preview.Click += delegate { StartOperation("preview", null); }; placeTab.Controls.Add(preview);
            this.place = TrainerForm.CreateButton("Place one copy · first test", true); this.place.Name = "PlacePrefab"; this.place.SetBounds(282, 212, 450, 38); this.place.Click += delegate { StartOperation("place", null); }; placeTab.Controls.Add(this.place);
            AddLabel(placeTab, "Keeps existing objects and adds one complete copy. Choose a clear destination; overlap and power need checking in-game.", 14, 263, 718, 35, 9F, System.Drawing.FontStyle.Regular);
            AddLabel(captureTab, "Whole source base", 14, 15, 128, 24, 9F, System.Drawing.FontStyle.Bold); source = CreateCombo("PrefabSource", 148, 12, 584); captureTab.Controls.Add(source);
            AddLabel(captureTab, "Layout name", 14, 60, 128, 24, 9F, System.Drawing.FontStyle.Bold);
            layoutName = new TextBox { Name = "PrefabLayoutName", Text = "Prefab One", MaxLength = 64, BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText }; layoutName.SetBounds(148, 58, 584, 28); captureTab.Controls.Add(layoutName);
            captureCounts = AddLabel(captureTab, "Choose your completed owned planetary source base explicitly.", 14, 104, 718, 30, 10F, System.Drawing.FontStyle.Regular); captureCounts.Name = "PrefabCaptureCounts";
            exclusions = new TextBox { Name = "PrefabExclusions", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = TrainerForm.Surface, ForeColor = TrainerForm.MutedText, BorderStyle = BorderStyle.FixedSingle }; exclusions.SetBounds(14, 144, 718, 74); captureTab.Controls.Add(exclusions);
            // Sends the name box text as the value; MaxLength caps it at 64 characters.
            this.capture = TrainerForm.CreateButton("Save layout to my library", true); this.capture.Name = "CapturePrefabLayout"; this.capture.SetBounds(14, 232, 718, 38); this.capture.Click += delegate { StartOperation("capture", layoutName.Text); }; captureTab.Controls.Add(this.capture);
            AddLabel(captureTab, "All verified eligible parts are captured together. Unsupported records and unresolved cables are excluded and counted; no base claim or hidden state is copied.", 14, 283, 718, 40, 9F, System.Drawing.FontStyle.Regular);
            layout.SelectedIndexChanged += delegate { if (!loading && layout.SelectedItem != null) StartOperation("layout", ((PrefabLayoutInfo)layout.SelectedItem).Token); };
            destination.SelectedIndexChanged += delegate { if (!loading && destination.SelectedItem != null) StartOperation("destination", ((PrefabBaseChoice)destination.SelectedItem).Token); };
            anchor.SelectedIndexChanged += delegate { if (!loading && anchor.SelectedItem != null) StartOperation("anchor", ((PrefabAnchorChoice)anchor.SelectedItem).Token); };
            source.SelectedIndexChanged += delegate { if (!loading && source.SelectedItem != null) StartOperation("source", ((PrefabBaseChoice)source.SelectedItem).Token); };
            status = AddLabel(this, String.Empty, 26, 578, 766, 88, 9F, System.Drawing.FontStyle.Regular); status.Name = "PrefabStatus";
            worker.DoWork += new System.ComponentModel.DoWorkEventHandler(DoWork);
            // Runs on the UI thread after DoWork. An exception from DoWork arrives as args.Error
            // and is passed to ReadFailed instead of being rethrown. The refresh that follows runs
            // either way and re-enables the controls that StartOperation disabled.
            worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs args) { if (args.Error != null) controller.ReadFailed(args.Error.Message); RefreshView(); };
            FormClosing += new FormClosingEventHandler(HandleFormClosing);
            // The library is loaded only for a fresh controller. Reopening the form over a
            // controller that already has layouts or a character keeps those selections. A library
            // that cannot be read still opens the window, with the reason as its status.
            if (controller.Layouts.Count == 0 && controller.CharacterToken == null && !controller.RecoveryRequired) { try { controller.LoadLibrary(); } catch (Exception error) { controller.ReadFailed(error.Message); } }
            // When exactly one layout exists and none is chosen, it is selected so the place tab
            // starts with it.
            if (!controller.RecoveryRequired && controller.Layouts.Count == 1 && controller.LayoutToken == null) controller.SelectLayout(controller.Layouts[0].Token);
            // The capture tab is removed once, at construction; nothing in this form adds it back
            // if capture later becomes possible.
            if (!controller.CanCapture) tabs.TabPages.Remove(captureTab);
            RefreshView();
        }
        private static Label AddLabel(Control control, string text, int x, int y, int width, int height, float size, System.Drawing.FontStyle style) { Label label = TrainerForm.CreateLabel(text, size, TrainerForm.PrimaryText, style); label.SetBounds(x, y, width, height); control.Controls.Add(label); return label; }
        private static TabPage CreateTab(string text) { return new TabPage(text) { BackColor = TrainerForm.Canvas, ForeColor = TrainerForm.PrimaryText }; }
        private static ComboBox CreateCombo(string name, int x, int y, int width) { ComboBox combo = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText }; combo.SetBounds(x, y, width, 30); return combo; }
        /// <summary>
        /// Guards run in this order. A busy worker, an unavailable controller or a required
        /// recovery returns silently, so a second click during a request is ignored. A blocked
        /// actionAllowed shows a message. Capture and place are also checked against the
        /// controller's own flags.
        /// </summary>
        private void StartOperation(string operation, string value) {
            if (worker.IsBusy || !controller.Available || controller.RecoveryRequired) return;
            if (!actionAllowed()) { status.Text = "Another trainer operation is active. Finish it before using the prefab library."; return; }
            if ((operation == "capture" && !controller.CanCapture) || (operation == "place" && !controller.CanPlace)) return;
            // Disabling the tab control also locks every combo, box and button on both tabs until
            // the completion refresh.
            inspect.Enabled = character.Enabled = tabs.Enabled = false;
            status.Text = operation == "place" ? "Appending one verified copy with a fresh paired backup…" : operation == "capture" ? "Saving the verified whole-building layout to your library…" : "Checking the saved layout, source and newest base snapshot…";
            // The argument is always a two-element array of operation and value. The value is null
            // for the inspect, preview and place buttons.
            worker.RunWorkerAsync(new[] { operation, value });
        }
        /// <summary>
        /// Runs on the worker thread and calls only controller methods, not controls. Any unknown
        /// operation name throws, and the completion handler reports that as a failure.
        /// </summary>
        private void DoWork(object sender, System.ComponentModel.DoWorkEventArgs args) {
            string[] work = (string[])args.Argument;
            if (work[0] == "inspect") controller.Inspect();
            else if (work[0] == "character") controller.SelectCharacter(work[1]);
            else if (work[0] == "source") controller.SelectSource(work[1]);
            else if (work[0] == "capture") controller.Capture(work[1]);
            else if (work[0] == "layout") { controller.SelectLayout(work[1]); RefreshPlacementPreview(); }
            else if (work[0] == "destination") { controller.SelectDestination(work[1]); RefreshPlacementPreview(); }
            else if (work[0] == "anchor") { controller.SelectAnchor(work[1]); RefreshPlacementPreview(); }
            else if (work[0] == "preview") controller.ReadPlacementPreview();
            else if (work[0] == "place") controller.Place();
            else throw new InvalidOperationException("Unknown prefab view operation.");
        }
        /// <summary>
        /// Reads the placement preview only when layout, destination and anchor are all chosen, so
        /// changing any one of the three recalculates the counts once the set is complete.
        /// </summary>
        private void RefreshPlacementPreview() { if (controller.LayoutToken != null && controller.DestinationToken != null && controller.AnchorToken != null) controller.ReadPlacementPreview(); }
        /// <summary>
        /// Clears the list and resets the index to -1 before searching, so a null or unmatched
        /// token leaves no selection. The first item whose token matches is selected. Callers run
        /// this with loading set, so the index changes start no requests.
        /// </summary>
        private static void FillCombo<T>(ComboBox combo, IList<T> values, string selected, Func<T, string> token) { combo.Items.Clear(); foreach (T value in values) combo.Items.Add(value); combo.SelectedIndex = -1; for (int i = 0; i < values.Count; i++) if (token(values[i]) == selected) { combo.SelectedIndex = i; return; } }
        /// <summary>
        /// Used while no placement counts exist. It describes the layout whose token matches
        /// LayoutToken, or gives a generic hint when none matches.
        /// </summary>
        private string DescribeSelectedLayout() { foreach (PrefabLayoutInfo candidate in controller.Layouts) if (candidate.Token == controller.LayoutToken) return candidate.Name + ": archived " + candidate.SourceObjects + " objects / proposed placement " + candidate.ProposedPlacementObjects + ".\n" + candidate.PreservedElectricalConnections + " saved wire segments; connections and power need a reload test."; return "Choose a saved layout and owned destination. The default base position is used unless you choose a saved marker."; }
        public void RefreshView() {
            // The label defaults to the prompt and is overwritten only if a character's token
            // matches CharacterToken; that character's ToString text is then followed by "· newest
            // save".
            loading = true; FillCombo(character, controller.Characters, controller.CharacterToken, delegate(BaseThemeCharacter value) { return value.Token; }); FillCombo(source, controller.Bases, controller.SourceToken, delegate(PrefabBaseChoice value) { return value.Token; }); FillCombo(destination, controller.Bases, controller.DestinationToken, delegate(PrefabBaseChoice value) { return value.Token; }); FillCombo(layout, controller.Layouts, controller.LayoutToken, delegate(PrefabLayoutInfo value) { return value.Token; }); FillCombo(anchor, controller.Anchors, controller.AnchorToken, delegate(PrefabAnchorChoice value) { return value.Token; }); character.Visible = controller.Characters.Count > 1; characterLabel.Visible = !character.Visible; characterLabel.Text = "Character: check the newest save first."; foreach (BaseThemeCharacter value in controller.Characters) if (value.Token == controller.CharacterToken) characterLabel.Text = value + " · newest save"; pilot.Checked = controller.ExperimentalPilotAcknowledged;
            // Ready needs an idle worker, an available controller and no required recovery. On top
            // of that, the acknowledgement box needs placement counts to exist, and the preview
            // button needs all three placement tokens.
            loading = false; bool ready = !worker.IsBusy && controller.Available && !controller.RecoveryRequired; inspect.Enabled = character.Enabled = tabs.Enabled = ready; pilot.Enabled = ready && controller.PlacementCounts != null; capture.Enabled = ready && controller.CanCapture; place.Enabled = ready && controller.CanPlace; preview.Enabled = ready && controller.LayoutToken != null && controller.DestinationToken != null && controller.AnchorToken != null;
            // For example, a source with 50 objects of which 46 are included shows "Source: 50
            // objects · Include: 46 · Exclude: 4".
            PrefabCapturePreview captured = controller.CaptureCounts; captureCounts.Text = captured == null ? "Choose your completed owned planetary source base explicitly." : "Source: " + captured.SourceObjects + " objects · Include: " + captured.IncludedObjects + " · Exclude: " + captured.ExcludedObjects;
            // Lists one line per exclusion group, as count and reason; with no capture counts the
            // box is emptied.
            StringBuilder exclusionText = new StringBuilder(); if (captured != null) foreach (PrefabExclusion exclusion in captured.Exclusions) exclusionText.AppendLine(exclusion.Objects + " · " + exclusion.Reason); exclusions.Text = exclusionText.ToString();
            // For example, 120 existing objects and a 45-object copy show "Existing 120 + one copy
            // 45 = 165 saved objects"; the total is shown as the controller reports it.
            PrefabPlacementPreview counts = controller.PlacementCounts; placementCounts.Text = counts == null ? DescribeSelectedLayout() : "Existing " + counts.ExistingObjects + " + one copy " + counts.AppendedObjects + " = " + counts.ExpectedTotalObjects + " saved objects.\nSkipped foreign / unsupported bases: " + controller.SkippedBases + ". Existing objects stay in place.";
            // The status turns the error color whenever recovery is required, which is also when
            // every action is locked.
            status.ForeColor = controller.RecoveryRequired ? TrainerForm.ErrorColor : TrainerForm.PrimaryText; status.Text = controller.Status;
        }
        /// <summary>
        /// Keeps the window open while a request runs, so the completion handler can still refresh
        /// it. The user sees why the close was refused.
        /// </summary>
        private void HandleFormClosing(object sender, FormClosingEventArgs args) { if (worker.IsBusy) { args.Cancel = true; status.Text = "Wait for this prefab request to finish before closing."; } }
    }
}
