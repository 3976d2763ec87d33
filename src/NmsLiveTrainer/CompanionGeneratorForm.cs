/*
 * Builds a window where the user picks a creature preset, adjusts name, size, trust, age and
 * battle options, generates a companion, and then exports it to a file or writes it into a game
 * save. Every option edit goes through OptionChanged, which drops the current candidate, so export
 * and save only ever act on a preview built from the current settings. Automatic saving runs on a
 * BackgroundWorker. If the worker reports that a character must be chosen, the completion handler
 * asks on the UI thread and restarts the worker with that target. The loading, saveCompleted and
 * recoveryRequired flags decide which buttons Busy turns back on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NmsLiveTrainer {
public sealed class CompanionGeneratorForm : Form {
	private readonly CompanionGenerator generator;
	/// <summary>
	/// May be null, which keeps both save buttons disabled. Only an
	/// ICompanionAutomaticSaveInstaller enables Save to game, while any non-null installer enables
	/// the advanced save chooser.
	/// </summary>
	private readonly ICompanionSaveInstaller installer;
	/// <summary>
	/// Each preset is appended here and to the combo box in the same call, so the two lists stay in
	/// step.
	/// </summary>
	private readonly List<GeneratorPreset> presets = new List<GeneratorPreset>();
	private readonly ComboBox presetInput;
	private readonly TextBox nameInput;
	private readonly CheckBox maximumInput;
	private readonly CheckBox adultInput;
	private readonly CheckBox scaleEnabled;
	private readonly CheckBox trustEnabled;
	private readonly NumericUpDown scaleInput;
	private readonly NumericUpDown trustInput;
	private readonly Label presetDetails;
	private readonly Label status;
	private readonly TextBox preview;
	private readonly Button exportButton;
	private readonly Button addButton;
	private readonly Button generateButton;
	private readonly Button importButton;
	private readonly Button chooseSaveButton;
	private readonly LinkLabel backupLink;
	private readonly System.ComponentModel.BackgroundWorker saveWorker = new System.ComponentModel.BackgroundWorker();
	/// <summary>
	/// The last generated companion. It is cleared whenever an option changes or generation fails,
	/// and export and both save paths do nothing while it is null.
	/// </summary>
	private GeneratedCompanion? candidate;
	/// <summary>
	/// Set while PresetChanged writes several controls, so their change events do not each reset
	/// the candidate.
	/// </summary>
	private bool loading;
	/// <summary>
	/// Set after a successful save so the same candidate cannot be added twice. It is cleared by
	/// any option change and by a new generation.
	/// </summary>
	private bool saveCompleted;
	/// <summary>
	/// Once set after a failed or unverified install, nothing in this form clears it, so both save
	/// buttons stay off for the rest of the form's life.
	/// </summary>
	private bool recoveryRequired;
	private string? backupDirectory;
	/// <summary>
	/// A null Target tells the worker to look up the newest save itself. A set Target is a
	/// character the user picked after the first attempt asked for one.
	/// </summary>
	private sealed class SaveRequest { internal GeneratedCompanion? Companion; internal CompanionSaveTarget? Target; }
	/// <summary>
	/// Defaults to ChooseCharacter. It is internal so other code can supply the choice without
	/// showing the dialog.
	/// </summary>
	internal Func<IList<CompanionSaveTarget>, CompanionSaveTarget?> CharacterChooser;

	public CompanionGeneratorForm(CompanionGenerator generator) : this(generator, null) {}
	/// <summary>
	/// With a null installer the form still generates and exports, but every save path stays
	/// disabled.
	/// </summary>
	public CompanionGeneratorForm(CompanionGenerator generator, ICompanionSaveInstaller? installer) {
		if (generator == null) throw new ArgumentNullException("generator");
		this.generator = generator;
		this.installer = installer;
		CharacterChooser = ChooseCharacter;
		Text = "calrafen Sky · Companion generator";
		Font = new Font("Segoe UI", 9F);
		BackColor = TrainerForm.Canvas;
		ForeColor = TrainerForm.PrimaryText;
		AutoScaleMode = AutoScaleMode.Dpi;
		ClientSize = new Size(1040, 790);
		MinimumSize = new Size(920, 760);
		StartPosition = FormStartPosition.CenterParent;

		// Five rows: heading, preset picker, options, a preview that takes all remaining height,
		// and the footer buttons and messages.
		var root = new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(24,18,24,16), ColumnCount=1, RowCount=5 };
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 175F));
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 148F));
		Controls.Add(root);
		var heading = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=2 };
		heading.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
		heading.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		heading.Controls.Add(CreateLabel("Companion generator", 23F, FontStyle.Bold), 0, 0);
		heading.Controls.Add(CreateLabel("Customize a creature, generate its preview, then Save to game. One character saves directly; if you have several, choose the character once. No companion file is needed.", 10F, FontStyle.Regular), 0, 1);
		root.Controls.Add(heading, 0, 0);

		var selection = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=3 };
		selection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86F));
		selection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		selection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
		selection.Controls.Add(CreateLabel("PRESET", 9F, FontStyle.Bold), 0, 0);
		// Owner-drawn so the list items use the form's surface and text colors. DrawPresetItem
		// paints each item.
		presetInput = new ComboBox { Name="GeneratorPreset", DropDownStyle=ComboBoxStyle.DropDownList, Dock=DockStyle.Top, Margin=new Padding(3,8,12,0), BackColor=TrainerForm.Surface, ForeColor=TrainerForm.PrimaryText, FlatStyle=FlatStyle.Flat, DrawMode=DrawMode.OwnerDrawFixed, ItemHeight=22 };
		presetInput.DrawItem += DrawPresetItem;
		presetInput.DisplayMember = "DisplayName";
		presetInput.SelectedIndexChanged += PresetChanged;
		selection.Controls.Add(presetInput, 1, 0);
		importButton = CreateButton("Open companion file…", "ImportCompanionPreset"); importButton.Click += ImportClicked;
		selection.Controls.Add(importButton, 2, 0);
		root.Controls.Add(selection, 0, 1);

		var options = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2 };
		options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53F));
		options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47F));
		var inputs = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=4 };
		inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
		inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		for (int row=0; row<4; row++) inputs.RowStyles.Add(new RowStyle(SizeType.Absolute, 39F));
		inputs.Controls.Add(CreateLabel("Companion name", 9F, FontStyle.Regular), 0, 0);
		// This limits typed names to 31 characters, not bytes. Only names copied from a preset are
		// cut to 31 UTF-8 bytes, by LimitUtf8.
		nameInput = new TextBox { Name="GeneratedCompanionName", MaxLength=31, Dock=DockStyle.Top, Margin=new Padding(3,8,20,0), BackColor=TrainerForm.Surface, ForeColor=TrainerForm.PrimaryText };
		nameInput.TextChanged += OptionChanged; inputs.Controls.Add(nameInput, 1, 0);
		scaleEnabled = NamedCheck("Custom size", "GeneratorUseScale");
		// The 0.1–20 range only applies until a preset is selected, because PresetChanged replaces
		// both bounds with the preset's own limits.
		scaleInput = Number("GeneratorScale", 0.1M, 20M, 1M, 2); scaleInput.Enabled=false;
		// Toggling the checkbox enables the spinner and also invalidates the preview, because it
		// changes whether a scale is sent at all.
		scaleEnabled.CheckedChanged += delegate { scaleInput.Enabled=scaleEnabled.Checked; OptionChanged(null,null); };
		inputs.Controls.Add(scaleEnabled, 0, 1); inputs.Controls.Add(scaleInput, 1, 1);
		trustEnabled = NamedCheck("Custom trust", "GeneratorUseTrust");
		trustInput = Number("GeneratorTrust", 0M, 1M, 1M, 2); trustInput.Enabled=false;
		trustEnabled.CheckedChanged += delegate { trustInput.Enabled=trustEnabled.Checked; OptionChanged(null,null); };
		inputs.Controls.Add(trustEnabled, 0, 2); inputs.Controls.Add(trustInput, 1, 2);
		// Checked is set before the handler is attached, so the initial value does not trigger
		// OptionChanged.
		adultInput = NamedCheck("Make adult", "GeneratorAdult"); adultInput.Checked=true; adultInput.CheckedChanged += OptionChanged;
		inputs.Controls.Add(adultInput, 0, 3);
		maximumInput = NamedCheck("S classes + max mutations", "GeneratorMaxBattleStats"); maximumInput.Checked=true; maximumInput.CheckedChanged += OptionChanged;
		inputs.Controls.Add(maximumInput, 1, 3);
		options.Controls.Add(inputs, 0, 0);
		presetDetails = CreateLabel(String.Empty, 9F, FontStyle.Regular);
		presetDetails.Name="GeneratorPresetDetails"; presetDetails.Padding=new Padding(12,5,0,0);
		options.Controls.Add(presetDetails, 1, 0);
		root.Controls.Add(options, 0, 2);

		preview = new TextBox { Name="GeneratorPreview", Dock=DockStyle.Fill, Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Both, WordWrap=false, BackColor=TrainerForm.Surface, ForeColor=TrainerForm.PrimaryText, Font=new Font("Consolas", 9F) };
		root.Controls.Add(preview, 0, 3);

		var footer = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=3, RowCount=4 };
		footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
		footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
		footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
		footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
		footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
		generateButton = CreateButton("Generate preview", "GenerateCompanionPreview"); generateButton.Click += GenerateClicked;
		footer.Controls.Add(generateButton, 0, 0);
		exportButton = CreateButton("Save for sharing…", "ExportGeneratedCompanion"); exportButton.Enabled=false; exportButton.Click += ExportClicked;
		footer.Controls.Add(exportButton, 1, 0);
		addButton = CreateButton("Save to game", "AddGeneratedCompanionToGame"); addButton.Enabled=false; addButton.Click += AddClicked;
		footer.Controls.Add(addButton, 2, 0);
		Label caution = CreateLabel("Save and close No Man's Sky and NomNom first. Save to game uses your character's newest version, adds to an empty slot, and keeps a backup. Existing companions are preserved.", 9F, FontStyle.Regular);
		footer.Controls.Add(caution, 0, 1); footer.SetColumnSpan(caution, 3);
		status = CreateLabel("Choose a creature and Generate preview. Summon and arena behavior still need play testing.", 8.5F, FontStyle.Regular);
		status.Name="GeneratorStatus"; footer.Controls.Add(status, 0, 2); footer.SetColumnSpan(status, 3);
		chooseSaveButton = CreateButton("Choose save (advanced)…", "ChooseCompanionDestinationSave"); chooseSaveButton.Enabled=false;
		chooseSaveButton.Click += ChooseSaveClicked; footer.Controls.Add(chooseSaveButton, 0, 3);
		backupLink = new LinkLabel { Text="Open backup", Name="OpenGeneratorCompanionBackup", Dock=DockStyle.Fill, LinkColor=TrainerForm.PrimaryText, ActiveLinkColor=TrainerForm.PrimaryText, TextAlign=ContentAlignment.MiddleRight, Visible=false };
		// The link is only shown once a backup directory is known. The path is quoted so folders
		// with spaces open correctly.
		backupLink.LinkClicked += delegate { if (backupDirectory != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + backupDirectory + "\"") { UseShellExecute=true }); };
		footer.Controls.Add(backupLink, 1, 3); footer.SetColumnSpan(backupLink, 2);
		root.Controls.Add(footer, 0, 4);

		saveWorker.DoWork += SaveWorkerDoWork;
		saveWorker.RunWorkerCompleted += SaveCompleted;
		// Closing is refused while the worker runs, so a save write is never abandoned with its
		// completion handler still pending.
		FormClosing += delegate(object? sender, FormClosingEventArgs e) { if (saveWorker.IsBusy) { e.Cancel=true; status.Text="Please wait for the save operation to finish."; } };
		// Selecting the first preset raises SelectedIndexChanged, and PresetChanged then fills
		// every option control for it.
		foreach (GeneratorPreset preset in generator.LoadPresets()) AddPreset(preset);
		if (presetInput.Items.Count > 0) presetInput.SelectedIndex=0;
	}

	private static Label CreateLabel(string text, float size, FontStyle style) {
		var label = TrainerForm.CreateLabel(text, size, TrainerForm.PrimaryText, style);
		label.Dock=DockStyle.Fill; label.TextAlign=ContentAlignment.MiddleLeft; return label;
	}
	private static Button CreateButton(string text, string name) {
		var b = TrainerForm.CreateButton(text, false); b.Name=name; b.Dock=DockStyle.Fill; b.Margin=new Padding(3,4,3,4); return b;
	}
	private static CheckBox NamedCheck(string text, string name) {
		return new CheckBox { Name=name, Text=text, Dock=DockStyle.Fill, ForeColor=TrainerForm.PrimaryText };
	}
	private NumericUpDown Number(string name, decimal min, decimal max, decimal value, int places) {
		// The step is always 0.1 whatever the range, and the handler is attached after Value is
		// set, so the initial value raises no change.
		var input = new NumericUpDown { Name=name, Minimum=min, Maximum=max, Value=value, DecimalPlaces=places, Increment=0.1M, Dock=DockStyle.Top, BackColor=TrainerForm.Surface, ForeColor=TrainerForm.PrimaryText, Margin=new Padding(3,8,20,0) };
		input.ValueChanged += OptionChanged; return input;
	}
	private void AddPreset(GeneratorPreset preset) { presets.Add(preset); presetInput.Items.Add(preset); }
	/// <summary>
	/// The background is filled before the index check, so the closed box with no selection (index
	/// -1) is still painted in the theme color.
	/// </summary>
	private void DrawPresetItem(object? sender, DrawItemEventArgs e) {
		using (var background = new SolidBrush(TrainerForm.Surface)) e.Graphics.FillRectangle(background, e.Bounds);
		if (e.Index < 0 || e.Index >= presetInput.Items.Count) return;
		string text = ((GeneratorPreset)presetInput.Items[e.Index]).DisplayName;
		TextRenderer.DrawText(e.Graphics, text, presetInput.Font, e.Bounds, TrainerForm.PrimaryText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
		if ((e.State & DrawItemState.Focus)!=0) e.DrawFocusRectangle();
	}
	private GeneratorPreset? SelectedPreset { get { return presetInput.SelectedItem as GeneratorPreset; } }
	/// <summary>
	/// Writes all preset-dependent controls under the loading flag, then resets the candidate once
	/// at the end. The finally block clears the flag even if an assignment throws.
	/// </summary>
	private void PresetChanged(object? sender, EventArgs e) {
		GeneratorPreset? preset = SelectedPreset; if (preset == null) return;
		loading=true;
		try {
			nameInput.Text = LimitUtf8(preset.DisplayName);
			// Non-battle presets get the max-stats option both disabled and unchecked, so they can
			// never request it.
			maximumInput.Enabled=preset.BattleAllowed; maximumInput.Checked=preset.BattleAllowed;
			scaleEnabled.Checked=false; trustEnabled.Checked=false;
			// The starting size of 1 is clamped into the preset's range. For example, a range of
			// 2–5 starts at 2, and a range of 0.5–3 starts at 1.
			scaleInput.Minimum=(decimal)preset.MinimumScale; scaleInput.Maximum=(decimal)preset.MaximumScale; scaleInput.Value=Math.Min(scaleInput.Maximum, Math.Max(scaleInput.Minimum, 1M));
			presetDetails.Text=preset.Species + " · " + (preset.BattleAllowed ? "Arena-capable species" : "Experimental species; not arena-capable") + Environment.NewLine + preset.Description + Environment.NewLine + "Source: " + preset.SourceId + Environment.NewLine + "Appearance seeds and parts are retained. Custom size does not guarantee higher combat stats.";
		} finally { loading=false; }
		OptionChanged(null, null);
	}
	/// <summary>
	/// Any edit invalidates the preview and disables every action that would use it. The null
	/// checks let this run if an option event fires during construction, before the footer controls
	/// exist.
	/// </summary>
	private void OptionChanged(object? sender, EventArgs? e) {
		if (loading) return;
		candidate=null; saveCompleted=false;
		if (exportButton!=null) exportButton.Enabled=false;
		if (addButton!=null) addButton.Enabled=false;
		if (chooseSaveButton!=null) chooseSaveButton.Enabled=false;
		if (preview!=null) preview.Text="Choose your settings, then Generate preview.";
	}
	/// <summary>
	/// Ignored while a save runs. Otherwise it builds options from the controls and replaces the
	/// candidate. Unchecked size or trust is sent as null, not as the spinner value.
	/// </summary>
	private void GenerateClicked(object? sender, EventArgs e) {
		if (saveWorker.IsBusy) return;
		try {
			GeneratorPreset preset = SelectedPreset ?? throw new InvalidOperationException("Select a companion preset first.");
			candidate = generator.Generate(new GeneratorOptions {
				PresetId=preset.Id, Name=nameInput.Text, MaxBattleStats=maximumInput.Checked, Adult=adultInput.Checked,
				Scale=scaleEnabled.Checked ? (double?)scaleInput.Value : null, Trust=trustEnabled.Checked ? (double?)trustInput.Value : null
			});
			// The preview shows the standard JSON form, re-indented by PrettyJson for reading.
			preview.Text=PrettyJson(CompanionGenerator.ToStandardJson(candidate));
			exportButton.Enabled=true; saveCompleted=false;
			// Buttons are enabled from the installer type and the recovery flag, the same rules
			// Busy applies.
			addButton.Enabled = installer is ICompanionAutomaticSaveInstaller && !recoveryRequired;
			chooseSaveButton.Enabled = installer != null && !recoveryRequired;
			status.ForeColor=TrainerForm.PrimaryText;
			status.Text="Preview ready. Save to game uses the newest version of your character. Multiple characters need one choice. Save for sharing exports a portable file.";
		} catch (Exception ex) { candidate=null; exportButton.Enabled=false; addButton.Enabled=false; Fail(ex); }
	}
	private void AddClicked(object? sender, EventArgs e) {
		// Repeats the button's conditions, so a stale click during or after a save does nothing.
		if (candidate == null || saveWorker.IsBusy || saveCompleted || recoveryRequired) return;
		if (!(installer is ICompanionAutomaticSaveInstaller)) return;
		Busy(true); status.ForeColor=TrainerForm.PrimaryText; status.Text="Finding your newest save, backing it up, and adding this companion…";
		// No Target is set, so the worker finds the newest save on its own.
		saveWorker.RunWorkerAsync(new SaveRequest { Companion=candidate });
	}
	/// <summary>
	/// Runs on the worker thread and touches no controls. Any exception, including the one asking
	/// for a character choice, reaches SaveCompleted through e.Error. The cast relies on AddClicked
	/// having checked the installer type.
	/// </summary>
	private void SaveWorkerDoWork(object? sender, System.ComponentModel.DoWorkEventArgs e) {
		ICompanionAutomaticSaveInstaller automaticInstaller = (ICompanionAutomaticSaveInstaller)installer!;
		SaveRequest request = (SaveRequest)e.Argument;
		CompanionSaveTarget target = request.Target ?? automaticInstaller.FindLatestSave();
		e.Result = automaticInstaller.Add(target, request.Companion!);
	}
	/// <summary>
	/// Runs on the UI thread. The worker is no longer busy here, so it can be restarted from this
	/// handler.
	/// </summary>
	private void SaveCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
		CompanionSaveSelectionRequiredException selection = e.Error as CompanionSaveSelectionRequiredException;
		if (selection != null) {
			Busy(false);
			// With no eligible character there is nothing to ask, so it reports the failure
			// without opening a dialog.
			if (selection.Choices.Count == 0) { status.ForeColor=TrainerForm.ErrorColor; status.Text="No character has a unique newest version with an empty companion slot. No older version was changed."; return; }
			CompanionSaveTarget? chosen = CharacterChooser(selection.Choices);
			if (chosen == null) { status.Text="Save cancelled. Your generated companion is still ready."; return; }
			// Only an object from the offered list is accepted as a target, so a chooser that
			// returns something else cannot send the write elsewhere.
			if (!selection.Choices.Contains(chosen)) { status.Text="Character choice was not from the verified list. Generate a new preview and retry."; return; }
			Busy(true); status.Text="Backing up the selected character and adding this companion…";
			saveWorker.RunWorkerAsync(new SaveRequest { Companion=candidate, Target=chosen });
			return;
		}
		if (e.Error != null) {
			CompanionInstallException install = e.Error as CompanionInstallException;
			// An install exception means the save may be partly changed, so further saving is
			// blocked and any backup folder it reports is offered through the link.
			if (install != null) { recoveryRequired=true; backupDirectory=install.BackupDirectory; backupLink.Visible = backupDirectory != null; }
			status.ForeColor=TrainerForm.ErrorColor; status.Text=e.Error.Message; Busy(false); return;
		}
		// A missing result is treated like a failed install: the save state is unknown, so
		// recovery is required.
		CompanionInstallResult result = e.Result as CompanionInstallResult; if (result==null) { status.ForeColor=TrainerForm.ErrorColor; status.Text="No verified save result was returned. Check the save before trying again."; recoveryRequired=true; Busy(false); return; }
		saveCompleted=true; backupDirectory=result.BackupDirectory; backupLink.Visible=backupDirectory!=null;
		status.ForeColor=TrainerForm.PrimaryText; status.Text=candidate!.Name + " saved to companion slot " + result.CompanionSlot + ". Open No Man's Sky and load " + result.SaveLabel + ".";
		Busy(false);
	}
	/// <summary>
	/// Enablement is recomputed from the current state rather than restored. For example, after a
	/// completed save, Busy(false) leaves both save buttons off while export stays on.
	/// </summary>
	private void Busy(bool busy) {
		presetInput.Enabled=nameInput.Enabled=adultInput.Enabled=scaleEnabled.Enabled=trustEnabled.Enabled=!busy;
		maximumInput.Enabled=!busy && SelectedPreset != null && SelectedPreset.BattleAllowed;
		scaleInput.Enabled=!busy && scaleEnabled.Checked;
		trustInput.Enabled=!busy && trustEnabled.Checked;
		generateButton.Enabled=importButton.Enabled=!busy;
		exportButton.Enabled=!busy && candidate != null;
		addButton.Enabled=!busy && candidate != null && !saveCompleted && !recoveryRequired && installer is ICompanionAutomaticSaveInstaller;
		chooseSaveButton.Enabled=!busy && candidate != null && !saveCompleted && !recoveryRequired && installer != null;
	}
	/// <summary>
	/// The advanced path uses its own dialog, which does the writing. Only that dialog's
	/// CompanionAdded flag marks the candidate as saved.
	/// </summary>
	private void ChooseSaveClicked(object? sender, EventArgs e) {
		if (candidate == null || installer == null || saveWorker.IsBusy || saveCompleted || recoveryRequired) return;
		using (var form = new CompanionAddToGameForm(installer, candidate)) {
			form.Icon=this.Icon;
			form.ShowDialog(this);
			if (form.CompanionAdded) {
				saveCompleted=true; addButton.Enabled=false; chooseSaveButton.Enabled=false;
				status.ForeColor=TrainerForm.PrimaryText;
				status.Text=candidate.Name + " has been added. Open No Man's Sky and load the save you selected.";
			}
		}
	}
	/// <summary>
	/// Lists the targets as given. Selecting index 0 assumes the list is not empty, which
	/// SaveCompleted checks before calling the chooser. Cancel or closing the dialog returns null.
	/// </summary>
	private CompanionSaveTarget? ChooseCharacter(IList<CompanionSaveTarget> choices) {
		using (var form = new Form()) {
			form.Text="Which character receives this companion?"; form.Font=Font; form.BackColor=TrainerForm.Canvas; form.ForeColor=TrainerForm.PrimaryText; form.ClientSize=new Size(690,160);
			form.StartPosition=FormStartPosition.CenterParent; form.FormBorderStyle=FormBorderStyle.FixedDialog; form.MinimizeBox=false; form.MaximizeBox=false; form.ShowInTaskbar=false; form.Icon=this.Icon;
			Label help = CreateLabel("Choose a character. Its newest save version will be used; older/full/ambiguous versions are not substituted.", 9F, FontStyle.Regular); help.SetBounds(18,12,654,40); help.Dock=DockStyle.None; form.Controls.Add(help);
			var choice = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, BackColor=TrainerForm.Surface, ForeColor=TrainerForm.PrimaryText }; choice.SetBounds(18,56,654,30);
			foreach (CompanionSaveTarget target in choices) choice.Items.Add(target);
			choice.SelectedIndex=0; form.Controls.Add(choice);
			Button ok = CreateButton("Save to this character", "ConfirmCompanionCharacter"); ok.Dock=DockStyle.None; ok.SetBounds(424,104,248,38); ok.DialogResult=DialogResult.OK; form.Controls.Add(ok);
			Button cancel = CreateButton("Cancel", "CancelCompanionCharacter"); cancel.Dock=DockStyle.None; cancel.SetBounds(294,104,120,38); cancel.DialogResult=DialogResult.Cancel; form.Controls.Add(cancel);
			form.AcceptButton=ok; form.CancelButton=cancel;
			return form.ShowDialog(this) == DialogResult.OK ? choice.SelectedItem as CompanionSaveTarget : null;
		}
	}
	/// <summary>
	/// An imported preset is appended and selected. Setting the index runs PresetChanged, which
	/// loads its options and clears any old preview. Read errors are shown in the status line.
	/// </summary>
	private void ImportClicked(object? sender, EventArgs e) {
		using (OpenFileDialog dialog = new OpenFileDialog()) {
			dialog.Filter="Companion files (*.cmp;*.pet)|*.cmp;*.pet";
			dialog.Title="Import companion template";
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			try {
				GeneratorPreset preset = generator.ImportPreset(dialog.FileName);
				AddPreset(preset); presetInput.SelectedIndex=presetInput.Items.Count-1;
			} catch (Exception ex) { Fail(ex); }
		}
	}
	/// <summary>
	/// The default extension and suggested name use .cmp, but the filter lets the user pick the
	/// .pet type instead. The chosen path is passed to generator.Export as is.
	/// </summary>
	private void ExportClicked(object? sender, EventArgs e) {
		if (candidate == null) return;
		using (SaveFileDialog dialog = new SaveFileDialog()) {
			dialog.Filter="NomNom Standard (*.cmp)|*.cmp|Goatfungus companion (*.pet)|*.pet"; dialog.DefaultExt="cmp"; dialog.AddExtension=true; dialog.OverwritePrompt=true;
			dialog.FileName=SafeFileName(candidate.Name) + ".cmp"; dialog.Title="Save a companion file for sharing";
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			try { generator.Export(candidate, dialog.FileName); status.ForeColor=TrainerForm.PrimaryText; status.Text="Saved " + Path.GetFileName(dialog.FileName) + " for sharing. To use it yourself, click Save to game."; }
			catch (Exception ex) { Fail(ex); }
		}
	}
	/// <summary>
	/// Replaces each character that is invalid in file names, then trims spaces and trailing dots.
	/// For example, "Rex: 2." becomes "Rex_ 2". An empty result falls back to a fixed name.
	/// </summary>
	private static string SafeFileName(string name) {
		foreach (char invalid in Path.GetInvalidFileNameChars()) name=name.Replace(invalid,'_');
		name=name.Trim().TrimEnd('.'); return name.Length==0 ? "calrafen-companion" : name;
	}
	/// <summary>
	/// Starts at 31 characters and steps back until the prefix fits in 31 UTF-8 bytes and does not
	/// end on a high surrogate, so a surrogate pair is never split. For example, 16 two-byte "é"
	/// characters are 32 bytes, so it drops to 15 characters (30 bytes). Null gives an empty
	/// string.
	/// </summary>
	private static string LimitUtf8(string text) {
		text = text ?? string.Empty; int count=Math.Min(text.Length,31);
		while (count>0 && (Char.IsHighSurrogate(text[count-1]) || System.Text.Encoding.UTF8.GetByteCount(text.Substring(0,count))>31)) count--;
		return text.Substring(0,count);
	}
	/// <summary>
	/// A character-by-character re-indenter with no parsing. Text inside quotes is copied as is,
	/// and the escape flag stops an escaped quote from ending the string. Outside quotes,
	/// whitespace is dropped, and braces, brackets and commas start new lines at two spaces per
	/// level. For example, {"a":[1]} prints as three nested lines with [ and 1 indented.
	/// </summary>
	private static string PrettyJson(string json) {
		var result = new System.Text.StringBuilder(); int indent=0; bool quote=false, escape=false;
		foreach (char c in json) {
			if (quote) { result.Append(c); if (escape) escape=false; else if (c=='\\') escape=true; else if (c=='"') quote=false; continue; }
			if (c=='"') { quote=true; result.Append(c); }
			else if (c=='{' || c=='[') { result.Append(c).AppendLine(); indent++; result.Append(' ', indent*2); }
			else if (c=='}' || c==']') { result.AppendLine(); indent--; result.Append(' ', indent*2).Append(c); }
			else if (c==',') result.Append(c).AppendLine().Append(' ', indent*2);
			else if (c==':') result.Append(": ");
			else if (!Char.IsWhiteSpace(c)) result.Append(c);
		}
		return result.ToString();
	}
	/// <summary>
	/// Shows only the exception message, in the error color, and leaves the buttons to the caller.
	/// </summary>
	private void Fail(Exception ex) { status.ForeColor=TrainerForm.ErrorColor; status.Text=ex.Message; }
}
}
