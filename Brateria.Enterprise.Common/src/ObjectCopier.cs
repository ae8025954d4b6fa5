using System.IO;
using Brateria.Enterprise.Common.Json;
using Newtonsoft.Json;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Deep copies through the product's compact JSON serializer, the one the process files are
    /// written with. The copy therefore holds exactly what a saved process keeps: writable
    /// properties only, shared instances stay shared inside the copy, and members the serializer
    /// skips (read-only, [JsonIgnore]) are not carried over.
    /// </summary>
    public static class ObjectCopier
    {
        /// <summary>
        /// Null gives null. The root is written as T, so a derived instance gets its type name and
        /// comes back as that derived type.
        /// </summary>
        public static T Clone<T>(this T source)
        {
            if (source == null)
            {
                return default;
            }

            JsonSerializer serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
            using var writer = new StringWriter();
            serializer.Serialize(writer, source, typeof(T));

            using var reader = new JsonTextReader(new StringReader(writer.ToString()));
            return serializer.Deserialize<T>(reader);
        }
    }
}
