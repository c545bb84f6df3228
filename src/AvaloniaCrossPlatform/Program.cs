using Avalonia;
using Avalonia.ReactiveUI;
using System;
using System.IO;
using System.Threading;

namespace AvaloniaCrossPlatform
{
    internal sealed class Program
    {
        private const string MutexName = "Quarevel.ImageConnector";

        /// <summary>
        /// One instance runs at a time. A later start hands its arguments to the running one by
        /// renaming a temporary file to args.txt in ApplicationData/Quarevel, which MainViewModel
        /// watches, and exits.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            using var mutex = new Mutex(true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarevel");
                Directory.CreateDirectory(folder);
                string tempFile = Path.Combine(folder, Path.GetRandomFileName());
                File.WriteAllLines(tempFile, args);
                File.Move(tempFile, Path.Combine(folder, "args.txt"), true);
                return;
            }

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .UseReactiveUI();
    }
}
