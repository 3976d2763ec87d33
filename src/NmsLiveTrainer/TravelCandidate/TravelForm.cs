/*
 * Runs a Windows Forms panel that reads the game's current location through an ITravelClient and
 * lets the user pick a destination in the same galaxy. The destination comes from favorites,
 * bookmarks or the snapshot's own list, or from a portal address typed in or built with glyph
 * buttons; the panel then makes one guarded travel request for it. ReloadAsync stores a validated
 * snapshot, and TravelAsync evaluates the target, takes a mutation-suspension lease, reserves and
 * travels. ApplyResult verifies a terminal result, resumes the suspended controls and clears the
 * request. The fields busy, pending, unresolved, lease and resumeRecorded are shared by every
 * path, and TravelBlocker and RefreshState read them after each change. A read must come before
 * travel, and an unresolved request is only polled through ReadResultAsync, never sent again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NmsLiveTrainer.TravelCandidate
{
    /// <summary>
    /// Holds all travel state on the UI thread; each public action checks busy, pending and
    /// suspension state itself, so it can also be driven from code.
    /// </summary>
    public sealed class TravelForm : Form
    {
        /// <summary>
        /// Dark palette used by the layout, the buttons and the status colouring below.
        /// </summary>
        private static readonly Color Canvas = Color.FromArgb(15, 19, 29);
        private static readonly Color Surface = Color.FromArgb(24, 30, 43);
        private static readonly Color Border = Color.FromArgb(47, 58, 76);
        private static readonly Color Ink = Color.FromArgb(233, 239, 249);
        private static readonly Color Muted = Color.FromArgb(153, 169, 191);
        private static readonly Color Cyan = Color.FromArgb(100, 217, 199);
        private static readonly Color Violet = Color.FromArgb(194, 164, 255);
        private static readonly Color Error = Color.FromArgb(255, 151, 151);

        /// <summary>
        /// Button that paints its own disabled look in the palette's muted colours instead of the
        /// system's grey style.
        /// </summary>
        private sealed class GlyphButton : Button
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                // Enabled buttons keep the normal flat rendering.
                if (Enabled) { base.OnPaint(e); return; }
                using (SolidBrush b = new SolidBrush(Surface)) { e.Graphics.FillRectangle(b, ClientRectangle); }
                // Math.Max keeps the outline size non-negative when the button has been laid out
                // with zero width or height.
                using (Pen p = new Pen(Border)) { e.Graphics.DrawRectangle(p, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1)); }
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
        }
        private readonly ITravelClient client;
        private readonly ITravelBookmarkStore bookmarks;
        private readonly ITravelMutationSuspension suspension;
        /// <summary>
        /// Release identity every snapshot must match exactly; the constructor requires 64 hex
        /// characters.
        /// </summary>
        private readonly string expectedRelease;
        private readonly ListBox destinationList;
        private readonly TextBox search;
        private readonly TextBox portal;
        private readonly Label current;
        private readonly Label galaxy;
        private readonly Label hint;
        private readonly Label preview;
        private readonly Label status;
        private readonly Label gate;
        private readonly Button reload;
        private readonly Button travel;
        private readonly Button checkStatus;
        private readonly Button bookmark;
        private readonly Button returnButton;
        /// <summary>
        /// Last snapshot that passed validation and the release check; it is set to null after a
        /// terminal result, so another read is needed before the next trip.
        /// </summary>
        private TravelSnapshot snapshot;
        /// <summary>
        /// Null means the portal text is a custom address rather than a chosen list entry.
        /// </summary>
        private TravelDestination selectedDestination;
        /// <summary>
        /// Shown before any read; targetGalaxy starts at 0 beside it, and TravelBlocker only allows
        /// travel once both match the snapshot's current galaxy.
        /// </summary>
        private string targetGalaxyLabel = "Euclid";
        /// <summary>
        /// Origin of the last reserved request; SelectReturn builds its destination from it.
        /// </summary>
        private TravelLocation departure;
        private string statusText = "Read the current location first. Travel requires a separate click.";
        /// <summary>
        /// Request that has been reserved, or that was adopted from the runtime, and has not
        /// reached a terminal result yet.
        /// </summary>
        private TravelRequest pending;
        /// <summary>
        /// Suspension lease for the pending request; while it reports Suspended, editing and travel
        /// stay locked.
        /// </summary>
        private TravelSuspensionLease lease;
        private bool busy;
        /// <summary>
        /// Set while the code changes the list or the portal text, so their change handlers skip
        /// user-selection logic.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Marks a request whose outcome is not known; it blocks travel through HasPendingTravel
        /// and turns the status text red.
        /// </summary>
        private bool unresolved;
        private bool closing;
        /// <summary>
        /// True once suspended controls were resumed for the pending request, so a later retry only
        /// finishes the completion record.
        /// </summary>
        private bool resumeRecorded;
        private int targetGalaxy;

        /// <summary>
        /// Raised after a read succeeds, once the destination list has been rebuilt.
        /// </summary>
        public event EventHandler SnapshotRead;

        public TravelForm(ITravelClient client, ITravelBookmarkStore bookmarks, ITravelMutationSuspension suspension, string expectedRelease)
        {
            if (client == null || bookmarks == null || suspension == null) throw new ArgumentNullException("dependencies");
            // A release identity that is missing or malformed stops construction, so later
            // comparisons never run against an empty value.
            if (!TravelValidation.HexToken(expectedRelease, 64)) throw new ArgumentException("A reviewed release identity is required.", "expectedRelease");
            this.client = client;
            this.bookmarks = bookmarks;
            this.suspension = suspension;
            this.expectedRelease = expectedRelease;
            Text = "calrafen Sky · Travel";
            ClientSize = new Size(1000, 860);
            MinimumSize = new Size(900, 860);
            BackColor = Canvas;
            ForeColor = Ink;
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;

            // Five rows: header, current location, destinations and address, footer buttons,
            // status line.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 16), ColumnCount = 1, RowCount = 5 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            Controls.Add(root);

            TableLayoutPanel header = Panel(2);
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            header.Controls.Add(Label("Travel", "TravelTitle", 24F, Ink, FontStyle.Bold), 0, 0);
            header.Controls.Add(Label("Choose a destination or enter its portal address. Travel goes to a system in your current galaxy.", "TravelSubtitle", 10F, Muted, FontStyle.Regular), 0, 1);
            root.Controls.Add(header, 0, 0);

            TableLayoutPanel location = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            location.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            location.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 172));
            location.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            location.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            location.Controls.Add(Label("CURRENT LOCATION", "TravelCurrentHeading", 9F, Cyan, FontStyle.Bold), 0, 0);
            current = Label("Not read yet", "TravelCurrent", 10F, Ink, FontStyle.Regular);
            location.Controls.Add(current, 0, 1);
            reload = Button("Read / reload", "TravelReload", false);
            // Clicks start the async method without awaiting it; the busy flag, not the button,
            // prevents overlapping work.
            reload.Click += async delegate { await ReloadAsync(); };
            location.Controls.Add(reload, 1, 0);
            bookmark = Button("Bookmark current", "TravelBookmark", false);
            bookmark.Click += delegate { BookmarkCurrent(); };
            location.Controls.Add(bookmark, 1, 1);
            root.Controls.Add(location, 0, 1);

            TableLayoutPanel destinations = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            destinations.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 298));
            destinations.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            TableLayoutPanel left = Panel(4);
            left.Margin = new Padding(0, 0, 20, 0);
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 51));
            left.Controls.Add(Label("DESTINATIONS · SEARCH", "TravelSearchLabel", 9F, Cyan, FontStyle.Bold), 0, 0);
            search = TextBox("TravelSearch");
            search.AccessibleName = "Search destinations and favorites";
            search.TextChanged += delegate { RefreshDestinations(); };
            left.Controls.Add(search, 0, 1);
            destinationList = new ListBox { Name = "TravelDestinations", AccessibleName = "Favorites and bookmarks", Dock = DockStyle.Fill, BackColor = Surface, ForeColor = Ink, Font = new Font("Segoe UI", 10F), IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            // Skipped while updating, so rebuilding the list or restoring a selection does not
            // re-enter SelectDestination.
            destinationList.SelectedIndexChanged += delegate { if (!updating && destinationList.SelectedItem != null) SelectDestination((TravelDestination)destinationList.SelectedItem); };
            left.Controls.Add(destinationList, 0, 2);
            returnButton = Button("Select return location", "TravelReturn", false);
            returnButton.Click += delegate { SelectReturn(); };
            left.Controls.Add(returnButton, 0, 3);
            destinations.Controls.Add(left, 0, 0);

            TableLayoutPanel right = Panel(9);
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 29)); // heading
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); // galaxy
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 29)); // label
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 37)); // portal
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 84)); // glyphs
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); // glyph actions
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // preview
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            right.Controls.Add(Label("REQUESTED DESTINATION", "TravelTargetHeading", 9F, Cyan, FontStyle.Bold), 0, 0);
            galaxy = Label("Galaxy: Euclid · read the current galaxy first", "TravelGalaxy", 10F, Ink, FontStyle.Regular);
            right.Controls.Add(galaxy, 0, 1);
            right.Controls.Add(Label("Portal address · 12 hexadecimal characters", "TravelAddressLabel", 9F, Muted, FontStyle.Regular), 0, 2);
            portal = TextBox("TravelPortalHex");
            portal.Font = new Font("Consolas", 16F);
            // The box accepts up to 64 characters so TryParse can reject a wrong length with its
            // own reason; the glyph buttons stop at 12.
            portal.MaxLength = 64;
            portal.AccessibleName = "Twelve hexadecimal portal address";
            // Typing by hand drops the selected entry and points the target back at the current
            // galaxy, so a custom address never inherits another entry's galaxy.
            portal.TextChanged += delegate { if (!updating) { selectedDestination = null; if (snapshot != null && snapshot.Current != null) { targetGalaxy = snapshot.Current.GalaxyIndex; targetGalaxyLabel = snapshot.Current.GalaxyLabel; } } RefreshState(); };
            right.Controls.Add(portal, 0, 3);
            right.Controls.Add(Label("Or choose 12 glyph numbers (1–16 correspond to hexadecimal 0–F)", "TravelGlyphHint", 8.5F, Muted, FontStyle.Regular), 0, 4);
            TableLayoutPanel glyphs = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 2, Margin = new Padding(0) };
            for (int i = 0; i < 8; i++) glyphs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12.5F));
            glyphs.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); glyphs.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Sixteen glyph buttons in an 8 by 2 grid; for example i = 10 gives the caption "11 ·
            // A" in column 2, row 1.
            for (int i = 0; i < 16; i++)
            {
                // Copied on each pass so each click handler captures its own glyph number.
                int number = i + 1;
                Button b = Button(number + " · " + i.ToString("X"), "TravelGlyph" + number, false);
                b.Margin = new Padding(0, 2, 5, 2); b.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold); b.Click += delegate { AppendGlyph(number); };
                glyphs.Controls.Add(b, i % 8, i / 8);
            }
            right.Controls.Add(glyphs, 0, 5);
            TableLayoutPanel glyphActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            glyphActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            glyphActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            glyphActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Cutting the text fires TextChanged, which clears the selected entry and refreshes
            // the preview.
            Button backspace = Button("Remove last", "TravelGlyphBack", false); backspace.Margin = new Padding(0, 0, 6, 0); backspace.Click += delegate { if (!busy && !HasPendingTravel && portal.Text.Length > 0) portal.Text = portal.Text.Substring(0, portal.Text.Length - 1); };
            glyphActions.Controls.Add(backspace, 0, 0);
            Button clear = Button("Clear", "TravelGlyphClear", false); clear.Margin = new Padding(0, 0, 6, 0); clear.Click += delegate { if (!busy && !HasPendingTravel) portal.Clear(); };
            glyphActions.Controls.Add(clear, 1, 0);
            right.Controls.Add(glyphActions, 0, 6);
            preview = Label("Choose a destination or enter an address.", "TravelPreview", 10F, Ink, FontStyle.Regular); preview.Padding = new Padding(0, 12, 0, 0);
            right.Controls.Add(preview, 0, 7);
            hint = Label("System arrival only. Station landing, exact surface arrival and moving your freighter/fleet are unavailable.", "TravelArrivalHint", 9F, Violet, FontStyle.Regular);
            right.Controls.Add(hint, 0, 8);
            destinations.Controls.Add(right, 1, 0);
            root.Controls.Add(destinations, 0, 2);

            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154));
            gate = Label("Travel is locked until native validation is complete.", "TravelGate", 9F, Violet, FontStyle.Bold);
            gate.TextAlign = ContentAlignment.MiddleLeft;
            footer.Controls.Add(gate, 0, 0);
            checkStatus = Button("Check travel status", "TravelCheckStatus", false);
            checkStatus.Click += async delegate { await ReadResultAsync(); };
            footer.Controls.Add(checkStatus, 1, 0);
            // The only primary-styled button; RefreshState enables it only when TravelBlocker
            // finds nothing in the way.
            travel = Button("Travel", "TravelAction", true); travel.Click += async delegate { await TravelAsync(); };
            footer.Controls.Add(travel, 2, 0);
            root.Controls.Add(footer, 0, 3);
            status = Label(statusText, "TravelStatus", 9F, Muted, FontStyle.Regular);
            status.Padding = new Padding(0, 8, 0, 0);
            root.Controls.Add(status, 0, 4);
            // Fills the list from favorites and bookmarks before any snapshot exists, then sets
            // the first enabled state.
            RefreshDestinations();
            RefreshState();
        }

        public bool IsBusy { get { return busy; } }
        /// <summary>
        /// True while a request is held or its outcome is unknown; every editing and travel path
        /// checks it.
        /// </summary>
        public bool HasPendingTravel { get { return pending != null || unresolved; } }
        /// <summary>
        /// Reads the lease itself, so suspension stays in force even after pending has been
        /// cleared.
        /// </summary>
        public bool MutationsSuspended { get { return lease != null && lease.Suspended; } }
        public string ActiveRequestId { get { return pending == null ? null : pending.RequestId; } }
        public bool CanTravel { get { return TravelBlocker() == null; } }

        /// <summary>
        /// Reads the runtime off the UI thread, checks the release identity, and then either adopts
        /// a request that is still open or reports the current location.
        /// </summary>
        public async Task ReloadAsync()
        {
            if (busy || closing) return;
            busy = true; RefreshState();
            try
            {
                // The client call runs on the thread pool; the code after the await resumes on the
                // UI thread, where it touches controls.
                TravelSnapshot observed = await Task.Run(delegate { return client.Read(); });
                TravelValidation.Snapshot(observed);
                // On a mismatch nothing is stored; the catch below clears the old snapshot only
                // when no request or suspension is in force.
                if (observed.ReleaseManifestSha256 != expectedRelease) throw new InvalidOperationException("The travel runtime differs from this trainer. Restart the game naturally before using a new runtime.");
                snapshot = observed;
                // A change in process id or creation time means the game process that held the
                // request is gone; the request is kept and marked unresolved so that travel stays
                // blocked.
                if (pending != null && (pending.ProcessId != observed.ProcessId || pending.ProcessCreationTime != observed.ProcessCreationTime))
                {
                    unresolved = true;
                    statusText = "The prior game process ended. The old request will not be replayed; trainer edits require fresh validation.";
                }
                else if (observed.PendingRequest != null)
                {
                    // Adopting a second request would orphan the one this panel already tracks, so
                    // the read fails instead.
                    if (pending != null && pending.RequestId != observed.PendingRequest.RequestId)
                    {
                        throw new InvalidOperationException("A different travel request is already pending.");
                    }
                    // Picks up a request the runtime reports as open, for example after the panel
                    // was reopened, and treats it as unresolved.
                    pending = observed.PendingRequest;
                    unresolved = true;
                    ITravelSuspensionRecovery recovery = suspension as ITravelSuspensionRecovery;
                    // If this panel or the suspension already recorded a resume for this request, no
                    // new lease is needed. Only the completion record remains.
                    resumeRecorded = resumeRecorded || (recovery != null && recovery.IsResumeRecorded(pending));
                    if (!resumeRecorded)
                    {
                        // An existing lease is reused; otherwise one is taken now so controls stay
                        // suspended until the request resolves.
                        if (lease == null) lease = suspension.SuspendBeforeReserve(pending);
                        // Throws when the lease is not suspended or belongs to a different request
                        // id.
                        RequireLeaseForRequest(pending.RequestId);
                    }
                    statusText = resumeRecorded
                        ? "Travel already resumed safely. Check status to finish its local completion record; it will not be resent."
                        : "A previous travel request is unresolved. Check status only; it will not be resent.";
                }
                else if (pending == null)
                {
                    statusText = String.IsNullOrEmpty(observed.Status) ? "Current location read. Choose a destination, then click Travel." : observed.Status;
                }
                if (observed.Current != null)
                {
                    current.Text = (string.IsNullOrEmpty(observed.Current.SystemName) ? "Current system (name unavailable)" : observed.Current.SystemName) + " · " + observed.Current.GalaxyLabel + "\r\n" + observed.Current.PortalHex;
                    // The target galaxy follows the current galaxy only when the user has not
                    // chosen anything, so a read does not overwrite a selection.
                    if (selectedDestination == null && portal.Text.Length == 0)
                    {
                        targetGalaxy = observed.Current.GalaxyIndex;
                        targetGalaxyLabel = observed.Current.GalaxyLabel;
                    }
                }
                else current.Text = "No loaded location available";
                // The new snapshot's destinations now take part in the list.
                RefreshDestinations();
                // The handler is copied to a local before the null check and the call.
                EventHandler read = SnapshotRead; if (read != null) read(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                // Do not discard a pending request after a read failure.
                if (pending == null && !MutationsSuspended) snapshot = null;
                // The message is cleaned and shortened before it goes into a label.
                statusText = Sanitize(exception);
            }
            finally { busy = false; RefreshState(); }
        }

        /// <summary>
        /// Evaluates the target, builds a request, takes the suspension lease, reserves and then
        /// travels once; a failed travel call is never repeated here.
        /// </summary>
        public async Task TravelAsync()
        {
            string blocker = TravelBlocker();
            if (blocker != null) { statusText = blocker; RefreshState(); return; }
            // The snapshot and target are copied before the first await, so edits made meanwhile
            // cannot change the request being built.
            TravelSnapshot observed = snapshot;
            TravelAddress address; string parseReason;
            // The parse result is not checked because TravelBlocker has already required the same
            // TryParse to succeed.
            TravelAddress.TryParse(portal.Text, out address, out parseReason);
            string label = selectedDestination == null ? "Custom portal address" : selectedDestination.Name;
            int targetIndex = targetGalaxy;
            string targetLabel = targetGalaxyLabel;
            // requestCalled becomes true only after Reserve returns, and the catch wording depends
            // on it.
            busy = true; RefreshState(); bool requestCalled = false;
            try
            {
                TravelEvaluation evaluation = await Task.Run(delegate { return client.Evaluate(observed.SessionToken, observed.SceneToken, address.Hex, targetIndex); });
                // Throws when the evaluation does not match the snapshot, address and galaxy it
                // was asked about.
                TravelValidation.Evaluation(evaluation, observed, address.Hex, targetIndex);
                // A panel that closed during evaluation stops before anything is reserved.
                if (closing) return;
                if (!evaluation.Eligible) { statusText = evaluation.Reason ?? "The destination is not eligible."; return; }
                // Guid "N" formatting gives 32 hex digits, the length RequireLeaseForRequest
                // demands; system arrival, planet 0 and no fleet are fixed for every request.
                TravelRequest request = new TravelRequest
                {
                    RequestId = Guid.NewGuid().ToString("N"), ProcessId = observed.ProcessId, ProcessCreationTime = observed.ProcessCreationTime,
                    SessionToken = observed.SessionToken, SceneToken = observed.SceneToken, CapabilityToken = evaluation.CapabilityToken,
                    PortalHex = address.Hex, GalaxyIndex = targetIndex, GalaxyLabel = targetLabel, DestinationLabel = label,
                    Origin = observed.Current, ArrivalMode = "system", EffectivePlanetIndex = 0, TravelWithFleet = false
                };
                TravelValidation.Request(request);
                // The guard must fail closed synchronously before the native call.
                lease = suspension.SuspendBeforeReserve(request);
                RequireLeaseForRequest(request.RequestId);
                await Task.Run(delegate { client.Reserve(request); });
                requestCalled = true;
                // Set only after Reserve returns; the origin is saved as departure so the return
                // route can be offered later.
                pending = request; departure = request.Origin;
                // After closing, no travel call is made; the reserved request is left unresolved
                // for a later status check.
                if (closing) { unresolved = true; return; }
                statusText = "Travel requested. Trainer edits are suspended while the game loads.";
                TravelResult result;
                try
                {
                    result = await Task.Run(delegate { return client.TravelOnce(request); });
                }
                catch (Exception exception)
                {
                    // The travel call may or may not have taken effect, so the request stays
                    // pending and suspended instead of being retried.
                    unresolved = true; statusText = "The travel response is unknown. Trainer edits remain suspended. Check status; do not resend. " + Sanitize(exception); return;
                }
                ApplyResult(result);
            }
            catch (Exception exception)
            {
                // While the lease is still suspended, any failure leaves the panel locked; the
                // message says whether Reserve had returned.
                if (lease != null && lease.Suspended)
                {
                    unresolved = true;
                    statusText = (requestCalled ? "Travel is unresolved. " : "No native travel was requested by this panel. ") + "Trainer edits remain suspended until a fresh safe loaded state is verified. " + Sanitize(exception);
                }
                else if (resumeRecorded && pending != null)
                {
                    unresolved = true; statusText = "Travel completed safely, but its completion record is pending. Check status without resending. " + Sanitize(exception);
                }
                else statusText = Sanitize(exception);
            }
            finally { busy = false; RefreshState(); }
        }

        /// <summary>
        /// A lease counts only when it is suspended and its id is a 32-hex-digit token equal to
        /// this request's id; anything else throws.
        /// </summary>
        private void RequireLeaseForRequest(string requestId)
        {
            if (lease == null || !lease.Suspended || !TravelValidation.HexToken(lease.RequestId, 32) || lease.RequestId != requestId)
            {
                throw new InvalidOperationException("The trainer’s mutation controls could not be suspended.");
            }
        }

        /// <summary>
        /// Polls the runtime for the pending request's result by id; it never reserves or travels,
        /// so checking status cannot send the trip again.
        /// </summary>
        public async Task ReadResultAsync()
        {
            if (busy || pending == null || closing) return;
            busy = true; RefreshState();
            try
            {
                TravelResult result = await Task.Run(delegate { return client.ReadResult(pending.RequestId); });
                ApplyResult(result);
            }
            catch (Exception exception)
            {
                // A failed poll leaves the request pending and unresolved, so the button stays
                // available for another check.
                unresolved = true;
                statusText = (resumeRecorded ? "Travel completed safely, but its local completion record is pending. " : "Status is unknown. Trainer edits remain suspended. ")
                    + "The request will not be resent. " + Sanitize(exception);
            }
            finally { busy = false; RefreshState(); }
        }

        /// <summary>
        /// Ignored while busy, while a request is open or while suspended; validation throws on a
        /// bad entry before any state changes.
        /// </summary>
        public void SelectDestination(TravelDestination destination)
        {
            if (busy || HasPendingTravel || MutationsSuspended) return;
            TravelValidation.Destination(destination);
            selectedDestination = destination;
            targetGalaxy = destination.GalaxyIndex;
            targetGalaxyLabel = destination.GalaxyLabel;
            // updating keeps the portal handler from clearing the entry just selected, though the
            // handler still refreshes the display.
            updating = true; portal.Text = destination.PortalHex; updating = false;
            RefreshState();
        }

        /// <summary>
        /// Glyph n maps to hex digit n−1; for example glyph 11 appends "A". Numbers outside 1–16
        /// throw, and input stops at 12 characters.
        /// </summary>
        public void AppendGlyph(int number)
        {
            if (number < 1 || number > 16) throw new ArgumentOutOfRangeException("number");
            if (busy || HasPendingTravel || MutationsSuspended) return;
            if (portal.Text.Length >= 12) return;
            // Setting Text fires TextChanged, which treats the result as a custom address.
            portal.Text += (number - 1).ToString("X");
        }

        public void BookmarkCurrent()
        {
            // Needs a ready scene with a current location and no request in progress; otherwise it
            // returns quietly.
            if (snapshot == null || !snapshot.SceneReady || snapshot.Current == null || busy || HasPendingTravel) return;
            TravelLocation location = snapshot.Current;
            bookmarks.Save(new TravelDestination
            {
                Name = string.IsNullOrEmpty(location.SystemName) ? "Bookmarked system" : location.SystemName,
                SystemName = location.SystemName, PlanetName = location.PlanetName, GalaxyIndex = location.GalaxyIndex,
                GalaxyLabel = location.GalaxyLabel, PortalHex = location.PortalHex,
                Description = "Saved system address; choose it, then click Travel."
            });
            // The list is rebuilt so the saved entry shows up, unless the same galaxy and address
            // are already listed.
            RefreshDestinations();
            statusText = "Current system bookmarked. Selecting it does not travel.";
            RefreshState();
        }

        /// <summary>
        /// Offers the saved departure as a destination; it goes through SelectDestination, so the
        /// same validation and locks apply.
        /// </summary>
        public void SelectReturn()
        {
            if (departure == null || busy || HasPendingTravel || MutationsSuspended) return;
            SelectDestination(new TravelDestination
            {
                Name = "Return to departure", SystemName = departure.SystemName, PlanetName = departure.PlanetName,
                PortalHex = departure.PortalHex, GalaxyIndex = departure.GalaxyIndex, GalaxyLabel = departure.GalaxyLabel
            });
            // Set after selection, replacing whatever status the selection left.
            statusText = "Return location selected. Click Travel when you want to go back.";
            RefreshState();
        }

        /// <summary>
        /// Checks that a result belongs to the pending request. A terminal result resumes controls
        /// and clears the request, and any other state keeps it open.
        /// </summary>
        private void ApplyResult(TravelResult result)
        {
            // The result is refused when it has no matching request id, an undefined state, or
            // detail text that fails the 768-character text check.
            if (pending == null || result == null || result.RequestId != pending.RequestId || !Enum.IsDefined(typeof(TravelState), result.State) || !TravelValidation.Text(result.Detail ?? "", 768, false))
                throw new InvalidOperationException("The travel result does not match this request.");
            // Arrived and RejectedBeforeInvocation are the terminal states; both must carry the
            // loaded location as proof.
            if (result.State == TravelState.Arrived || result.State == TravelState.RejectedBeforeInvocation)
            {
                if (result.ResumeProof == null || result.ResumeProof.Loaded == null)
                    throw new InvalidOperationException("The terminal travel result is missing its loaded location.");
                TravelValidation.Location(result.ResumeProof.Loaded);
                // Controls are resumed only once per request; on a retry after a completed resume,
                // this step is skipped and only completion runs.
                if (!resumeRecorded)
                {
                    // Without proof of a safe loaded state the request stays unresolved and
                    // suspended, and no exception is raised.
                    if (!TravelValidation.SafeResume(pending, result)) { unresolved = true; statusText = "Arrival or rejection lacks a verified safe loaded state. Trainer edits remain suspended; check status."; return; }
                    RequireLeaseForRequest(pending.RequestId);
                    suspension.ResumeAfterVerifiedLoadedState(lease, result.ResumeProof);
                    // A lease still suspended after the resume call means the resume did not take
                    // effect, so it fails here.
                    if (lease.Suspended) throw new InvalidOperationException("The trainer could not safely resume its remembered controls.");
                    // Set before completion, so a failure in CompleteAfterResume is reported as a
                    // pending completion record rather than an unknown trip.
                    resumeRecorded = true;
                }
                ITravelCompletionClient completionClient = client as ITravelCompletionClient;
                // Completion runs only when the client also implements the completion interface.
                if (completionClient != null) completionClient.CompleteAfterResume(pending, result);
                TravelLocation loaded = result.ResumeProof.Loaded;
                current.Text = (string.IsNullOrEmpty(loaded.SystemName) ? "Loaded system (name unavailable)" : loaded.SystemName) + " · " + loaded.GalaxyLabel + "\r\n" + loaded.PortalHex;
                // Clearing the snapshot forces a fresh read before another trip, since the old
                // tokens describe the previous scene.
                snapshot = null;
                pending = null;
                unresolved = false;
                resumeRecorded = false;
                statusText = result.State == TravelState.Arrived
                    ? "System arrival verified. Trainer controls may resume; fly to your intended planet or station. Read / reload before another trip."
                    : "The game rejected travel before invocation. The unchanged origin is verified and trainer controls may resume.";
                return;
            }
            // Any non-terminal state keeps the request open; the message depends on how far the
            // game has got.
            unresolved = true;
            statusText = result.State == TravelState.Loading ? "Game is loading. Arrival is not verified yet; trainer edits remain suspended." :
                result.State == TravelState.Warping ? "The game is starting the warp. Arrival is not verified yet; trainer edits remain suspended." :
                result.State == TravelState.Accepted || result.State == TravelState.Queued ? "Travel request accepted. Arrival is not verified yet; trainer edits remain suspended." :
                "Travel status is unresolved. Trainer edits remain suspended; check status without resending.";
        }

        /// <summary>
        /// Merges favorites, bookmarks and snapshot destinations, drops invalid entries and
        /// duplicates, and keeps entries that contain the search text.
        /// </summary>
        private void RefreshDestinations()
        {
            // Calls made before the list control exists do nothing.
            if (destinationList == null) return;
            List<TravelDestination> all = new List<TravelDestination>();
            // The order decides which entry wins a duplicate: favorites first, then bookmarks,
            // then the snapshot's list.
            all.AddRange(TravelFavorites.Verified());
            all.AddRange(bookmarks.Read());
            if (snapshot != null) all.AddRange(snapshot.Destinations);
            string query = search == null ? "" : search.Text;
            updating = true;
            try
            {
                destinationList.Items.Clear();
                HashSet<string> seen = new HashSet<string>();
                foreach (TravelDestination destination in all)
                {
                    // An entry that fails validation is left out of the list.
                    try { TravelValidation.Destination(destination); } catch (System.IO.InvalidDataException) { continue; }
                    // The key pairs galaxy index and address, so galaxy 0 with "0123456789AB"
                    // gives "0:0123456789AB"; the same address in another galaxy stays listed.
                    string key = destination.GalaxyIndex.ToString() + ":" + destination.PortalHex;
                    if (!seen.Add(key)) continue;
                    string haystack = destination.Name + " " + destination.SystemName + " " + destination.PlanetName + " " + destination.GalaxyLabel + " " + destination.PortalHex;
                    // An empty query matches every entry because IndexOf of an empty string
                    // returns 0.
                    if (haystack.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) destinationList.Items.Add(destination);
                }
            }
            finally { updating = false; }
        }

        /// <summary>
        /// Returns the first reason travel is not allowed, or null; the order of checks decides
        /// which message the gate label shows.
        /// </summary>
        private string TravelBlocker()
        {
            if (closing) return "This panel is closed.";
            if (busy) return "Working…";
            if (HasPendingTravel) return "A travel request is unresolved. Check its status; do not resend.";
            if (MutationsSuspended) return "Trainer edits remain suspended until a safe loaded state is verified.";
            if (snapshot == null) return "Read the current location first.";
            // Both the runtime's own disable flag and its verification flag must allow system
            // travel.
            if (snapshot.Disabled || !snapshot.SystemTravelVerified) return "Native system travel has not been enabled and verified.";
            if (!snapshot.SceneReady || snapshot.Current == null) return "Load a save and wait until the game is ready.";
            if (snapshot.MultiplayerActive && !snapshot.MultiplayerTravelVerified) return "Multiplayer travel has not been verified.";
            if (!suspension.SupportsGuardedSuspension) return "The trainer’s travel suspension guard is unavailable.";
            TravelAddress address; string reason;
            if (!TravelAddress.TryParse(portal.Text, out address, out reason)) return reason;
            // Both index and label must match the current galaxy, so a list entry from another
            // galaxy stays blocked.
            if (targetGalaxy != snapshot.Current.GalaxyIndex || targetGalaxyLabel != snapshot.Current.GalaxyLabel) return "Choose a destination in your current galaxy. Cross-galaxy travel is unavailable.";
            return null;
        }

        /// <summary>
        /// Rebuilds every enabled state and text from the shared fields; each state change calls
        /// it, and it does nothing once closing or disposed.
        /// </summary>
        private void RefreshState()
        {
            if (closing || IsDisposed) return;
            // One rule governs input, list and glyph controls: nothing is editable while busy,
            // while a request is open or while suspended.
            bool editable = !busy && !HasPendingTravel && !MutationsSuspended;
            portal.Enabled = editable; destinationList.Enabled = editable; search.Enabled = editable;
            // Reload stays available whenever the panel is idle, even with a request open, so a
            // request can be adopted or checked after a process change.
            reload.Enabled = !busy; bookmark.Enabled = !busy && !HasPendingTravel && snapshot != null && snapshot.SceneReady && snapshot.Current != null; returnButton.Enabled = editable && departure != null;
            // The glyph controls are not stored in fields, so they are found by name across all
            // nested panels.
            foreach (Control c in Controls.Find("TravelGlyphBack", true)) c.Enabled = editable;
            foreach (Control c in Controls.Find("TravelGlyphClear", true)) c.Enabled = editable;
            for (int i = 1; i <= 16; i++)
                foreach (Control c in Controls.Find("TravelGlyph" + i, true)) c.Enabled = editable && portal.Text.Length < 12;
            travel.Enabled = CanTravel;
            checkStatus.Enabled = !busy && pending != null;
            galaxy.Text = "Galaxy: " + targetGalaxyLabel + (snapshot != null && snapshot.Current != null && targetGalaxy != snapshot.Current.GalaxyIndex ? " · outside your current galaxy" : "");
            TravelAddress address; string reason;
            if (TravelAddress.TryParse(portal.Text, out address, out reason))
            {
                string label = selectedDestination == null ? "Custom portal address" : selectedDestination.Name;
                // The preview shows the parsed address and the planet index it names, but the
                // request always asks for system arrival at planet 0.
                preview.Text = label + "\r\n" + (selectedDestination == null || string.IsNullOrEmpty(selectedDestination.SystemName) ? "System destination" : selectedDestination.SystemName) + " · " + targetGalaxyLabel + "\r\n" + address.Hex + "\r\n" + (selectedDestination != null && !string.IsNullOrEmpty(selectedDestination.PlanetName) ? "Capital planet: " + selectedDestination.PlanetName + ". Fly there after system arrival.\r\n" : "") + "The entered portal planet is " + address.RequestedPlanetIndex + "; this travel route uses system arrival (planet 0).";
            }
            else preview.Text = portal.Text.Length == 0 ? "Choose a destination or enter an address." : reason;
            // The gate shows either the ready message or the same blocker text that TravelAsync
            // would report.
            gate.Text = CanTravel ? "Ready to validate this destination and travel." : TravelBlocker();
            gate.ForeColor = CanTravel ? Cyan : Violet;
            status.Text = statusText;
            status.ForeColor = unresolved ? Error : Muted;
        }

        /// <summary>
        /// Single-column, full-fill table with no margin, used for stacked sections.
        /// </summary>
        private static TableLayoutPanel Panel(int rows)
        {
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows, Margin = new Padding(0) };
        }

        private static Label Label(string text, string name, float size, Color color, FontStyle style)
        {
            // Fixed-size label that fills its cell, so long text is clipped by the layout rather
            // than resizing rows.
            return new Label { Text = text, Name = name, Dock = DockStyle.Fill, AutoSize = false, ForeColor = color, Font = new Font("Segoe UI", size, style), Margin = new Padding(0) };
        }

        private static TextBox TextBox(string name)
        {
            // Dark-themed text box with a bottom gap that separates it from the next row.
            return new TextBox { Name = name, Dock = DockStyle.Fill, BackColor = Surface, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 1, 0, 5) };
        }

        private static Button Button(string text, string name, bool primary)
        {
            // Every button made here is a GlyphButton, so all of them get the custom disabled
            // painting.
            Button button = new GlyphButton { Name = name, Text = text, Dock = DockStyle.Fill, BackColor = primary ? Cyan : Surface, ForeColor = primary ? Canvas : Ink, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(5, 5, 0, 5) };
            button.FlatAppearance.BorderColor = Border; button.FlatAppearance.BorderSize = primary ? 0 : 1;
            return button;
        }

        /// <summary>
        /// Replaces control characters with spaces and keeps at most 256 characters; for example
        /// "Bad\r\nstate" becomes "Bad  state".
        /// </summary>
        private static string Sanitize(Exception exception)
        {
            string value = exception.Message ?? "Operation failed.";
            StringBuilder bounded = new StringBuilder();
            foreach (char c in value) bounded.Append(char.IsControl(c) ? ' ' : c);
            return bounded.Length <= 256 ? bounded.ToString() : bounded.ToString(0, 256);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // closing is set only when no handler cancelled the close; from then on RefreshState
            // and the async entry points stop.
            if (!e.Cancel) closing = true;
        }

        /// <summary>
        /// Disposal also sets closing, so awaits that finish later do not touch disposed controls.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) closing = true; base.Dispose(disposing); }
    }
}
