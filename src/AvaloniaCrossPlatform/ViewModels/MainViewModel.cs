/*
 * Drives the main window. It loads settings from a JSON file in a per-user application data
 * folder, hands them to a QuarevelContentMgt and mirrors that manager's contents as QuarevelItem
 * rows in Items. The manager's status, added and updated events are posted to the UI thread before
 * they touch Items. A FileSystemWatcher on args.txt in the same folder passes links to the running
 * app: a rename involving that file sends its lines to HandleArgs, which applies a config link
 * after confirmation or starts a check-out. Context menu commands act on the selected rows, and
 * each service call first pushes the current settings to the manager.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaCrossPlatform.Helpers;
using AvaloniaCrossPlatform.Models;
using AvaloniaCrossPlatform.Services;
using Microsoft.Extensions.DependencyInjection;
using QuariTro;
using ReactiveUI;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive;
using System.IO;
using System.Text.Json;
using System.Web;

namespace AvaloniaCrossPlatform.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        #region Private fields

        /// <summary>
        /// Field initializers run before the constructor body, so settingsFileName and argsFile can
        /// be built from this path there.
        /// </summary>
        private readonly string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), QuarevelFolderName);

        #endregion

        #region Public fields

        /// <summary>
        /// One row per content of the manager, matched to it by Guid.
        /// </summary>
        public ObservableCollection<QuarevelItem> Items { get; set; } = new ObservableCollection<QuarevelItem>();

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #endregion

        #region Constructor

        public MainViewModel()
        {
            settingsFileName = Path.Combine(appFolder, "Settings.json");
            argsFile = Path.Combine(appFolder, "args.txt");
            // Creates the folder when missing and does nothing when it exists; the settings file,
            // args.txt and the watcher all need it.
            Directory.CreateDirectory(appFolder);
            LoadSettings();
            contentMgt = new();
            // Gives the manager the loaded settings, or the defaults of a new Settings object when
            // no file exists.
            contentMgt.UpdateSettingsFrom(GetSettings());
            contentMgt.StatusUpdate += ContentMgt_StatusUpdate;
            contentMgt.ContentAdded += OnContentAdded;
            contentMgt.ContentUpdated += OnContentUpdated;
            contentMgt.LoadState();
            // Seeds Items from the state restored by LoadState, copying each content's fields as
            // text with the date in short form.
            foreach (var item in contentMgt.QuarevelContents) 
            {
                Items.Add(new() 
                {
                    Guid = item.Guid,
                    Name = item.Name,
                    File = item.LocalFile,
                    DateTime = item.Updated.ToShortDateString(),
                    Status = item.Status.ToString(),
                    Information = item.Information
                });
            }
            // Only Renamed is subscribed below, so a rename involving args.txt is what triggers
            // reading it.
            watcher = new FileSystemWatcher(appFolder)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
                Filter = "args.txt",
                EnableRaisingEvents = true
            };
            watcher.Renamed += OnRenamed;
            // Each context command receives the grid's selected items as an IList.
            ContextMenuOpenCommand = ReactiveCommand.Create<IList>(ContextMenuOpenAction);
            ContextMenuOpenLocationCommand = ReactiveCommand.Create<IList>(ContextMenuOpenLocationAction);
            ContextMenuCheckInCommand = ReactiveCommand.Create<IList>(ContextMenuCheckInAction);
            ContextMenuCheckOutCommand = ReactiveCommand.Create<IList>(ContextMenuCheckOutAction);
            ContextMenuDeleteCommand = ReactiveCommand.Create<IList>(ContextMenuDeleteAction);
            BrowseButtonCommand = ReactiveCommand.Create(BrowseButtonAction);
            // CreateFromTask lets the command await the file write.
            SaveSettingsCommand = ReactiveCommand.CreateFromTask(SaveSettings);
        }

        #endregion

        #region Commands

        public ReactiveCommand<IList, Unit> ContextMenuOpenCommand { get; }
        public ReactiveCommand<IList, Unit> ContextMenuOpenLocationCommand { get; }
        public ReactiveCommand<IList, Unit> ContextMenuCheckInCommand { get; }
        public ReactiveCommand<IList, Unit> ContextMenuCheckOutCommand { get; }
        public ReactiveCommand<IList, Unit> ContextMenuDeleteCommand { get; }
        public ReactiveCommand<Unit, Unit> BrowseButtonCommand { get; }
        /// <summary>
        /// Command to save settings to json file.
        /// </summary>
        public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }


        #endregion

        #region Handlers

        private void ContentMgt_StatusUpdate(string guid, string status, string info)
        {
            // Items is only read on the UI thread, where rows are added and removed.
            Dispatcher.UIThread.Post(() =>
            {
                // Rows are matched by Guid, and an update for a Guid with no row is dropped.
                var item = Items.FirstOrDefault(i => i.Guid == guid);
                if (item != null)
                {
                    item.Status = status;
                    item.Information = info;
                }
            });
        }

        /// <summary>
        /// No Guid check is made, so each event adds a new row.
        /// </summary>
        private void OnContentAdded(QuarevelContent content)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Items.Add(new()
                {
                    Guid = content.Guid,
                    Name = content.Name,
                    File = content.LocalFile,
                    DateTime = content.Updated.ToShortDateString(),
                    Status = content.Status.ToString(),
                    Information = content.Information
                });
            });

        }

        /// <summary>
        /// Refreshes the fields that can change; Guid and DateTime keep their old values.
        /// </summary>
        private void OnContentUpdated(QuarevelContent content)
        {
            Dispatcher.UIThread.Post(() =>
            {
                var item = Items.FirstOrDefault(i => i.Guid == content.Guid);
                if (item != null)
                {
                    item.Status = content.Status.ToString();
                    item.Information = content.Information;
                    item.File = content.LocalFile;
                    item.Name = content.Name;
                }
            });
        }

        /// <summary>
        /// Raised on a watcher thread; the file is read whole and each line is treated as one
        /// argument.
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            if (File.Exists(argsFile))
            {
                string[] args = File.ReadAllLines(argsFile);
                HandleArgs(args);
            }
        }

        /// <summary>
        /// Only the first argument containing "quarevel:" is used. Its query starts at the first
        /// '?', ParseQueryString decodes the pairs, and the action is lowered before matching. For
        /// example, quarevel:open?action=CheckOut&amp;guid=abc gives action "checkout" and guid
        /// "abc", so CheckOut runs. An argument with no '?', no action or an unknown action does
        /// nothing.
        /// </summary>
        public void HandleArgs(string[] args)
        {
            if (args == null || args.Length == 0) return;

            string quarevelUrl = args.FirstOrDefault(a => a.Contains("quarevel:"));
            if (quarevelUrl != null)
            {
                int queryStart = quarevelUrl.IndexOf("?");
                if (queryStart < 0) return;
                var queryString = HttpUtility.ParseQueryString(quarevelUrl.Substring(queryStart));
                string action = queryString["action"]?.ToLower();
                switch (action)
                {
                    case "config":
                        LoadConfigString(queryString);
                        break;
                    case "checkout":
                        CheckOut(queryString);
                        break;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Leaves the default Settings in place when the file is missing; assigning through the
        /// property raises PropertyChanged so bindings pick up the loaded object.
        /// </summary>
        private void LoadSettings()
        {
            if (File.Exists(settingsFileName))
            {
                string json = File.ReadAllText(settingsFileName);
                Settings = JsonSerializer.Deserialize<Settings>(json);
                QuarevelLogger.LogInfo($"Settings loaded ({settingsFileName})");
            }
        }

        /// <summary>
        /// Replaces the file with the whole Settings object as indented JSON, then rebuilds the
        /// manager's settings so later calls use the saved values.
        /// </summary>
        public async Task SaveSettings()
        {
            string settings = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(settingsFileName, settings);
            contentMgt.UpdateSettingsFrom(GetSettings());
            QuarevelLogger.LogInfo($"Settings saved ({settingsFileName})");
        }

        private void BrowseButtonAction()
        {
            // Returns without showing a dialog when no IFilesService is registered.
            var files = App.Current?.Services?.GetService<IFilesService>();
            if (files == null) return;
            // The folder is set on the UI thread, which the Browse button's command runs on.
            files.SelectFolderAsync().ContinueWith(t =>
            {
                // A cancelled picker gives a null result and leaves the folder unchanged;
                // TryGetLocalPath gives null for a folder with no local path.
                if (t.IsCompletedSuccessfully && t.Result != null)
                {
                    Settings.CheckOutFolder = t.Result.TryGetLocalPath();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Does nothing without a guid; otherwise it refreshes the manager's settings first, so the
        /// check-out uses the current ones.
        /// </summary>
        private void CheckOut(NameValueCollection queryString)
        {
            QuarevelLogger.LogInfo($"Checkout started {queryString}");
            string guid = queryString["guid"];
            if (string.IsNullOrEmpty(guid)) return;
            contentMgt.UpdateSettingsFrom(GetSettings());
            contentMgt.CheckOut(guid);
        }

        /// <summary>
        /// Declared async void, so HandleArgs does not wait for it; the dialog goes through the UI
        /// thread because this can start on the watcher thread.
        /// </summary>
        private async void LoadConfigString(NameValueCollection queryString)
        {
            // A link can come from any page or mail, so the user confirms before it is applied.
            // Values the link leaves out keep their current settings.
            string answer = await Dispatcher.UIThread.InvokeAsync(() =>
                MessageDialogHelper.ShowMessage($"Load this configuration?\n{queryString["url"] ?? Settings.WebServiceURL}", ["OK", "Cancel"]));
            // Cancel, or closing the dialog, gives a non-OK answer and nothing changes.
            if (answer != "OK") return;
            Settings.WebServiceUserName = queryString["username"] ?? Settings.WebServiceUserName;
            Settings.WebServicePassword = queryString["password"] ?? Settings.WebServicePassword;
            Settings.WebServiceURL = queryString["url"] ?? Settings.WebServiceURL;
            Settings.WebServiceTokenURL = queryString["tokenurl"] ?? Settings.WebServiceTokenURL;

            string protocol = queryString["protocol"];
            string authtype = queryString["authtype"];

            // Matching ignores case, so protocol=REST gives REST; an unknown name keeps the
            // current value, and the auth type below works the same way.
            if (!string.IsNullOrEmpty(protocol))
            {
                Settings.WebServiceProtocol = protocol.ToLower() switch
                {
                    "soap" => IWebServiceSettings.WebServiceProtocol.SOAP,
                    "rest" => IWebServiceSettings.WebServiceProtocol.REST,
                    _ => Settings.WebServiceProtocol
                };
            }

            if (!string.IsNullOrEmpty(authtype))
            {
                Settings.AuthorizationType = authtype.ToLower() switch
                {
                    "basic" => IAuthenticationSettings.AuthorizationType.Basic,
                    "ntlm" => IAuthenticationSettings.AuthorizationType.NTLM,
                    "oauth" => IAuthenticationSettings.AuthorizationType.Oauth,
                    _ => Settings.AuthorizationType
                };
            }
            // Saving also pushes the new settings to the manager.
            await SaveSettings();

            // Posted and not awaited, so the log line below is written without waiting for the
            // user.
            Dispatcher.UIThread.Post(async () =>
            {
                await MessageDialogHelper.ShowMessage("Configuration has been loaded.", ["OK"]);
            });
            QuarevelLogger.LogInfo("Config String Loaded.");
        }

        /// <summary>
        /// Builds a fresh AppSettings from the current Settings on each call; WebServiceSettings is
        /// null when the protocol matches no case in SettingsFactory.
        /// </summary>
        private AppSettings GetSettings()
        {
            return new AppSettings()
            {
                CheckOutFolder = Settings.CheckOutFolder,
                WebServiceSettings = SettingsFactory.GetWebServiceSettings(Settings)
            };
        }

        private Settings _settings = new();
        private const string QuarevelFolderName = "Quarevel";
        private readonly string settingsFileName;
        private readonly string argsFile;
        private QuarevelContentMgt contentMgt;
        private FileSystemWatcher watcher;

        /// <summary>
        /// Replacing the whole object raises PropertyChanged here, while changes to its fields are
        /// raised by Settings itself.
        /// </summary>
        public Settings Settings
        {
            get => _settings; set
            {
                _settings = value;
                OnPropertyChanged();
            }
        }

        #region Handlers

        /// <summary>
        /// Opens each selected row's file with the shell's default handler; rows whose file no
        /// longer exists are skipped.
        /// </summary>
        private void ContextMenuOpenAction(IList parameter)
        {
            foreach (QuarevelItem item in parameter.OfType<QuarevelItem>())
            {
                if (File.Exists(item.File))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = item.File,
                        UseShellExecute = true
                    });
                }
            }
        }

        /// <summary>
        /// Opens the folder that holds each selected file, skipping rows whose file is gone.
        /// </summary>
        private void ContextMenuOpenLocationAction(IList parameter)
        {
            foreach (QuarevelItem item in parameter.OfType<QuarevelItem>())
            {
                if (File.Exists(item.File))
                {
                    string dir = Path.GetDirectoryName(item.File);
                    if (dir != null) 
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = dir,
                            UseShellExecute = true
                        });
                }
            }
        }

        /// <summary>
        /// Settings are pushed again before each item, so every check-in uses the current ones.
        /// </summary>
        private void ContextMenuCheckInAction(IList parameter)
        {
            foreach (QuarevelItem item in parameter.OfType<QuarevelItem>())
            {
                contentMgt.UpdateSettingsFrom(GetSettings());
                contentMgt.CheckIn(item.Guid);
            }
        }

        private void ContextMenuCheckOutAction(IList parameter)
        {
            foreach (QuarevelItem item in parameter.OfType<QuarevelItem>())
            {
                contentMgt.UpdateSettingsFrom(GetSettings());
                contentMgt.CheckOut(item.Guid);
            }
        }

        private void ContextMenuDeleteAction(IList parameter)
        {
            // A copy: removing from Items also removes from the grid's SelectedItems.
            foreach (QuarevelItem item in parameter.OfType<QuarevelItem>().ToList())
            {
                // Rows with no matching content in the manager are still removed from the list.
                var content = contentMgt.Get(item.Guid);
                if (content != null)
                    contentMgt.Remove(content);
                Items.Remove(item);
            }
        }

        /// <summary>
        /// Callers pass no name; CallerMemberName fills in the calling property's name.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #endregion
    }
}
