/*
 * Checks that a plain start reads the saved item list from the profile folder and shows each
 * item's name, status and update time in the main window, together with the Files and Settings
 * tabs.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace QuariTro.Tests
{
    public class StartTests
    {
        [AvaloniaFact]
        public void MainWindowShowsSavedItemsAndBothTabs()
        {
            var profile = new TestProfile();
            // Only the first item has an Updated value, so the date assertion can only be met by
            // that row.
            File.WriteAllText(Path.Combine(profile.QuarevelFolder, "QuarevelContents.json"),
                """[{"Name":"Leaflet","Guid":"g1","Status":1,"Updated":"2026-01-02T10:00:00"},{"Name":"Poster","Guid":"g2","Status":3}]""");

            var desktop = TestProfile.StartApp();

            var texts = desktop.MainWindow.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("Leaflet", texts);
            // Status 1 must show as CheckedOut and status 3 as CheckedIn.
            Assert.Contains("CheckedOut", texts);
            // The expected text is built with ToShortDateString, so the check follows the current
            // culture's date format.
            Assert.Contains(new DateTime(2026, 1, 2).ToShortDateString(), texts);
            Assert.Contains("Poster", texts);
            Assert.Contains("CheckedIn", texts);
            var tabs = desktop.MainWindow.GetVisualDescendants().OfType<TabItem>().Select(t => t.Header).ToList();
            // Assert.Equal compares sequences, so the tab order matters as well as the headers.
            Assert.Equal(new object[] { "Files", "Settings" }, tabs);
            desktop.MainWindow.Close();
        }
    }
}
