/*
 * Tests the prefab library from several sides. The window and controller are built as this machine
 * has them, where the library cannot be used. WiredPrefabLibraryService runs over PinnedParts, and
 * the reader, StrictJson, PrefabDtoReader, SaveGate leases and PrefabPairCoordinator are tested
 * directly. Each instance creates a temporary app folder with one account folder, named st_ plus
 * Owner, holding save.hg and mf_save.hg, and deletes it in Dispose. The service steps are chained
 * by tokens: InspectCharacters, then InspectBases with discovery and character tokens, then
 * PreviewPlacement or Place with snapshot, layout, base and anchor tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AccountUnlockTransactions;
using PrefabPlacement;
using Xunit;
using static NmsLiveTrainer.Tests.FormControls;

namespace NmsLiveTrainer.Tests
{
    /// <summary>
    /// The library archive, its derived files, the release binding, the worker and the helper
    /// programs are pinned by SHA-256 and absent here. The window is tried as this machine has it;
    /// the service behind it is tried through its constructor's seams, and the rules it rests on
    /// through the readers, the save gate and the pair coordinator.
    /// </summary>
    public class PrefabLibraryTests : IDisposable
    {
        /// <summary>
        /// The account id PinnedParts reports as the signed-in owner. The account folder is named
        /// from it, so the service finds this save pair.
        /// </summary>
        private const string Owner = "76561198000000001";
        /// <summary>
        /// Sixty-four lower-case hex characters. It serves as base revision and layout hash, and
        /// DtoReaderRefusesMissingAndMistypedFields checks that an upper-case variant is refused.
        /// </summary>
        private const string Hash = "1111111111111111111111111111111111111111111111111111111111111111";
        /// <summary>
        /// The reply PinnedParts.BuildPayload returns for the "bases" command: one owned base,
        /// "Ridge farm" in context Main, with a saved-origin anchor and marker 1, and SkippedBases
        /// 1. The discovery test expects the origin anchor to be relabelled "Default base
        /// position".
        /// </summary>
        private const string Bases = "{\"CopiedOwnerScopeVerified\":true,\"SkippedBases\":1,\"Bases\":[{\"Index\":0,\"BeforeRevision\":\"" + Hash + "\",\"Name\":\"Ridge farm\",\"Context\":\"Main\",\"Anchors\":["
            + "{\"Kind\":\"SavedBaseOrigin\",\"Label\":\"Origin\",\"Choice\":{\"Kind\":\"SavedBaseOrigin\"}},{\"Kind\":\"StockMarkerPivot\",\"Label\":\"Marker 1\",\"Choice\":{\"Marker\":1}}]}]}";
        private readonly string app = Path.Combine(Path.GetTempPath(), "prefab-library-" + Guid.NewGuid().ToString("N"));
        private readonly string saves;

        public PrefabLibraryTests()
        {
            saves = Path.Combine(app, "saves");
            string account = Path.Combine(saves, "st_" + Owner);
            Directory.CreateDirectory(account);
            // PinnedParts.InspectCopiedSave checks that its copy of save.hg still holds exactly
            // this text.
            File.WriteAllText(Path.Combine(account, "save.hg"), "stand-in save data");
            File.WriteAllText(Path.Combine(account, "mf_save.hg"), "stand-in metadata");
        }

        public void Dispose()
        {
            Directory.Delete(app, true);
        }

        [Fact]
        public void WindowOpensOnThisMachineWithWhyTheLibraryIsUnavailableAndRefusesItsButtons()
        {
            string game = StubFolder.Find("game", "steamapps", "common", "No Man's Sky", "Binaries", "NMS.exe");
            // Built on the test binaries folder, which lacks the library archive, so the
            // controller reports itself unavailable.
            PrefabLibraryController controller = new PrefabLibraryController(PrefabPlacementBuilder.CreatePrefabLibraryService(AppDomain.CurrentDomain.BaseDirectory, game));
            using (PrefabLibraryForm form = new PrefabLibraryForm(controller, () => true))
            {
                string status = Find<Label>(form, "PrefabStatus").Text;
                Assert.Contains("Prefab One is not installed", status);
                Assert.False(controller.Available);
                // All three action buttons start disabled.
                foreach (string button in new[] { "InspectPrefabSaves", "PreviewPrefabPlacement", "PlacePrefab" })
                    Assert.False(Find<Button>(form, button).Enabled);
                // Inspect fails with the same text the status label shows, so the window and the
                // controller give one reason.
                Assert.Equal(status, Assert.Throws<InvalidOperationException>(() => controller.Inspect()).Message);
            }
        }

        [Fact]
        public void LibraryListsTheCapturedLayoutFromItsArchive()
        {
            // The archive is the Sha256 wrapper plus a Body with author, platform, slot,
            // SourceContext, source revision and layout hash.
            string archive = "{\"Sha256\":\"" + Hash + "\",\"Body\":{\"AuthorUID\":\"" + Owner + "\",\"PlatformToken\":\"ST\",\"SaveSlot\":1,\"SourceContext\":\"Main\",\"SourceBaseRevision\":\"" + Hash + "\",\"Layout\":{\"Sha256\":\"" + Hash + "\"}}}";

            PrefabLayoutInfo layout = PrefabLibraryReader.Describe(PrefabLibraryReader.ArchiveSha256, StrictJson.Parse(archive));

            Assert.Equal(PrefabLibraryReader.ArchiveSha256, layout.Token);
            Assert.Equal("Prefab One", layout.ToString());
            Assert.Equal("Main", layout.ContextLabel);
            // The source object count equals included plus excluded objects, and the proposal
            // places exactly the included ones.
            Assert.Equal(layout.IncludedObjects + layout.ExcludedObjects, layout.SourceObjects);
            Assert.Equal(layout.IncludedObjects, layout.ProposedPlacementObjects);
            Assert.True(layout.PayloadAndSourceProvenanceVerified);
            // Renaming only SourceContext to Context makes Describe throw, so body field names are
            // checked exactly.
            Assert.Throws<InvalidDataException>(() => PrefabLibraryReader.Describe(PrefabLibraryReader.ArchiveSha256, StrictJson.Parse(archive.Replace("\"SourceContext\"", "\"Context\""))));
        }

        [Fact]
        public void DiscoveryListsTheStandInCharactersBasesAndAnchors()
        {
            // The gate callback returns false, so the service sees no save lease held.
            WiredPrefabLibraryService service = NewService(() => false);

            PrefabDiscovery discovery = service.InspectCharacters();
            BaseThemeCharacter character = discovery.Characters.Single();
            // InspectBases copies the account's save, inspects the copy, and asks the "bases"
            // command through PinnedParts.
            PrefabBaseSnapshot snapshot = service.InspectBases(discovery.Token, character.Token);

            Assert.True(character.SupportedLatestVersion);
            Assert.Equal("Current Steam account", character.AccountLabel);
            PrefabBaseChoice home = snapshot.Bases.Single();
            // ToString joins base name and context with a middle dot.
            Assert.Equal("Ridge farm · Main", home.ToString());
            // The reply's SkippedBases count of 1 is passed through as
            // SkippedForeignOrUnsupportedBases.
            Assert.Equal(1, snapshot.SkippedForeignOrUnsupportedBases);
            Assert.Equal(new[] { "Default base position", "Marker 1" }, home.Anchors.Select(a => a.Label).ToArray());
            // The reply's SavedBaseOrigin anchor becomes the Base kind.
            Assert.Equal(PrefabAnchorKind.Base, home.Anchors[0].Kind);
            // Every anchor carries the token of the base it belongs to.
            Assert.All(home.Anchors, a => Assert.Equal(home.Token, a.BaseToken));
            // A later inspection whose copied session fails leaves no earlier snapshot to place into.
            parts.Compatible = false;
            Assert.Throws<InvalidDataException>(() => service.InspectBases(discovery.Token, character.Token));
            // The first snapshot token was valid before the failed inspection and is refused after
            // it.
            Assert.Equal("Fresh owned base snapshot required.",
                Assert.Throws<InvalidDataException>(() => service.PreviewPlacement(snapshot.Token, PrefabLibraryReader.ArchiveSha256, home.Token, home.Anchors[0].Token)).Message);
        }

        [Fact]
        public void PlacementRequestForAStalePreviewIsRefusedWithoutWriting()
        {
            WiredPrefabLibraryService service = NewService(() => false);
            PrefabDiscovery discovery = service.InspectCharacters();
            PrefabBaseSnapshot snapshot = service.InspectBases(discovery.Token, discovery.Characters[0].Token);
            PrefabBaseChoice home = snapshot.Bases[0];
            // PreviewToken is a fresh id that no preview issued. Every other field points at real
            // tokens, and the pilot is acknowledged.
            PrefabPlacementRequest request = new PrefabPlacementRequest { RequestId = Id(), PreviewToken = Id(), SnapshotToken = snapshot.Token, LayoutToken = PrefabLibraryReader.ArchiveSha256,
                DestinationBaseToken = home.Token, AnchorToken = home.Anchors[0].Token, ExperimentalPilotAcknowledged = true };
            // Records the text of every file under saves, to prove later that nothing was written.
            string[] before = Directory.GetFiles(saves, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();

            PrefabPlacementResult stale = service.Place(request);
            // The identical request sent again is refused with a different message, because its
            // RequestId was already used.
            PrefabPlacementResult resent = service.Place(request);

            Assert.Equal(PrefabPlacementOutcome.RejectedWithoutWrite, stale.Outcome);
            Assert.True(stale.NoWriteVerified);
            Assert.Equal("Current complete placement preview required.", stale.Message);
            Assert.Equal("One new deliberate request required.", resent.Message);
            // A refusal made without writing leaves no recovery pending.
            Assert.False(service.RecoveryRequired);
            Assert.Equal(before, Directory.GetFiles(saves, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray());
        }

        [Fact]
        public void StrictJsonReturnsTheShapesOfTheSerializer()
        {
            // Integers that fit int come back as int, larger ones as long, and numbers with a
            // fraction or exponent as decimal: -1.5e1 gives -15m. Arrays come back as object[] and
            // objects as dictionaries, and whitespace around the document is accepted.
            Dictionary<string, object> parsed = StrictJson.Parse(" {\"n\":7,\"ns\":1713000000123456789,\"x\":-1.5e1,\"rows\":[true,null,\"\\u00e9\\n\"],\"o\":{}} ");

            Assert.Equal(7, parsed["n"]);
            Assert.Equal(1713000000123456789L, parsed["ns"]);
            Assert.Equal(-15m, parsed["x"]);
            Assert.Equal(new object[] { true, null, "é\n" }, parsed["rows"]);
            Assert.Empty(PrefabDtoReader.ExpectDictionary(parsed["o"]));
        }

        [Fact]
        public void StrictJsonRefusesRepeatedKeysAndMalformedNumbers()
        {
            // One failure per case: a repeated key, a leading zero, a trailing dot, a leading dot,
            // an empty exponent, a plus sign, single quotes, a bare key, a trailing comma, a
            // second value after the object, a lone high surrogate, and a top-level array.
            foreach (string text in new[] { "{\"a\":1,\"a\":2}", "{\"a\":01}", "{\"a\":1.}", "{\"a\":.5}", "{\"a\":1e}", "{\"a\":+1}",
                "{'a':1}", "{a:1}", "{\"a\":1,}", "{\"a\":1} {}", "{\"a\":\"\\ud800\"}", "[1]" })
                Assert.Throws<InvalidDataException>(() => StrictJson.Parse(text));
        }

        [Fact]
        public void DtoReaderRefusesMissingAndMistypedFields()
        {
            // Each field is the wrong shape for its getter: a string count, a negative count, a
            // number used as a flag, and an object where rows are expected. Name is empty but
            // present.
            Dictionary<string, object> row = StrictJson.Parse("{\"Count\":\"3\",\"Negative\":-1,\"Flag\":1,\"Name\":\"\",\"Rows\":{}}");

            // Present empty text is returned as is. The next line shows an absent key is refused.
            Assert.Equal("", PrefabDtoReader.GetText(row, "Name"));
            Assert.Throws<InvalidDataException>(() => PrefabDtoReader.GetText(row, "Missing"));
            Assert.Throws<InvalidDataException>(() => PrefabDtoReader.GetCount(row, "Count"));
            Assert.Throws<InvalidDataException>(() => PrefabDtoReader.GetCount(row, "Negative"));
            Assert.Throws<InvalidDataException>(() => PrefabDtoReader.GetBool(row, "Flag"));
            Assert.Throws<InvalidDataException>(() => PrefabDtoReader.ExpectRows(row["Rows"]));
            // Upper-casing and turning the 1s into A gives a 64-character hash of capital letters,
            // which ValidateHash refuses.
            Assert.Throws<InvalidDataException>(() => PrefabDtoReader.ValidateHash(Hash.ToUpperInvariant().Replace('1', 'A')));
        }

        [Fact]
        public void SecondSaveOperationIsRefusedWhileThePrefabLeaseIsHeld()
        {
            // The gate registered for the app folder. The service's callback below reads this same
            // gate.
            SaveGate gate = SaveGateRegistry.GetGate(app);
            // The operations folder lies inside the app folder. The last assertion passes the
            // system temp folder instead and is refused.
            string operations = Path.Combine(app, "prefab-pair-requests", "operations");
            // The callback lets the service see the lease. While it is held the service reports
            // RecoveryRequired and refuses to inspect.
            WiredPrefabLibraryService service = NewService(() => gate.HeldOrRecoveryRequired);

            using (SaveLease lease = gate.AcquireForOperation("prefab-paste", Id(), operations))
            {
                // While the lease is held, a second prefab-paste lease and a base-theme
                // acquisition are both refused with IOException.
                Assert.Throws<IOException>(() => gate.AcquireForOperation("prefab-paste", Id(), operations));
                Assert.Throws<IOException>(() => gate.Acquire("base-theme", Id()));
                Assert.True(service.RecoveryRequired);
                Assert.Throws<IOException>(() => service.InspectCharacters());
                // A release with a no-op verification step frees the gate, so RecoveryRequired is
                // false once the using block ends.
                lease.ReleaseAfterVerification(() => { });
            }
            Assert.False(service.RecoveryRequired);
            Assert.Throws<InvalidDataException>(() => gate.AcquireForOperation("prefab-paste", Id(), Path.GetTempPath()));
        }

        [Fact]
        public void PairCoordinatorChecksTheRequestBeforeAnyWorkerRuns()
        {
            // The coordinator uses a default ReleasePolicy and the app folder's gate.
            PrefabPairCoordinator coordinator = new PrefabPairCoordinator(new ReleasePolicy(), SaveGateRegistry.GetGate(app));
            // Every verification flag is set except NativeReloadVerified. RequestJsonPath is
            // app\spec.json, which is not the prefab namespace path the coordinator expects.
            AppendPlan plan = new AppendPlan { RequestId = Id(), PreviewToken = Id(), SpecSha256 = Hash, RequestJsonPath = Path.Combine(app, "spec.json"), ExistingObjects = 40, AppendedObjects = 2121,
                AppendedWires = 273, SourceWires = 273, CompleteWiredAssemblyPreparedVerified = true, NativeLoaderPoseAuthorityVerified = true, ExperimentalPilotAcknowledged = true };

            // With no worker given, Execute refuses and reports that no write was attempted.
            WriteReceipt refused = coordinator.Execute(plan, null);

            Assert.Equal(PairWriteOutcome.RejectedWithoutWrite, refused.Outcome);
            Assert.True(refused.NoWriteAttemptedVerified);
            // This plan reaches the path check and fails there.
            Assert.Equal("Unexpected exact prefab namespace path.", Assert.Throws<InvalidDataException>(() => coordinator.ValidateRequest(plan)).Message);
            plan.NativeReloadVerified = true;
            // Setting NativeReloadVerified changes the error to one starting "Truthful", so the
            // flag check runs before the path check.
            Assert.StartsWith("Truthful", Assert.Throws<InvalidDataException>(() => coordinator.ValidateRequest(plan)).Message);
            plan.NativeReloadVerified = false; plan.PreviewToken = "stale";
            // A stale preview token gives the "Exact request" error instead of the path error, so
            // that check also runs before the path check.
            Assert.StartsWith("Exact request", Assert.Throws<InvalidDataException>(() => coordinator.ValidateRequest(plan)).Message);
        }

        /// <summary>
        /// One PinnedParts fills several constructor seams. Its Compatible field is flipped by the
        /// discovery test to make a later inspection fail.
        /// </summary>
        private readonly PinnedParts parts = new PinnedParts();

        private WiredPrefabLibraryService NewService(Func<bool> gateHeld)
        {
            // parts fills three argument positions, and the library reader is built over the app
            // folder.
            return new WiredPrefabLibraryService(saves, Path.Combine(app, "prefab-helper", "helper", "requests"), () => { }, parts, parts, new PrefabLibraryReader(app), null, parts, gateHeld, 10000, true);
        }

        private static string Id()
        {
            // Thirty-two hex characters with no hyphens, as the "N" format gives.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Answers for the signed-in Steam account, the pinned helper's inspection of the copied
        /// save and its "bases" command, and a paired-save writer that is ready but never reached.
        /// </summary>
        private sealed class PinnedParts : IThemeIdentityStore, IThemeKitService, IThemeKitBridge, IPrefabPlacementBackend
        {
            /// <summary>
            /// RequireIdentity asserts the same instance, so the service must hand back the
            /// identity it was given.
            /// </summary>
            private readonly SteamThemeIdentity owner = new SteamThemeIdentity(Owner, "ST", Guid.NewGuid().ToString("N"));
            public bool Compatible = true;
            public bool Available { get { return true; } }
            public bool RecoveryRequired { get { return false; } }
            public string AvailabilityStatus { get { return "Ready."; } }
            public SteamThemeIdentity GetIdentity() { return owner; }
            public void RequireIdentity(SteamThemeIdentity expected) { Assert.Same(owner, expected); }
            /// <summary>
            /// The assertion reads the file under the copy folder it was given and expects the live
            /// save's text, so the service must inspect its copy.
            /// </summary>
            public PrefabSaveInspection InspectCopiedSave(string work, string copied, string name, FileSnapshot data, FileSnapshot metadata)
            {
                Assert.Equal("stand-in save data", File.ReadAllText(Path.Combine(copied, name)));
                return new PrefabSaveInspection { SaveSlot = 1, Compatible = Compatible, SaveName = "Explorer", SaveKind = "Manual", ContextName = "Main", RootJson = "{}" };
            }
            /// <summary>
            /// Any command other than "bases" fails the test. The reply is parsed fresh from Bases
            /// on every call.
            /// </summary>
            public Dictionary<string, object> BuildPayload(string command, PrefabSaveInspection inspection, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author, string token, int budget, Dictionary<string, object> options)
            {
                Assert.Equal("bases", command);
                return StrictJson.Parse(Bases);
            }
            /// <summary>
            /// The writing members throw, so any test that reaches a write fails instead of passing
            /// quietly.
            /// </summary>
            public ArchivedAppendResult ApplyPayload(string work, string source, string name, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author, Dictionary<string, object> envelope, Dictionary<string, object> archive) { throw new NotSupportedException(); }
            public WiredAssemblyResult StageWiredAssembly(string work, string source, string name, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author, Dictionary<string, object> envelope, string archive, VerificationRecord review) { throw new NotSupportedException(); }
            public WiredAssemblyResult VerifyWiredAssembly(string work, string source, string name, FileSnapshot data, FileSnapshot metadata, SteamThemeIdentity author, Dictionary<string, object> envelope, string archive, VerificationRecord review, string stagedData, string stagedMetadata) { throw new NotSupportedException(); }
            public PrefabPlacementResult PlaceLayout(PrefabPlacementRequest request, CopiedPairContext prepared) { throw new NotSupportedException(); }
        }
    }
}
