using System.IO;
using System.Xml.Serialization;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Reads objects that were written with the .NET XmlSerializer, such as the option files a
    /// calling process hands to the recognition program.
    /// </summary>
    public static class ObjectXmlSerializer
    {
        public static T DeSerializeObjectFromFile<T>(string fileName)
        {
            var serializer = new XmlSerializer(typeof(T));
            using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            return (T)serializer.Deserialize(stream);
        }
    }
}
