using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using AvaloniaCrossPlatform;
using AvaloniaCrossPlatform.Models;
using AvaloniaCrossPlatform.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(QuariTro.Tests.TestAppBuilder))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuariTro.Tests
{
    public class TestAppBuilder
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseReactiveUI().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// A fresh ApplicationData for one test: XDG_CONFIG_HOME points at a new temporary folder, and a
    /// fake xdg-open first on PATH records what the program hands to the desktop's opener.
    /// </summary>
    public class TestProfile
    {
        private static readonly string originalPath = Environment.GetEnvironmentVariable("PATH");

        public string Root { get; } = Directory.CreateTempSubdirectory("quarevel-test-").FullName;
        public string QuarevelFolder => Path.Combine(Root, "Quarevel");
        public string CheckOutFolder => Path.Combine(Root, "checkout");
        public string Opened => Path.Combine(Root, "opened.txt");

        public TestProfile()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Directory.CreateDirectory(QuarevelFolder);
            Directory.CreateDirectory(CheckOutFolder);
            string bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{Opened}'\n");
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + originalPath);
        }

        /// <summary>
        /// Starts the program's own App as Program.Main does: a classic desktop lifetime with the
        /// arguments, then the framework's start, then the main window shown. Dialogs go to the
        /// current application's lifetime, which the test session set up without one; its field
        /// is set too.
        /// </summary>
        public static ClassicDesktopStyleApplicationLifetime StartApp(params string[] args)
        {
            var app = new App();
            var desktop = new ClassicDesktopStyleApplicationLifetime { Args = args };
            app.ApplicationLifetime = desktop;
            typeof(Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Application.Current, desktop);
            app.Initialize();
            app.OnFrameworkInitializationCompleted();
            desktop.MainWindow.Show();
            Dispatcher.UIThread.RunJobs();
            return desktop;
        }

        /// <summary>
        /// Waits for a dialog over the main window that shows the text, and clicks its button.
        /// </summary>
        public static async Task Answer(ClassicDesktopStyleApplicationLifetime desktop, string text, string button)
        {
            for (int i = 0; i < 200; i++)
            {
                var dialog = desktop.MainWindow.OwnedWindows.FirstOrDefault(w => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text.Contains(text)));
                if (dialog != null)
                {
                    dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string)b.Content == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    return;
                }
                await Task.Delay(50);
            }
            throw new Xunit.Sdk.XunitException($"No dialog showed {text}.");
        }

        /// <summary>
        /// Waits, letting the UI thread run, until the item's row shows one of the statuses.
        /// </summary>
        public static async Task<QuarevelItem> Row(MainViewModel vm, string guid, params string[] statuses)
        {
            for (int i = 0; i < 600; i++)
            {
                var row = vm.Items.FirstOrDefault(r => r.Guid == guid);
                if (row != null && statuses.Contains(row.Status))
                    return row;
                await Task.Delay(50);
            }
            throw new Xunit.Sdk.XunitException($"{guid} did not reach {string.Join("/", statuses)}: {vm.Items.FirstOrDefault(r => r.Guid == guid)}");
        }
    }
}
