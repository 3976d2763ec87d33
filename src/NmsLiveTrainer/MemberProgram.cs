/*
 * Starts the member edition. A named local mutex allows one running instance, a splash window
 * covers the check for a staged update, and alliance membership is confirmed before the trainer
 * window runs until it closes or membership is lost. The probe from ObtainMembership stays alive
 * for the trainer: a MembershipGuard built on it is checked on a timer and before companion
 * editing or game content opens. When access is lost, the timer slows, the form is locked and then
 * closed, and Main shows a recovery dialog with the loss reason.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using AccountUnlockTransactions;
using NmsLiveTrainer.WorkshopCandidate;

namespace NmsLiveTrainer
{
    internal static class MemberProgram
    {
        private const string Title = "calrafen Sky | Eldarel Legion";
        private const string ProfileResource = "NmsLiveTrainer.MemberProfile";
        private const string AllianceResource = "NmsLiveTrainer.MemberAllianceDigest";
        private const string LicenseResource = "NmsLiveTrainer.Licenses.NMS.py-MIT.txt";

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The Local\ prefix limits the mutex to the current session.
            using (Mutex singleInstance = new Mutex(false, "Local\\NmsLiveTrainerDesktop"))
            {
                // ownsInstance records whether this process holds the mutex right now, so the
                // finally block releases it only in that case; it changes during the update
                // hand-off below.
                bool ownsInstance = TakeMutex(singleInstance);
                try
                {
                    if (!ownsInstance)
                    {
                        MessageBox.Show("Close the other calrafen Sky window before opening this edition.", Title);
                        return;
                    }
                    string state = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "calrafen Labs", "calrafen Sky Eldarel Legion");
                    Directory.CreateDirectory(state);
                    // Forces TLS 1.2 for the update check and for later requests that go through
                    // ServicePointManager in this process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    Version installed = typeof(MemberProgram).Assembly.GetName().Version;
                    string staged = FindUpdate(installed, Path.Combine(state, "updates"));
                    if (staged != null)
                    {
                        // The mutex is released so the staged update can take it. If that launch
                        // does not happen, it is retaken, and this instance carries on only if it
                        // wins the mutex back.
                        singleInstance.ReleaseMutex();
                        ownsInstance = false;
                        if (UpdateClient.TryLaunchStaged(staged, installed)) return;
                        ownsInstance = TakeMutex(singleInstance);
                        if (!ownsInstance) return;
                    }
                    // Trimmed so a trailing newline in the resource is not part of the digest.
                    string digest = ReadResource(AllianceResource).Trim();
                    string lossReason;
                    // A null probe means the membership dialog was not confirmed; using accepts
                    // null and then disposes nothing.
                    using (AllianceProbe probe = ObtainMembership(digest))
                    {
                        if (probe == null) return;
                        lossReason = RunTrainer(probe, LoadProfile(), state, digest);
                    }
                    // A non-null reason means the trainer ended because membership was lost. The
                    // recovery dialog then previews membership with a fresh probe on each request.
                    if (lossReason != null)
                        using (AllianceHelp recovery = new AllianceHelp(
                            delegate { return Preview(digest); },
                            "Member controls are off. " + lossReason, false, ShowNotices))
                            recovery.ShowDialog();
                }
                catch (Exception exception)
                {
                    // Any failure during startup or the trainer run is shown in a message box
                    // instead of ending the process with an unhandled exception.
                    MessageBox.Show(exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    if (ownsInstance) singleInstance.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Tries once without waiting. An abandoned mutex still passes ownership to this thread, so
        /// it counts as taken.
        /// </summary>
        private static bool TakeMutex(Mutex mutex)
        {
            try
            {
                return mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        /// <summary>
        /// Runs UpdateClient.CheckAndStage on a BackgroundWorker while a modal splash is shown.
        /// Returns its result, or null if the check threw or was cancelled. The worker starts from
        /// the splash's Shown event, so the completion handler, which closes the splash, cannot run
        /// before ShowDialog has displayed it.
        /// </summary>
        private static string FindUpdate(Version installed, string cache)
        {
            string staged = null;
            using (BackgroundWorker worker = new BackgroundWorker())
            {
                Form splash = new Form
                {
                    Text = Title, StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false,
                    ClientSize = new Size(360, 92)
                };
                try
                {
                    splash.Controls.Add(new Label
                    {
                        Text = "Checking for a signed calrafen Sky update…", Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter
                    });
                    worker.DoWork += delegate(object sender, DoWorkEventArgs args)
                    {
                        args.Result = UpdateClient.CheckAndStage(installed, cache);
                    };
                    worker.RunWorkerCompleted += delegate(
                        object sender, RunWorkerCompletedEventArgs args)
                    {
                        if (args.Error == null && !args.Cancelled) staged = (string)args.Result;
                        if (!splash.IsDisposed) splash.Close();
                    };
                    splash.Shown += delegate { worker.RunWorkerAsync(); };
                    splash.ShowDialog();
                }
                finally
                {
                    splash.Dispose();
                }
            }
            return staged;
        }

        /// <summary>
        /// Reads membership once. If the result is not a cached match, a help dialog lets the user
        /// retry; each retry disposes the current probe and reads with a new one, and the delegate
        /// assigns to the same local, so the probe from the last retry is the one kept. Returns
        /// that probe, or null if the dialog was not confirmed. Clearing the local hands ownership
        /// to the caller, so finally disposes the probe only on the null return or on an exception.
        /// </summary>
        private static AllianceProbe ObtainMembership(string digest)
        {
            AllianceProbe probe = new AllianceProbe(digest);
            try
            {
                AllianceReadResult initial = probe.Read();
                if (initial.Status != AllianceReadStatus.CachedMatch)
                {
                    using (AllianceHelp help = new AllianceHelp(delegate
                    {
                        probe.Dispose();
                        probe = new AllianceProbe(digest);
                        return probe.Read();
                    }, initial.Detail, true, ShowNotices))
                        if (help.ShowDialog() != DialogResult.OK) return null;
                }
                AllianceProbe result = probe;
                probe = null;
                return result;
            }
            finally
            {
                if (probe != null) probe.Dispose();
            }
        }

        /// <summary>
        /// Runs the trainer on the message loop and returns the membership loss reason, or null if
        /// the window closed while membership still held. Companion editing, game content, the game
        /// path lookup and the engine itself all call session.RequireMembership before they act.
        /// </summary>
        private static string RunTrainer(
            AllianceProbe probe, GameProfile profile, string state, string digest)
        {
            MembershipGuard session = new MembershipGuard(probe.ReadFromProcess);
            using (TrainerEngine engine = new TrainerEngine(
                profile, Path.Combine(state, "trainer.log"), session.RequireMembership))
            using (TrainerForm form = new TrainerForm(engine, delegate
            {
                session.RequireMembership(null);
                return new CompanionEditorEngine(
                    profile, Path.Combine(state, "companion-backups"), session.RequireMembership);
            }, null, null, Path.Combine(state, "trainer-settings.json")))
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 350 })
            {
                form.SetGameContentFactory(delegate
                {
                    session.RequireMembership(null);
                    return MemberGameContent.BuildContentForm(state, delegate
                    {
                        session.RequireMembership(null);
                        return probe.VerifiedGamePath;
                    }, delegate { session.RequireMembership(null); });
                });
                form.EnableCompanionMembership();
                // openHelp keeps at most one non-modal membership window open: a second request
                // activates it, and closing it clears the reference.
                AllianceHelp openHelp = null;
                form.OpenMembership = delegate
                {
                    if (openHelp != null)
                    {
                        openHelp.Activate();
                        return;
                    }
                    openHelp = new AllianceHelp(delegate { return Preview(digest); }, null, false, ShowNotices);
                    openHelp.FormClosed += delegate { openHelp = null; };
                    openHelp.Show(form);
                };
                // Locking goes through BeginInvoke so the form is changed on its own thread
                // whichever thread raises AccessLost.
                session.AccessLost += delegate
                {
                    timer.Interval = 1500;
                    if (!form.IsDisposed) form.BeginInvoke((Action)delegate
                    {
                        form.LockMembership(session.LossReason);
                    });
                };
                // Each tick checks membership again while no loss is recorded. Once a loss reason
                // exists, the next tick closes the form, which ends Application.Run and returns
                // the reason.
                timer.Tick += delegate
                {
                    if (session.LossReason == null) session.CheckMembership(null);
                    else form.Close();
                };
                // The timer runs only while the form is on screen.
                form.Shown += delegate { timer.Start(); };
                form.FormClosed += delegate { timer.Stop(); };
                Application.Run(form);
            }
            return session.LossReason;
        }

        /// <summary>
        /// Reads membership with a short-lived probe, for dialogs that only show the current
        /// status.
        /// </summary>
        private static AllianceReadResult Preview(string digest)
        {
            using (AllianceProbe probe = new AllianceProbe(digest))
                return probe.Read();
        }

        /// <summary>
        /// Parses the embedded profile and rejects it unless it is marked partially compatible, has
        /// a session guard, has at least one binding, and has a Sha256 equal to the fixed value,
        /// compared ignoring case.
        /// </summary>
        internal static GameProfile LoadProfile()
        {
            GameProfile profile = GameProfile.Parse(ReadResource(ProfileResource));
            if (!profile.PartialCompatibility ||
                profile.SessionGuard == null ||
                profile.Bindings.Count == 0 ||
                !String.Equals(profile.Sha256,
                    "092236962EE050E419424699B5C343A0173F7773D5AD0866B7EC366D334C07D4",
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The member compatibility profile does not match the alliance check.");
            return profile;
        }

        /// <summary>
        /// Reads an embedded text resource in full; a missing resource throws InvalidDataException.
        /// StreamReader detects a byte-order mark and otherwise reads UTF-8.
        /// </summary>
        private static string ReadResource(string name)
        {
            using (Stream stream = typeof(MemberProgram).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidDataException("The member release is incomplete.");
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Shows the embedded license text, read-only, in a modal window owned by whichever form is
        /// active.
        /// </summary>
        private static void ShowNotices()
        {
            using (Form form = new Form
            {
                Text = "calrafen Sky | License notices", ClientSize = new Size(640, 430),
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false
            })
            {
                form.Controls.Add(new TextBox
                {
                    Text = ReadResource(LicenseResource), Multiline = true, ReadOnly = true,
                    Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical
                });
                form.ShowDialog(Form.ActiveForm);
            }
        }
    }
}
