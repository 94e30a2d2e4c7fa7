/*
 * Loads and saves an object of type T as XML in a named file through XmlSerializer; Load refuses
 * DTDs and resolves no external resources.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace OptionsCache
{
    public class XmlSerializationHelper
    {
        public static T Load<T>(string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (TextReader reader = new StreamReader(fileName))
            using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                // Malformed XML or a root element that does not match T surfaces as an
                // InvalidOperationException from Deserialize.
                return (T)serializer.Deserialize(xmlReader);
            }
        }

        public static void Save<T>(T obj, string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (TextWriter writer = new StreamWriter(fileName))
            {
                serializer.Serialize(writer, obj);
            }
        }
    }
}
