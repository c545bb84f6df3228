/*
 * Wraps one window's storage provider to show its open-file, save-file and folder pickers. The
 * window is fixed at construction, so every dialog belongs to it, and each call reads its
 * StorageProvider afresh. The open and folder pickers allow a single choice and return the first
 * entry of the result list, or null when the list is empty. The save picker's own result is passed
 * through as it is.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AvaloniaCrossPlatform.Services
{
    /// <summary>
    /// File Service using Avalonia.
    /// </summary>
    internal class FilesService : IFilesService
    {
        private readonly Window _target;

        /// <summary>
        /// Initializes a new instance of the <see cref="FilesService"/> class.
        /// </summary>
        /// <param name="target">The <see cref="Window"/> object that must be used for launching the file dialogs.</param>
        public FilesService(Window target)
        {
            _target = target;
        }

        /// <summary>
        /// Opens single file selection.
        /// </summary>
        /// <returns>Returns selected file <see cref="IStorageFile"/>.</returns>
        public async Task<IStorageFile?> OpenFileAsync()
        {
            IStorageProvider storageProvider = _target.StorageProvider;
            IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
            {
                Title = "Open Text File",
                AllowMultiple = false
            });

            // The list is empty when the picker is cancelled, and AllowMultiple false keeps it to
            // at most one entry.
            return files.Count >= 1 ? files[0] : null;
        }

        /// <summary>
        /// Opens save file selection.
        /// </summary>
        /// <returns>Returns selected <see cref="IStorageFile"/>.</returns>
        public async Task<IStorageFile?> SaveFileAsync()
        {
            IStorageProvider storageProvider = _target.StorageProvider;
            return await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions()
            {
                Title = "Save Text File"
            });
        }

        /// <summary>
        /// Opens single folder selection.
        /// </summary>
        /// <returns>Returns selected <see cref="IStorageFolder"/>.</returns>
        public async Task<IStorageFolder?> SelectFolderAsync()
        {
            IStorageProvider storageProvider = _target.StorageProvider;
            IReadOnlyList<IStorageFolder> folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions()
            {
                Title = "Select Folder",
                AllowMultiple = false
            });

            // Same rule as the file picker: an empty list on cancel becomes null.
            return folders.Count >= 1 ? folders[0] : null;
        }
    }
}
