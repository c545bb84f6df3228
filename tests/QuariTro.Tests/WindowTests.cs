/*
 * Runs the app end to end on Avalonia's headless platform. Each test makes a fresh TestProfile,
 * writes the saved files it needs, and starts the app through TestProfile.StartApp, sometimes with
 * quarevel: links as arguments. It then acts through the visual tree, commands or reflection and
 * checks the view model and the JSON files on disk. Work that ends off the UI thread is awaited by
 * polling with short delays up to a cap, while command effects on the UI thread are flushed with
 * Dispatcher.UIThread.RunJobs. A test that replaces App.Services sets it back to null in a finally
 * block.
 */
using System.Reactive.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaCrossPlatform;
using AvaloniaCrossPlatform.Models;
using AvaloniaCrossPlatform.Services;
using AvaloniaCrossPlatform.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static QuariTro.IAuthenticationSettings.AuthorizationType;
using static QuariTro.IWebServiceSettings.WebServiceProtocol;

namespace QuariTro.Tests
{
    /// <summary>
    /// Settings, Browse, config and check-out links, a second start, Open and Delete through App and
    /// MainViewModel as the program joins them.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// The same Guid is written by SaveList and put in the check-out link, so rows can be
        /// matched by it.
        /// </summary>
        private const string Guid = "11111111-2222-3333-4444-555555555555";

        /// <summary>
        /// Opens the grid's context menu and returns the item whose header matches exactly. Single
        /// throws if the header is missing or appears twice, and First throws if the grid has no
        /// rows.
        /// </summary>
        private static MenuItem Menu(ClassicDesktopStyleApplicationLifetime desktop, string header)
        {
            var grid = desktop.MainWindow.GetVisualDescendants().OfType<DataGrid>().Single(g => g.Name == "MyGrid");
            // Selects the first row, which after SaveList is the Notes item, before the menu
            // opens.
            grid.SelectedItem = grid.ItemsSource.Cast<QuarevelItem>().First();
            grid.ContextMenu.Open(grid);
            // Runs pending UI jobs so the opened menu has built its items before they are
            // searched.
            Dispatcher.UIThread.RunJobs();
            return grid.ContextMenu.Items.OfType<MenuItem>().Single(m => (string)m.Header == header);
        }

        private static void SaveList(TestProfile profile, string localFile)
        {
            // The $$ raw string keeps single braces literal for JSON, so only {{...}} is
            // interpolated. The second item is there so tests can see it is left alone.
            File.WriteAllText(Path.Combine(profile.QuarevelFolder, "QuarevelContents.json"),
                $$"""[{"Name":"Notes","Guid":"{{Guid}}","Status":1,"LocalFile":"{{localFile}}"},{"Name":"Other","Guid":"g2","Status":3}]""");
        }

        [AvaloniaFact]
        public async Task SavedSettingsComeBackInNewViewModel()
        {
            var profile = new TestProfile();
            var vm = new MainViewModel();
            vm.Settings.CheckOutFolder = profile.CheckOutFolder;
            vm.Settings.QuarevelUserName = "bob";
            vm.Settings.WebServiceURL = "http://localhost/rest";
            vm.Settings.WebServicePassword = "pw";
            vm.Settings.WebServiceProtocol = REST;
            vm.Settings.AuthorizationType = Oauth;

            await vm.SaveSettingsCommand.Execute();

            // A second view model is read to show the values come back, not just stay on the first
            // instance.
            var again = new MainViewModel().Settings;
            Assert.Equal((profile.CheckOutFolder, "bob", "http://localhost/rest", "pw", REST, Oauth),
                (again.CheckOutFolder, again.QuarevelUserName, again.WebServiceURL, again.WebServicePassword, again.WebServiceProtocol, again.AuthorizationType));
        }

