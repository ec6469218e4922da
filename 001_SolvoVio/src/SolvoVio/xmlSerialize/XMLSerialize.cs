using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SolvoVio.xmlSerialize
{
    /// <summary>
    /// Saves objects as XML files and reads them back.
    /// </summary>
    public static class XMLSerialize
    {
        public static void Serialize2Xml(string path, object obj)
        {
            // Carriage returns are written as character references, since reading XML turns a
            // plain "\r\n" into "\n".
            using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
        }

        public static T DeserializeFromXml<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
