/*
 * Holds the credentials, address, path and port from which FTP builds its remote URLs; both
 * constructors fix Type to FTP.
 */
using System.Text.Json.Nodes;
using System.Xml;

namespace QuariTro
{
    /// <summary>
    /// FTP connection values read from a quarevel XML reply or a JSON storage node.
    /// </summary>
    public class FTPSettings : IStorageSettings
    {
        public IStorageSettings.StorageType Type { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Address { get; set; }
        public string Path { get; set; }
        public int Port { get; set; }

        public FTPSettings(XmlDocument xmlDocument)
        {
            Type = IStorageSettings.StorageType.FTP;
            Username = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/storage/username");
            Password = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/storage/password");
            Address = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/storage/address");
            Path = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/storage/path");
            // The XML reply needs a numeric port; any other text makes int.Parse throw.
            Port = int.Parse(XmlHelper.GetSingleNode(xmlDocument, "/quarevel/storage/port"));
        }

        public FTPSettings(JsonNode jsonNode)
        {
            Type = IStorageSettings.StorageType.FTP;
            // Missing keys read as null strings.
            Username = (string)jsonNode["username"];
            Password = (string)jsonNode["password"];
            Address = (string)jsonNode["address"];
            Path = (string)jsonNode["path"];
            // Convert.ToInt32 returns 0 for a null string, so a missing port gives 0, which
            // FTP.GetFullPath treats as no port override.
            Port = System.Convert.ToInt32((string)jsonNode["port"]);
        }
    }
}
