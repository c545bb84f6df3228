/*
 * Keeps a list of content items, stores it as indented JSON in the roaming application data file,
 * loads it at construction and rewrites it after every add, update or removal. CheckOut and
 * CheckIn each run a chain of steps: a web service request, a storage transfer (plus an image
 * upload for check-in), then a confirmation. Once the status turns Error, the remaining steps are
 * skipped. StatusUpdate reports progress, and WorkStarted and WorkStopped bracket each operation;
 * these two events also set WorkInProgress through handlers the constructor attaches. The web
 * service helper is built from Settings on first use and is dropped whenever Settings is replaced.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;

namespace QuariTro
{
    public class QuarevelContentMgt
    {
        /// <summary>
        /// The state file sits in a "Quarevel" folder under the user's roaming application data.
        /// </summary>
        private readonly string contentFileName =
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Quarevel",
                "QuarevelContents.json");

        /// <summary>
        /// True between a WorkStarted and the following WorkStopped; only the two handlers attached
        /// in the constructor write it.
        /// </summary>
        private bool WorkInProgress;

        private AppSettings settings;

        /// <summary>
        /// Created on the first web call by whichever private helper runs first, then reused until
        /// the Settings setter clears it.
        /// </summary>
        private WebServiceHelper webServiceHelper;

        /// <summary>
        /// Events for external listeners (e.g. UI).
        /// </summary>
        public event Action<QuarevelContent> ContentAdded;

        public event Action<QuarevelContent> ContentUpdated;
        public event Action<QuarevelContent> ContentRemoved;
        public event EventHandler WorkStarted;
        public event EventHandler WorkStopped;

        /// <summary>
        /// The arguments are the item guid, the step text, and a result text. The result text is
        /// empty while a step runs, "OK" on success, or the failure information.
        /// </summary>
        public event Action<string, string, string> StatusUpdate;

        public AppSettings Settings
        {
            get => settings;
            set
            {
                settings = value;
                // Reset webServiceHelper so that the next call will create one using the new settings.
                webServiceHelper = null;
                QuarevelLogger.LogInfo("Content manager settings updated.");
            }
        }

        /// <summary>
        /// LoadState replaces this list with a new instance, so a reference taken before a load no
        /// longer reflects the stored items.
        /// </summary>
        public List<QuarevelContent> QuarevelContents { get; private set; }

        /// <summary>
        /// The empty list stays in place when there is no state file or loading fails, so
        /// QuarevelContents is not null after construction.
        /// </summary>
        public QuarevelContentMgt()
        {
            QuarevelContents = new List<QuarevelContent>();
            // These handlers are subscribed before any outside listener can be, so they run first
            // when the events are raised.
            WorkStarted += (s, e) => { WorkInProgress = true; };
            WorkStopped += (s, e) => { WorkInProgress = false; };
            // Loading raises no ContentAdded events, so listeners attached later see the loaded
            // items only through QuarevelContents.
            LoadState();
        }

        public QuarevelContent Get(string guid)
        {
            // Returns null when no item has this guid, and the first match if a loaded file holds
            // duplicates.
            return QuarevelContents.FirstOrDefault(c => c.Guid == guid);
        }

        public void AddOrUpdate(QuarevelContent content)
        {
            // Matches by Guid, not by reference, and a match is swapped for the new instance as a
            // whole rather than merged field by field.
            var existing = QuarevelContents.FindIndex(c => c.Guid == content.Guid);
            if (existing >= 0)
            {
                QuarevelContents[existing] = content;
                QuarevelLogger.LogInfo($"Content updated: {content.Guid}");
                ContentUpdated?.Invoke(content);
            }
            else
            {
                QuarevelContents.Add(content);
                QuarevelLogger.LogInfo($"Content added: {content.Guid}");
                ContentAdded?.Invoke(content);
            }

            // Listeners are notified before the save, so a handler that reads the file sees the
            // previous contents.
            SaveState();
        }

        public void Remove(QuarevelContent content)
        {
            // Removal uses the list's equality rather than the Guid. When nothing matches, the
            // list is unchanged, but the log entry, the event and the save still happen.
            QuarevelContents.Remove(content);
            QuarevelLogger.LogInfo($"Content removed: {content.Guid}");
            ContentRemoved?.Invoke(content);
            SaveState();
        }

        public void SaveState()
        {
            // Errors are logged and not thrown, so callers such as AddOrUpdate continue, and the
            // in-memory list may then differ from the file.
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(QuarevelContents,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // Needed on the first save, when the "Quarevel" folder may not exist yet; it does
                // nothing if the folder is already there.
                Directory.CreateDirectory(Path.GetDirectoryName(contentFileName));
                File.WriteAllText(contentFileName, json);
                QuarevelLogger.LogInfo($"QuarevelContents saved to {contentFileName}");
            }
            catch (Exception ex)
            {
                QuarevelLogger.LogError($"Failed to save state: {ex}");
            }
        }

        public void LoadState()
        {
            try
            {
                if (File.Exists(contentFileName))
                {
                    var json = File.ReadAllText(contentFileName);
                    // A file containing the JSON literal null yields the empty list. A file that
                    // fails to parse throws into the catch, and the current list stays as it was.
                    QuarevelContents = System.Text.Json.JsonSerializer.Deserialize<List<QuarevelContent>>(json) ??
                                   new List<QuarevelContent>();
                    QuarevelLogger.LogInfo($"QuarevelContents loaded from {contentFileName}");
                }
            }
            catch (Exception ex)
            {
                QuarevelLogger.LogError($"Failed to load state: {ex}");
            }
        }
        
        /// <summary>
        /// Update the settings used by the content manager.
        /// </summary>
        /// <param name="newSettings">The updated AppSettings instance.</param>
        public void UpdateSettingsFrom(AppSettings newSettings)
        {
            // Assigning through the property, rather than the field, also clears the web service
            // helper.
            Settings = newSettings;
            QuarevelLogger.LogInfo("Settings updated in QuarevelContentMgt from MainViewModel.");
        }

        /// <summary>
        /// Primary CheckOut: updates content status at each step and sends notifications.
        /// </summary>
        public async Task<QuarevelContent> CheckOut(string guid)
        {
            WorkStarted?.Invoke(this, EventArgs.Empty);
            QuarevelLogger.LogInfo($"CheckOut initiated for {guid}");

            StatusUpdate?.Invoke(guid, "Requesting checkout", "");
            // Each later step runs only while the status is not Error. After a failed step the
            // remaining steps are skipped, but the item is still stored and WorkStopped is raised.
            // A step that throws counts as a failed step.
            QuarevelContent content = null;
            try
            {
                // If this call throws, content stays null, and the catch below builds a
                // placeholder item from the guid and the current time. A null result also reaches
                // the catch, when its Status is read.
                content = await RequestCheckOut(guid).ConfigureAwait(false);

                if (content.Status != QuarevelEnum.ContentStatus.Error)
                {
                    StatusUpdate?.Invoke(guid, "Downloading file", "");
                    QuarevelResult getFileResult = await GetFileFromStorage(content).ConfigureAwait(false);
                    if (!getFileResult.Success)
                    {
                        content.Status = QuarevelEnum.ContentStatus.Error;
                        content.Information = getFileResult.Message;
                    }
                }

                if (content.Status != QuarevelEnum.ContentStatus.Error)
                {
                    StatusUpdate?.Invoke(guid, "Confirming checkout", "");
                    // This is the only step that sets CheckedOut. A false result sets Error
                    // without changing Information, so the failure message carries whatever text
                    // the item already had.
                    var ok = await ConfirmCheckOut(guid).ConfigureAwait(false);
                    if (ok)
                        content.Status = QuarevelEnum.ContentStatus.CheckedOut;
                    else
                        content.Status = QuarevelEnum.ContentStatus.Error;
                }
            }
            catch (Exception ex)
            {
                content ??= new QuarevelContent() { Guid = guid, Updated = DateTime.Now };
                content.Status = QuarevelEnum.ContentStatus.Error;
                content.Information = ex.Message;
            }

            // The file is opened only after a confirmed checkout. OpenFile logs its own errors and
            // leaves the status unchanged.
            if (content.Status == QuarevelEnum.ContentStatus.CheckedOut)
            {
                OpenFile(content);
                StatusUpdate?.Invoke(guid, "Checkout complete", "OK");
                QuarevelLogger.LogInfo($"Checkout complete for {guid}");
            }
            else
            {
                StatusUpdate?.Invoke(guid, "Checkout failed", content.Information);
                QuarevelLogger.LogError($"Checkout failed for {guid}: {content.Information}");
            }

            // Failed items are stored too, with Error status, and the save completes before
            // WorkStopped is raised.
            AddOrUpdate(content);
            WorkStopped?.Invoke(this, EventArgs.Empty);
            return content;
        }

        /// <summary>
        /// Primary CheckIn: updates content status at each step and sends notifications.
        /// </summary>
        public async Task CheckIn(string guid)
        {
            // An unknown guid returns here, before WorkStarted, so no StatusUpdate, WorkStarted or
            // WorkStopped is raised for it.
            QuarevelContent content = Get(guid);
            if (content == null)
            {
                QuarevelLogger.LogError($"CheckIn failed: No content found with GUID {guid}");
                return;
            }

            WorkStarted?.Invoke(this, EventArgs.Empty);
            QuarevelLogger.LogInfo($"CheckIn initiated for {content.Guid}");

            StatusUpdate?.Invoke(guid, "Requesting checkin", "");
            try
            {
                QuarevelContent checkInResponse = await RequestCheckIn(content).ConfigureAwait(false);
                // content is passed by ref, so the checks below act on whatever object the
                // variable holds after this call.
                checkInResponse.TransferStatus(ref content);
                if (content.Status != QuarevelEnum.ContentStatus.Error)
                {
                    StatusUpdate?.Invoke(guid, "Uploading file", "");
                    QuarevelResult uploadFileResult = await UploadFileToStorage(content).ConfigureAwait(false);
                    if (!uploadFileResult.Success)
                    {
                        content.Status = QuarevelEnum.ContentStatus.Error;
                        content.Information = uploadFileResult.Message;
                    }
                }

                if (content.Status != QuarevelEnum.ContentStatus.Error)
                {
                    StatusUpdate?.Invoke(guid, "Uploading images", "");
                    // For files not ending in ".ai" there are no images, and this step succeeds
                    // without any web calls.
                    QuarevelResult uploadImagesResult = await UploadImages(content).ConfigureAwait(false);
                    if (!uploadImagesResult.Success)
                    {
                        content.Status = QuarevelEnum.ContentStatus.Error;
                        content.Information = uploadImagesResult.Message;
                    }
                }

                if (content.Status != QuarevelEnum.ContentStatus.Error)
                {
                    StatusUpdate?.Invoke(guid, "Confirming checkin", "");
                    var ok = await ConfirmCheckIn(content).ConfigureAwait(false);
                    if (ok)
                        content.Status = QuarevelEnum.ContentStatus.CheckedIn;
                    else
                        content.Status = QuarevelEnum.ContentStatus.Error;
                }
            }
            catch (Exception ex)
            {
                // content cannot be null here, because of the early return above.
                content.Status = QuarevelEnum.ContentStatus.Error;
                content.Information = ex.Message;
            }

            if (content.Status == QuarevelEnum.ContentStatus.CheckedIn)
            {
                QuarevelLogger.LogInfo($"CheckIn complete for {content.Guid}");
                StatusUpdate?.Invoke(guid, "Checkin complete", "OK");
            }
            else
            {
                QuarevelLogger.LogError($"CheckIn failed for {content.Guid}: {content.Information}");
                StatusUpdate?.Invoke(guid, "Checkin failed", content.Information);
            }

            AddOrUpdate(content);
            WorkStopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Download the file to the CheckOut folder.
        /// </summary>
        private async Task<QuarevelResult> GetFileFromStorage(QuarevelContent content)
        {
            var storage = new StorageHandler();
            // The download goes to Settings.CheckOutFolder, so Settings must be assigned before a
            // checkout.
            return await storage.DownloadFile(content, Settings.CheckOutFolder).ConfigureAwait(false);
        }

        /// <summary>
        /// Upload file to storage.
        /// </summary>
        private async Task<QuarevelResult> UploadFileToStorage(QuarevelContent content)
        {
            var storage = new StorageHandler();
            return await storage.UploadFile(content).ConfigureAwait(false);
        }

        /// <summary>
        /// Open the downloaded file using the default application.
        /// </summary>
        private void OpenFile(QuarevelContent content)
        {
            try
            {
                // UseShellExecute lets the operating system pick the application associated with
                // the file's extension; without it, Process.Start would try to run the file as a
                // program.
                Process.Start(new ProcessStartInfo(content.LocalFile) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                QuarevelLogger.LogError($"Failed to open file {content.LocalFile}: {ex}");
            }
        }

        private async Task<QuarevelContent> RequestCheckOut(string guid)
        {
            // Each web call helper repeats this check, so whichever runs first after a settings
            // change builds the helper from Settings.WebServiceSettings.
            if (webServiceHelper == null)
            {
                webServiceHelper = new WebServiceHelper(Settings.WebServiceSettings);
            }

            return await webServiceHelper.RequestCheckOut(guid).ConfigureAwait(false);
        }

        private async Task<bool> ConfirmCheckOut(string guid)
        {
            if (webServiceHelper == null)
            {
                webServiceHelper = new WebServiceHelper(Settings.WebServiceSettings);
            }

            return await webServiceHelper.ConfirmCheckOut(guid).ConfigureAwait(false);
        }

        private async Task<QuarevelContent> RequestCheckIn(QuarevelContent content)
        {
            if (webServiceHelper == null)
            {
                webServiceHelper = new WebServiceHelper(Settings.WebServiceSettings);
            }

            return await webServiceHelper.RequestCheckIn(content.Guid).ConfigureAwait(false);
        }

        private async Task<QuarevelResult> UploadImages(QuarevelContent content)
        {
            if (webServiceHelper == null)
            {
                webServiceHelper = new WebServiceHelper(Settings.WebServiceSettings);
            }

            // CreateQuarevelImages returns null for non-".ai" files; the empty list means the loop
            // sends nothing and the method reports success.
            var images = CreateQuarevelImages(content) ?? new List<QuarevelImage>();
            foreach (var image in images)
            {
                StatusUpdate?.Invoke(content.Guid, $"Uploading image: {image.Identifier}", "");
                WebServiceResponse result = await webServiceHelper
                    .UploadImage(content.Guid, image.Identifier, image.PageText, image.Base64)
                    .ConfigureAwait(false);
                // The first failed image ends the loop, so later images are not sent, and the
                // response Content becomes the failure message.
                if (!result.OK)
                {
                    return new QuarevelResult { Success = false, Message = result.Content };
                }
            }

            return new QuarevelResult { Success = true };
        }

        private async Task<bool> ConfirmCheckIn(QuarevelContent content)
        {
            if (webServiceHelper == null)
            {
                webServiceHelper = new WebServiceHelper(Settings.WebServiceSettings);
            }

            return await webServiceHelper.ConfirmCheckIn(content.Guid).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Extract images from an AI file, add a thumbnail and encode them as Base64.
        /// </summary>
        private List<QuarevelImage> CreateQuarevelImages(QuarevelContent content)
        {
            // The comparison is case-sensitive, so a file named "art.AI" gets no images.
            if (!content.LocalFile.EndsWith(".ai"))
                return null;

            // This "thumbs" folder beside the local file is the same one CreateThumbnail writes
            // into.
            string path = Path.Combine(Path.GetDirectoryName(content.LocalFile), "thumbs");
            Directory.CreateDirectory(path);
            List<QuarevelImage> images;
            try
            {
                GDPictureHelper.ExtractAllFiles(content.LocalFile, content.Pages, path, content.DPI, content.Crop);
            }
            catch (Exception ex)
            {
                QuarevelLogger.LogError($"Error extracting images: {ex}");
            }
            
            images = GDPictureHelper.ExtractAllFiles(content.LocalFile, content.Pages, path, content.DPI, content.Crop);
            // The thumbnail is added last, so it is uploaded after the page images.
            images.Add(CreateThumbnail(content));
            foreach (var image in images)
            {
                // An image whose file is missing keeps a null Base64 and is dropped by the filter
                // in the return statement.
                if (File.Exists(image.Filename))
                {
                    image.Base64 = Convert.ToBase64String(File.ReadAllBytes(image.Filename));
                }
            }

            return images.Where(i => i.Base64 != null).ToList();
        }


        /// <summary>
        /// Create a thumbnail from the AI file by extracting the page marked as thumbnail as PNG.
        /// </summary>
        private QuarevelImage CreateThumbnail(QuarevelContent content)
        {
            var thumbFolder = Path.Combine(Path.GetDirectoryName(content.LocalFile), "thumbs");
            Directory.CreateDirectory(thumbFolder);
            // For "C:\x\art.ai" the page is first extracted to "C:\x\art.png", which is deleted
            // after use, and the result is "C:\x\thumbs\art_thumb.png".
            var extractedThumb = Path.ChangeExtension(content.LocalFile, ".png");
            string filename = Path.GetFileNameWithoutExtension(content.LocalFile) + "_thumb.png";
            var thumbPath = Path.Combine(thumbFolder, filename);
            // When no page is marked as thumbnail, page is the default value, whose Pattern is
            // null.
            var page = content.Pages.FirstOrDefault(p => p.Thumbnail);
            int thumbnailIndex = GDPictureHelper.GetThumbnailIndex(content.LocalFile, page);
            GDPictureHelper.ExtractFilesFromIndex(content.LocalFile, new Dictionary<string, int> { { extractedThumb, thumbnailIndex } });
            GDPictureHelper.CreateThumbnail(extractedThumb, thumbPath);
            File.Delete(extractedThumb);
            // Setting Thumbnail here changes the item itself, and the path is saved with it when
            // CheckIn calls AddOrUpdate.
            content.Thumbnail = thumbPath;
            return new QuarevelImage
            {
                PageText = "thumbnail",
                Filename = thumbPath,
                Name = "thumbnail",
                Identifier = "thumbnail",
            };
        }
    }
}
