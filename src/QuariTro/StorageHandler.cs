/*
 * Moves a QuarevelContent's file between its configured storage and the local machine. Both
 * methods get a back end from StorageFactory.GetStorage using the content's own StorageSettings.
 * DownloadFile also sets content.LocalFile inside the check-out folder, and UploadFile sends that
 * LocalFile back under content.Filename.
 */
namespace QuariTro
{
  internal class StorageHandler
  {
    public async Task<QuarevelResult> DownloadFile(QuarevelContent content, string checkOutFolder)
    {
      Notify.Send(this, new(NotifyType.Debug, "StorageHandler.DownloadFile:"));
      Notify.Send(this, new(NotifyType.Debug, $"StorageHandler.DownloadFile: {content}"));

      var storage = StorageFactory.GetStorage(content.StorageSettings);

      string localFile = Path.Combine(checkOutFolder, content.Filename);
      // Path.Combine returns the file name alone when it is rooted, so an absolute name, or one
      // whose .. segments climb out, resolves outside the folder and is refused. For example,
      // folder /out with name ../a.docx resolves to /a.docx. An empty folder stands for the
      // current directory.
      if (!IsWithinFolder(String.IsNullOrEmpty(checkOutFolder) ? "." : checkOutFolder, localFile))
      {
        return new QuarevelResult() { Success = false, Message = $"Invalid file name: {content.Filename}" };
      }

      content.LocalFile = localFile;

      // The remote name is Template when one is set, otherwise Filename; the local copy is always
      // named after Filename.
      string filename = String.IsNullOrEmpty(content.Template) ? content.Filename : content.Template;

      return await storage.Download(filename, content.LocalFile);
    }

    public async Task<QuarevelResult> UploadFile(QuarevelContent content)
    {
      Notify.Send(this, new(NotifyType.Debug, $"StorageHandler.UploadFile"));
      Notify.Send(this, new(NotifyType.Debug, $"StorageHandler.UploadFile: {content}"));
      Notify.Send(this, new(NotifyType.Debug, $"StorageHandler.UploadFile: {content.StorageSettings}"));

      var storage = StorageFactory.GetStorage(content.StorageSettings);

      // LocalFile is the path DownloadFile stored; the remote name here is always Filename, never
      // Template.
      return await storage.Upload(content.LocalFile, content.Filename);
    }

    #region Helper
    private static bool IsWithinFolder(string folder, string path)
    {
      string root = Path.GetFullPath(folder);
      // The trailing separator keeps a sibling such as /out2 from matching root /out; the prefix
      // test ignores case.
      if (!root.EndsWith(Path.DirectorySeparatorChar))
      {
        root += Path.DirectorySeparatorChar;
      }
      return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
    #endregion
  }
}
