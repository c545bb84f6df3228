/*
 * Contract for storage back ends: download or upload one file and report a QuarevelResult.
 */
namespace QuariTro
{
  public interface IStorage
  {
    Task<QuarevelResult> Download(string filename, string destination);
    Task<QuarevelResult> Upload(string filename, string destination);
  }
}
