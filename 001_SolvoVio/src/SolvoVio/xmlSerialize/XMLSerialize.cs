using System.IO;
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
            using (FileStream stream = File.Create(path))
            {
                new XmlSerializer(obj.GetType()).Serialize(stream, obj);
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
