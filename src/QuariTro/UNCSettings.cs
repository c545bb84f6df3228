/*
 * Storage settings for the folder back end, with Type fixed to UNC. The XML form reads
 * /quarevel/storage/path and gives "" if absent; the JSON form reads "path" and gives null.
 */
using System.Xml;

namespace QuariTro
{
  public class UNCSettings : IStorageSettings
  {
    public IStorageSettings.StorageType Type { get; set; }
    public string Path { get; set; }

    public UNCSettings(XmlDocument xmlDocument)
    {
      this.Type = IStorageSettings.StorageType.UNC;
      this.Path = xmlDocument.GetSingleNode("/quarevel/storage/path");
    }

    public UNCSettings(System.Text.Json.Nodes.JsonNode jsonNode)
    {
      this.Type = IStorageSettings.StorageType.UNC;
      this.Path = (string)jsonNode["path"];
    }
  }
}
