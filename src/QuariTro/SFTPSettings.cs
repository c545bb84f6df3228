/*
 * SFTP storage settings; the constructor reads nothing from the XML and only sets Type.
 */
using System.Xml;

namespace QuariTro;

public class SFTPSettings : IStorageSettings
    {
        public IStorageSettings.StorageType Type { get; set;  }
        
        public SFTPSettings(XmlDocument xmlDocument)
        {
            Type = IStorageSettings.StorageType.SFTP;
        }
    }
