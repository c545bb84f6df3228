using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaCrossPlatform;
using Xunit;

namespace QuariTro.Tests
{
    public class StartTests
    {
        [AvaloniaFact]
        public void MainWindowShowsSavedItemsAndBothTabs()
        {
            var profile = new TestProfile();
            File.WriteAllText(Path.Combine(profile.QuarevelFolder, "QuarevelContents.json"),
                """[{"Name":"Leaflet","Guid":"g1","Status":1},{"Name":"Poster","Guid":"g2","Status":3}]""");

            var app = new App();
            var desktop = new ClassicDesktopStyleApplicationLifetime { Args = [] };
            app.ApplicationLifetime = desktop;
            app.Initialize();
            app.OnFrameworkInitializationCompleted();
            desktop.MainWindow.Show();
            Dispatcher.UIThread.RunJobs();

            var texts = desktop.MainWindow.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("Leaflet", texts);
            Assert.Contains("CheckedOut", texts);
            Assert.Contains("Poster", texts);
            Assert.Contains("CheckedIn", texts);
            var tabs = desktop.MainWindow.GetVisualDescendants().OfType<TabItem>().Select(t => t.Header).ToList();
            Assert.Equal(new object[] { "Files", "Settings" }, tabs);
            desktop.MainWindow.Close();
        }
    }
}
