using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace AvaloniaCrossPlatform.Services
{
    /// <summary>
    /// File and folder pickers, registered in App.
    /// </summary>
    public interface IFilesService
    {
        Task<IStorageFile?> OpenFileAsync();
        Task<IStorageFile?> SaveFileAsync();
        Task<IStorageFolder?> SelectFolderAsync();
    }
}
