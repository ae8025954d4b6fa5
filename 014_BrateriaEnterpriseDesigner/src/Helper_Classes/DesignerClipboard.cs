using System.IO;
using System.Windows;
using Brateria.Enterprise.Common.Json;
using Newtonsoft.Json;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// Copies profiles, workflows and locators through the Windows clipboard, as the compact JSON the process files are
    /// written with (with its type name), under a format named by the caller. A copy can be pasted in another designer,
    /// into another configuration.
    /// </summary>
    public static class DesignerClipboard
    {
        public static void SetData(string format, object data)
        {
            var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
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
            using var reader = new JsonTextReader(new StringReader(json));
            if (serializer.Deserialize<object>(reader) is not T value)
            {
                return false;
            }

            data = value;
            return true;
        }
    }
}
