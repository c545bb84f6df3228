/*
 * Dropbox storage settings read from a quarevel XML reply, a JSON storage node or two plain
 * strings; every constructor fixes Type to Dropbox.
 */
using System.Text.Json.Nodes;
using System.Xml;
using System.Text.Json.Serialization;

namespace QuariTro
{
    public class DropboxSettings : IStorageSettings
    {
        public IStorageSettings.StorageType Type { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// ApiKey and LoopbackHost are left out of JSON serialization, so serialized settings carry
        /// only the type and path.
        /// </summary>
        [JsonIgnore]
        public string ApiKey { get; set; }

        [JsonIgnore]
        public string LoopbackHost { get; set; }

        public DropboxSettings(XmlDocument xmlDocument)
        {
            Type = IStorageSettings.StorageType.Dropbox;
            ApiKey = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/storage/apikey");
            LoopbackHost = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/storage/loopbackhost");
            Path = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/storage/path");
        }

        public DropboxSettings(JsonNode jsonNode)
        {
            Type = IStorageSettings.StorageType.Dropbox;
            // A missing JSON key gives a null string rather than an exception, because the indexer
            // returns null and the string cast passes it through.
            ApiKey = (string)jsonNode["apikey"];
            LoopbackHost = (string)jsonNode["loopbackhost"];
            Path = (string)jsonNode["path"];
        }

        /// <summary>
        /// This constructor leaves Path null.
        /// </summary>
        public DropboxSettings(string apiKey, string loopBackHost)
        {
            Type = IStorageSettings.StorageType.Dropbox;
            ApiKey = apiKey;
            LoopbackHost = loopBackHost;
        }
    }
}
