using System.Globalization;
using System.Xml;

namespace ConfiguratorTypes.Tools
{
    ///<summary> Расширения XmlNode </summary>
    public static class XmlNodeExtensions
    {
        ///<summary> Получить узел-строку </summary>
        public static string GetString(this XmlNode rootNode, string nodeName, string defValue = "")
        {
            // nodeName is an XPath expression relative to rootNode; a missing node gives defValue.
            XmlNode node = rootNode.SelectSingleNode(nodeName);
            if (node != null)
                return node.InnerText;
            else
                return defValue;
        }

        ///<summary> Получить узел-int </summary>
        public static int GetInt(this XmlNode rootNode, string nodeName, int defValue)
        {
            XmlNode node = rootNode.SelectSingleNode(nodeName);
            return node.GetNodeInt(defValue);
        }

        ///<summary> Получить узел-bool </summary>
        public static bool GetBool(this XmlNode rootNode, string nodeName, bool defValue)
        {
            XmlNode node = rootNode.SelectSingleNode(nodeName);
            return node.GetNodeBool(defValue);
        }

        ///<summary> Получить аттрибут-string, если не удасться то - вернет def </summary>
        public static string GetAttributeString(this XmlNode node, string atrName, string defValue = "")
        {
            if (node.TryGetAttribute(atrName, out XmlNode atr))
                return atr.InnerText;
            else return defValue;
        }

        ///<summary> Получить аттрибут-int, если не удасться то - вернет def </summary>
        public static int GetAttributeInt(this XmlNode node, string atrName, int defValue)
        {
            if (node.TryGetAttribute(atrName, out XmlNode atr))
                return atr.GetNodeInt(defValue);
            else return defValue;
        }

        ///<summary> Получить аттрибут-float, если не удасться то - вернет def </summary>
        public static float GetAttributeFloat(this XmlNode node, string atrName, float defValue)
        {
            // Commas are taken as dots and the text parsed with the invariant culture, so "1.5" and
            // "1,5" both give 1.5 under any culture.
            if (node.TryGetAttribute(atrName, out XmlNode atr) && float.TryParse(atr.InnerText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float outVal))
                return outVal;
            else return defValue;
        }

        ///<summary> Получить аттрибут-UInt, если не удасться то - вернет def </summary>
        public static uint GetAttributeUInt(this XmlNode node, string atrName, uint defValue)
        {
            // Negative or non-numeric text gives defValue.
            if (node.TryGetAttribute(atrName, out XmlNode atr) && uint.TryParse(atr.InnerText, out uint outVal))
                return outVal;
            else return defValue;
        }

        ///<summary> Получить аттрибут-bool, если не удасться то - вернет def </summary>
        public static bool GetAttributeBool(this XmlNode node, string atrName, bool defValue)
        {
            if (node.TryGetAttribute(atrName, out XmlNode atr))
                return atr.GetNodeBool(defValue);
            else return defValue;
        }

        ///<summary> Получить int из узла </summary>
        private static int GetNodeInt(this XmlNode node, int defValue)
        {

            if (node != null && int.TryParse(node.InnerText, out int outVal))
                return outVal;
            else
                return defValue;
        }

        ///<summary> Получить bool из узла </summary>
        private static bool GetNodeBool(this XmlNode node, bool defValue)
        {

            // bool.TryParse accepts only "true" or "false", ignoring case; "1" gives defValue.
            if (node != null && bool.TryParse(node.InnerText, out bool outVal))
                return outVal;
            else
                return defValue;
        }

        ///<summary> Попробывать получить узел-аттрибут </summary>
        private static bool TryGetAttribute(this XmlNode node, string atrName, out XmlNode atr)
        {
            atr = null;
            // A null node or an element without attributes is reported as not found.
            if (node?.Attributes == null) return false;

            atr = node.Attributes.GetNamedItem(atrName);

            if (atr != null)
                return true;
            else return false;
        }
    }
}
