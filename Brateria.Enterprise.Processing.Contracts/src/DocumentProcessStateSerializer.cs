/*
 * Reads and writes DocumentProcessState as JSON through Newtonsoft, using a compact serializer
 * with TypeNameHandling.Auto. Path overloads open files through FileStorage.Current, while the
 * other overloads use caller-owned readers and writers. Reading loads the whole document into a
 * JObject, converts it and keeps the JObject on the state. Writing merges the fresh serialization
 * over that kept JObject, so members the type does not map survive a load-save round trip.
 */
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace Brateria.Enterprise.Processing.Contracts;

public static class DocumentProcessStateSerializer
{
    public static DocumentProcessState Deserialize(string path)
        => Deserialize<DocumentProcessState>(path);

    public static TState Deserialize<TState>(string path) where TState : DocumentProcessState
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A new serializer is built on each call, so no settings are shared between calls.
        var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
        using var stream = FileStorage.Current.OpenRead(path);
        using var reader = new StreamReader(stream);
        return Deserialize<TState>(reader, serializer, path);
    }

    public static DocumentProcessState Deserialize(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
        return Deserialize<DocumentProcessState>(reader, serializer, "stream");
    }

    private static TState Deserialize<TState>(
        TextReader reader,
        JsonSerializer serializer,
        string source) where TState : DocumentProcessState
    {
        // CloseInput false leaves disposal of the reader to its owner.
        using var jsonReader = new JsonTextReader(reader)
        {
            CloseInput = false
        };

        var originalJson = JObject.Load(jsonReader);
        var state = originalJson.ToObject<TState>(serializer);
        // The error message names the path, or "stream" for the reader overload.
        if (state is null)
        {
            throw new JsonSerializationException($"Document process state '{source}' is empty.");
        }

        state.OriginalJson = originalJson;
        return state;
    }

    public static void Serialize(string path, DocumentProcessState state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(state);

        var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
        using var stream = FileStorage.Current.OpenWrite(path);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        Serialize(writer, state, serializer);
    }

    public static void Serialize(TextWriter writer, DocumentProcessState state)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(state);

        var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
        Serialize(writer, state, serializer);
    }

    private static void Serialize(TextWriter writer, DocumentProcessState state, JsonSerializer serializer)
    {
        using var jsonWriter = new JsonTextWriter(writer)
        {
            CloseOutput = false
        };
        // Example: original {"A":1,"L":[1,2],"X":5} and new {"A":2,"L":[3]} give
        // {"A":2,"L":[3],"X":5}.
        var newJson = JObject.FromObject(state, serializer);
        var jsonToWrite = newJson;
        if (state.OriginalJson is not null)
        {
            // Cloning keeps OriginalJson as loaded, so every later save merges against the same
            // snapshot.
            var merged = (JObject)state.OriginalJson.DeepClone();
            // Arrays are replaced, so removed items do not come back. Null values in the new JSON
            // overwrite old values.
            merged.Merge(newJson, new JsonMergeSettings
            {
                MergeArrayHandling = MergeArrayHandling.Replace,
                MergeNullValueHandling = MergeNullValueHandling.Merge
            });
            jsonToWrite = merged;
        }

        jsonToWrite.WriteTo(jsonWriter);
        // Flush pushes the JSON into the TextWriter, which stays open because CloseOutput is
        // false.
        jsonWriter.Flush();
    }

}
