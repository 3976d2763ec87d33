/*
 * A Windows Forms dialog that drives a three-step account flow through IAccountUnlockService:
 * Inspect reads the account, Preview checks the ticked unlock ids, and Apply sends back that exact
 * preview. Three fields carry the state between steps: inspected gates checking, preview is the
 * only thing Apply can send, and busy blocks every control while a call runs. Each click goes
 * through Work, which runs the service call on a pool thread and returns to the UI thread through
 * Marshal to store the result. Buttons recomputes which controls are enabled from those fields
 * after every change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NmsLiveTrainer
{
    /// <summary>
    /// "Title &amp; appearance": account-wide unlocks for Steam's active account. Check the account,
    /// choose the unlocks, check them on a copy, then apply that check.
    /// </summary>
    public sealed class AccountUnlockForm : Form
    {
        /// <summary>
        /// The unlocks the service accepts, in the order they are sent; the service compares the
        /// helper's echo by position.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Unlocks =
        {
            new KeyValuePair<string, string>("T_SPOOKPACKAGE", "Mind Harvester · title"),
            new KeyValuePair<string, string>("GRUB_HAT", "Larva Tank · appearance")
        };

        /// <summary>
        /// Every account read and write goes through this service; the form itself holds no save
        /// data.
        /// </summary>
        private readonly IAccountUnlockService service;
        private readonly Button inspect = new Button(), check = new Button(), apply = new Button();
        private readonly Label account = new Label();
        private readonly List<CheckBox> choices = new List<CheckBox>();
        private readonly TextBox status = new TextBox();
        /// <summary>
        /// Cleared on a new inspection, on any change of choice, at the start of each check, when
        /// applied and on any failure, so it can only hold the result of the latest successful
        /// check.
        /// </summary>
        private AccountUnlockPreview preview;
        /// <summary>
        /// busy stays true from the start of a service call until its result is handled on the UI
        /// thread; it disables all controls and blocks closing.
        /// </summary>
        private bool inspected, busy;

        public AccountUnlockForm(IAccountUnlockService service)
        {
            if (service == null) throw new ArgumentNullException("service");
            this.service = service;
            Text = "calrafen Sky · Title & appearance";
            ClientSize = new Size(820, 470);
            MinimumSize = new Size(740, 440);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(14, 18, 28);
            ForeColor = Color.Gainsboro;
            Font = new Font("Segoe UI", 10f);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 5 };
            // A height of 0 marks the last row, the status box, which takes all remaining space;
            // the other four rows are fixed in pixels.
            foreach (float height in new[] { 76f, 40f, 64f, 46f, 0f })
                root.RowStyles.Add(height == 0f ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, height));
            Controls.Add(root);
            root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Unlock the Mind Harvester title and the Larva Tank appearance for your Steam account\r\nThese unlocks are account-wide. Existing titles, appearance unlocks and character saves are kept, and a backup of the account pair is kept. Save and close No Man’s Sky and NomNom before checking." }, 0, 0);

            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inspect.Name = "CheckAccount"; inspect.Text = "Check account"; inspect.Dock = DockStyle.Fill;
            account.Name = "AccountSummary"; account.Dock = DockStyle.Fill; account.TextAlign = ContentAlignment.MiddleLeft; account.Text = "Not checked yet";
            top.Controls.Add(inspect, 0, 0); top.Controls.Add(account, 1, 0);
            root.Controls.Add(top, 0, 1);

            FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            foreach (KeyValuePair<string, string> unlock in Unlocks)
            {
                // Tag carries the unlock id that Check sends; Text is only the label shown.
                CheckBox choice = new CheckBox { Name = "Unlock." + unlock.Key, Text = unlock.Value, Tag = unlock.Key, AutoSize = true, ForeColor = Color.Gainsboro };
                // Any change of choice discards the check, so Apply only ever sends what was checked.
                choice.CheckedChanged += delegate { preview = null; Buttons(); };
                choices.Add(choice); list.Controls.Add(choice);
            }
            root.Controls.Add(list, 0, 2);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            check.Name = "CheckUnlocks"; check.Text = "Check selected unlocks"; check.Size = new Size(205, 34);
            apply.Name = "ApplyUnlocks"; apply.Text = "Apply unlocks"; apply.Size = new Size(205, 34);
            foreach (Button button in new[] { inspect, check, apply }) { button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(21, 29, 43); button.ForeColor = Color.Gainsboro; }
            actions.Controls.Add(check); actions.Controls.Add(apply);
            root.Controls.Add(actions, 0, 3);

            status.Name = "AccountUnlockStatus"; status.Multiline = true; status.ReadOnly = true; status.ScrollBars = ScrollBars.Vertical; status.Dock = DockStyle.Fill;
            status.BackColor = Color.FromArgb(21, 29, 43); status.ForeColor = Color.Gainsboro;
            status.Text = "Check the account first. The unlocks are checked on a copy of the account data before anything is written.";
            root.Controls.Add(status, 0, 4);

            inspect.Click += async delegate
            {
                // Both are cleared before the call, so a failed inspection leaves Check and Apply
                // disabled.
                inspected = false; preview = null;
                await Work(delegate { return service.Inspect(); }, delegate(object value)
                {
                    AccountUnlockInspection found = (AccountUnlockInspection)value;
                    inspected = true;
                    // For example, a label "Main" with 12 titles and 3 appearance unlocks shows as
                    // "Main · 12 titles · 3 appearance unlocks".
                    account.Text = found.Label + " · " + found.TitleCount + " titles · " + found.AppearanceCount + " appearance unlocks";
                    status.Text = "Choose the unlocks to add, then check them.";
                });
            };
            check.Click += async delegate
            {
                // The ids are read here, on the UI thread, in the fixed order of the list.
                string[] ids = choices.Where(c => c.Checked).Select(c => (string)c.Tag).ToArray();
                // Clearing first means a failed check leaves Apply disabled rather than pointing
                // at an older preview.
                preview = null;
                await Work(delegate { return service.Preview(ids); }, delegate(object value) { preview = (AccountUnlockPreview)value; status.Text = preview.Summary; });
            };
            apply.Click += async delegate
            {
                // The preview is taken before the await, so a second click cannot apply it twice.
                if (preview == null) return;
                // The background call captures the local copy, so clearing the field cannot change
                // what is applied.
                AccountUnlockPreview chosen = preview; preview = null;
                await Work(delegate { return service.Apply(chosen); }, delegate(object value)
                {
                    // The account changed or may have, so it must be checked again.
                    ContentKitResult result = (ContentKitResult)value;
                    inspected = false; account.Text = "Check the account again before another change";
                    // The backup line is added only when the service returned a non-empty value
                    // for it.
                    status.Text = result.Message + (String.IsNullOrEmpty(result.Backup) ? "" : "\r\nBackup/request: " + result.Backup);
                });
            };
            // Closing is refused while a call runs, so the result is still shown in this window
            // instead of being skipped by Marshal.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (!busy) return;
                e.Cancel = true;
                status.Text = "An account check or save transaction is still running. Wait for its result before closing this window.";
            };
            // At start nothing is inspected and no preview exists, so only Check account and the
            // tick boxes are enabled.
            Buttons();
        }

        private void Buttons()
        {
            inspect.Enabled = !busy;
            foreach (CheckBox choice in choices) choice.Enabled = !busy;
            // Check needs a finished inspection and at least one ticked unlock.
            check.Enabled = !busy && inspected && choices.Any(c => c.Checked);
            // A preview that finds every chosen unlock already present has MissingCount 0, so
            // Apply stays disabled for it.
            apply.Enabled = !busy && preview != null && preview.MissingCount > 0;
        }

        /// <summary>
        /// Runs one service call off the UI thread; a second call while one runs does nothing. A
        /// failure drops the preview and shows its message.
        /// </summary>
        private async Task Work(Func<object> work, Action<object> complete)
        {
            // The flag is read and set on the UI thread before the first await, so a second click
            // that arrives meanwhile returns here without starting another call.
            if (busy) return;
            busy = true; Buttons(); status.Text = "Checking a copy of the account data. Keep No Man’s Sky and NomNom closed…";
            object result = null; Exception failure = null;
            // ConfigureAwait(false) lets the rest of the method resume on a pool thread, which is
            // why the follow-up goes through Marshal; an exception from the service is held in
            // failure instead of escaping.
            try { result = await Task.Factory.StartNew(work).ConfigureAwait(false); }
            catch (Exception exception) { failure = exception; }
            await Marshal(delegate
            {
                busy = false;
                // On failure the preview is dropped, so Apply cannot send a check that preceded
                // the error.
                if (failure == null) complete(result);
                else { preview = null; status.Text = failure.Message; }
                Buttons();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the action on the UI thread; once the window is gone it is skipped.
        /// </summary>
        private Task Marshal(Action action)
        {
            // The returned task completes once the action has run on the UI thread, or with false
            // when it was skipped.
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // A window already gone skips the action at once.
            if (IsDisposed || Disposing) { done.SetResult(false); return done.Task; }
            MethodInvoker call = delegate
            {
                // The state is checked again when the delegate runs, since the window can be
                // disposed between BeginInvoke and the run.
                try { if (!IsDisposed && !Disposing) action(); done.TrySetResult(true); }
                catch (Exception exception) { done.TrySetException(exception); }
            };
            // From the UI thread the action runs at once; BeginInvoke throws
            // InvalidOperationException when the window has no handle, and the task then completes
            // as skipped.
            try { if (InvokeRequired) BeginInvoke(call); else call(); }
            catch (InvalidOperationException) { done.TrySetResult(false); }
            return done.Task;
        }
    }
}
