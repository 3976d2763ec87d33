/*
 * Drives the trainer's travel flow against an in-process Wire object that plays the runtime's
 * side: it serves snapshot dictionaries, counts and fails every trip post, and returns whatever
 * result a test sets. BridgeTravelClient, TravelForm, TravelRequestJournal and TrainerEngine are
 * run over it through files in a per-instance temp folder, which Dispose deletes. Snapshot and
 * Outcome build replies that agree on process id, creation time, session and scene, so only the
 * field a test changes breaks a check. The form's async methods go through Run, which pumps a
 * private SynchronizationContext on the test thread. Further tests cover the workshop recovery
 * record, the parser's required keys, the journal's single reservation and the engine's suspension
 * lease.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AccountUnlockTransactions;
using NmsLiveTrainer.Stubs;
using NmsLiveTrainer.TravelCandidate;
using NmsLiveTrainer.WorkshopCandidate;
using Xunit;
using static NmsLiveTrainer.Tests.FormControls;

namespace NmsLiveTrainer.Tests
{
    // Windows under Mono must not run beside other classes' windows, so these tests run on their own.
    [CollectionDefinition("Travel windows", DisableParallelization = true), Collection("Travel windows")]
    public class TravelTests : IDisposable
    {
        /// <summary>
        /// Fixed addresses for the mapped memory: binding RVAs are added to Base, and the session
        /// guard's pointer at Base + DataRva holds Data, so field offsets are added to Data.
        /// </summary>
        private const long Base = 0x140000000L, Data = 0x2A0000000L;
        /// <summary>
        /// Shared by Snapshot and Outcome, so a request built from a snapshot and a proof built by
        /// Outcome carry the same process creation time.
        /// </summary>
        private const double Created = 1700000871.2556829;
        /// <summary>
        /// Each token is 64 characters; Scene is the origin's scene token, while Arrival uses a
        /// separate 'e' token as the scene after the jump.
        /// </summary>
        private static readonly string Session = new string('a', 64), Scene = new string('b', 64), Capability = new string('c', 64);
        /// <summary>
        /// System keys in the shape the parser reads; Home is the snapshot's current system and
        /// Away is where Arrival reports landing.
        /// </summary>
        private static readonly object[] Home = { 0, 1, -1, 0, 5 }, Away = { 0, -995, -48, 1418, 517 };
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder and no
        /// journal or bookmark file is shared between tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "travel-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Taken from the real bridge over the test output folder; Snapshot and Wire.ManifestHash
        /// report this same hash, and it is also the release passed to the parser, so the release
        /// check agrees.
        /// </summary>
        private static readonly string Release = new PrefabPlacement.ShipBridgeClient(AppDomain.CurrentDomain.BaseDirectory).ManifestHash;
        private readonly GameProfile profile = MemberProgram.LoadProfile();

        /// <summary>
        /// The check is needed because some tests never write a file, so the folder is never
        /// created.
        /// </summary>
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void TheWindowShowsTheRuntimeUnavailableChecksAddressesAndKeepsBookmarksAcrossARestart()
        {
            // Both windows below open this same file, so a bookmark saved in the first must appear
            // in the second.
            string bookmarks = Path.Combine(folder, "travel-bookmarks.json");
            using (TrainerEngine engine = Engine())
            {
                // This first window reads through Wire, whose snapshot names Home in galaxy 0.
                using (TravelForm form = Open(new BridgeTravelClient(new Wire(), Path.Combine(folder, "travel-request.json")), bookmarks, engine))
                {
                    // Run makes ReloadAsync's continuations run on this thread before the labels
                    // are checked.
                    Run(form.ReloadAsync);
                    Assert.Equal("Home · Euclid\r\n0005FF000001", Find<Label>(form, "TravelCurrent").Text);
                    Assert.Equal("Current location read. Choose a destination, then click Travel.", Find<Label>(form, "TravelStatus").Text);
                    // Saves the current location into the bookmarks file before the window is
                    // disposed.
                    Find<Button>(form, "TravelBookmark").PerformClick();
                }
                // A stored bookmark that fails validation is left out; the others stay listed.
                File.WriteAllText(bookmarks, File.ReadAllText(bookmarks).Replace("[{", "[{\"Name\":\"\"},{"));
                // The real bridge over this machine, where the resident runtime is not installed.
                using (TravelForm form = Open(new BridgeTravelClient(AppDomain.CurrentDomain.BaseDirectory), bookmarks, engine))
                {
                    // The reload fails here, yet the bookmark list is still loaded from the file.
                    Run(form.ReloadAsync);
                    Assert.Equal("The ship runtime is unavailable: it is not installed next to the trainer.", Find<Label>(form, "TravelStatus").Text);
                    // Single proves exactly one entry has this portal, so the injected entry with
                    // an empty Name was dropped and the valid one survived.
                    Assert.Equal("Home", Find<ListBox>(form, "TravelDestinations").Items.Cast<TravelDestination>().Single(d => d.PortalHex == "0005FF000001").Name);
                    TextBox portal = Find<TextBox>(form, "TravelPortalHex"); Label preview = Find<Label>(form, "TravelPreview");
                    // Spaces, a hyphen and lowercase letters are accepted and normalized to 12
                    // uppercase digits in the preview.
                    portal.Text = "2205 d058-ac1d";
                    Assert.Contains("\r\n2205D058AC1D\r\nThe entered portal planet is 2;", preview.Text);
                    portal.Text = "2205D058AC1G";
                    Assert.Equal("A portal address uses only 0–9 and A–F; \"G\" is not one of them.", preview.Text);
                    Find<Button>(form, "TravelGlyphClear").PerformClick();
                    // Glyph buttons are numbered by hex value plus one: '2' clicks TravelGlyph3,
                    // 'A' clicks TravelGlyph11, 'D' would click TravelGlyph14.
                    foreach (char digit in "2205D058AC1") Find<Button>(form, "TravelGlyph" + (Convert.ToInt32(digit.ToString(), 16) + 1)).PerformClick();
                    Assert.Equal("A portal address has 12 hexadecimal characters; this one has 11.", preview.Text);
                    // TravelGlyph14 is 'D', the twelfth digit, completing the address typed so
                    // far.
                    Find<Button>(form, "TravelGlyph14").PerformClick();
                    Assert.Equal("2205D058AC1D", portal.Text);
                    // After the failed reload no location has been read, and the glyph buttons are
                    // off while the gate label asks for a read.
                    Assert.False(Find<Button>(form, "TravelGlyph1").Enabled);
                    Assert.Equal("Read the current location first.", Find<Label>(form, "TravelGate").Text);
                }
            }
        }

        [Fact]
        public void ATripIsReservedClaimedAndAfterARestartReportedAgainThenCompletedWithoutResending()
        {
            // The journal and the client share this file, so journal.Load sees each phase the
            // client writes.
            string journalPath = Path.Combine(folder, "travel-request.json");
            TravelRequestJournal journal = new TravelRequestJournal(journalPath); Wire wire = new Wire();
            BridgeTravelClient client = new BridgeTravelClient(wire, journalPath);
            TravelSnapshot snapshot = client.Read();
            // The current system's own portal is not offered as eligible; the listed destination
            // is.
            Assert.False(client.Evaluate(Session, Scene, "0005FF000001", 0).Eligible);
            TravelEvaluation evaluation = client.Evaluate(Session, Scene, "2205D058AC1D", 0);
            // The test goes on only if this validation of the evaluation against the snapshot does
            // not throw.
            TravelValidation.Evaluation(evaluation, snapshot, "2205D058AC1D", 0);
            TravelRequest request = Request(snapshot, evaluation);
            // Reserve writes the request to the journal in the "reserved" phase before anything is
            // sent.
            client.Reserve(request);
            Assert.Equal("reserved", journal.Load().Phase);
            // The reply is lost: the trip stays claimed and must not be sent again.
            Assert.Contains("do not resend", Assert.Throws<InvalidOperationException>(() => client.TravelOnce(request)).Message);
            // Even though the send failed, the journal has moved to "claimed", which marks the
            // trip as possibly sent.
            Assert.Equal("claimed", journal.Load().Phase);
            using (TrainerEngine engine = Engine())
            using (TravelForm form = Open(new BridgeTravelClient(wire, journalPath), Path.Combine(folder, "bookmarks.json"), engine))
            {
                Run(form.ReloadAsync);
                // The window picks up the unresolved request from the journal rather than starting
                // a new one.
                Assert.Equal(request.RequestId, form.ActiveRequestId);
                // While a request is pending, trainer writes stay suspended and the Travel action
                // is off.
                Assert.True(form.HasPendingTravel && form.MutationsSuspended && !form.CanTravel);
                Assert.Equal("A previous travel request is unresolved. Check status only; it will not be resent.", Find<Label>(form, "TravelStatus").Text);
                // The arrival proof must match the live loaded system before the trainer resumes.
                wire.Result = Arrival(request.RequestId);
                Run(form.ReadResultAsync);
                Assert.True(form.HasPendingTravel && form.MutationsSuspended);
                Assert.EndsWith("The arrival proof no longer matches the loaded native system.", Find<Label>(form, "TravelStatus").Text);
                // Live now agrees with the arrival proof: the Away key and the same 'e' scene
                // token Arrival uses.
                wire.Live["nativeCurrentSystemKey"] = Away; wire.Live["sceneToken"] = new string('e', 64);
                Run(form.ReadResultAsync);
                Assert.False(form.HasPendingTravel || form.MutationsSuspended);
                // Verification ends the suspension and the engine records the resume for this
                // exact request.
                Assert.True(engine.IsResumeRecorded(request));
                Assert.StartsWith("System arrival verified.", Find<Label>(form, "TravelStatus").Text);
            }
            Assert.Equal("completed", journal.Load().Phase);
            // Posts is still 1: reading status after the restart never called SendTrip again.
            Assert.Equal(1, wire.Posts);
        }

        [Fact]
        public void AWorkshopConversionIsRefusedUntilItsRecoveryRecordIsSaved()
        {
            // The client keeps its recovery record in this file.
            string recovery = Path.Combine(folder, "ship-workshop-request.json");
            // The launcher has confirmed this game process (behind the build pin).
            ShipRuntimeLauncher launcher = new ShipRuntimeLauncher(AppDomain.CurrentDomain.BaseDirectory);
            // The pid and StartedTicks set here are the values written into the recovery record.
            launcher.Game = new WorkshopGameProcess { Pid = 4242, StartedTicks = 638000000000000000L, ExecutablePath = "NMS.exe", Sha256 = new string('d', 64) };
            // The inner client counts conversions; the launcher client in front of it refuses to
            // pass a conversion on until a record is saved.
            Workshop inner = new Workshop(); LauncherShipWorkshopClient client = new LauncherShipWorkshopClient(inner, launcher, recovery);
            string id = Guid.NewGuid().ToString("N");
            Assert.Equal("The request recovery record was not saved. No conversion was submitted.",
                Assert.Throws<InvalidOperationException>(() => client.ConvertTemplate(new WorkshopSnapshot(), new WorkshopShip(), new WorkshopShip(), id)).Message);
            // The refusal happened before the inner client was reached.
            Assert.Equal(0, inner.Conversions);
            client.RememberRequest(id);
            // The record holds the schema version, the game's pid, its start ticks written as a
            // JSON string, and the request id.
            Assert.Equal("{\"schemaVersion\":1,\"pid\":4242,\"startedTicks\":\"638000000000000000\",\"requestId\":\"" + id + "\"}", File.ReadAllText(recovery));
            Assert.Equal("submitted", client.ConvertTemplate(new WorkshopSnapshot(), new WorkshopShip(), new WorkshopShip(), id));
            // After a restart the record is found again for the same game, and blocks another request.
            LauncherShipWorkshopClient restarted = new LauncherShipWorkshopClient(inner, launcher, recovery);
            restarted.Read();
            Assert.Equal(id, restarted.RecoveryRequestId);
            // While the saved record is present, remembering a different request is refused.
            Assert.Throws<InvalidOperationException>(() => restarted.RememberRequest(Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void TheParserRefusesAReplyWithoutARequiredKey()
        {
            Dictionary<string, object> snapshot = Snapshot();
            // The error names the missing key, here "session".
            snapshot.Remove("session");
            Assert.Equal("Invalid travel text: session", Assert.Throws<InvalidDataException>(() => TravelResponseParser.ParseSnapshot(snapshot, Release, out _)).Message);
            TravelRequest request = NewRequest(); Dictionary<string, object> arrival = Arrival(request.RequestId);
            // Without its proof, the arrival is refused as a terminal state.
            arrival.Remove("resumeProof");
            Assert.Equal("Native terminal travel state has no matching proof.", Assert.Throws<InvalidDataException>(() => TravelResponseParser.ParseResult(arrival, request)).Message);
        }

        [Fact]
        public void TheJournalRefusesASecondReservationUntilTheFirstIsCompleted()
        {
            TravelRequest first = NewRequest(), second = NewRequest();
            TravelRequestJournal journal = new TravelRequestJournal(Path.Combine(folder, "travel-request.json"));
            journal.Reserve(first);
            // Only one request may be reserved at a time, and only the reserved request can be
            // claimed.
            Assert.Throws<InvalidOperationException>(() => journal.Reserve(second));
            Assert.Throws<InvalidOperationException>(() => journal.Claim(second));
            // The first request must pass through claim and complete before the journal frees its
            // slot.
            journal.Claim(first); journal.Complete(first);
            journal.Reserve(second);
            // A fresh journal on the same path loads the second request, so the reservation was
            // saved to disk.
            Assert.Equal(second.RequestId, new TravelRequestJournal(Path.Combine(folder, "travel-request.json")).Load().Request.RequestId);
        }

        [Fact]
        public void TheTrainerSuspensionRestoresAppliedFeaturesAndRefusesWritesUntilResumed()
        {
            // Single throws unless the profile has exactly one binding of each kind.
            GameBinding toggle = profile.Bindings.Single(b => b.Kind == GameBindingKind.Toggle), value = profile.Bindings.Single(b => b.Kind == GameBindingKind.Value),
                action = profile.Bindings.Single(b => b.Kind == GameBindingKind.Action);
            StandInGameMemory memory = new StandInGameMemory();
            // Each binding's expected bytes are mapped at Base + Rva, so the engine finds its code
            // unpatched.
            foreach (GameBinding binding in profile.Bindings) memory.Map(Base + binding.Rva, binding.Expected);
            memory.Map(Base + profile.SessionGuard.DataRva, BitConverter.GetBytes(Data));
            // The spawned flag is set and the value field starts at 7, the figure the suspension
            // must restore.
            memory.Map(Data + profile.SessionGuard.SpawnedOffset, new byte[] { 1 }); memory.Map(Data + value.Offset, BitConverter.GetBytes(7));
            TravelRequest request = NewRequest(); Wire wire = new Wire();
            using (TrainerEngine engine = Engine())
            {
                engine.AttachTestSession(memory, Base);
                engine.SetEnabled(toggle.Id, true); engine.SetEnabled(value.Id, true);
                // Without the travel client's origin checks nothing is suspended.
                Assert.Throws<InvalidOperationException>(() => engine.SuspendBeforeReserve(request));
                engine.OriginVerifier = new BridgeTravelClient(wire, Path.Combine(folder, "travel-request.json"));
                // An origin that changed before restoration refuses the trip and restores nothing.
                wire.Live["nativeCurrentSystemKey"] = Away; int pauses = memory.Pauses;
                Assert.Equal("The loaded origin or native travel eligibility changed.", Assert.Throws<InvalidOperationException>(() => engine.SuspendBeforeReserve(request)).Message);
                Assert.Equal(pauses, memory.Pauses);
                // An origin that changes while the features are restored refuses the trip and applies them again.
                wire.Live = Snapshot(); wire.Next = Snapshot(); wire.Next["nativeCurrentSystemKey"] = Away;
                Assert.StartsWith("Trainer edits could not be suspended, so travel was not requested.", Assert.Throws<InvalidOperationException>(() => engine.SuspendBeforeReserve(request)).Message);
                // The toggle's Patch is back, so the features were applied again after the refused
                // trip.
                Assert.Equal(toggle.Patch, memory.Read(Base + toggle.Rva, 2));
                Assert.False(engine.IsSuspendedForTravel);
                wire.Live = Snapshot();
                TravelSuspensionLease lease = engine.SuspendBeforeReserve(request);
                // A granted lease restores the original bytes: the toggle's Expected and the value
                // 7.
                Assert.Equal(toggle.Expected, memory.Read(Base + toggle.Rva, 2));
                Assert.Equal(7, BitConverter.ToInt32(memory.Read(Data + value.Offset, 4), 0));
                // Each write path, including a re-attach, is refused while the lease is held.
                Action[] writes = { () => engine.SetEnabled(toggle.Id, false), () => engine.SetValue(value.Id, 5), () => engine.Execute(action.Id), () => engine.AttachTestSession(memory, Base) };
                foreach (Action write in writes)
                    Assert.Equal("Trainer edits are suspended while travel runs.", Assert.Throws<InvalidOperationException>(write).Message);
                // An empty proof does not end the suspension.
                Assert.Throws<InvalidOperationException>(() => engine.ResumeAfterVerifiedLoadedState(lease, new TravelResumeProof()));
                Assert.True(lease.Suspended);
                // A rejected trip whose origin no longer matches the record stays suspended.
                TravelResumeProof rejected = TravelResponseParser.ParseResumeProof(Outcome(request.RequestId, false, Home, Scene)["resumeProof"]);
                // The result read back names Away, so resume refuses even though the proof passed
                // in names Home.
                wire.Result = Outcome(request.RequestId, false, Away, Scene);
                Assert.Equal("The never-invoked proof no longer matches the saved origin.", Assert.Throws<InvalidOperationException>(() => engine.ResumeAfterVerifiedLoadedState(lease, rejected)).Message);
                Assert.True(lease.Suspended && engine.IsSuspendedForTravel);
                wire.Result = Outcome(request.RequestId, false, Home, Scene);
                engine.ResumeAfterVerifiedLoadedState(lease, rejected);
                Assert.False(lease.Suspended);
                Assert.Equal(toggle.Patch, memory.Read(Base + toggle.Rva, 2));
                // After resume the toggle is patched again and the value field reads 100 rather
                // than 7, so the engine wrote its own setting back.
                Assert.Equal(100, BitConverter.ToInt32(memory.Read(Data + value.Offset, 4), 0));
            }
        }

        [Fact]
        public void TheMainWindowGivesTravelItsOriginChecksAndKeepsFeaturesOffWhileTheTrainerIsSuspended()
        {
            Directory.CreateDirectory(folder);
            // An audio settings file with Enabled false is written before the main form is built.
            File.WriteAllText(Path.Combine(folder, "app-audio-settings.json"), "{\"SchemaVersion\":1,\"Enabled\":false}");
            using (TrainerEngine engine = Engine())
            using (TrainerForm form = new TrainerForm(engine, null, null, null, Path.Combine(folder, "trainer-settings.json")))
            {
                form.Show();
                Find<Button>(form, "Travel").PerformClick();
                // Clicking Travel gives the engine a BridgeTravelClient as its origin verifier.
                Assert.IsType<BridgeTravelClient>(engine.OriginVerifier);
                // A trip suspended the trainer (here through the test bridge), then the travel window closes.
                engine.OriginVerifier = new BridgeTravelClient(new Wire(), Path.Combine(folder, "travel-request.json"));
                engine.SuspendBeforeReserve(NewRequest());
                // The travel window is owned by the main form, and Single checks it is the only
                // one.
                form.OwnedForms.Single().Close();
                // RefreshState is private, so it is called through reflection with false to update
                // the controls.
                typeof(TrainerForm).GetMethod("RefreshState", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { false });
                // While the engine stays suspended, the feature's checkbox stays disabled.
                Assert.False(Find<CheckBox>(form, "Feature.placeholder-toggle.Enabled").Enabled);
            }
        }

        /// <summary>
        /// The log goes into the test folder, and the process callback does nothing.
        /// </summary>
        private TrainerEngine Engine() { return new TrainerEngine(profile, Path.Combine(folder, "trainer.log"), process => { }); }

        /// <summary>
        /// As the main window does, the engine checks the trip's origin through the window's client.
        /// </summary>
        private static TravelForm Open(BridgeTravelClient client, string bookmarks, TrainerEngine engine)
        {
            engine.OriginVerifier = client;
            // The form is shown so its controls exist before Find looks them up.
            TravelForm form = new TravelForm(client, new TravelBookmarkStore(bookmarks), engine, Release); form.Show(); return form;
        }

        // The window's awaits resume on this thread, as on the program's UI thread, not on a test worker thread.
        private static void Run(Func<Task> start)
        {
            // The previous context is kept so it can be restored after the loop.
            SynchronizationContext previous = SynchronizationContext.Current; Loop loop = new Loop();
            SynchronizationContext.SetSynchronizationContext(loop);
            Task task = start();
            // Posted continuations run inline; the 10 ms timeout lets the loop notice a task
            // finished without posting anything.
            while (!task.IsCompleted) { Action next; if (loop.Work.TryTake(out next, 10)) next(); }
            // The context is restored before Wait, so a failure leaves the thread's context as it
            // was.
            SynchronizationContext.SetSynchronizationContext(previous);
            // A failed task rethrows here, wrapped in an AggregateException.
            task.Wait();
        }

        /// <summary>
        /// Only Post is overridden; Send keeps the base behaviour of calling the callback directly.
        /// </summary>
        private sealed class Loop : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
            public override void Post(SendOrPostCallback callback, object state) { Work.Add(() => callback(state)); }
        }

        /// <summary>
        /// Parses a fresh Snapshot and builds a request for the one listed destination, looked up
        /// by its key in the choices.
        /// </summary>
        internal static TravelRequest NewRequest() =>
            Request(TravelResponseParser.ParseSnapshot(Snapshot(), Release, out Dictionary<string, TravelEvaluation> choices), choices["2205D058AC1D:0"]);

        /// <summary>
        /// Every call gets a new RequestId, and the origin is the snapshot's current system.
        /// </summary>
        private static TravelRequest Request(TravelSnapshot snapshot, TravelEvaluation evaluation) => new TravelRequest
        {
            RequestId = Guid.NewGuid().ToString("N"), ProcessId = snapshot.ProcessId, ProcessCreationTime = snapshot.ProcessCreationTime,
            SessionToken = snapshot.SessionToken, SceneToken = snapshot.SceneToken, CapabilityToken = evaluation.CapabilityToken,
            PortalHex = evaluation.PortalHex, GalaxyIndex = 0, GalaxyLabel = "Euclid", DestinationLabel = "Verified destination",
            Origin = snapshot.Current, ArrivalMode = "system"
        };

        /// <summary>
        /// One eligible destination, with requested planet 2 and effective planet 0, under a
        /// release hash that matches Release.
        /// </summary>
        private static Dictionary<string, object> Snapshot() => new Dictionary<string, object>
        {
            { "protocolVersion", 1 }, { "exeSha256", "13d5060d4efb9d2a6a6b1b349bc4257231056cc2a055df4bb15d816262cc3499" }, { "releaseManifestSha256", Release },
            { "capabilities", new Dictionary<string, object> { { "systemTravel", true }, { "savedEndpointTravel", false }, { "fleetTravel", false }, { "multiplayerTravel", false } } },
            { "nativeTravelVerified", true }, { "suspendMutations", false }, { "actualScene", "APPVIEW" }, { "pendingScene", null }, { "activeRequestId", null },
            { "sceneReady", true }, { "processId", 4242 }, { "processCreationTime", Created }, { "session", Session }, { "sceneToken", Scene },
            { "multiplayerActive", false }, { "disabledReason", "" }, { "canTravel", true },
            { "nativeCurrentSystemKey", Home }, { "currentSystemLabel", "Home" }, { "currentGalaxyIndex", 0 },
            { "destinations", new object[] { new Dictionary<string, object> { { "portalHex", "2205D058AC1D" }, { "galaxyIndex", 0 }, { "requestedPlanetIndex", 2 },
                { "effectivePlanetIndex", 0 }, { "arrivalMode", "system" }, { "canTravel", true }, { "destinationExistenceVerified", true }, { "token", Capability } } } }
        };

        /// <summary>
        /// An invoked arrival at Away with a new scene token, unlike the origin's Scene.
        /// </summary>
        private static Dictionary<string, object> Arrival(string requestId) => Outcome(requestId, true, Away, new string('e', 64));

        /// <summary>
        /// A terminal result: an arrival, or a rejection before invocation, with its proof of the loaded system.
        /// </summary>
        private static Dictionary<string, object> Outcome(string requestId, bool arrived, object[] loaded, string scene) => new Dictionary<string, object>
        {
            { "id", requestId }, { "status", arrived ? "arrived" : "rejected" }, { "invoked", arrived }, { "detail", "" }, { "suspendMutations", false },
            { "resumeProof", new Dictionary<string, object> { { "processId", 4242 }, { "processCreationTime", Created }, { "sessionToken", Session },
                { "sceneToken", scene }, { "freshStableLoadedState", true }, { "nativeLoadedSystemVerified", true }, { "transitionObserved", arrived },
                { "nativeInvocationNotConsumed", !arrived }, { "loadedSystemKey", loaded }, { "loadedSystemLabel", "Arrival" } } }
        };

        /// <summary>
        /// The runtime's live state: Live is read, and Next, when set, replaces it after the next read.
        /// </summary>
        internal sealed class Wire : IManifestDocument
        {
            /// <summary>
            /// Live starts as a fresh Snapshot; Next and Result stay null until a test sets them.
            /// </summary>
            public Dictionary<string, object> Live = Snapshot(), Next, Result;
            public int Posts { get; private set; }
            public string ManifestHash { get { return Release; } }
            /// <summary>
            /// Returns the current Live, then replaces it with Next once: with Next as Away, one
            /// read gives the old state and the following reads give Away.
            /// </summary>
            public Dictionary<string, object> ReadTravelSnapshot() { Dictionary<string, object> read = Live; if (Next != null) { Live = Next; Next = null; } return read; }
            /// <summary>
            /// Every send counts and then throws, so a trip's reply is never received.
            /// </summary>
            public Dictionary<string, object> SendTrip(Dictionary<string, object> body) { Posts++; throw new InvalidOperationException("The travel reply was not received. Check status; do not resend."); }
            /// <summary>
            /// Until a test sets Result, reading a result throws.
            /// </summary>
            public Dictionary<string, object> ReadTripResult(string requestId) { if (Result == null) throw new InvalidOperationException("No result yet."); return Result; }
        }

        /// <summary>
        /// Only ConvertTemplate is counted; Convert always throws.
        /// </summary>
        private sealed class Workshop : IShipWorkshopClient
        {
            public int Conversions { get; private set; }
            public WorkshopSnapshot Read() { return new WorkshopSnapshot(); }
            public string Convert(WorkshopSnapshot snapshot, WorkshopShip ship, string targetTypeId, ulong? seed) { throw new InvalidOperationException(); }
            public string ConvertTemplate(WorkshopSnapshot snapshot, WorkshopShip target, WorkshopShip template, string requestId) { Conversions++; return "submitted"; }
            public WorkshopResult Poll(string requestId) { return new WorkshopResult(); }
        }
    }
}
