/*
 * Returns the text of the first XPath match under the root element, or "" for an empty document or
 * no match.
 */
using System.Xml;

namespace QuariTro
{
  public static class XmlHelper
  {
    public static string GetSingleNode(this XmlDocument xmlDocument, string key)
    {
      if (xmlDocument.DocumentElement != null)
      {
        XmlNode node = xmlDocument.DocumentElement.SelectSingleNode(key);

        if (node != null)
        {
          return node.InnerText;
        }
      }

      return "";
    }
  }
}
