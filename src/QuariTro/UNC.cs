/*
 * Storage back end that copies files to and from a folder path, overwriting existing files in both
 * directions. Every remote name goes through GetFullPath, which joins it to Settings.Path and
 * refuses any result that resolves outside that folder. That exception, like any other, comes back
 * as a failed QuarevelResult.
 */
namespace QuariTro
{
  internal class UNC : IStorage
  {
    private UNCSettings Settings { get; set; }

    public UNC(IStorageSettings settings)
    {
      Settings = (UNCSettings)settings;
    }

    #region Download
    /// <summary>
    /// Nothing is awaited, so this completes synchronously. Exceptions become a failed QuarevelResult
    /// and are not thrown.
    /// </summary>
    public async Task<QuarevelResult> Download(string filename, string localFile)
    {
      try
      {
        string sourcePath = GetFullPath(filename);
        File.Copy(sourcePath, localFile, true);
        return new QuarevelResult() { Success = true };
      }
      catch (Exception e)
      {
        return new QuarevelResult() { Success = false, Message = e.Message };
      }
    }
    #endregion

    #region Upload
    /// <summary>
    /// Same pattern as Download with source and destination swapped: the local file is copied into
    /// the folder.
    /// </summary>
    public async Task<QuarevelResult> Upload(string localFile, string filename)
    {
      try
      {
        string destinationPath = GetFullPath(filename);
        File.Copy(localFile, destinationPath, true);
        return new QuarevelResult() { Success = true };
      }
      catch (Exception e)
      {
        return new QuarevelResult() { Success = false, Message = e.Message };
      }
    }
    #endregion

    #region Helper
    private string GetFullPath(string filename)
    {
      string path = Settings.Path;
      // Example: Path /share and filename a.docx give /share/a.docx, while filename ../x resolves
      // to /x, fails the check below and throws.
      if (!Settings.Path.EndsWith("/"))
      {
        path = Settings.Path + "/";
      }
      string root = System.IO.Path.GetFullPath(path);
      if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar))
      {
        root += System.IO.Path.DirectorySeparatorChar;
      }
      path += filename;

      if (!System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
      {
        throw new UnauthorizedAccessException($"Invalid file name: {filename}");
      }

      // Returns the joined string as built, not the resolved full path.
      return path;
    }
    #endregion
  }
}
