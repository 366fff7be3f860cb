namespace Common
{
    using System.IO;
    using System.Xml.Serialization;

    public static class Utilities
    {
        /// <summary>
        /// Writes the object to the file as XML, replacing any earlier content.
        /// </summary>
        public static void ObjectToXmlFile<T>(string fileName, T obj)
        {
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }

        /// <summary>
        /// Reads an object of type T back from an XML file written by ObjectToXmlFile.
        /// </summary>
        public static T XmlFileToObject<T>(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
