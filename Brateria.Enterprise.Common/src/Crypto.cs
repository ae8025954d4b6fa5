using System.Collections.Generic;
using System.IO;
using System.Text;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Structures;
using Newtonsoft.Json;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Writes and reads the JSON files that carry a document process, OCR results (.orf), a
    /// workflow document or an import index (.orf of an import) between activities, services and
    /// the portal. All go through the compact serializer of Brateria.Enterprise.Common.Json, the
    /// same one the processing contracts use for process state, so type names stay bound to the
    /// allow-listed types.
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// The root is written as T: a process passed as an interface or base type gets its type
        /// name, so DeserializeDocProcess gets the same class back.
        /// </summary>
        public static void SerializeDocProcess<T>(string path, T docProcess)
        {
            Serialize(path, docProcess);
        }

        public static T DeserializeDocProcess<T>(string path)
        {
            return Deserialize<T>(path);
        }

        /// <summary>
        /// processId names the process in the error raised when the file cannot be written.
        /// </summary>
        public static void SerializeOcrResults(string path, List<OcrResult> ocrResults, int processId = 0)
        {
            try
            {
                Serialize(path, ocrResults);
            }
            catch (IOException ex)
            {
                throw new IOException($"OCR results of process {processId} could not be written to '{path}': {ex.Message}", ex);
            }
        }

        public static List<OcrResult> DeserializeOcrResults(string path)
        {
            return Deserialize<List<OcrResult>>(path);
        }

        public static void SerializeWorkflowDocument(string path, WorkflowDocument document)
        {
            Serialize(path, document);
        }

        public static WorkflowDocument DeserializeWorkflowDocument(string path)
        {
            return Deserialize<WorkflowDocument>(path);
        }

        public static void SerializeImportInfo(string path, ImportInfo info)
        {
            Serialize(path, info);
        }

        public static ImportInfo DeserializeImportInfo(string path)
        {
            return Deserialize<ImportInfo>(path);
        }

        /// <summary>
        /// Overwrites an existing file. UTF-8 without byte order mark.
        /// </summary>
        private static void Serialize<T>(string path, T value)
        {
            JsonSerializer serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            using var jsonWriter = new JsonTextWriter(writer);
            serializer.Serialize(jsonWriter, value, typeof(T));
        }

        /// <summary>
        /// An empty file gives null.
        /// </summary>
        private static T Deserialize<T>(string path)
        {
            JsonSerializer serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new StreamReader(stream);
            using var jsonReader = new JsonTextReader(reader);
            return serializer.Deserialize<T>(jsonReader);
        }
    }
}