        [AvaloniaFact]
        public void ShutdownRequestSavesSettingsBeforeItReturns()
        {
            var profile = new TestProfile();
            var desktop = TestProfile.StartApp();
            ((MainViewModel)desktop.MainWindow.DataContext).Settings.WebServiceURL = "http://erp/ws";
            // The ShutdownRequested backing field is read through reflection so the app's handlers
            // can be called directly without shutting the lifetime down.
            var requested = (EventHandler<ShutdownRequestedEventArgs>)typeof(ClassicDesktopStyleApplicationLifetime)
                .GetField(nameof(desktop.ShutdownRequested), BindingFlags.NonPublic | BindingFlags.Instance).GetValue(desktop);

            // The handler is called synchronously and the file is read straight after with no
            // wait, so the save must be finished when the handler returns.
            requested(desktop, new ShutdownRequestedEventArgs());

            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(profile.QuarevelFolder, "Settings.json")));
            Assert.Equal("http://erp/ws", (string)saved["WebServiceURL"]);
        }

        /// <summary>
        /// Answers only folder selection, with the given folder. The file methods throw so any call
        /// to them fails the test. Task.Run delivers the folder from a pool thread.
        /// </summary>
        private sealed class FolderPicker(IStorageFolder folder) : IFilesService
        {
            public Task<IStorageFile> OpenFileAsync() => throw new NotSupportedException();
            public Task<IStorageFile> SaveFileAsync() => throw new NotSupportedException();
            public Task<IStorageFolder> SelectFolderAsync() => Task.Run(() => folder);
        }

        [AvaloniaFact]
        public async Task BrowseShowsPickedFolder()
        {
            var profile = new TestProfile();
            var desktop = TestProfile.StartApp();
            var folder = await desktop.MainWindow.StorageProvider.TryGetFolderFromPathAsync(profile.CheckOutFolder);
            // Sets App.Services through reflection so Browse gets this picker instead of the real
            // dialog.
            typeof(App).GetProperty(nameof(App.Services)).SetValue(Application.Current, new ServiceCollection().AddSingleton<IFilesService>(new FolderPicker(folder)).BuildServiceProvider());
            try
            {
                // Index 1 is the Settings tab, given the tab order Files, Settings. RunJobs lets
                // its controls be built before they are searched.
                desktop.MainWindow.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
                Dispatcher.UIThread.RunJobs();
                var browse = desktop.MainWindow.GetVisualDescendants().OfType<Button>().Single(b => (string)b.Content == "Browse");
                var box = desktop.MainWindow.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Enter your image folder");

                browse.Command.Execute(null);

                // Polls up to 100 times at 50 ms, about 5 seconds, for the picked folder to reach
                // the text box.
                for (int i = 0; i < 100 && box.Text != profile.CheckOutFolder; i++)
                    await Task.Delay(50);
                Assert.Equal(profile.CheckOutFolder, box.Text);
            }
            finally
            {
                typeof(App).GetProperty(nameof(App.Services)).SetValue(Application.Current, null);
            }
        }

        [AvaloniaTheory]
        [InlineData("soap", "BASIC", SOAP, Basic)]
        [InlineData("gopher", "kerberos", REST, NTLM)]
        public async Task ConfigLinkAtStartSetsAndSavesSettings(string protocol, string authtype, IWebServiceSettings.WebServiceProtocol expectedProtocol, IAuthenticationSettings.AuthorizationType expectedAuth)
        {
            var profile = new TestProfile();
            // Seeds stored settings before start, so the link has existing values to replace.
            File.WriteAllText(Path.Combine(profile.QuarevelFolder, "Settings.json"), """{"WebServiceProtocol":1,"AuthorizationType":1}""");
            var desktop = TestProfile.StartApp($"quarevel:?action=config&username=ann&password=pw&url=http://erp/ws&tokenurl=http://erp/token&protocol={protocol}&authtype={authtype}");

            // Waits for the dialog that shows the link's URL and presses OK.
            await TestProfile.Answer(desktop, "http://erp/ws", "OK");

            // Polls up to 200 times at 50 ms, about 10 seconds, until the user name appears in the
            // saved file.
            for (int i = 0; i < 200 && !File.ReadAllText(Path.Combine(profile.QuarevelFolder, "Settings.json")).Contains("ann"); i++)
                await Task.Delay(50);
            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(profile.QuarevelFolder, "Settings.json")));
            // The enums are stored as numbers in Settings.json, so the expected values are cast to
            // int.
            Assert.Equal(("ann", "pw", "http://erp/ws", "http://erp/token", (int)expectedProtocol, (int)expectedAuth),
                ((string)saved["WebServiceUserName"], (string)saved["WebServicePassword"], (string)saved["WebServiceURL"], (string)saved["WebServiceTokenURL"],
                 (int)saved["WebServiceProtocol"], (int)saved["AuthorizationType"]));
        }

        [AvaloniaFact]
        public async Task ConfigLinkAnsweredCancelChangesNothing()
        {
            var profile = new TestProfile();
            string settings = Path.Combine(profile.QuarevelFolder, "Settings.json");
            File.WriteAllText(settings, """{"WebServiceURL":"http://erp/ws","WebServiceProtocol":1,"AuthorizationType":1}""");
            var desktop = TestProfile.StartApp("quarevel:?action=config&username=eve&password=pw&url=http://elsewhere/ws");

            await TestProfile.Answer(desktop, "http://elsewhere/ws", "Cancel");

            // Nothing changes when the test passes, so there is nothing to poll for and a fixed
            // wait is used instead.
            await Task.Delay(500);
            // The file must match the seeded text exactly, so even a rewrite with the same values
            // would fail.
            Assert.Equal("""{"WebServiceURL":"http://erp/ws","WebServiceProtocol":1,"AuthorizationType":1}""", File.ReadAllText(settings));
            Assert.Equal("http://erp/ws", ((MainViewModel)desktop.MainWindow.DataContext).Settings.WebServiceURL);
        }

        [AvaloniaFact]
        public async Task CheckOutLinkAtStartChecksItemOut()
        {
            var profile = new TestProfile();
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "notes.txt"));
            File.WriteAllText(Path.Combine(service.Storage, "notes.txt"), "first version");
            await service.Connect(REST, Basic).SaveSettings();

            // Two links are passed. The first has no guid, and the single-item assertion below
            // requires that it adds no row.
            var desktop = TestProfile.StartApp("quarevel:?action=checkout", $"quarevel:?action=checkout&guid={Guid}");
            var vm = (MainViewModel)desktop.MainWindow.DataContext;

            // Waits until the row reaches CheckedOut or Error, so a failed check-out shows up as a
            // wrong status and not as a timeout.
            var row = await TestProfile.Row(vm, Guid, "CheckedOut", "Error");
            Assert.Equal("CheckedOut", row.Status);
            Assert.Single(vm.Items);
            Assert.Equal("first version", File.ReadAllText(Path.Combine(profile.CheckOutFolder, "notes.txt")));
        }

        [AvaloniaFact]
        public async Task SecondStartHandsLinkToRunningWindow()
        {
            var profile = new TestProfile();
            var desktop = TestProfile.StartApp();
            var vm = (MainViewModel)desktop.MainWindow.DataContext;
            // Holding this named mutex makes the test look like an already running instance to the
            // entry point.
            using var running = new Mutex(true, "Quarevel.ImageConnector", out _);

            // The string array is wrapped as the one argument Main takes.
            typeof(App).Assembly.EntryPoint.Invoke(null, [new[] { "quarevel:?action=config&username=handed&protocol=rest" }]);
            // The running window must show the confirmation for the handed-over link.
            await TestProfile.Answer(desktop, "Load this configuration?", "OK");

            for (int i = 0; i < 200 && vm.Settings.WebServiceUserName != "handed"; i++)
                await Task.Delay(50);
            Assert.Equal(("handed", REST), (vm.Settings.WebServiceUserName, vm.Settings.WebServiceProtocol));
            // The mutex is released here before the using statement disposes it.
            running.ReleaseMutex();
        }

        [AvaloniaFact]
        public void DeleteRemovesRowAndSavedItem()
        {
            var profile = new TestProfile();
            // LocalFile points to a path that does not exist, so Delete must succeed without a
            // local file.
            SaveList(profile, "/nowhere/notes.txt");
            var desktop = TestProfile.StartApp();
            var vm = (MainViewModel)desktop.MainWindow.DataContext;
            var errors = new List<Exception>();
            // Collects exceptions from the reactive command, which would otherwise not reach the
            // test.
            vm.ContextMenuDeleteCommand.ThrownExceptions.Subscribe(errors.Add);

            var delete = Menu(desktop, "Delete");
            delete.Command.Execute(delete.CommandParameter);
            Dispatcher.UIThread.RunJobs();

            Assert.Empty(errors);
            Assert.Equal(["g2"], vm.Items.Select(i => i.Guid));
            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(profile.QuarevelFolder, "QuarevelContents.json"))).AsArray();
            Assert.Equal(["g2"], saved.Select(i => (string)i["Guid"]));
        }

        [AvaloniaTheory]
        [InlineData("Open", false)]
        [InlineData("Open Location", true)]
        public async Task OpenHandsFileOrFolderToDesktopOpener(string header, bool folder)
        {
            var profile = new TestProfile();
            string file = Path.Combine(profile.CheckOutFolder, "notes.txt");
            File.WriteAllText(file, "text");
            SaveList(profile, file);
            var desktop = TestProfile.StartApp();

            var open = Menu(desktop, header);
            open.Command.Execute(open.CommandParameter);

            // Waits until the opener has written the path and a trailing newline, checking up to
            // 200 times at 50 ms.
            for (int i = 0; i < 200 && !(File.Exists(profile.Opened) && File.ReadAllText(profile.Opened).EndsWith("\n")); i++)
                await Task.Delay(50);
            // Trim drops the trailing newline before the path is compared.
            Assert.Equal(folder ? profile.CheckOutFolder : file, File.ReadAllText(profile.Opened).Trim());
        }
    }
}
