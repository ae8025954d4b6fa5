using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// Copies profiles, workflows and locators through the Windows clipboard, as the compact JSON the process files are
    /// written with (with its type name), under a format named by the caller. A copy can be pasted in another designer,
    /// into another configuration. The components a copied object carries (StoreItems keeps them in its non-public Stored
    /// members) are written with it, so that the paste can add them to the other configuration.
    /// </summary>
    public static class DesignerClipboard
    {
        private static readonly StoredMembersResolver Resolver = new StoredMembersResolver();

        public static void SetData(string format, object data)
        {
            var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
            serializer.ContractResolver = Resolver;
            using var writer = new StringWriter();
            serializer.Serialize(writer, data, typeof(object));
            Clipboard.SetData(format, writer.ToString());
        }

        public static bool ContainsData(string format)
        {
            return Clipboard.ContainsData(format);
        }

        public static bool TryGetData<T>(string format, out T data)
        {
            data = default;
            if (Clipboard.GetData(format) is not string json)
            {
                return false;
            }

            var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
            serializer.ContractResolver = Resolver;
            using var reader = new JsonTextReader(new StringReader(json));
            if (serializer.Deserialize<object>(reader) is not T value)
            {
                return false;
            }

            data = value;
            return true;
        }

        private class StoredMembersResolver : WritablePropertiesOnlyResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = base.CreateProperties(type, memberSerialization);
                foreach (var member in type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
                             .Where(p => p.Name.StartsWith("Stored") && p.CanRead && p.CanWrite && properties.All(q => q.UnderlyingName != p.Name)))
                {
                    var property = CreateProperty(member, memberSerialization);
                    property.Readable = property.Writable = true;
                    properties.Add(property);
                }

                return properties;
            }
        }
    }
}
