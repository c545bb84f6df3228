/*
 * Describes one content item and its status, built from a quarevel XML reply or from a JSON object
 * whose value entry holds the item. In either source, an error sets Status to Error and keeps the
 * message in Information. Otherwise StorageFactory builds the storage settings, and the JSON form
 * also reads pages, DPI and crop. TransferStatus copies status fields onto another instance, and
 * ToString serializes the item as JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml;

namespace QuariTro
{
    public class QuarevelContent
    {
        public string Name { get; set; }
        public string Filename { get; set; }
        public string Template { get; set; }
        public string Guid { get; set; }
        public DateTime Updated { get; set; }
        public QuarevelEnum.ContentStatus Status { get; set; }
        public string LocalFile { get; set; }
        public string Thumbnail { get; set; }
        public string CheckoutMD5 { get; set; }
        public string StorageType { get; set; }
        public string Information { get; set; }

        public List<QuarevelPage> Pages { get; set; }
        public int DPI { get; set; }
        public int Crop { get; set; }

        /// <summary>
        /// Excluded from JSON, so serialized output loses the storage settings and only StorageType
        /// keeps their type name.
        /// </summary>
        [JsonIgnore]
        public IStorageSettings StorageSettings { get; set; }


        public QuarevelContent() { }

        public QuarevelContent(XmlDocument xmlDocument)
        {
            Name = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/item/name");
            Filename = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/item/filename");
            Template = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/item/template");
            Guid = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/item/guid");
            Updated = DateTime.Now;
            // Compared in lower case, so ERROR and Error both count as an error reply; storage is
            // read only from other replies.
            if (XmlHelper.GetSingleNode(xmlDocument, "/quarevel/status").ToLower() == "error")
            {
                Status = QuarevelEnum.ContentStatus.Error;
                Information = XmlHelper.GetSingleNode(xmlDocument, "/quarevel/message");
            }
            else
            {
                StorageSettings = StorageFactory.GetStorageSettings(xmlDocument);
                StorageType = StorageSettings.Type.ToString();
            }
        }

        public QuarevelContent(JsonObject jsonObject)
        {
            // Reparses the value entry's text as JSON, so the item must sit inside value, not at
            // the top level.
            JsonNode value = JsonNode.Parse(jsonObject["value"].ToString());

            Updated = DateTime.Now;
            Guid = (string)value["guid"];
            var errorMessage = (string)value["errorMessage"];
            // Any errorMessage that is present, even an empty one, marks the item as Error and
            // skips name, pages, storage, DPI and crop.
            if (errorMessage != null)
            {
                Status = QuarevelEnum.ContentStatus.Error;
                Information = errorMessage;
            }
            else
            {
                // Status is not set on this path, so it stays RequestedOut, the enum's first and
                // default member.
                Pages = new List<QuarevelPage>();

                Name = (string)value["name"];
                Filename = (string)value["filename"];
                Template = (string)value["template"];
                var pages = (JsonArray)value["pages"];
                if (pages != null)
                {
                    foreach (var p in pages)
                    {
                        var name = (string)p["name"];
                        var pattern = (string)p["pattern"];
                        var thumbnail = (bool)p["thumbnail"];
                        // Entries without a name or pattern are skipped, but thumbnail is cast to
                        // bool before that check, so every entry needs the flag.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(pattern))
                            Pages.Add(new QuarevelPage(name, pattern, thumbnail));
                    }
                }
                var storage = value["storage"];

                StorageSettings = StorageFactory.GetStorageSettings(storage);
                StorageType = StorageSettings.Type.ToString();

                // GDPictureHelper.ExtractAllFiles treats 0 here as its default of 200 dpi, and 0
                // for crop as 100.
                DPI = (int)value["dpi"];

                Crop = (int)value["crop"];
            }
        }

        /// <summary>
        /// The target shares this instance's Pages list and settings object rather than copies; its
        /// name, file and GUID fields are left as they were.
        /// </summary>
        public void TransferStatus(ref QuarevelContent to)
        {
            to.Status = Status;
            to.Information = Information;
            to.Updated = Updated;
            to.StorageSettings = StorageSettings;
            to.Pages = Pages;
        }

        public override string ToString()
        {
            // Default options write Status as a number, and StorageSettings is omitted.
            return JsonSerializer.Serialize(this);
        }

        /// <summary>
        /// Read-only outside the constructor; GDPictureHelper matches Pattern as a wildcard against
        /// a page's whole text.
        /// </summary>
        public struct QuarevelPage
        {
            public QuarevelPage(string name, string pattern, bool thumbnail)
            {
                Name = name;
                Pattern = pattern;
                Thumbnail = thumbnail;
            }
            public string Name { get; private set; }
            public string Pattern { get; private set; }

            public bool Thumbnail { get; private set; }
        }
    }
}
