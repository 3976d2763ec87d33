/*
 * A modal dialog that clones a chosen template into a new item in two steps. Check runs the
 * service's preview on a background task, and Create applies that preview through the service.
 * Both steps go through RunWorkAsync, and it returns at once while the busy flag is set, so only
 * one step can run at a time. The result comes back to the UI thread through RunOnUiAsync. The
 * preview and busy fields decide which controls are enabled. A successful apply stores Result and
 * closes the dialog with OK.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NmsLiveTrainer
{
    public sealed class ContentWeaponForm : Form
    {
        private readonly IContentWeaponService service;
        private readonly ContentKitCharacter character;
        private readonly ComboBox templates;
        private readonly Button check;
        private readonly Button create;
        private readonly TextBox status;
        private ContentKitPreview preview;
        private bool busy;

        public ContentKitResult Result { get; private set; }

        public ContentWeaponForm(IContentWeaponService service, ContentKitCharacter character)
        {
            // When both arguments are null, service is checked first, so "service" is the name in
            // the exception.
            if (service == null || character == null) { throw new ArgumentNullException(service == null ? "service" : "character"); }
            this.service = service;
            this.character = character;
            this.Text = "calrafen Sky · Larva Cannon clone";
            this.ClientSize = new Size(820, 400);
            this.MinimumSize = new Size(740, 380);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(14, 18, 28); this.ForeColor = Color.Gainsboro; this.Font = new Font("Segoe UI", 10f);
            // The controls are created before the layout because the panel rows below add these
            // same instances.
            templates = new ComboBox(); check = new Button(); create = new Button(); status = new TextBox();

            // There are three fixed rows (104, 40 and 46 pixels) for the label, the template list
            // and the buttons, and the status box takes whatever height is left.
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            this.Controls.Add(panel);
            panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Create an additional Larva Cannon model from one of your complete owned ordinary Multi-Tools. The copy keeps that tool’s class, equipment, slots and stats and uses a vacant nonactive slot.\r\n\r\nCharacter: " + character.Label }, 0, 0);
            templates.DropDownStyle = ComboBoxStyle.DropDownList; templates.Dock = DockStyle.Fill; ContentKitForm.StyleComboBox(templates);
            foreach (ContentToolTemplate template in service.GetWeaponTemplates(character)) { templates.Items.Add(template); }
            panel.Controls.Add(templates, 0, 1);
            // A template is picked automatically only when there is exactly one. Otherwise nothing
            // is selected, and Check stays disabled until the user chooses.
            if (templates.Items.Count == 1) { templates.SelectedIndex = 0; }
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            check.Text = "Check clone"; create.Text = "Create Larva Cannon";
            foreach (Button button in new[] { check, create }) { button.Size = new Size(205, 34); button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(21, 29, 43); button.ForeColor = Color.Gainsboro; buttons.Controls.Add(button); }
            panel.Controls.Add(buttons, 0, 2);
            status.Dock = DockStyle.Fill; status.Multiline = true; status.ReadOnly = true; status.ScrollBars = ScrollBars.Vertical; status.BackColor = Color.FromArgb(21, 29, 43); status.ForeColor = Color.Gainsboro;
            status.Text = "Select a template and check the proposed copy. Save and close No Man’s Sky and NomNom. The actual target save, empty slot and complete template are checked again before applying. Native gameplay still needs an in-game test.";
            panel.Controls.Add(status, 0, 3);
            // Changing the template throws away the old preview, so Create can never apply a copy
            // that was checked for another template.
            templates.SelectedIndexChanged += delegate { preview = null; UpdateState(); };
            check.Click += async delegate
            {
                // The selection is read here on the UI thread before the work moves to a
                // background thread.
                var chosen = templates.SelectedItem as ContentToolTemplate;
                await RunWorkAsync(
                    () => service.PreviewLarvaCannon(character, chosen),
                    delegate(object result) { preview = (ContentKitPreview)result; status.Text = preview.Summary; });
            };
            create.Click += async delegate
            {
                if (preview == null) { return; }
                // The preview is taken and cleared before the apply starts, so whatever the
                // outcome, Create stays disabled until a new Check succeeds.
                var chosen = preview; preview = null;
                await RunWorkAsync(
                    () => service.Apply(chosen),
                    delegate(object applied)
                    {
                        Result = (ContentKitResult)applied;
                        status.Text = Result.Message + (string.IsNullOrEmpty(Result.Backup) ? "" : ("\r\nBackup/request: " + Result.Backup));
                        // Only Success closes the dialog. Any other outcome keeps it open and
                        // shows the message.
                        if (Result.Outcome == ContentKitOutcome.Success) { this.DialogResult = DialogResult.OK; this.Close(); }
                    });
            };
            // Closing is cancelled while a step runs, so the dialog stays open until that step's
            // result has been shown.
            this.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (!busy) { return; }
                e.Cancel = true;
                status.Text = "A copied-save check or paired-save transaction is running. Wait for its result before closing.";
            };
            UpdateState();
        }

        private void UpdateState()
        {
            templates.Enabled = !busy;
            check.Enabled = !busy && templates.SelectedItem != null;
            // Create needs a preview whose ItemCount is exactly 1. A preview that reports 0 or 2
            // items leaves Create disabled even after a successful check.
            create.Enabled = !busy && preview != null && preview.ItemCount == 1;
        }

        /// <summary>
        /// Runs work on a thread-pool task and catches any exception it throws. It then returns to
        /// the UI thread to clear busy and either hand the result to complete or show the error and
        /// drop the preview. Because of ConfigureAwait(false), the code after the await may run off
        /// the UI thread, which is why the UI updates go through RunOnUiAsync.
        /// </summary>
        private async Task RunWorkAsync(Func<object> work, Action<object> complete)
        {
            if (busy) { return; }
            busy = true; UpdateState(); status.Text = "Checking copied save data. Keep the game closed…";
            object result = null; Exception failure = null;
            try { result = await Task.Factory.StartNew(work).ConfigureAwait(false); }
            catch (Exception ex) { failure = ex; }
            await RunOnUiAsync(delegate
            {
                // If the form was disposed while the work ran, the result is dropped and busy is
                // left set.
                if (IsDisposed || Disposing) { return; }
                busy = false;
                if (failure == null) { complete(result); }
                else { preview = null; status.Text = failure.Message; }
                if (!IsDisposed) { UpdateState(); }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the action on the UI thread and returns a task for it. When called from another
        /// thread, it queues the action with BeginInvoke, and the task finishes only when the UI
        /// thread runs it. The task ends with false if the form is already disposed or BeginInvoke
        /// throws InvalidOperationException. An exception from the action surfaces through the
        /// task.
        /// </summary>
        private Task RunOnUiAsync(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            if (IsDisposed || Disposing) { done.SetResult(false); return done.Task; }
            MethodInvoker target = delegate
            {
                try { if (!IsDisposed && !Disposing) { action(); } done.TrySetResult(true); }
                catch (Exception ex) { done.TrySetException(ex); }
            };
            try { if (InvokeRequired) { BeginInvoke(target); } else { target(); } }
            catch (InvalidOperationException) { done.TrySetResult(false); }
            return done.Task;
        }
    }
}
