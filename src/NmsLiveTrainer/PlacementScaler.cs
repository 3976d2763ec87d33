/*
 * Runs a manually triggered, verified scale change on a building-part preview through a client
 * that reads the preview and submits write requests. PlacementScalerController reads a snapshot in
 * Refresh, checks it before ApplyToPreview or RestoreOriginal calls Send, and then checks the
 * client's receipt against the request. The first successful apply captures the preview's session
 * and preview tokens and its original scale, so a later restore can target that same unchanged
 * preview. Any result it cannot verify latches a recovery state that blocks further operations.
 * PlacementScalerForm maps buttons and settings onto the controller and redraws from its status
 * after each action.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Snapshot of the active preview; Real accepts it only when the disposition, both verification
    /// flags, both tokens and a finite positive scale all hold.
    /// </summary>
    public sealed class PlacementPreview
    {
        public string SessionToken { get; set; }
        public string PreviewToken { get; set; }
        public string PartName { get; set; }
        public string Status { get; set; }
        public PlacementPreviewDisposition Disposition { get; set; }
        public bool NativeIdentityAndModeVerified { get; set; }
        public bool WriterLeaseVerified { get; set; }
        public float Scale { get; set; }
    }

    /// <summary>
    /// ExpectedBefore carries the scale from the last snapshot; a receipt whose Before differs bit
    /// for bit from it is treated as unverifiable.
    /// </summary>
    public sealed class PlacementScaleRequest
    {
        public string RequestId { get; set; }
        public string SessionToken { get; set; }
        public string PreviewToken { get; set; }
        public float ExpectedBefore { get; set; }
        public float DesiredScale { get; set; }
        public bool RestoreCapturedOriginal { get; set; }
    }

    public sealed class PlacementScaleReceipt
    {
        public string RequestId { get; set; }
        public string SessionToken { get; set; }
        public string PreviewToken { get; set; }
        public PlacementWriteOutcome Outcome { get; set; }
        public float Before { get; set; }
        public float After { get; set; }
        public bool ExactSingleFloatOperationVerified { get; set; }
        public bool NoWriteAttemptedVerified { get; set; }
        public bool ExpectedBeforeRestoredVerified { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Available is false, so the controller's Real(preview) check fails and CanApply and
    /// CanRestore stay false with this client.
    /// </summary>
    public sealed class UnavailablePlacementScalerClient : IPlacementScalerClient
    {
        public bool Available
        {
            get { return false; }
        }

        public string AvailabilityStatus
        {
            get { return "Placement scaling is unavailable until the native placement guards are verified."; }
        }

        public PlacementPreview ReadPreview()
        {
            return new PlacementPreview
            {
                Disposition = PlacementPreviewDisposition.Unavailable,
                Status = AvailabilityStatus
            };
        }

        public PlacementScaleReceipt Submit(PlacementScaleRequest request)
        {
            throw new InvalidOperationException(AvailabilityStatus);
        }
    }

    public sealed class PlacementScalerController : IPlacementScaler
    {
        private readonly IPlacementScalerClient client;
        private readonly IPlacementScalerPreferencesStore store;
        /// <summary>
        /// Preferences come from the store, but Armed is changed only in memory; SetArmed and
        /// RetireOwnership never save it.
        /// </summary>
        private PlacementScalerPreferences preferences;
        private PlacementPreview current;
        /// <summary>
        /// ownedSession, ownedPreview and original are set on the first successful apply to a
        /// preview and are kept until the next first apply replaces them.
        /// </summary>
        private string ownedSession;
        private string ownedPreview;
        private float original;
        /// <summary>
        /// applied is the scale the controller last wrote; a preview whose scale no longer matches
        /// it bit for bit is no longer owned.
        /// </summary>
        private float applied;
        private bool hasOwnedPreview;
        /// <summary>
        /// Set only by Stop, and nothing in this class clears it, so it lasts for the controller's
        /// lifetime.
        /// </summary>
        private bool recoveryRequired;

        public PlacementScalerController(
            IPlacementScalerClient client,
            IPlacementScalerPreferencesStore store)
        {
            if (client == null || store == null)
                throw new ArgumentNullException();
            this.client = client;
            this.store = store;
            // Validate runs before use, so an invalid stored preference makes construction throw.
            preferences = store.Load();
            preferences.Validate();
            // Every new controller starts disarmed, whatever Armed value was stored.
            preferences.Armed = false;
            Status = preferences.Armed
                ? PlacementScalerStatus.Pending
                : PlacementScalerStatus.Disabled;
            StatusText = preferences.Armed
                ? "Scale and shortcut remembered. Select a verified new-part preview, then press Apply."
                : "Manual placement scaler is off.";

        }

        public PlacementScalerPreferences Preferences
        {
            // Callers get the result of Copy; the controller changes its own preferences only
            // through Persist and the Armed assignments.
            get { return preferences.Copy(); }
        }

        public PlacementScalerStatus Status { get; private set; }
        public string StatusText { get; private set; }

        public bool CanApply
        {
            get
            {
                // While a preview is owned, Apply is allowed only on that same preview, where it
                // reapplies a new size without recapturing the original.
                return preferences.Armed && !recoveryRequired
                    && Real(current)
                    && (!hasOwnedPreview || Owns(current));
            }
        }

        public bool CanRestore
        {
            get
            {
                // A restore also needs the live scale to still equal the value written, which
                // shows nothing else has resized the preview since.
                return hasOwnedPreview && !recoveryRequired
                    && Real(current)
                    && Owns(current)
                    && Same(current.Scale, applied);
            }
        }

        private static bool Real(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Example: an eligible preview with both flags set, scale 1.0 and two non-empty tokens
        /// passes; the same preview with scale 0 or NaN, or with the client unavailable, fails.
        /// </summary>
        private bool Real(PlacementPreview value)
        {
            return client.Available && value != null
                && value.Disposition == PlacementPreviewDisposition.EligibleNewPreview
                && value.NativeIdentityAndModeVerified && value.WriterLeaseVerified
                && Real(value.Scale) && value.Scale > 0
                && !string.IsNullOrEmpty(value.SessionToken)
                && !string.IsNullOrEmpty(value.PreviewToken);
        }

        private bool Owns(PlacementPreview value)
        {
            return value != null && value.SessionToken == ownedSession
                && value.PreviewToken == ownedPreview;
        }

        /// <summary>
        /// Compares raw bit patterns, not numeric values, so 0f and -0f count as different, and two
        /// NaNs with identical bits count as equal.
        /// </summary>
        private static bool Same(float a, float b)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(a), 0)
                == BitConverter.ToInt32(BitConverter.GetBytes(b), 0);
        }

        /// <summary>
        /// Validation and saving happen before the assignment, so a throw from either leaves the
        /// in-memory preferences unchanged.
        /// </summary>
        private void Persist(PlacementScalerPreferences next)
        {
            next.Validate();
            store.Save(next);
            preferences = next;
        }

        /// <summary>
        /// Only saves the size; nothing is written to the preview until ApplyToPreview.
        /// </summary>
        public void SetScale(decimal scale)
        {
            PlacementScalerPreferences next = preferences.Copy();
            next.Scale = scale;
            Persist(next);
            if (!recoveryRequired)
            {
                Status = PlacementScalerStatus.Pending;
                StatusText = "Chosen size saved. Press Apply for the active new-part preview; changing size never writes automatically.";
            }
        }

        public void SetHotkey(string hotkey)
        {
            PlacementScalerPreferences next = preferences.Copy();
            next.Hotkey = hotkey;
            Persist(next);
        }

        /// <summary>
        /// Armed is cleared before the restore attempt, so it remains off even if this method
        /// throws.
        /// </summary>
        public void SetArmed(bool armed)
        {
            preferences.Armed = armed;
            if (!armed && hasOwnedPreview)
            {
                // Refresh may retire ownership when the preview has changed, and then disarming
                // finishes without a restore or an error.
                Refresh();
                if (CanRestore)
                {
                    RestoreOriginal();
                    return;
                }
                if (hasOwnedPreview && !recoveryRequired)
                    throw new InvalidOperationException("The same preview could not be verified for restoration. Keep this connection available and recheck it.");
            }
            else if (!recoveryRequired)
            {
                Status = armed ? PlacementScalerStatus.Pending : PlacementScalerStatus.Disabled;
                StatusText = armed
                    ? "Select a verified new-part preview, then press Apply. Enabling does not change a part."
                    : "Manual placement scaler is off.";
            }
        }

        /// <summary>
        /// Drops ownership and the snapshot without reading or writing the preview; the captured
        /// original becomes unreachable for restore.
        /// </summary>
        internal void RetireOwnership()
        {
            preferences.Armed = false;
            hasOwnedPreview = false;
            current = null;
            if (!recoveryRequired)
            {
                Status = PlacementScalerStatus.Disabled;
                StatusText = "Earlier session ownership retired. No restoration or reapplication was attempted.";
            }
        }

        public void Refresh()
        {
            // In recovery, neither the snapshot nor the status changes.
            if (recoveryRequired)
                return;
            try
            {
                PlacementPreview value = client.ReadPreview();
                // The snapshot is a new object, so Send can update current.Scale without touching
                // the client's instance.
                current = value == null ? null : new PlacementPreview
                {
                    SessionToken = value.SessionToken,
                    PreviewToken = value.PreviewToken,
                    PartName = value.PartName,
                    Status = value.Status,
                    Disposition = value.Disposition,
                    NativeIdentityAndModeVerified = value.NativeIdentityAndModeVerified,
                    WriterLeaseVerified = value.WriterLeaseVerified,
                    Scale = value.Scale
                };
            }
            catch (Exception exception)
            {
                // A failed read blocks without retiring ownership; the next successful read
                // decides whether the preview is still owned.
                current = null;
                Status = PlacementScalerStatus.Blocked;
                StatusText = exception.Message;
                return;
            }
            // Owns(null) is false, so a missing preview also retires ownership. Example: applied
            // 2.0 and the preview now reads 2.5, so the restore target is dropped without writing.
            if (hasOwnedPreview && (!Owns(current) || !Same(current.Scale, applied)))
            {
                hasOwnedPreview = false;
                Status = PlacementScalerStatus.Pending;
                StatusText = "The earlier preview changed; its restore token is retired. No write occurred. Apply manually to a newly verified preview.";
                return;
            }
            // When disarmed and not owning, the status stays Disabled even if a real preview is
            // present.
            if (!preferences.Armed && !hasOwnedPreview)
            {
                Status = PlacementScalerStatus.Disabled;
                StatusText = "Manual placement scaler is off.";
                return;
            }
            // The client's availability text is shown when no preview was read; otherwise the
            // preview's own status text.
            if (!Real(current))
            {
                Status = PlacementScalerStatus.Pending;
                StatusText = current == null ? client.AvailabilityStatus : current.Status;
                return;
            }
            Status = hasOwnedPreview
                ? PlacementScalerStatus.Applied
                : PlacementScalerStatus.Ready;
            StatusText = hasOwnedPreview
                ? "Scale applied to this preview only. Restore uses its captured original value."
                : "Verified new-part preview ready. Apply sets the selected scale before placement.";
        }

        public void ApplyToPreview()
        {
            // An invalid saved scale throws here, before the preview is read.
            PlacementScalerPreferences.ValidateScale(preferences.Scale);
            Refresh();
            if (!CanApply)
                throw new InvalidOperationException(StatusText);
            // The decimal is narrowed to float. 2.25 maps exactly, while 1.1 becomes the nearest
            // float, and receipt.After must match that float bit for bit.
            Send((float)preferences.Scale, false);
        }

        public void RestoreOriginal()
        {
            Refresh();
            if (!CanRestore)
                throw new InvalidOperationException("The original scale cannot be restored to an inactive, moved, copied or changed preview.");
            Send(original, true);
        }

        private void Send(float desired, bool restore)
        {
            // Callers reach here only after CanApply or CanRestore passed, so current is a real
            // preview.
            PlacementPreview preview = current;
            PlacementScaleRequest request = new PlacementScaleRequest
            {
                RequestId = Guid.NewGuid().ToString("N"),
                SessionToken = preview.SessionToken,
                PreviewToken = preview.PreviewToken,
                ExpectedBefore = preview.Scale,
                DesiredScale = desired,
                RestoreCapturedOriginal = restore
            };
            Status = PlacementScalerStatus.Pending;
            StatusText = "Applying one guarded preview-scale operation…";
            PlacementScaleReceipt receipt;
            // A thrown submit leaves it unknown whether anything was written, so recovery is
            // latched and no retry is allowed.
            try { receipt = client.Submit(request); }
            catch (Exception exception)
            {
                Stop("No verified result: " + exception.Message);
                return;
            }
            // The receipt must echo the request ID, both tokens and the exact before value; any
            // mismatch means it may belong to another operation.
            if (receipt == null || receipt.RequestId != request.RequestId
                || receipt.SessionToken != request.SessionToken
                || receipt.PreviewToken != request.PreviewToken || !Same(receipt.Before, request.ExpectedBefore))
            {
                Stop("The preview-scale result could not be verified. Do not repeat it.");
                return;
            }
            // A rejection or rollback is accepted only with its matching proof flag and an after
            // value equal to the before value. That state blocks without latching recovery and
            // leaves ownership as it was.
            if (receipt.Outcome == PlacementWriteOutcome.RejectedWithoutWrite
                || receipt.Outcome == PlacementWriteOutcome.RolledBackToExpectedBefore)
            {
                bool proof = receipt.Outcome == PlacementWriteOutcome.RejectedWithoutWrite
                    ? receipt.NoWriteAttemptedVerified
                    : receipt.ExpectedBeforeRestoredVerified;
                if (!proof || !Same(receipt.After, request.ExpectedBefore))
                {
                    Stop("Rejected/rolled-back result lacks its required outcome proof.");
                    return;
                }
                Status = PlacementScalerStatus.Blocked;
                StatusText = receipt.Message;
                return;
            }
            // Success needs the ExactlyWritten outcome, the single-write flag, an after value
            // bit-equal to the requested scale and a finite result.
            if (receipt.Outcome != PlacementWriteOutcome.ExactlyWritten
                || !receipt.ExactSingleFloatOperationVerified || !Same(receipt.After, desired)
                || !Real(receipt.After))
            {
                Stop("Applied scale was not verified. Do not repeat the operation.");
                return;
            }
            if (restore)
            {
                // After a restore the preview is no longer owned, so the next apply captures a
                // fresh original.
                hasOwnedPreview = false;
                current.Scale = original;
                Status = preferences.Armed
                    ? PlacementScalerStatus.Ready
                    : PlacementScalerStatus.Disabled;
                StatusText = "The captured original scale is restored.";
                return;
            }
            // Only the first apply captures the original. Example: preview at 1.0, apply 2.0, then
            // apply 3.0; original stays 1.0, applied becomes 3.0, and a restore writes 1.0.
            if (!hasOwnedPreview)
            {
                original = request.ExpectedBefore;
                ownedSession = request.SessionToken;
                ownedPreview = request.PreviewToken;
            }
            hasOwnedPreview = true;
            applied = desired;
            // Updating the snapshot lets CanRestore pass straight away without a new read.
            current.Scale = desired;
            Status = PlacementScalerStatus.Applied;
            StatusText = "Preview scale applied. Place the part when the size looks right; part changes require a fresh manual application.";
        }

        private void Stop(string message)
        {
            // Latches recovery; Refresh then returns early and CanApply and CanRestore stay false.
            recoveryRequired = true;
            Status = PlacementScalerStatus.RecoveryRequired;
            StatusText = message
                + " Restart both No Man's Sky and calrafen Sky before another placement-scale operation.";
        }
    }

    public sealed class PlacementScalerForm : Form
    {
        private readonly IPlacementScaler scaler;
        private readonly CheckBox armed;
        private readonly NumericUpDown scale;
        private readonly TextBox shortcut;
        private readonly Button apply;
        private readonly Button restore;
        private readonly Button refresh;
        private readonly Label status;
        /// <summary>
        /// When null is passed, it defaults to a check that always allows.
        /// </summary>
        private readonly Func<bool> writeActionAllowed;
        /// <summary>
        /// Set while controls are filled in code, so their change handlers do not call back into
        /// the scaler.
        /// </summary>
        private bool loading;

        public PlacementScalerForm(IPlacementScaler scaler)
            : this(scaler, null, null)
        {
        }

        public PlacementScalerForm(
            IPlacementScaler scaler,
            Action confirmFreshSolar,
            Action<string> saveShortcut)
            : this(scaler, confirmFreshSolar, saveShortcut, null)
        {
        }

        public PlacementScalerForm(
            IPlacementScaler scaler,
            Action confirmFreshSolar,
            Action<string> saveShortcut,
            Func<bool> writeActionAllowed)
        {
            if (scaler == null)
                throw new ArgumentNullException("scaler");
            this.scaler = scaler;
            this.writeActionAllowed = writeActionAllowed ?? (() => true);
            Text = "calrafen Sky · Solar placement scaler (experimental)";
            Font = new Font("Segoe UI", 9F);
            BackColor = TrainerForm.Canvas;
            ForeColor = TrainerForm.PrimaryText;
            ClientSize = new Size(720, 414);
            MinimumSize = new Size(736, 453);
            StartPosition = FormStartPosition.CenterParent;

            Label title = Label("Solar placement scaler · experimental", 20F, FontStyle.Bold);
            title.SetBounds(22, 16, 676, 42);
            Controls.Add(title);
            Label note = Label("Solar panels only. Select a freshly NEW Solar panel preview, confirm it, then Apply before placing it. Move/copy and existing parts are excluded. Changing parts needs a fresh manual action.", 10F, FontStyle.Regular);
            note.SetBounds(24, 64, 672, 64);
            Controls.Add(note);
            armed = new CheckBox { Name = "EnableManualPlacementScaler", Text = "Enable manual scaler", ForeColor = TrainerForm.PrimaryText };
            armed.SetBounds(24, 135, 230, 28);
            Controls.Add(armed);
            Label scaleLabel = Label("Preview scale", 9F, FontStyle.Regular);
            scaleLabel.SetBounds(24, 171, 150, 24);
            Controls.Add(scaleLabel);
            scale = new NumericUpDown { Name = "PlacementScale", Minimum = 1M, Maximum = 20M, DecimalPlaces = 2, Increment = .25M, BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText };
            scale.SetBounds(176, 169, 110, 28);
            Controls.Add(scale);
            Label scaleHelp = Label("×  (1 = normal; no automatic reapply)", 9F, FontStyle.Regular);
            scaleHelp.SetBounds(296, 171, 400, 24);
            Controls.Add(scaleHelp);
            Label shortcutLabel = Label("Apply shortcut", 9F, FontStyle.Regular);
            shortcutLabel.SetBounds(24, 210, 150, 24);
            Controls.Add(shortcutLabel);
            shortcut = new TextBox { Name = "PlacementScalerShortcut", BackColor = TrainerForm.Surface, ForeColor = TrainerForm.PrimaryText, MaxLength = 64 };
            shortcut.SetBounds(176, 208, 330, 28);
            Controls.Add(shortcut);
            Button saveHotkey = Button("Save shortcut", "SavePlacementScalerShortcut");
            saveHotkey.SetBounds(516, 204, 180, 34);
            Controls.Add(saveHotkey);
            refresh = Button("Confirm fresh NEW Solar", "ConfirmFreshSolarPreview");
            refresh.SetBounds(24, 252, 230, 40);
            Controls.Add(refresh);
            apply = Button("Apply to preview", "ApplyPlacementScale");
            apply.SetBounds(264, 252, 208, 40);
            Controls.Add(apply);
            restore = Button("Restore original", "RestorePlacementScale");
            restore.SetBounds(482, 252, 214, 40);
            Controls.Add(restore);
            status = Label(string.Empty, 9F, FontStyle.Regular);
            status.Name = "PlacementScalerStatus";
            status.SetBounds(24, 304, 672, 56);
            Controls.Add(status);
            Label foot = Label("Experimental preview transaction. Placement, collision, reload and multiplayer appearance still need in-game checks. OFF restores only the same unchanged preview; it does not resize placed parts.", 9F, FontStyle.Regular);
            foot.ForeColor = TrainerForm.MutedText;
            foot.SetBounds(24, 366, 672, 44);
            Controls.Add(foot);

            loading = true;
            // NumericUpDown throws if the stored scale is outside the 1 to 20 range, which aborts
            // construction.
            scale.Value = scaler.Preferences.Scale;
            shortcut.Text = scaler.Preferences.Hotkey;
            armed.Checked = scaler.Preferences.Armed;
            loading = false;

            armed.CheckedChanged += delegate
            {
                if (!loading) Action(delegate
                {
                    // Turning the scaler off can trigger a restore write, so it is gated; turning
                    // it on is not.
                    if (!armed.Checked) EnsureWriteActionAllowed();
                    scaler.SetArmed(armed.Checked);
                });
            };
            // Each step of the spinner saves the preference; none of them writes to the preview.
            scale.ValueChanged += delegate { if (!loading) Action(delegate { scaler.SetScale(scale.Value); }); };
            saveHotkey.Click += delegate
            {
                Action(delegate
                {
                    // A host callback, when given, replaces the direct save, and the box is then
                    // reloaded with whatever hotkey the scaler reports.
                    if (saveShortcut == null) scaler.SetHotkey(shortcut.Text);
                    else saveShortcut(shortcut.Text);
                    shortcut.Text = scaler.Preferences.Hotkey;
                });
            };
            apply.Click += delegate { Action(delegate { EnsureWriteActionAllowed(); scaler.ApplyToPreview(); }); };
            restore.Click += delegate { Action(delegate { EnsureWriteActionAllowed(); scaler.RestoreOriginal(); }); };
            // The confirm button is enabled only when the host supplies a confirmation callback.
            refresh.Enabled = confirmFreshSolar != null;
            refresh.Click += delegate { Action(delegate { (confirmFreshSolar ?? scaler.Refresh)(); }); };
            Refresh();
        }

        /// <summary>
        /// Goes through the same gate and error display as the Apply button.
        /// </summary>
        public void ApplyFromHostShortcut()
        {
            Action(delegate { EnsureWriteActionAllowed(); scaler.ApplyToPreview(); });
        }

        private void EnsureWriteActionAllowed()
        {
            if (!writeActionAllowed())
                throw new InvalidOperationException("Placement actions are blocked while travel, shortcut capture or another workshop operation is active.");
        }

        private static Label Label(string value, float size, FontStyle style)
        {
            return TrainerForm.CreateLabel(value, size, TrainerForm.PrimaryText, style);
        }

        private static Button Button(string value, string accessibleName)
        {
            Button button = TrainerForm.CreateButton(value, false);
            button.Name = accessibleName;
            return button;
        }

        /// <summary>
        /// On failure the redraw runs first, because it resets the status text and color, and the
        /// error message is then written over it.
        /// </summary>
        private void Action(Action action)
        {
            try
            {
                action();
                Refresh();
            }
            catch (Exception exception)
            {
                Refresh();
                status.ForeColor = TrainerForm.ErrorColor;
                status.Text = exception.Message;
            }
        }

        public void RefreshView()
        {
            Refresh();
        }

        /// <summary>
        /// Hides Form.Refresh. It redraws from the controller's properties without rereading the
        /// preview, and it reloads the checkbox under loading so SetArmed is not called again.
        /// </summary>
        private new void Refresh()
        {
            loading = true;
            armed.Checked = scaler.Preferences.Armed;
            loading = false;
            // A blocked state disables Apply, Restore and the enable checkbox, and replaces the
            // status text.
            bool editable = writeActionAllowed();
            apply.Enabled = editable && scaler.CanApply;
            restore.Enabled = editable && scaler.CanRestore;
            armed.Enabled = editable;
            status.ForeColor = scaler.Status == PlacementScalerStatus.RecoveryRequired
                ? TrainerForm.ErrorColor : TrainerForm.PrimaryText;
            status.Text = editable
                ? scaler.StatusText
                : "Placement actions are blocked while travel, shortcut capture or another workshop operation is active.";
        }
    }
}
