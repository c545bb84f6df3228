/*
 * Sets up the Avalonia application and routes start arguments and opened URLs into one shared view
 * model. It logs unhandled and unobserved-task exceptions, then attaches the view model to a
 * desktop window or a single view, depending on the lifetime. On desktop it also registers a file
 * service tied to that window. Arguments and URLs wait in a queue until InitMainViewModel marks
 * the view model ready; after that, each new URL is handled at once. On desktop shutdown, settings
 * are saved before the handler returns.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using AvaloniaCrossPlatform.Services;
using AvaloniaCrossPlatform.ViewModels;
using AvaloniaCrossPlatform.Views;
using Microsoft.Extensions.DependencyInjection;
using QuariTro;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AvaloniaCrossPlatform
{
    public class App : Application
    {
        /// <summary>
        /// The same instance backs the window or view and receives the arguments, so their effects
        /// appear in the displayed UI.
        /// </summary>
        private readonly MainViewModel mainViewModel = new MainViewModel();
        private bool mainViewModelReady = false;
        /// <summary>
        /// Holds arguments until the view model is ready, and is emptied after each processing
        /// pass.
        /// </summary>
        private readonly List<string> pendingArgs = new List<string>();

        /// <summary>
        /// Gives null if the running application is not an App.
        /// </summary>
        public static new App Current => Application.Current as App;
        /// <summary>
        /// Only assigned in the desktop branch, so it stays null on single-view platforms.
        /// </summary>
        public IServiceProvider Services { get; private set; }

        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            QuarevelLogger.LogInfo("App framework initialization completed");
            // Handle any unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
            {
                QuarevelLogger.LogError($"Unhandled exception: {e.ExceptionObject}");
            };
            TaskScheduler.UnobservedTaskException += delegate (object s, UnobservedTaskExceptionEventArgs e)
            {
                QuarevelLogger.LogError($"Unobserved task exception: {e.Exception}");
            };

            // Subscribed before readiness, so a URL that arrives early is queued rather than lost.
            UrlsOpened += App_UrlsOpened;

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.ShutdownRequested += This_ShutdownRequested;

                if (desktop.Args.Length != 0)
                {
                    foreach (string arg in desktop.Args)
                    {
                        QuarevelLogger.LogInfo("App started with argument: " + arg);
                        pendingArgs.Add(arg);
                    }
                }

                desktop.MainWindow = new MainWindow
                {
                    DataContext = mainViewModel
                };

                ServiceCollection services = new ServiceCollection();
                // The factory reads MainWindow when the service is first resolved, so the window
                // must already be assigned above.
                services.AddSingleton<IFilesService>(x => new FilesService(desktop.MainWindow));

                this.Services = services.BuildServiceProvider();

                QuarevelLogger.LogInfo("Main window initialized and services configured");
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
            {
                singleView.MainView = new MainView
                {
                    DataContext = mainViewModel
                };

                QuarevelLogger.LogInfo("Single view platform initialized");
            }

            // Queued start arguments are handled once the window is set up.
            InitMainViewModel();

            base.OnFrameworkInitializationCompleted();
        }

        private void InitMainViewModel()
        {
            mainViewModelReady = true;
            QuarevelLogger.LogInfo("MainViewModel settings and items loaded");
            ProcessPendingArgsIfReady();
        }

        private void ProcessPendingArgsIfReady()
        {
            // Before readiness, arguments only accumulate here.
            if (!mainViewModelReady || pendingArgs.Count == 0)
                return;
            
            foreach (var arg in pendingArgs)
            {
                // Each argument is tried on its own, so one failure is logged without stopping the
                // rest.
                try
                {
                    QuarevelLogger.LogInfo("Processing pending argument: " + arg);
                    mainViewModel.HandleArgs(new[] { arg });
                }
                catch (Exception ex)
                {
                    QuarevelLogger.LogError($"Exception while processing pending argument: {ex}");
                }
            }
            // For example, two start arguments are both handled and then cleared, so a later URL
            // is processed alone.
            pendingArgs.Clear();
        }

        protected virtual void This_ShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
        {
            QuarevelLogger.LogInfo("Shutdown requested; saving items and settings");

            // Waits for the save, off the UI thread, so the process cannot end before it is written.
            Task.Run(mainViewModel.SaveSettings).GetAwaiter().GetResult();
        }

        private void App_UrlsOpened(object? sender, UrlOpenedEventArgs e)
        {
            // Only the first URL of the event is queued.
            QuarevelLogger.LogInfo("Opened from URL: " + e.Urls[0]);
            pendingArgs.Add(e.Urls[0]);
            ProcessPendingArgsIfReady();
        }
    }
}
