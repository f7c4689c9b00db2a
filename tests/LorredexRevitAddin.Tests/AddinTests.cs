// Starts the add-in from its manifest in the Revit host stand-in, as the host's start command does,
// and drives it with the host's typed commands. The test command points HOME at a temporary folder;
// each test starts with an empty app folder there.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Informaxyz.Common.IpcBrowser.Webview2.Controller;
using Lorredex.Revit.Addin;
using Newtonsoft.Json.Linq;
using RevitHost;
using UploadReceiver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorredex.Revit.Addin.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose wrap every test.
    /// Parallel runs are disabled because the tests share Console output, the static dialog lists
    /// and the app folder.
    /// </summary>
    public class AddinTests : IDisposable
    {
        /// <summary>
        /// Single quotes become double quotes in Run. With this payload the tests expect u1, under
        /// category c2 whose parent is c1, to become "Lorredex - Walls - Outer - Brick - Area"
        /// coloured #12ab34. They expect u2, which has no category and an empty colour, to become
        /// "Lorredex - Screed - Volume" coloured #ababab.
        /// </summary>
        private const string SyncBrick = "{'type':'SYNC_ALL_QUANTITY_DERIVATIVE_SYSTEMS','payload':{'systems':[{'quantityUnitsById':{" +
            "'u1':{'id':'u1','name':'Brick','categoryId':'c2','quantityType':'Area','colorHex':'#12ab34'}," +
            "'u2':{'id':'u2','name':'Screed','categoryId':'','quantityType':'Volume','colorHex':''}}," +
            "'quantityUnitCategoriesById':{'c2':{'name':'Outer','parentCategoryId':'c1'},'c1':{'name':'Walls'}}}]}}";

        /// <summary>
        /// Holds the .setting files that the add-in reads and writes, such as the dialog width and
        /// the web app URL and debug flag.
        /// </summary>
        private static readonly string AppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Lorredex-for-revit");
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Kept so Dispose can restore the real console after output has captured it.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private Host host;

        public AddinTests()
        {
            // Clearing the folder and both static lists before StartHost keeps settings and
            // dialogs of an earlier test out of this one, and lets Dialog and Created refer only
            // to this test's dialogs.
            if (Directory.Exists(AppFolder)) Directory.Delete(AppFolder, true);
            lock (ExternalBrowserDialog.SentActions) ExternalBrowserDialog.SentActions.Clear();
            lock (ExternalBrowserDialog.Created) ExternalBrowserDialog.Created.Clear();
            // Redirected before the add-in loads, so the "OnStartup:" line that LoadAddin prints
            // lands in output.
            Console.SetOut(output);
            StartHost();
        }

        public void Dispose() => Console.SetOut(console);

        /// <summary>A fresh Revit session: the add-in's singleton is dropped and loaded again.</summary>
        private void StartHost()
        {
            // If the private static field is renamed, GetField returns null and this line throws,
            // which stops every test in its constructor.
            typeof(Startup).Assembly.GetType("Lorredex.Revit.Addin.Extension")
                .GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // The previous host is dropped without Shutdown, so OnShutdown never runs for it.
            host = new Host();
            // Lorredex.addin must sit in the test output folder, and the add-in assembly it names
            // is resolved relative to that folder.
            host.LoadAddin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorredex.addin"));
        }

        /// <summary>Each line as typed at the host: the command, then Idling and external events.</summary>
        private void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                // Turning every apostrophe into a double quote makes the JSON in the tests valid,
                // but it also alters any apostrophe in a title or path.
                host.Command(line.Replace('\'', '"'));
                // Idle runs the Idling handler and any raised external events before the next
                // line, in the same order as the host's Main.
                host.Idle();
            }
        }

        private void OpenModel(string title)
        {
            // Reopening a title overwrites its file. Each model has one plain material, Concrete,
            // and two walls.
            string path = Path.Combine(Path.GetTempPath(), title + ".json");
            // For the Area unit the upload test expects Brick's areas to be summed, 12.5 + 7.5 =
            // 20. For the Volume unit it expects Screed's volume of 2.
            File.WriteAllText(path, ("{'title':'" + title + "','materials':['Concrete'],'elements':[" +
                "{'name':'Wall 1','materials':{'Lorredex - Walls - Outer - Brick - Area':{'area':12.5,'volume':3},'Lorredex - Screed - Volume':{'area':40,'volume':2}}}," +
                "{'name':'Wall 2','materials':{'Lorredex - Walls - Outer - Brick - Area':{'area':7.5,'volume':1}}}]}").Replace('\'', '"'));
            Run("open " + path);
        }

        /// <summary>
        /// First throws when no open document has the title, for example after it was closed.
        /// </summary>
        private Document Document(string title) => host.Application.Documents.Cast<Document>().First(d => d.Title == title);

        /// <summary>
        /// Each entry is "name colour", sorted so that assertions do not depend on the order in
        /// which materials were created.
        /// </summary>
        private string[] Materials(string title) =>
            new FilteredElementCollector(Document(title)).OfClass(typeof(Material)).Select(m => m.Name + " " + ((Material)m).Color).OrderBy(m => m).ToArray();

        /// <summary>
        /// Read without locking Created.
        /// </summary>
        private static ExternalBrowserDialog Dialog => ExternalBrowserDialog.Created.Last();

        /// <summary>The last action sent to the page that contains the text, once the add-in sends it.</summary>
        private static JObject WaitForAction(string text)
        {
            // Actions are sent from other threads, so this polls 100 times at 50 ms, about five
            // seconds, before giving up. The text is a substring match on the raw JSON, so a
            // pattern like "\"busy\":true" depends on compact serialization. The last match is
            // returned so an older action with the same text cannot hide a newer one.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                lock (ExternalBrowserDialog.SentActions)
                {
                    string action = ExternalBrowserDialog.SentActions.LastOrDefault(a => a.Contains(text));
                    if (action != null) return JObject.Parse(action);
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("No action with " + text);
        }

        private static string[] SentTypes()
        {
            // The types are copied to an array under the lock so callers can enumerate them while
            // the add-in keeps adding actions.
            lock (ExternalBrowserDialog.SentActions) return ExternalBrowserDialog.SentActions.Select(a => (string)JObject.Parse(a)["type"]).ToArray();
        }

        [Fact]
        public void Start_AddsLorredexPanelWithButton()
        {
            Assert.Contains("OnStartup: Succeeded", output.ToString());
            RibbonPanel panel = host.ControlledApplication.Panels.Single();
            PushButton button = panel.Items.Single();
            Assert.Equal("Lorredex", panel.Name);
            Assert.Equal("Lorredex", button.ItemText);
            Assert.Equal("Lorredex.Revit.Addin.Commands.ShowMainWindowCommand", button.ClassName);
            // LargeImage is read by reflection, as the host reads it, and its text is parsed as a
            // URI whose LocalPath must be the icon in the output folder.
            string image = new Uri(typeof(PushButton).GetProperty("LargeImage").GetValue(button).ToString()).LocalPath;
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "icon.png"), image);
            Assert.True(File.Exists(image));
        }

        [Fact]
        public void RibbonButton_FailsBeforeIdling_ThenOpensOneDialog()
        {
            // Called directly rather than through Run, so no Idling has happened yet and the click
            // must fail without creating a dialog.
            host.Command("click Lorredex");
            Assert.Contains("Result: Failed", output.ToString());
            Assert.Empty(ExternalBrowserDialog.Created);

            OpenModel("House");
            // The second click must not create a second dialog; Single below checks this.
            Run("click Lorredex", "click Lorredex");

            Assert.True(ExternalBrowserDialog.Created.Single().IsRunning);
            Assert.Equal("https://app.lorredex.example", Dialog.Configuration.Url);
            Assert.Equal("Lorredex for Revit", Dialog.Configuration.Title);
            Assert.Equal(new[] { 900, 750 }, new[] { Dialog.Configuration.DialogWidth, Dialog.Configuration.DialogHeight });
            Assert.EndsWith("splash_icon.png", Dialog.Configuration.LoaderImagePath);
            Assert.False(Dialog.Configuration.IsDebug);
        }

        [Fact]
        public void Idling_ReloadsOnTitleChange_AndClosesWithLastDocument()
        {
            OpenModel("House A");
            Run("click Lorredex", "activate House A");
            // Activating the document that is already active must not reload the page.
            Assert.Equal(0, Dialog.Reloads);

            OpenModel("House B");
            Run("activate House B");
            // A change of the active title reloads the page once.
            Assert.Equal(1, Dialog.Reloads);

            Run("close House B", "close House A");
            // Closing both documents adds one reload in total, and the dialog stops once the last
            // one is closed.
            Assert.Equal(2, Dialog.Reloads);
            Assert.False(Dialog.IsRunning);
        }

        [Fact]
        public void Loaded_SendsConnectedState_AndNavigatesOnlyWhenLinked()
        {
            OpenModel("House");
            Run("click Lorredex", "page {'type':'LOADED'}");
            JObject state = WaitForAction("Revit connected.");
            Assert.Equal("UPDATE_PARTIAL_STATE", (string)state["type"]);
            // The property must be present as JSON null; if it were missing, state[...] would give
            // null and .Type would throw.
            Assert.Equal(JTokenType.Null, state["payload"]["buildingVariantSelectionInfo"]["linkedBuildingVariantId"].Type);
            Assert.DoesNotContain("NAVIGATE_TO_BUILDING_VARIANT", SentTypes());

            Run("page {'type':'LINK_BUILDING_VARIANT','payload':{'id':'bv1','projectId':'p1'}}");
            WaitForAction("Building variant linked");
            Run("page {'type':'LOADED'}");
            // After the link, LOADED must send NAVIGATE_TO_BUILDING_VARIANT with the linked id,
            // and it must be the last action sent.
            Assert.Equal("bv1", (string)WaitForAction("NAVIGATE_TO_BUILDING_VARIANT")["payload"]["buildingVariantId"]);
            Assert.Equal("NAVIGATE_TO_BUILDING_VARIANT", SentTypes().Last());
        }

        [Fact]
        public void LinkBuildingVariant_StoresLinkInDocument()
        {
            OpenModel("House");
            Run("click Lorredex", "page {'type':'LINK_BUILDING_VARIANT','payload':{'id':'bv1','projectId':'p1'}}");

            JObject payload = (JObject)WaitForAction("Building variant linked")["payload"];
            Assert.Equal("bv1", (string)payload["buildingVariantSelectionInfo"]["linkedBuildingVariantId"]);
            Assert.Equal("p1", (string)payload["linkedProjectId"]);
            Assert.Equal(new[] { "bv1" }, payload["buildingVariantIds"].Values<string>());
            // The link is expected to persist in the model as a DataStorage element with this
            // name.
            Assert.Contains(new FilteredElementCollector(Document("House")).OfClass(typeof(DataStorage)), e => e.Name == "LorredexExternalStorageDataElement");
        }

        [Fact]
        public void SyncSystems_CreatesNamedColouredMaterials_AndDeletesUnlisted()
        {
            OpenModel("House");
            Run("click Lorredex", "page " + SyncBrick);
            WaitForAction("Materials synced");
            // Concrete, which is not in the payload, stays. Both listed units get materials with
            // the names and colours traced at SyncBrick.
            Assert.Equal(new[] { "Concrete #808080", "Lorredex - Screed - Volume #ababab", "Lorredex - Walls - Outer - Brick - Area #12ab34" }, Materials("House"));
            using (var transaction = new Transaction(Document("House")))
            {
                transaction.Start("Duplicate");
                // A copy made by hand inside the test's own transaction, carrying Brick's colour
                // under a name without the add-in's naming pattern.
                new FilteredElementCollector(Document("House")).OfClass(typeof(Material)).Cast<Material>().First(m => m.Name.Contains("Brick")).Duplicate("Brick copy");
                transaction.Commit();
            }

            // There is no WaitForAction here, so the sync must be finished once Idle returns. The
            // expected result drops Screed, keeps Brick unchanged and leaves the hand-made copy,
            // and no material named after "Other" appears.
            Run("page {'type':'SYNC_ALL_QUANTITY_DERIVATIVE_SYSTEMS','payload':{'systems':[{'quantityUnitsById':{'u1':{'id':'u1','name':'Other','quantityType':'Area','colorHex':'#000000'}}}]}}");
            Assert.Equal(new[] { "Brick copy #12ab34", "Concrete #808080", "Lorredex - Walls - Outer - Brick - Area #12ab34" }, Materials("House"));
        }

        [Fact]
        public void SyncSystems_FailurePartWay_ShowsDialogAndRollsBackDeletionsAndCreations()
        {
            OpenModel("House");
            Run("click Lorredex", "page " + SyncBrick);
            // Snapshot after the first sync; it relies on Idle having finished that sync.
            string[] before = Materials("House");

            // u3 is valid, but u4's colour cannot be parsed. The whole sync must roll back: Tile
            // is not created, and the Brick and Screed materials, which this payload omits, are
            // not deleted.
            Run("page {'type':'SYNC_ALL_QUANTITY_DERIVATIVE_SYSTEMS','payload':{'systems':[{'quantityUnitsById':{" +
                "'u3':{'id':'u3','name':'Tile','quantityType':'Area','colorHex':'#000000'}," +
                "'u4':{'id':'u4','name':'Glass','quantityType':'Area','colorHex':'#zzzzzz'}}}]}}");

            // The TaskDialog output reaches output because Console was redirected in the
            // constructor.
            Assert.Contains("[TaskDialog] error: Glass - Area", output.ToString());
            Assert.Equal(before, Materials("House"));
            WaitForAction("Materials sync failed: ");
        }

        [Fact]
        public void CreateMaterial_NamesFromReversedCategories_AndLeavesTakenNameAlone()
        {
            OpenModel("House");
            Run("click Lorredex", "page {'type':'CREATE_QUANTITY_UNIT_MATERIAL','payload':{'id':'u5','name':'Brick','quantityType':'Volume','colorHex':'#ff0000','categoryNames':['Outer','Walls']}}");
            WaitForAction("Material Created");
            string[] created = Materials("House");
            // Worked example: categoryNames ['Outer','Walls'] gives "Walls - Outer" in the name,
            // so the list is reversed to run from root to leaf.
            Assert.Contains("Lorredex - Walls - Outer - Brick - Volume #ff0000", created);

            // u6 maps to a name that already exists, so Brick keeps #ff0000 rather than turning
            // blue. u7 has an unparsable colour and must fail, so the material list stays equal to
            // created.
            Run("page {'type':'CREATE_QUANTITY_UNIT_MATERIAL','payload':{'id':'u6','name':'Brick','quantityType':'Volume','colorHex':'#0000ff','categoryNames':['Outer','Walls']}}",
                "page {'type':'CREATE_QUANTITY_UNIT_MATERIAL','payload':{'id':'u7','name':'Glass','quantityType':'Area','colorHex':'#zzzzzz','categoryNames':[]}}");
            Assert.Equal(created, Materials("House"));
            WaitForAction("Material creation failed: ");
        }

        [Fact]
        public void Upload_PutsQuantitiesOfLinkedDocument_ThenCompletesAndRefreshes()
        {
            int port = FreePort();
            var receiver = new Receiver(port);
            OpenModel("House");
            // House is linked and synced; then "Other house" is opened and becomes the active
            // document, yet the upload must still measure House.
            Run("click Lorredex", "page {'type':'LINK_BUILDING_VARIANT','payload':{'id':'bv1','projectId':'p1'}}", "page " + SyncBrick);
            OpenModel("Other house");

            Run("page {'type':'UPLOAD_BUILDING_VARIANT','payload':{'id':'bv1','putUrl':'http://127.0.0.1:" + port + "/up','token':'tok'}}");

            string[] request;
            // Read without polling, so the PUT must already have arrived when Run returns. Single
            // also checks that exactly one request was sent.
            lock (receiver.Received) request = receiver.Received.Single();
            Assert.Equal("/up", request[0]);
            Assert.Equal("Bearer tok", request[1]);
            var quantities = (JObject)JObject.Parse(request[2])["QuantitiesByMaterialId"];
            // Quantities are keyed by unit id: u1 = 12.5 + 7.5 = 20 square units of Brick and u2 =
            // 2 of Screed. Comparing ToString output makes key order and number format matter.
            Assert.Equal(new JObject { ["u1"] = 20.0, ["u2"] = 2.0 }.ToString(), quantities.ToString());
            Assert.Equal(2, (int)WaitForAction("REFRESH")["payload"]["delaySeconds"]);
            Assert.True((bool)WaitForAction("\"busy\":true")["payload"]["busy"]);
            // The page is first marked busy and then released by the completion message.
            Assert.False((bool)WaitForAction("Upload complete")["payload"]["busy"]);
        }

        [Fact]
        public void Upload_WithoutLinkedDocumentSendsNothing_AndFailedPutShowsDialog()
        {
            int port = FreePort();
            var receiver = new Receiver(port);
            OpenModel("House");
            Run("click Lorredex", "page {'type':'UPLOAD_BUILDING_VARIANT','payload':{'id':'bv1','putUrl':'http://127.0.0.1:" + port + "/up','token':'tok'}}");
            // With no linked document the upload still reports completion, but it sends no PUT and
            // shows no dialog.
            WaitForAction("Upload complete");
            lock (receiver.Received) Assert.Empty(receiver.Received);
            Assert.DoesNotContain("[TaskDialog]", output.ToString());

            Run("page {'type':'LINK_BUILDING_VARIANT','payload':{'id':'bv1','projectId':'p1'}}",
                "page {'type':'UPLOAD_BUILDING_VARIANT','payload':{'id':'bv1','putUrl':'http://127.0.0.1:" + FreePort() + "/up','token':'tok'}}");
            Assert.Contains("[TaskDialog] error:", output.ToString());
            Assert.False((bool)WaitForAction("Upload failed: ")["payload"]["busy"]);
            // Across both uploads only one REFRESH may be sent.
            Assert.Single(SentTypes(), type => type == "REFRESH");
        }

        [Fact]
        public void Resize_SavesSize_UsedByNextNewDialog()
        {
            OpenModel("House");
            Run("click Lorredex", "resize 1000 600");
            // The width is stored as plain text in the app folder.
            Assert.Equal("1000", File.ReadAllText(Path.Combine(AppFolder, "dialog_width.setting")));

            // A new session; the constructor does not run again, so the saved size survives, and
            // the dialog created next must use 1000 by 600.
            StartHost();
            OpenModel("House");
            Run("click Lorredex");
            Assert.Equal(new[] { 1000, 600 }, new[] { Dialog.Configuration.DialogWidth, Dialog.Configuration.DialogHeight });
        }

        [Fact]
        public void Settings_UrlOverrideAndUpperCaseDebug_ReachDialogAndState_BlankOrLowerCaseIgnored()
        {
            // Round one uses a blank URL with lower-case "true", and round two uses an override
            // URL with "TRUE". Created is not cleared between rounds, so it holds both dialogs in
            // order.
            foreach (string[] setting in new[] { new[] { "  ", "true" }, new[] { "http://localhost:5000", "TRUE" } })
            {
                Directory.CreateDirectory(AppFolder);
                File.WriteAllText(Path.Combine(AppFolder, "web_app_url.setting"), setting[0]);
                File.WriteAllText(Path.Combine(AppFolder, "web_app_debug.setting"), setting[1]);
                StartHost();
                OpenModel("House " + setting[1]);
                Run("click Lorredex", "page {'type':'LOADED'}");
            }

            Assert.Equal(new[] { "https://app.lorredex.example", "http://localhost:5000" }, ExternalBrowserDialog.Created.Select(d => d.Configuration.Url));
            Assert.Equal(new[] { false, true }, ExternalBrowserDialog.Created.Select(d => d.Configuration.IsDebug));
            // The last "Revit connected." action comes from the second round, so its debug flag
            // must be true.
            Assert.True((bool)WaitForAction("Revit connected.")["payload"]["debug"]);
        }

        [Fact]
        public void PageMessage_WithoutTypeOrPayload_Throws()
        {
            OpenModel("House");
            Run("click Lorredex");
            // Command is called directly so the exception reaches the test instead of being
            // printed by the host's Main loop.
            Assert.Equal("Action Type not given.", Assert.Throws<ArgumentException>(() => host.Command("page {\"payload\":{}}")).Message);
            foreach (string type in new[] { "LINK_BUILDING_VARIANT", "SYNC_ALL_QUANTITY_DERIVATIVE_SYSTEMS", "CREATE_QUANTITY_UNIT_MATERIAL", "UPLOAD_BUILDING_VARIANT" })
            {
                // ThrowsAny accepts any exception type here; only the message is checked for each
                // of the four payload-bearing actions.
                Assert.Equal("Action payload not given", Assert.ThrowsAny<Exception>(() => host.Command("page {\"type\":\"" + type + "\"}")).Message);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port. Stopping the listener
            // releases it, so nothing is listening there when the test uses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
