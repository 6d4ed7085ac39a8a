using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BradaTro.Settings
{
    /// <summary>
    /// A Dictionary that XmlSerializer can write and read: each pair is an &lt;item&gt; holding a
    /// &lt;key&gt; and a &lt;value&gt;, each serialized as its own type.
    /// </summary>
    [Serializable]
    [XmlRoot("dictionary")]
    public class DictionaryX<K, V> : Dictionary<K, V>, IXmlSerializable
    {
        public DictionaryX() { }

        /// <summary>
        /// Needed for BinaryFormatter to rebuild the base Dictionary in this derived type.
        /// </summary>
        protected DictionaryX(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public XmlSchema GetSchema()
        {
            // No schema; XmlSerializer does not need one for IXmlSerializable.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(K));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(V));
            // The wrapper's start tag is read first; an empty wrapper element has no end tag to
            // consume, so return there.
            bool isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
                return;
            reader.MoveToContent();
            // Each pass consumes one item and its end tag, so the loop stops at the wrapper's end
            // tag.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                K key = (K)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                V value = (V)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // Add throws on a duplicate key, so a file repeating a key fails to load.
                Add(key, value);
                reader.ReadEndElement();
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag so the caller's reader sits after this element.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(K));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(V));
            // Only the items are written; XmlSerializer writes the wrapper element itself.
            foreach (KeyValuePair<K, V> pair in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
