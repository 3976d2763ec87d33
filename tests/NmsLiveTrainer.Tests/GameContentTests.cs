/*
 * Exercises the game-content catalogue window and its refresh client against folders created per
 * test. One test loads a hand-written catalogue file and drives search, the kind filter, the
 * corvette filter and copying through the form. The others build the form with
 * MemberGameContent.BuildContentForm, which lays out runtime bundles under the state folder's
 * content directory. They then run scans, alter a bundled script, or point a client at a tools
 * folder whose script replies with another request's id. The constructor creates the state folder
 * and Dispose deletes it with its contents, so no catalogue or bundle file outlives its test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static NmsLiveTrainer.Tests.FormControls;

namespace NmsLiveTrainer.Tests
{
    public class GameContentTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test its own state
        /// folder.
        /// </summary>
        private readonly string state = Path.Combine(Path.GetTempPath(), "content-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Executable path inside the folder StubFolder.Find returns for "game". The scan test
        /// reads its content tables from there.
        /// </summary>
        private readonly string game = Path.Combine(StubFolder.Find("game"), "steamapps", "common", "No Man's Sky", "Binaries", "NMS.exe");

        public GameContentTests()
        {
            Directory.CreateDirectory(state);
        }

        public void Dispose()
        {
            Directory.Delete(state, true);
        }

        [Fact]
        public void SavedCatalogueIsBrowsedSearchedFilteredAndCopied()
        {
            string saved = Path.Combine(state, "current-catalogue.json");
            // Two rows that differ in kind and in buildableInShipStructural. Only the product row
            // is structural, so only it should pass the corvette-parts filter below.
            File.WriteAllText(saved, Catalogue("{\"catalogueId\":\"CORV_HULL_PLATE\",\"name\":\"Corvette Hull Plate\",\"categoryLabel\":\"BuildingPart\",\"contentKind\":\"Product\"," + Row(true) + "},{\"catalogueId\":\"FUEL1\",\"name\":\"Carbon\",\"categoryLabel\":\"Fuel\",\"contentKind\":\"Substance\"," + Row(false) + "}"));
            List<string> copied = new List<string>();
            // copied.Add is the copy callback, so the list records every id the form hands out.
            using (GameContentForm form = new GameContentForm(GameContentCatalogue.Load(saved), null, copied.Add))
            {
                form.CreateControl();
                Assert.Equal(2, form.VisibleEntryCount);
                // Lower-case "carbon" still matches the name "Carbon", and the single match
                // becomes the selected entry.
                Find<TextBox>(form, "SearchGameContent").Text = "carbon";
                Assert.Equal("FUEL1", form.SelectedEntry.CatalogueId);
                // Search is cleared before the kind filter is tried, so the count of 1 measures
                // the filter alone.
                Find<TextBox>(form, "SearchGameContent").Text = "";
                Find<ComboBox>(form, "ContentKindFilter").SelectedItem = "Product";
                Assert.Equal(1, form.VisibleEntryCount);
                // Index 0 undoes the kind filter. The corvette check is then the only narrowing
                // left, and it leaves the structural row selected.
                Find<ComboBox>(form, "ContentKindFilter").SelectedIndex = 0;
                Find<CheckBox>(form, "CorvettePartsOnly").Checked = true;
                Assert.Equal("CORV_HULL_PLATE", form.SelectedEntry.CatalogueId);
                // CopySelectedId reports success and passes the id to the callback exactly once,
                // so the list holds one item.
                Assert.True(form.CopySelectedId());
                Assert.Equal(new[] { "CORV_HULL_PLATE" }, copied);
            }
        }

        [Fact]
        public void ScanOfTheStandInGamePublishesItsTablesAndAFailedScanKeepsTheCatalogue()
        {
            // The first lambda supplies the executable to scan. The second is a no-op callback.
            using (GameContentForm form = MemberGameContent.BuildContentForm(state, () => game, () => { }))
            {
                form.CreateControl();
                // A new state folder has no saved catalogue, so the form starts with no entries.
                Assert.Empty(form.Catalogue.Entries);
                Scan(form);
                Assert.StartsWith("Installed scan complete.", form.StatusText);
                // The scan yields nine entries from the game folder's tables and saves them as
                // current-catalogue.json under the content directory.
                Assert.Equal(9, form.Catalogue.Entries.Count);
                Assert.Equal("Corvette Hull Plate", form.Catalogue.Entries.Single(e => e.CatalogueId == "CORV_HULL_PLATE").Name);
                Assert.True(File.Exists(Path.Combine(state, "content", "current-catalogue.json")));
            }
            // An empty NMS.exe in a Binaries folder with nothing beside it. A scan of this folder
            // fails.
            string bare = Path.Combine(state, "bare", "Binaries", "NMS.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(bare));
            File.WriteAllText(bare, "");
            // The same state folder is reused, so this form loads the catalogue the first scan
            // saved. After the failed scan those nine entries are still there.
            using (GameContentForm form = MemberGameContent.BuildContentForm(state, () => bare, () => { }))
            {
                form.CreateControl();
                Scan(form);
                Assert.Contains("Previous catalogue kept. The installed Steam build could not be read.", form.StatusText);
                Assert.Equal(9, form.Catalogue.Entries.Count);
            }
        }

        [Fact]
        public void TamperedBundleFileIsRefused()
        {
            // Building and disposing one form lays out the content bundles. The test needs only
            // those files on disk.
            MemberGameContent.BuildContentForm(state, () => game, () => { }).Dispose();
            // Single() throws unless the bundles hold exactly one copy of the script.
            string script = Directory.GetFiles(Path.Combine(state, "content", "bundles"), "refresh_catalogue.py", SearchOption.AllDirectories).Single();
            // One appended comment line changes the script's bytes. The next build then fails its
            // integrity check with an IOException.
            File.AppendAllText(script, "# changed\n");
            IOException error = Assert.Throws<IOException>(() => MemberGameContent.BuildContentForm(state, () => game, () => { }));
            Assert.Equal("A content runtime file failed its integrity check.", error.Message);
        }

        [Fact]
        public void ReplyForAnotherRequestIsRefused()
        {
            MemberGameContent.BuildContentForm(state, () => game, () => { }).Dispose();
            string bundle = Directory.GetDirectories(Path.Combine(state, "content", "bundles")).Single();
            string tools = Path.Combine(state, "tools");
            // The tools folder takes the bundle's python.exe and a script that prints a
            // well-formed reply. The reply's requestId is fixed and cannot equal the fresh id the
            // client sends.
            Directory.CreateDirectory(Path.Combine(tools, "python"));
            Directory.CreateDirectory(Path.Combine(tools, "game-content"));
            File.Copy(Path.Combine(bundle, "python", "python.exe"), Path.Combine(tools, "python", "python.exe"));
            File.WriteAllText(Path.Combine(tools, "game-content", "refresh_catalogue.py"),
                "print('{\"schemaVersion\": 1, \"requestId\": \"0123456789abcdef0123456789abcdef\", \"ok\": true}')\n");
            // The client is built on the tools folder rather than the bundle, so it runs the
            // replacement script.
            GameContentRefreshClient client = new GameContentRefreshClient(tools, Path.Combine(state, "content"), () => game, () => { }, () => { });
            // Task.Wait wraps the failure in an AggregateException. The client's own message is on
            // the inner exception.
            AggregateException error = Assert.Throws<AggregateException>(() => client.RefreshAsync(CancellationToken.None).Wait());
            Assert.Equal("The metadata scan result does not belong to this request.", error.InnerException.Message);
            // Because the reply was refused, no current catalogue file is written.
            Assert.False(File.Exists(client.CurrentCataloguePath));
        }

        private static void Scan(GameContentForm form)
        {
            // The form's scan work may post back to this thread. Pumping messages with
            // Application.DoEvents until the task completes keeps it moving. Wait then rethrows
            // any fault.
            Task scan = form.RunScanAsync();
            while (!scan.IsCompleted) Application.DoEvents();
            scan.Wait();
        }

        private static string Row(bool structural)
        {
            // Fills every row field besides id, name, category and kind. Only
            // buildableInShipStructural varies, which lets the corvette filter tell the two rows
            // apart.
            return "\"description\":\"\",\"iconResource\":\"\",\"placementScene\":\"\",\"corvettePartCategory\":\"\",\"buildableInShipStructural\":" + (structural ? "true" : "false") +
                ",\"buildableInShipDecorative\":false,\"availability\":\"Installed baseline\",\"isNew\":false,\"sourceTables\":[\"T\"],\"nameLocalizationKey\":\"\",\"nameResolved\":true";
        }

        private static string Catalogue(string rows)
        {
            // Wraps the rows in the catalogue's top-level object with schema version 1 and its
            // snapshot fields. The comma-joined rows go inside the entries array.
            return "{\"schemaVersion\":1,\"snapshotKind\":\"installed-baseline\",\"installedBuildId\":\"25732212\",\"targetBuildId\":\"26540391\",\"verifiedUpdateAdditions\":false,\"createsItems\":false,\"saveWriteAuthorized\":false,\"entries\":[" + rows + "]}";
        }
    }
}
