/*
 * Storage settings report which of five back-end kinds they configure.
 */
namespace QuariTro
{
  public interface IStorageSettings
  {
    IStorageSettings.StorageType Type { get; set; }
    public enum StorageType
    {
      FTP,
      SFTP,
      OneDrive,
      Dropbox,
      UNC
    }
  }
}
