/*
 * Starts the built ConnectorService stub as a child dotnet process for one test. It writes that
 * test's items.json into the profile, with the storage placeholder filled in, and hands out
 * MainViewModels set to reach it with matching credentials. The constructor returns only once the
 * port accepts connections, and Dispose kills the whole process tree. FreePort and WaitForPort
 * also serve tests that start other servers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using AvaloniaCrossPlatform.ViewModels;
using QuariTro;

namespace QuariTro.Tests
{
    /// <summary>
    /// Runs stubs/ConnectorService on a free loopback port with the test's items, storage and
    /// image folder.
    /// </summary>
    public sealed class ConnectorStandIn : IDisposable
    {
        /// <summary>
        /// These values go both onto the service's command line and, through Connect, into the view
        /// model's settings, so both sides agree unless Connect is handed another password.
        /// </summary>
        public const string User = "svc", Password = "secret", ClientId = "client", ClientSecret = "client-secret";

        private readonly Process process;
        private readonly TestProfile profile;

        public string Url { get; }
        public string Storage { get; }
        public string Images { get; }

        public ConnectorStandIn(TestProfile profile, params JsonObject[] items)
        {
            this.profile = profile;
            Storage = Directory.CreateDirectory(Path.Combine(profile.Root, "storage")).FullName;
            Images = Path.Combine(profile.Root, "images");
            string itemsFile = Path.Combine(profile.Root, "items.json");
            // Replace works on the serialized text, so every "STORAGE" is swapped for the absolute
            // storage folder, including inside a caller's own storage object. The service combines
            // a unc path with the items file's folder, and combining with an absolute path keeps
            // the absolute path.
            File.WriteAllText(itemsFile, new JsonArray(items.Select(i => (JsonNode)JsonNode.Parse(i.ToJsonString().Replace("STORAGE", Storage))).ToArray()).ToJsonString());

            int port = FreePort();
            Url = $"http://127.0.0.1:{port}";
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = profile.Root };
            // This runs the already built ConnectorService.dll from the stubs folder, under the
            // same configuration name as the test assembly and for net10.0. That build must exist
            // before the tests run.
            foreach (var arg in new[] { Path.Combine(RepositoryRoot, "stubs", "ConnectorService", "bin", Configuration, "net10.0", "ConnectorService.dll"),
                "--urls", Url, "--items", itemsFile, "--images", Images, "--user", User, "--password", Password,
                "--client-id", ClientId, "--client-secret", ClientSecret })
                start.ArgumentList.Add(arg);
            // Logging is limited to warnings and above for the child process.
            start.Environment["Logging__LogLevel__Default"] = "Warning";
            process = Process.Start(start);
            // Blocking here means the first request cannot reach a port that nobody is listening
            // on yet.
            WaitForPort(port);
        }

        public static string RepositoryRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "QuariTro.slnx")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// AppContext.BaseDirectory is the output folder, such as …/bin/Release/net10.0/, so its
        /// parent's name gives "Release".
        /// </summary>
        private static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        /// <summary>
        /// An item in the shape the service's items file takes; "STORAGE" in it stands for the
        /// test's storage folder.
        /// </summary>
        public static JsonObject Item(string guid, string filename, JsonObject storage = null, params (string name, string pattern, bool thumbnail)[] pages)
        {
            // Pages become objects with name, pattern and thumbnail, in the order given. dpi and
            // crop are 0. Without a storage argument, the item uses a unc share at the "STORAGE"
            // placeholder, which the constructor fills in.
            return new JsonObject
            {
                ["guid"] = guid, ["name"] = "Item " + filename, ["filename"] = filename, ["template"] = "",
                ["pages"] = new JsonArray(pages.Select(p => (JsonNode)new JsonObject { ["name"] = p.name, ["pattern"] = p.pattern, ["thumbnail"] = p.thumbnail }).ToArray()),
                ["dpi"] = 0, ["crop"] = 0,
                ["storage"] = storage ?? new JsonObject { ["type"] = "unc", ["path"] = "STORAGE" }
            };
        }

        /// <summary>
        /// A MainViewModel in the test's profile, set to reach this service.
        /// </summary>
        public MainViewModel Connect(IWebServiceSettings.WebServiceProtocol protocol, IAuthenticationSettings.AuthorizationType auth, string password = null)
        {
            // For OAuth, the user name and password settings carry the client id and client
            // secret. The password argument overrides whichever of the two applies.
            var vm = new MainViewModel();
            bool oauth = auth == IAuthenticationSettings.AuthorizationType.Oauth;
            vm.Settings.CheckOutFolder = profile.CheckOutFolder;
            vm.Settings.QuarevelUserName = "bob";
            vm.Settings.WebServiceURL = Url + (protocol == IWebServiceSettings.WebServiceProtocol.SOAP ? "/soap" : "/rest");
            vm.Settings.WebServiceTokenURL = Url + "/token";
            vm.Settings.WebServiceUserName = oauth ? ClientId : User;
            vm.Settings.WebServicePassword = password ?? (oauth ? ClientSecret : Password);
            vm.Settings.WebServiceProtocol = protocol;
            vm.Settings.AuthorizationType = auth;
            return vm;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped so that the caller can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            // Up to 300 attempts, 100 ms apart, give about 30 seconds before the TimeoutException.
            // A refused connection throws SocketException and leads to the next try.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException($"Nothing listens on port {port}.");
        }

        public void Dispose()
        {
            // Passing true kills the dotnet host together with any processes it started.
            process.Kill(true);
            process.Dispose();
        }
    }
}
