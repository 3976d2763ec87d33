/*
 * Builds a window that shows alliance join and portal instructions and lets the user run a
 * membership check. The constructors wire in at most one check source: a plain status reader that
 * returns preview text, or a member check that returns an AllianceReadResult. With neither, the
 * check button is disabled and a fixed unavailable message is shown. Check Membership calls the
 * source, shows its text in the status label and tooltip, and in gate mode closes with
 * DialogResult.OK after a CachedMatch. Other buttons open the Discord invite through the shell,
 * copy the portal address and optionally show licence notices.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NmsLiveTrainer
{
    /// <summary>
    ///     Instructions and a read-only check of the local membership cache.
    /// </summary>
    public sealed class AllianceHelp : Form
    {
        /// <summary>
        /// Shown in the instructions and passed to the shell by OpenDiscord, so a change here
        /// updates both places.
        /// </summary>
        const string DiscordInvite = "https://discord.gg/ExampleInvite";
        /// <summary>
        /// Written into the instructions in the monospaced address font and placed on the clipboard
        /// by CopyPortalAddress.
        /// </summary>
        const string PortalAddress = "10BCFAEF4D9A";
        /// <summary>
        /// Shown as-is below the address; nothing in the code derives it from PortalAddress.
        /// </summary>
        const string GlyphOrdinals = "2 1 12 13 16 11 15 16 5 14 10 11";
        /// <summary>
        /// Status used when no check source exists, when the reader returns blank text, and when a
        /// check throws.
        /// </summary>
        const string CheckUnavailable = "Local membership check unavailable. Member controls require independent verification.";

        /// <summary>
        /// Palette shared by the form, the instructions box and Button; primary buttons swap Accent
        /// and Canvas for their fill and text.
        /// </summary>
        static readonly Color Canvas = Color.FromArgb(15, 19, 29);
        static readonly Color Surface = Color.FromArgb(24, 30, 43);
        static readonly Color TextColor = Color.FromArgb(233, 239, 249);
        static readonly Color Muted = Color.FromArgb(170, 184, 205);
        static readonly Color Accent = Color.FromArgb(100, 217, 199);

        /// <summary>
        /// The constructors set at most one of these two sources; ReadStatus uses memberCheck
        /// whenever it is non-null.
        /// </summary>
        readonly Func<string> statusReader;
        readonly Func<AllianceReadResult> memberCheck;
        /// <summary>
        /// Set only through the internal constructor; when true, a CachedMatch closes the form with
        /// OK, and the instructions say the controls open on a match.
        /// </summary>
        readonly bool openTrainerOnMatch;
        readonly Label status;
        readonly ToolTip statusTip = new ToolTip();
        /// <summary>
        /// The form owns these fonts and disposes them in Dispose, because the labels and the rich
        /// text keep referencing them.
        /// </summary>
        readonly Font bodyFont = new Font("Segoe UI", 10.5f);
        readonly Font titleFont = new Font("Segoe UI", 18f, FontStyle.Bold);
        /// <summary>
        /// Derived from bodyFont in the constructor, because a field initialiser cannot read
        /// another instance field.
        /// </summary>
        readonly Font headingFont;
        readonly Font addressFont = new Font("Consolas", 11f, FontStyle.Bold);

        /// <summary>
        /// Builds the help with no check source, so the check button is disabled and the
        /// unavailable message shows.
        /// </summary>
        public AllianceHelp()
            : this(null)
        {
        }

        /// <summary>
        /// Preview mode: the reader's text is shown with a prefix, and the form never closes itself
        /// on a result.
        /// </summary>
        public AllianceHelp(Func<string> statusReader)
            : this(statusReader, null, null, false, null)
        {
        }

        /// <summary>
        /// Gate mode: memberCheck drives the status, a non-null initialStatus replaces the default
        /// hint, and a non-null showNotices adds a Licenses button.
        /// </summary>
        internal AllianceHelp(Func<AllianceReadResult> memberCheck, string initialStatus, bool openTrainerOnMatch, Action showNotices)
            : this(null, memberCheck, initialStatus, openTrainerOnMatch, showNotices)
        {
        }

        /// <summary>
        /// Every public path ends here; it builds a one-column layout with title, instructions,
        /// status and button rows.
        /// </summary>
        AllianceHelp(Func<string> statusReader, Func<AllianceReadResult> memberCheck, string initialStatus, bool openTrainerOnMatch, Action showNotices)
        {
            headingFont = new Font(bodyFont, FontStyle.Bold);
            this.statusReader = statusReader;
            this.memberCheck = memberCheck;
            this.openTrainerOnMatch = openTrainerOnMatch;
            Text = "calrafen Sky | Eldarel Legion membership";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Canvas;
            ForeColor = TextColor;
            Font = bodyFont;
            ClientSize = new Size(670, 625);
            MinimumSize = new Size(555, 450);
            ShowInTaskbar = false;

            // Rows: an auto-sized title, instructions taking the remaining height, a fixed
            // 58-pixel status strip, and the auto-sized button row.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                ColumnCount = 1,
                RowCount = 4,
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                Text = "Eldarel Legion membership",
                Font = titleFont,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12),
            };
            layout.Controls.Add(title, 0, 0);

            var instructions = new RichTextBox
            {
                AccessibleName = "Membership and portal instructions",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = Surface,
                ForeColor = TextColor,
                ReadOnly = true,
                DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.Vertical,
            };
            // The text is written before the box joins the layout, and Write also resets the caret
            // so the box opens at the top.
            Write(instructions);
            layout.Controls.Add(instructions, 0, 1);

            status = new Label
            {
                AccessibleName = "Local membership check status",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                ForeColor = Muted,
                Margin = new Padding(0, 4, 0, 4),
            };
            // initialStatus wins when given; otherwise the hint depends on whether a check source
            // exists, matching the enabled state of the check button below.
            SetStatus(initialStatus ?? (statusReader != null || memberCheck != null
                ? "Load your save online, then select Check Membership."
                : CheckUnavailable));
            layout.Controls.Add(status, 0, 2);

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty,
            };
            var check = Button("Check Membership", true);
            check.Enabled = statusReader != null || memberCheck != null;
            check.Click += ReadStatus;
            actions.Controls.Add(check);
            var openDiscord = Button("Open Discord", false);
            openDiscord.Click += OpenDiscord;
            actions.Controls.Add(openDiscord);
            var copy = Button("Copy Portal Address", false);
            copy.Click += CopyPortalAddress;
            actions.Controls.Add(copy);
            // The Licenses button exists only when a notices callback is supplied.
            if (showNotices != null)
            {
                var licenses = Button("Licenses", false);
                licenses.Click += delegate { showNotices(); };
                actions.Controls.Add(licenses);
            }
            var close = Button("Close", false);
            // Close is the CancelButton, so Escape triggers it, and it also closes explicitly on
            // click, which covers a form shown without ShowDialog.
            close.DialogResult = DialogResult.Cancel;
            close.Click += delegate { Close(); };
            CancelButton = close;
            actions.Controls.Add(close);
            layout.Controls.Add(actions, 0, 3);

            Controls.Add(layout);
        }

        /// <summary>
        /// Appends the instructions as styled runs in call order, so reordering the calls reorders
        /// the text; headings use Accent and the closing notes use Muted.
        /// </summary>
        void Write(RichTextBox target)
        {
            // The RichTextBox keeps using these fonts, so they live as long as the form.
            Font heading = headingFont, address = addressFont;
            {
                AppendText(target, "Before you check\n", heading, Accent);
                AppendText(target, "Go online in No Man’s Sky with the account you intend to use and load the intended save. Open My Alliances and confirm you are currently a member of Eldarel Legion. calrafen Sky checks the running game for your local online membership. member controls stay locked.\n\n", bodyFont, TextColor);
                AppendText(target, "Join the alliance\n", heading, Accent);
                AppendText(target, "1. Open the public Discord at " + DiscordInvite
                           + ". Read #welcome and #rules and post in #introductions. Use #general for route help and #operations for coordination.\n\n"
                           + "2. Follow the published route from a charged planetary glyph portal in the Euclid galaxy. Enter this address:\n", bodyFont, TextColor);
                AppendText(target, PortalAddress + "\n", address, Accent);
                AppendText(target, "Glyph ordinals: " + GlyphOrdinals + "\n\n", bodyFont, TextColor);
                AppendText(target, "3. Arrive on Planet calrafen in THE ELDAREL LEGION SYSTEM. Dock at calrafen System Station Alpha, the station name recorded for this route. Confirm " +
                           "Eldarel Legion at the Station Core and use the Join prompt shown there.\n\n" +
                           "4. Open My Alliances again and confirm Eldarel Legion appears as joined. Return here to check the current local state.\n\n", bodyFont, TextColor);
                AppendText(target, "Local membership check\n", heading, Accent);
                // The wording follows the mode: gate mode promises the controls open on a match,
                // preview mode only reports the state.
                AppendText(target, openTrainerOnMatch
                               ? "Select Check Membership after joining. The member controls open when the running game reports a match."
                               : "Check Membership shows what the running game reports on this PC. Open calrafen Sky again if a previous session lost access.", bodyFont, Muted);
                AppendText(target, " The check reads the game’s membership cache, so a server-side change may take time to appear.", bodyFont, Muted);
            }
            // Moves the caret back to the start so the box is not left scrolled to the last
            // appended line.
            target.Select(0, 0);
            target.ScrollToCaret();
        }

        /// <summary>
        /// Collapses the selection at the end before setting SelectionFont and SelectionColor, so
        /// the style applies only to the newly appended text.
        /// </summary>
        static void AppendText(RichTextBox target, string text, Font font, Color color)
        {
            target.SelectionStart = target.TextLength;
            target.SelectionLength = 0;
            target.SelectionFont = font;
            target.SelectionColor = color;
            target.AppendText(text);
        }

        /// <summary>
        /// Makes an auto-sized flat button with a 65 by 35 minimum; primary buttons get the accent
        /// fill with canvas-coloured text, others the surface fill with a grey border.
        /// </summary>
        static Button Button(string text, bool primary)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(65, 35),
                Padding = new Padding(7, 1, 7, 1),
                Margin = new Padding(0, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = primary ? Accent : Color.FromArgb(64, 78, 98) },
                BackColor = primary ? Accent : Surface,
                ForeColor = primary ? Canvas : TextColor,
            };
        }

        /// <summary>
        /// Sets the label and a matching tooltip, since AutoEllipsis may cut long status text.
        /// </summary>
        void SetStatus(string value)
        {
            status.Text = value;
            statusTip.SetToolTip(status, value);
        }

        /// <summary>
        /// With memberCheck, the result's detail is shown, and in gate mode a CachedMatch ends the
        /// dialog. Otherwise the reader's text is shown with a prefix, and a null or whitespace
        /// preview falls back to CheckUnavailable. Any exception from either source is shown as
        /// CheckUnavailable instead of escaping the click handler.
        /// </summary>
        void ReadStatus(object sender, EventArgs e)
        {
            if (statusReader == null && memberCheck == null)
                return;
            try
            {
                if (memberCheck != null)
                {
                    AllianceReadResult result = memberCheck();
                    SetStatus(result.Detail);
                    if (openTrainerOnMatch && result.Status == AllianceReadStatus.CachedMatch)
                    {
                        // Setting DialogResult before Close lets a ShowDialog caller tell a match
                        // from a cancel.
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    return;
                }
                string preview = statusReader();
                SetStatus(string.IsNullOrWhiteSpace(preview) ? CheckUnavailable : "Local preview: " + preview);
            }
            catch (Exception)
            {
                SetStatus(CheckUnavailable);
            }
        }

        /// <summary>
        /// Hands the invite to the shell with UseShellExecute so the default handler opens it; the
        /// returned Process, which may be null, is only disposed.
        /// </summary>
        void OpenDiscord(object sender, EventArgs e)
        {
            try
            {
                using (var process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(DiscordInvite) { UseShellExecute = true }))
                {
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // A failed shell launch and an invalid start both end in the same status message
                // instead of escaping the click handler.
                SetStatus("Could not open Discord. Copy the invite URL from the instructions.");
            }
            catch (InvalidOperationException)
            {
                SetStatus("Could not open Discord. Copy the invite URL from the instructions.");
            }
        }

        /// <summary>
        /// Copies the address and relabels the clicked button; if another process holds the
        /// clipboard, the label stays and the status explains copying by hand.
        /// </summary>
        void CopyPortalAddress(object sender, EventArgs e)
        {
            try
            {
                Clipboard.SetText(PortalAddress);
                ((Button)sender).Text = "Address Copied";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                SetStatus("The clipboard is busy. Select the address in the instructions and copy it.");
            }
        }

        /// <summary>
        /// Disposes the tooltip and the base controls first, then the fonts those controls were
        /// using.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                statusTip.Dispose();
            }
            base.Dispose(disposing);
            if (disposing) {
                titleFont.Dispose();
                headingFont.Dispose();
                addressFont.Dispose();
                bodyFont.Dispose();
            }
        }
    }
}
