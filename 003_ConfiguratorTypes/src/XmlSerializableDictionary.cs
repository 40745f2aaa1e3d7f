using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ConfiguratorTypes
{
    ///<summary> Сериализуемый словарь </summary>
    [XmlRoot("Dictionary")]
    public class XmlSerializableDictionary<TKey, TValue>
    : Dictionary<TKey, TValue>, IXmlSerializable
    {
        ///<summary> Получает значение int по ключу, или defVal если не удалось </summary>
        public int getIntVal(TKey key, int defVal)
        {
            // Values are read through ToString, so this works for any TValue whose text form
            // parses.
            if (!ContainsKey(key)) return defVal;
            string val = this[key].ToString();
            int ret = defVal;
            // TryParse writes 0 into ret when parsing fails, so defVal is put back then.
            if (!int.TryParse(val, out ret)) ret = defVal;
            return ret;
        }

        ///<summary> Получает значение string по ключу, или defVal если не удалось </summary>
        public string getStringVal(TKey key, string defVal)
        {
            if (!ContainsKey(key)) return defVal;
            return this[key].ToString();
        }

        ///<summary> Получает значение float по ключу, или defVal если не удалось </summary>
        public float getFloatVal(TKey key, float defVal)
        {
            if (!ContainsKey(key)) return defVal;
            string val = this[key].ToString();
            float ret = defVal;
            // On failure defVal is put back. Parsing uses the current culture's decimal
            // separator.
            if (!float.TryParse(val, out ret)) ret = defVal;
            return ret;
        }
        ///<summary> Получает значение bool по ключу, или defVal если не удалось </summary>
        public bool getBoolVal(TKey key, bool defVal)
        {
            if (!ContainsKey(key)) return defVal;
            string val = this[key].ToString();
            bool ret = defVal;
            // On failure defVal is put back.
            if (!bool.TryParse(val, out ret)) ret = defVal;
            return ret;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // The flag must be read before Read() moves off the element; an empty <Dictionary/>
            // element has no end tag to consume.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty) return;

            // Each item is expected as <item><key>…</key><value>…</value></item>. A duplicate key
            // makes Add throw.
            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                this.Add(key, value);
                reader.ReadEndElement();
                // Skips whitespace so the loop test sees the next item or the wrapper's end tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the items; the caller writes the wrapper element, which ReadXml consumes
        /// symmetrically.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            
            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }

    }
}
