/*
 * These tests drive MainViewModel the way the app does: a quarevel: link starts a check-out, and
 * the context-menu check-in command sends the local file back. Each step then awaits
 * TestProfile.Row for the item's row, naming the status expected and the status that would end it
 * otherwise, and asserts on that row. Every test builds its own TestProfile and its own
 * ConnectorStandIn process, which the using statement kills at the end, so check-out state held in
 * the service's memory never carries over between tests. Cases cover file-share and FTP storage,
 * REST and SOAP, and Basic, NTLM and OAuth sign-in, plus the refusals and failures that end in
 * Error.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using AvaloniaCrossPlatform.Models;
using AvaloniaCrossPlatform.ViewModels;
using Xunit;
using static QuariTro.IAuthenticationSettings.AuthorizationType;
using static QuariTro.IWebServiceSettings.WebServiceProtocol;

namespace QuariTro.Tests
{
    /// <summary>
    /// Check-out by link, check-out again and check-in through MainViewModel's link handler and
    /// menu commands, against the web-service stand-in.
    /// </summary>
    public class CheckOutCheckInTests
    {
        private const string Guid = "11111111-2222-3333-4444-555555555555";

        /// <summary>
        /// The stored callback reads the file where the service's storage keeps it. The last assert
        /// therefore proves that check-in wrote the changed contents back to storage, not only that
        /// the row's status moved on.
        /// </summary>
        private static async Task CheckOutChangeCheckIn(MainViewModel vm, TestProfile profile, Func<string> stored)
        {
            vm.HandleArgs([$"quarevel:?action=checkout&guid={Guid}"]);
            var row = await TestProfile.Row(vm, Guid, "CheckedOut", "Error");
            Assert.Equal("CheckedOut", row.Status);
            string local = Path.Combine(profile.CheckOutFolder, "notes.txt");
            Assert.Equal("first version", File.ReadAllText(local));
            Assert.Equal(local, row.File);

            // The local copy is changed between check-out and check-in, so a check-in that re-sent
            // the original bytes would fail the final assert.
            File.WriteAllText(local, "second version");
            ((ICommand)vm.ContextMenuCheckInCommand).Execute(new List<QuarevelItem> { row });
            row = await TestProfile.Row(vm, Guid, "CheckedIn", "Error");
            Assert.Equal("CheckedIn", row.Status);
            Assert.Equal("second version", stored());
        }

        [AvaloniaTheory]
        [InlineData(REST, Basic)]
        [InlineData(SOAP, NTLM)]
        [InlineData(REST, Oauth)]
        [InlineData(SOAP, Oauth)]
        public async Task ChecksOutAndInFromFileShare(IWebServiceSettings.WebServiceProtocol protocol, IAuthenticationSettings.AuthorizationType auth)
        {
            var profile = new TestProfile();
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "notes.txt"));
            // The file is written after the service starts, into the folder that the "STORAGE"
            // placeholder in items.json was replaced with, so it is the file that check-out
            // fetches.
            File.WriteAllText(Path.Combine(service.Storage, "notes.txt"), "first version");

            await CheckOutChangeCheckIn(service.Connect(protocol, auth), profile, () => File.ReadAllText(Path.Combine(service.Storage, "notes.txt")));
        }

        [AvaloniaTheory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ChecksOutAndInFromFtpOverSoapBasic(bool portInAddress)
        {
            var profile = new TestProfile();
            // ftpRoot is the parent of docs and becomes the FTP home, so the storage path "docs"
            // is taken relative to the server's root.
            string ftpRoot = Directory.CreateDirectory(Path.Combine(profile.Root, "ftp", "docs")).Parent.FullName;
            File.WriteAllText(Path.Combine(ftpRoot, "docs", "notes.txt"), "first version");
            int port = ConnectorStandIn.FreePort();
            // -w grants write permission so that check-in can upload. -u and -P match the
            // storage's username and password. The test needs python3 with pyftpdlib at
            // /usr/bin/python3.
            using var ftp = Process.Start("/usr/bin/python3", ["-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-w", "-u", "ftpuser", "-P", "ftppass", "-d", ftpRoot]);
            try
            {
                ConnectorStandIn.WaitForPort(port);
                // The port is given in one of two ways: inside the address with "0" in the port
                // field, or only in the port field with a bare address. Both forms must reach the
                // same server.
                var storage = new JsonObject
                {
                    ["type"] = "ftp", ["address"] = portInAddress ? $"ftp://127.0.0.1:{port}" : "ftp://127.0.0.1", ["path"] = "docs",
                    ["username"] = "ftpuser", ["password"] = "ftppass", ["port"] = portInAddress ? "0" : port.ToString()
                };
                using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "notes.txt", storage));

                await CheckOutChangeCheckIn(service.Connect(SOAP, Basic), profile, () => File.ReadAllText(Path.Combine(ftpRoot, "docs", "notes.txt")));
            }
            finally
            {
                // The FTP server is killed in finally so that it does not outlive a failed test.
                // The service, declared inside try, is already disposed by then.
                ftp.Kill();
            }
        }

        [AvaloniaTheory]
        [InlineData(REST)]
        [InlineData(SOAP)]
        public async Task UnknownItemEndsInErrorWithServiceMessage(IWebServiceSettings.WebServiceProtocol protocol)
        {
            var profile = new TestProfile();
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "notes.txt"));
            var vm = service.Connect(protocol, Basic);

            // The service's Run throws "Item … not found." for an unknown guid. REST returns that
            // text as errorMessage, and SOAP returns it as an error reply because the call is
            // RequestCheckOut. The exact match below shows that the service's text reaches
            // row.Information unchanged.
            vm.HandleArgs(["quarevel:?action=checkout&guid=no-such-item"]);

            var row = await TestProfile.Row(vm, "no-such-item", "Error", "CheckedOut");
            Assert.Equal("Error", row.Status);
            Assert.Equal("Item no-such-item not found.", row.Information);
        }

        [AvaloniaTheory]
        [InlineData("/missing", "Unknown error")]
        [InlineData(null, "Connection refused")]
        public async Task SoapServiceFailureEndsInError(string path, string information)
        {
            var profile = new TestProfile();
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "notes.txt"));
            var vm = service.Connect(SOAP, Basic);
            // With "/missing", the service answers with a 404 because it maps only /rest, /soap
            // and /token. With null, the URL points at a port FreePort found free and released, so
            // the connection is refused. Contains allows extra text around the message.
            vm.Settings.WebServiceURL = path == null ? $"http://127.0.0.1:{ConnectorStandIn.FreePort()}/soap" : service.Url + path;

            vm.HandleArgs([$"quarevel:?action=checkout&guid={Guid}"]);

            var row = await TestProfile.Row(vm, Guid, "Error", "CheckedOut");
            Assert.Equal("Error", row.Status);
            Assert.Contains(information, row.Information);
        }

        [AvaloniaTheory]
        [InlineData(REST, Basic)]
        [InlineData(SOAP, Basic)]
        [InlineData(SOAP, Oauth)]
        public async Task WrongPasswordEndsInError(IWebServiceSettings.WebServiceProtocol protocol, IAuthenticationSettings.AuthorizationType auth)
        {
            var profile = new TestProfile();
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "notes.txt"));
            File.WriteAllText(Path.Combine(service.Storage, "notes.txt"), "first version");
            // "wrong" replaces the password for Basic or the client secret for OAuth. SignedIn or
            // /token then refuses: REST gives 401, SOAP gives a fault, and /token gives 401.
            var vm = service.Connect(protocol, auth, "wrong");

            vm.HandleArgs([$"quarevel:?action=checkout&guid={Guid}"]);

            var row = await TestProfile.Row(vm, Guid, "Error", "CheckedOut");
            Assert.Equal("Error", row.Status);
            // A failed check-out must leave no local copy behind.
            Assert.False(File.Exists(Path.Combine(profile.CheckOutFolder, "notes.txt")));
        }

        [AvaloniaFact]
        public async Task CheckInOfItemNotCheckedOutEndsInError()
        {
            var profile = new TestProfile();
            // This saved list is written before Connect creates the MainViewModel, so vm.Items
            // holds just this one row, which points at a local file. The service has no record of
            // the item being checked out.
            File.WriteAllText(Path.Combine(profile.QuarevelFolder, "QuarevelContents.json"),
                $$"""[{"Name":"Notes","Guid":"{{Guid}}","Status":3,"LocalFile":"{{Path.Combine(profile.CheckOutFolder, "notes.txt")}}"}]""");
            File.WriteAllText(Path.Combine(profile.CheckOutFolder, "notes.txt"), "local version");
            using var service = new ConnectorStandIn(profile, ConnectorStandIn.Item(Guid, "notes.txt"));
            File.WriteAllText(Path.Combine(service.Storage, "notes.txt"), "first version");
            var vm = service.Connect(REST, Basic);

            ((ICommand)vm.ContextMenuCheckInCommand).Execute(new List<QuarevelItem> { vm.Items.Single() });

            // RequestCheckIn throws because checkedOutBy is empty for this guid. The user named in
            // the message is the QuarevelUserName that Connect sets.
            var row = await TestProfile.Row(vm, Guid, "Error");
            Assert.Equal($"Item {Guid} is not checked out by bob.", row.Information);
            // Storage still holds "first version", so the local file was never uploaded after the
            // refusal.
            Assert.Equal("first version", File.ReadAllText(Path.Combine(service.Storage, "notes.txt")));
        }
    }
}
