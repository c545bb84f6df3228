/*
 * Turns storage configuration into objects. GetStorageSettings reads the storage type from XML or
 * JSON and builds the matching settings class, and GetStorage maps a settings object to its back
 * end. The type text is lowercased before comparison, so "FTP" and "ftp" both match, and an
 * unrecognised type gives null settings.
 */
using System.Xml;

namespace QuariTro
{
  internal class StorageFactory
  {
    public static IStorage? GetStorage(IStorageSettings settings)
    {
      IStorage? storage = null;

      // SFTP and OneDrive have no case here, so those types return null.
      switch (settings.Type)
      {
        case IStorageSettings.StorageType.FTP:
          storage = new FTP(settings);
          break;
        case IStorageSettings.StorageType.Dropbox:
          storage = new Dropbox(settings);
          break;
        case IStorageSettings.StorageType.UNC:
          storage = new UNC(settings);
          break;
      }

      return storage;
    }

    public static IStorageSettings GetStorageSettings(XmlDocument xmlDocument)
    {
      IStorageSettings settings = null;

      // A missing node yields "" from GetSingleNode, which matches no branch and leaves settings
      // null.
      string type = xmlDocument.GetSingleNode("/quarevel/storage/type");

      if (type.ToLower() == "ftp")
      {
        settings = new FTPSettings(xmlDocument);
      }
      else if (type.ToLower() == "dropbox")
      {
        settings = new DropboxSettings(xmlDocument);
      }
      else if (type.ToLower() == "unc")
      {
        settings = new UNCSettings(xmlDocument);
      }


      return settings;
    }

    public static IStorageSettings GetStorageSettings(System.Text.Json.Nodes.JsonNode jsonNode)
    {
      IStorageSettings settings = null;

      // Same mapping as the XML overload, keyed on the "type" property. A missing property gives "".
      string type = (string)jsonNode["type"] ?? "";

      if (type.ToLower() == "ftp")
      {
        settings = new FTPSettings(jsonNode);
      }
      else if (type.ToLower() == "dropbox")
      {
        settings = new DropboxSettings(jsonNode);
      }
      else if (type.ToLower() == "unc")
      {
        settings = new UNCSettings(jsonNode);
      }


      return settings;
    }
  }
}
