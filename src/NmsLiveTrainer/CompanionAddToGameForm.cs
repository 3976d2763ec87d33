/*
 * Lets the user pick a save and write one generated companion into it through an
 * ICompanionSaveInstaller. Both the save search and the write run on a single BackgroundWorker.
 * Showing the form, Refresh and a successful locate start a load, and Add companion starts an
 * install with the selected target. Each start attaches its own DoWork handler, and WorkCompleted
 * detaches both, then branches on what came back: an install result locks the form, a save list
 * fills the combo box, and errors go to the status label.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NmsLiveTrainer
{
    public sealed class CompanionAddToGameForm : Form
    {
        private readonly ICompanionSaveInstaller installer;
        private readonly GeneratedCompanion companion;
        private readonly ComboBox saves;
        private readonly Label details;
        private readonly Label status;
        private readonly Button refresh;
        private readonly Button locate;
        private readonly Button add;
        private readonly Button openBackup;
        /// <summary>
        /// One worker serves both jobs and its DoWork handler is swapped per run, so a second job
        /// cannot start while IsBusy is true.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Set from an install result or from a CompanionInstallException; until then it is null,
        /// which keeps OpenBackup from doing anything.
        /// </summary>
        private string backupDirectory;
        /// <summary>
        /// True when the current or last job was an install; WorkCompleted reads it on failure to
        /// decide whether to clear the list and add the retry hint.
        /// </summary>
        private bool adding;

        /// <summary>
        /// Once true, SetBusy keeps every input disabled and both start methods return early, so
        /// the form cannot write a second companion.
        /// </summary>
        public bool CompanionAdded { get; private set; }

        public CompanionAddToGameForm(ICompanionSaveInstaller installer, GeneratedCompanion companion)
        {
            if (installer == null)
                throw new ArgumentNullException("installer");
            if (companion == null)
                throw new ArgumentNullException("companion");

            this.installer = installer;
            this.companion = companion;
            Text = "calrafen Sky · Add companion to game";
            Font = new Font("Segoe UI", 10F);
            BackColor = TrainerForm.Canvas;
            ForeColor = TrainerForm.PrimaryText;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 450);
            MinimumSize = new Size(700, 470);
            StartPosition = FormStartPosition.CenterParent;

            // Rows top to bottom: title, instructions, save picker, details, status (takes the
            // spare height), action buttons, backup button.
            var layout = new TableLayoutPanel() { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            Controls.Add(layout);
            layout.Controls.Add(CreateLabel("Add " + companion.Name, 22F, FontStyle.Bold), 0, 0);
            layout.Controls.Add(CreateLabel(
                "1. Save and close No Man's Sky and NomNom.\r\n" +
                "2. Select your save below, then click Add companion. A backup is kept automatically.",
                10F, FontStyle.Regular), 0, 1);
            saves = new ComboBox
            {
                Name = "CompanionDestinationSave",
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = TrainerForm.Surface,
                ForeColor = TrainerForm.PrimaryText,
                Margin = new Padding(3, 5, 3, 6)
            };
            saves.SelectedIndexChanged += delegate { SelectionChanged(); };
            layout.Controls.Add(saves, 0, 2);
            details = CreateLabel("Loading your saves…", 10F, FontStyle.Regular);
            details.Name = "CompanionDestinationDetails";
            layout.Controls.Add(details, 0, 3);
            status = CreateLabel("Existing companions will be kept. This adds one companion to an empty slot.", 10F, FontStyle.Regular);
            status.Name = "CompanionAddStatus";
            layout.Controls.Add(status, 0, 4);
            var actions = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 3 };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            refresh = CreateButton("Refresh saves", "RefreshCompanionSaves");
            refresh.Click += delegate { StartLoad(); };
            actions.Controls.Add(refresh, 0, 0);
            locate = CreateButton("Locate NomNom…", "LocateCompanionNomNom");
            locate.Click += delegate { LocateNomNom(); };
            actions.Controls.Add(locate, 1, 0);
            add = CreateButton("Add companion", "InstallGeneratedCompanion");
            add.Enabled = false;
            add.Click += delegate { StartInstall(); };
            actions.Controls.Add(add, 2, 0);
            layout.Controls.Add(actions, 0, 5);
            openBackup = CreateButton("Open backup folder", "OpenCompanionSaveBackup");
            openBackup.Visible = false;
            openBackup.Click += delegate { OpenBackup(); };
            layout.Controls.Add(openBackup, 0, 6);

            // Completion is wired once here, while DoWork handlers are added per job in StartLoad
            // and StartInstall.
            worker.RunWorkerCompleted += WorkCompleted;
            // Loading waits until the form is shown, so the "checking" status and the disabled
            // controls are visible during the search.
            Shown += delegate { StartLoad(); };
            FormClosing += CloseWhileBusy;
        }

        private static Label CreateLabel(string text, float size, FontStyle style)
        {
            Label label = TrainerForm.CreateLabel(text, size, TrainerForm.PrimaryText, style);
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            return label;
        }

        private static Button CreateButton(string text, string name)
        {
            Button button = TrainerForm.CreateButton(text, false);
            button.Name = name;
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(3);
            return button;
        }

        /// <summary>
        /// Add also needs a CompanionSaveTarget selected, so after a load that finds no saves,
        /// SetBusy(false) still leaves it disabled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            saves.Enabled = refresh.Enabled = locate.Enabled = !busy && !CompanionAdded;
            add.Enabled = !busy && !CompanionAdded && saves.SelectedItem is CompanionSaveTarget;
        }

        /// <summary>
        /// Clearing the items fires SelectionChanged, which resets the details text to the
        /// selection prompt before the new list arrives.
        /// </summary>
        private void StartLoad()
        {
            if (worker.IsBusy || CompanionAdded)
                return;
            adding = false;
            saves.Items.Clear();
            SetBusy(true);
            status.ForeColor = TrainerForm.PrimaryText;
            status.Text = "Checking your saves and empty companion slots…";
            // Removed again in WorkCompleted; without that, the next run would call this handler
            // as well.
            worker.DoWork += LoadSaves;
            worker.RunWorkerAsync("load");
        }

        /// <summary>
        /// Runs on the worker thread and touches only the installer; the value reaches
        /// WorkCompleted through e.Result.
        /// </summary>
        private void LoadSaves(object sender, DoWorkEventArgs e)
        {
            e.Result = installer.FindSaves();
        }

        private void InstallCompanion(object sender, DoWorkEventArgs e)
        {
            // The argument is the target read from the combo box on the UI thread in StartInstall.
            e.Result = installer.Add((CompanionSaveTarget)e.Argument, companion);
        }

        private void StartInstall()
        {
            if (worker.IsBusy || CompanionAdded)
                return;

            // Without a selected target nothing starts; SetBusy normally keeps Add disabled in
            // that case anyway.
            var target = saves.SelectedItem as CompanionSaveTarget;
            if (target == null)
                return;
            adding = true;
            SetBusy(true);
            status.ForeColor = TrainerForm.PrimaryText;
            status.Text = "Backing up your save, adding the companion, and checking the result…";
            worker.DoWork += InstallCompanion;
            // The target travels as the worker argument, so the worker thread never reads the
            // combo box.
            worker.RunWorkerAsync(target);
        }

        private void WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Removing a handler that is not attached does nothing, so completion need not know
            // which job ran.
            worker.DoWork -= LoadSaves;
            worker.DoWork -= InstallCompanion;

            if (e.Error != null)
            {
                // After a failed install the listed slots may no longer match the save, so the
                // list is dropped and the user must refresh before retrying.
                if (adding)
                    saves.Items.Clear();
                // Only this exception type carries a backup folder; other errors leave the backup
                // button as it was.
                var failure = e.Error as CompanionInstallException;
                if (failure != null)
                {
                    backupDirectory = failure.BackupDirectory;
                    openBackup.Visible = true;
                }
                status.ForeColor = TrainerForm.ErrorColor;
                status.Text = e.Error.Message + (adding ? "\r\nRefresh the save list before trying again. Follow any recovery instruction above first." : "");
                SetBusy(false);
                return;
            }

            // The install result is tested before the save list because both arrive through
            // e.Result.
            var result = e.Result as CompanionInstallResult;
            if (result != null)
            {
                // Setting this before SetBusy(false) leaves all inputs disabled for the rest of
                // the form's life.
                CompanionAdded = true;
                backupDirectory = result.BackupDirectory;
                status.ForeColor = TrainerForm.PrimaryText;
                status.Text = companion.Name + " is added in companion slot " + result.CompanionSlot +
                    ".\r\nOpen No Man's Sky and load the selected save. Use the companion menu to summon it.";
                details.Text = result.SaveLabel;
                openBackup.Visible = true;
                add.Text = "Added";
                SetBusy(false);
                return;
            }
            var saveList = e.Result as System.Collections.Generic.IList<CompanionSaveTarget>;
            if (saveList == null)
            {
                status.Text = "No save list was returned.";
                SetBusy(false);
                return;
            }
            // Items keep the installer's order; the first one is selected, and the message calls
            // it the newest.
            foreach (CompanionSaveTarget target in saveList)
                saves.Items.Add(target);
            // Selecting index 0 fires SelectionChanged, which fills in the details and enables
            // Add.
            if (saves.Items.Count > 0)
                saves.SelectedIndex = 0;
            status.Text = saves.Items.Count > 0 ? "The newest save is selected. Check the save name before adding your companion." : "No save was found.";
            SetBusy(false);
        }

        /// <summary>
        /// Shows slots one-based, so a target with EmptySlot 0 is reported as "empty companion slot
        /// 1".
        /// </summary>
        private void SelectionChanged()
        {
            var target = saves.SelectedItem as CompanionSaveTarget;
            details.Text = target == null
                ? "Select the save you want to play."
                : "Adds " + companion.Name + " to empty companion slot " + (target.EmptySlot + 1) +
                  (target.UnlocksSlot ? " and unlocks that slot." : ".") +
                  "\r\n" + target.GameMode + " · " + target.ContextName + " · " + target.DataFileName + ". Other companions and the older save are kept.";
            // While a job runs SetBusy owns the Add button, so selection changes, such as the
            // clear in StartLoad, cannot enable it mid-job.
            if (!worker.IsBusy)
                add.Enabled = target != null && !CompanionAdded;
        }

        /// <summary>
        /// Only the concrete CompanionSaveInstaller exposes SetNomNomDirectory; with any other
        /// installer the button does nothing.
        /// </summary>
        private void LocateNomNom()
        {
            var installer = this.installer as CompanionSaveInstaller;
            if (installer == null)
                return;
            using (var dialog = new OpenFileDialog { Filter = "NomNom application (NomNom.exe)|NomNom.exe", Title = "Locate your installed NomNom.exe" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // Stores the folder of the chosen executable. If this throws, no load starts
                    // and the message goes to the status label in red.
                    installer.SetNomNomDirectory(Path.GetDirectoryName(dialog.FileName));
                    StartLoad();
                }
                catch (Exception exception)
                {
                    status.ForeColor = TrainerForm.ErrorColor;
                    status.Text = exception.Message;
                }
            }
        }

        private void OpenBackup()
        {
            // The path is quoted so a folder containing spaces reaches Explorer as one argument.
            if (backupDirectory != null)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + backupDirectory + "\"") { UseShellExecute = true });
        }

        /// <summary>
        /// Closing is refused while the worker runs, so a save write is not cut off by the form
        /// going away.
        /// </summary>
        private void CloseWhileBusy(object sender, FormClosingEventArgs e)
        {
            if (worker.IsBusy)
            {
                e.Cancel = true;
                status.Text = "Please wait for the save operation to finish.";
            }
        }
    }
}
