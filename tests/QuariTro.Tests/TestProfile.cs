using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using AvaloniaCrossPlatform;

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
    /// A fresh ApplicationData for one test: XDG_CONFIG_HOME points at a new temporary folder.
    /// </summary>
    public class TestProfile
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("quarevel-test-").FullName;
        public string QuarevelFolder => Path.Combine(Root, "Quarevel");

        public TestProfile()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Directory.CreateDirectory(QuarevelFolder);
        }
    }
}
