/*
 * Round-trips the dictionary through XmlSerializer. WriteXml writes one item element per entry,
 * serializing the key and the value with serializers built for TKey and TValue. ReadXml walks the
 * same item, key and value nesting back into the dictionary. The caller's serializer writes the
 * dictionary element itself, so WriteXml writes only the entries, while ReadXml reads past that
 * wrapper.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SBRLodge_Service
{
    /// <summary>
    /// A dictionary XmlSerializer can write and read (MessageStructure.ContextConditions). Each
    /// entry is written as
    /// &lt;item&gt;&lt;key&gt;&lt;string&gt;k&lt;/string&gt;&lt;/key&gt;&lt;value&gt;&lt;string&gt;v&lt;/string&gt;&lt;/value&gt;&lt;/item&gt;,
    /// the inner elements being what XmlSerializer writes for TKey and TValue.
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // IsEmptyElement has to be read before ReadStartElement moves past the wrapper. A
            // self-closing wrapper has no end tag, so returning here leaves the dictionary
            // unchanged.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
            {
                return;
            }

            // Skips whitespace between items, so the loop test sees the wrapper's end tag rather
            // than a text node.
            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadEndElement();
                // Add throws on a key that is already present, so a document that repeats a key
                // fails rather than overwriting.
                Add(key, value);
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            var noNamespaces = new XmlSerializerNamespaces();
            // Binding the empty prefix keeps xsi and xsd namespace declarations off each
            // serialized key and value.
            noNamespaces.Add("", "");

            foreach (var pair in this)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, pair.Key, noNamespaces);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, pair.Value, noNamespaces);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
    }
}
