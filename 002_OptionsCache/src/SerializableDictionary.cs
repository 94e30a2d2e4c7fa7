/*
 * Makes a ConcurrentDictionary readable and writable by XmlSerializer. WriteXml writes only the
 * item elements and leaves the enclosing element to the caller's serializer. ReadXml consumes that
 * enclosing element's start and end tags itself, and reads each item's key and then its value in
 * the order they were written.
 */
using System;
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace OptionsCache
{
    /// <summary>
    /// A thread-safe dictionary that XmlSerializer can write and read: each pair is an "item"
    /// element holding the key, then the value, each written with its own XmlSerializer.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            // An empty element such as <Map/> has no end tag, so returning here keeps the reader
            // from consuming the next sibling.
            if (wasEmpty) return;

            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // The indexer stores the pair, so a key repeated in the XML keeps its last value
                // instead of throwing.
                this[key] = value;
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (var pair in this)
            {
                writer.WriteStartElement("item");
                keySerializer.Serialize(writer, pair.Key);
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
            }
        }
    }
}
