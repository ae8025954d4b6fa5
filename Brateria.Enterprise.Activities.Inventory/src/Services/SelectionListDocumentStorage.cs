/*
 * Saves and loads workflow documents as JSON files. Writing goes through
 * SelectionListStoredDocument with System.Text.Json, and reading picks a path by whether the root
 * has a Format property. A document without one is read as the older Newtonsoft shape. Its raw
 * JSON is first rewritten with references inlined and execution-graph properties removed, then
 * deserialized with a resolver that skips the same properties. RestoreLegacyProvenance then walks
 * the original JSON again to rebuild executed locators and each extraction field's locator data.
 * Copy round-trips a document through the current format in memory.
 */
using Brateria.Enterprise.Common.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;

namespace Brateria.Enterprise.Activities.Inventory.Services
{
    public static class SelectionListDocumentStorage
    {
        /// <summary>
        /// Value the Format property must hold for Read to take the current-format path; any other
        /// value is rejected rather than treated as legacy.
        /// </summary>
        public const string Format = "selection-list-document-v1";
        /// <summary>
        /// Shared by Write and Copy so both produce the shape Read expects; WhenWritingDefault
        /// omits default-valued properties, so the stored type must tolerate their absence on read.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            IgnoreReadOnlyProperties = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            MaxDepth = 64
        };

        /// <summary>
        /// CreateNew makes this throw if the file already exists, so an existing document is not
        /// overwritten; Flush(true) asks the OS to push the bytes to disk before the stream closes.
        /// </summary>
        public static void Write(string path, WorkflowDocument source)
        {
            using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write);
            JsonSerializer.Serialize(stream, SelectionListStoredDocument.Capture(source), Options);
            stream.Flush(true);
        }

        public static WorkflowDocument Read(string path) => Read(File.ReadAllBytes(path));
        public static WorkflowDocument Read(byte[] bytes)
        {
            using JsonDocument shape = JsonDocument.Parse(bytes);
            // Presence of Format alone selects the current path; a Format whose string differs, or
            // is JSON null, throws instead of falling back to the legacy reader.
            if (shape.RootElement.TryGetProperty("Format", out JsonElement format))
            {
                if (format.GetString() != Format) throw new InvalidDataException("Unsupported selection-list document format.");
                return JsonSerializer.Deserialize<SelectionListStoredDocument>(bytes, Options)!.Restore();
            }
            using Newtonsoft.Json.JsonTextReader source = new(new StreamReader(new MemoryStream(WithoutExecutionGraph(shape.RootElement), false)));
            // TypeNameHandling.Auto lets the $type tags that WithoutExecutionGraph keeps choose
            // the concrete types.
            Newtonsoft.Json.JsonSerializer serializer = BrateriaJsonSerializer.CreateCompact(Newtonsoft.Json.TypeNameHandling.Auto);
            serializer.ContractResolver = new PublicationLegacyResolver();
            WorkflowDocument document = serializer.Deserialize<WorkflowDocument>(source) ?? throw new InvalidDataException("The prepared document is missing.");
            // Must run after deserialization: it pairs JSON results with the deserialized
            // ExtractionResults by position and fills in what the resolver skipped.
            RestoreLegacyProvenance(document, shape.RootElement);
            return document;
        }

        /// <summary>
        /// Serializes to the current format in memory and reads it back, so the copy goes through
        /// the same Restore path as a file.
        /// </summary>
        public static WorkflowDocument Copy(WorkflowDocument source) => Read(JsonSerializer.SerializeToUtf8Bytes(SelectionListStoredDocument.Capture(source), Options));

        /// <summary>
        /// Rewrites legacy reference-preserving JSON into a plain tree: each {$ref} is replaced by
        /// the object carrying that $id, $id markers and graph-related properties are dropped, and
        /// a reference back to an object already on the current path becomes null to break the
        /// cycle.
        /// </summary>
        private static byte[] WithoutExecutionGraph(JsonElement root)
        {
            // Maps each $id to its object; a repeated $id keeps the last one seen.
            Dictionary<string, JsonElement> refs = [];
            void Index(JsonElement node)
            {
                if (node.ValueKind == JsonValueKind.Object) { if (node.TryGetProperty("$id", out JsonElement id)) refs[id.GetString()!] = node; foreach (JsonProperty p in node.EnumerateObject()) Index(p.Value); }
                else if (node.ValueKind == JsonValueKind.Array) foreach (JsonElement e in node.EnumerateArray()) Index(e);
            }
            // ancestors holds only the $ids on the path from the root to the current node.
            void Write(JsonElement node, Utf8JsonWriter writer, HashSet<string> ancestors)
            {
                // Only one hop is resolved; a $ref with no matching $id throws
                // KeyNotFoundException from the dictionary lookup.
                if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("$ref", out JsonElement r)) node = refs[r.GetString()!];
                if (node.ValueKind == JsonValueKind.Object)
                {
                    string? id = node.TryGetProperty("$id", out JsonElement i) ? i.GetString() : null;
                    // Example: an object with $id 1 whose child is {$ref 1} resolves back to the
                    // same object, finds 1 already in ancestors, and is written as null.
                    if (id != null && !ancestors.Add(id)) { writer.WriteNullValue(); return; }
                    writer.WriteStartObject();
                    foreach (JsonProperty p in node.EnumerateObject())
                    {
                        // These names are skipped on every object at any depth, whatever its type.
                        if (p.Name is "$id" or "Locator" or "StoredLocator" or "ExecutedLocators" or "DocumentTypeFields" or "Anchor" or "Parent" or "Document") continue;
                        writer.WritePropertyName(p.Name); Write(p.Value, writer, ancestors);
                    }
                    writer.WriteEndObject();
                    // Removing the id on the way out means a shared but non-cyclic object
                    // referenced by two siblings is inlined twice rather than nulled.
                    if (id != null) ancestors.Remove(id);
                }
                else if (node.ValueKind == JsonValueKind.Array)
                {
                    writer.WriteStartArray(); foreach (JsonElement e in node.EnumerateArray()) Write(e, writer, ancestors); writer.WriteEndArray();
                }
                else node.WriteTo(writer);
            }
            Index(root);
            using MemoryStream stream = new();
            // Disposing the writer here flushes it, so the stream holds the complete JSON before
            // ToArray.
            using (Utf8JsonWriter writer = new(stream)) Write(root, writer, []);
            return stream.ToArray();
        }

        /// <summary>
        /// Reads the original, unstripped JSON to rebuild what the legacy deserialization skipped:
        /// the executed locators and each extraction field's locator, locator field id and name,
        /// and target type.
        /// </summary>
        private static void RestoreLegacyProvenance(WorkflowDocument document, JsonElement root)
        {
            Dictionary<string, JsonElement> refs = [];
            void Index(JsonElement node)
            {
                if (node.ValueKind == JsonValueKind.Object)
                {
                    if (node.TryGetProperty("$id", out JsonElement id)) refs[id.GetString()!] = node;
                    foreach (JsonProperty p in node.EnumerateObject()) Index(p.Value);
                }
                else if (node.ValueKind == JsonValueKind.Array) foreach (JsonElement e in node.EnumerateArray()) Index(e);
            }
            // Follows a single $ref; non-objects and objects without $ref come back unchanged.
            JsonElement ResolveElement(JsonElement node)
            {
                if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty("$ref", out JsonElement r))
                    return node;
                return refs[r.GetString()!];
            }
            StoredLocator ReadLocator(JsonElement locator)
            {
                locator = ResolveElement(locator);
                string? tag = Value(locator, "$type");
                // Takes the simple type name from an assembly-qualified $type, e.g.
                // 'A.B.SelectionListLocator, Asm' gives 'SelectionListLocator'.
                string? name = tag == null ? null : tag.Split(',')[0].Split('.').Last();
                // Names not listed fall back to a case-sensitive enum name match; a locator with
                // no $type gives a null name, which fails that match and throws.
                LocatorTypes type = name switch
                {
                    "PublishedLocator" => locator.TryGetProperty("Type", out JsonElement v) ? (LocatorTypes)v.GetInt32() : default,
                    "SelectionListModelLocator" => LocatorTypes.SelectionListModel,
                    "SelectionListLocator" => LocatorTypes.SelectionList,
                    "OnnxClassifierLocator" => LocatorTypes.Classifier,
                    "ClassLocator" => LocatorTypes.Classifier,
                    "FunctionFileLocator" => LocatorTypes.FunctionFileLocator,
                    "NlpLocator" => LocatorTypes.Nlp,
                    "MailHeaderLocator" => LocatorTypes.MailHeader,
                    "ContentMatchLocator" => LocatorTypes.ContentMatch,
                    _ => Enum.TryParse(name, out LocatorTypes parsed) ? parsed : throw new InvalidDataException($"Unknown published locator type '{name}'.")
                };
                // Only the id, name and resolved type are kept; a missing Id becomes Guid.Empty.
                return new StoredLocator
                {
                    Id = locator.TryGetProperty("Id", out JsonElement id) ? id.GetGuid() : Guid.Empty,
                    Name = Value(locator, "Name"),
                    Type = type
                };
            }
            ILocator ReadRouteLocator(JsonElement e) => ReadLocator(e).Restore();
            Index(root);
            // A missing or non-array ExecutedLocators yields an empty list, and this is set before
            // the early return below.
            document.ExecutedLocators = root.TryGetProperty("ExecutedLocators", out JsonElement executed) && executed.ValueKind == JsonValueKind.Array
                ? executed.EnumerateArray().Select(ReadRouteLocator).ToList()
                : [];
            // Without extraction results there is nothing more to restore.
            if (!root.TryGetProperty("ExtractionResults", out JsonElement ec) || !ResolveElement(ec).TryGetProperty("Results", out JsonElement results))
                return;
            int indexResult = 0;
            foreach (JsonElement result in results.EnumerateArray())
            {
                // Each JSON entry is matched by position, so this relies on the deserialized
                // results having the same order and count as the JSON array.
                IExtractionResult restored = document.ExtractionResults.Results[indexResult++];
                JsonElement e = ResolveElement(ResolveElement(result).GetProperty("ExtractionField"));
                // Starts from the deserialized field and overlays values read straight from the
                // JSON.
                StoredExtractionField field = StoredExtractionField.Capture(restored.ExtractionField);
                if (e.TryGetProperty("TargetType", out JsonElement t)) field.TargetType = (TargetTypes)t.GetInt32();
                if (e.TryGetProperty("LocatorFieldId", out JsonElement lf)) field.LocatorFieldId = lf.GetGuid();
                // An object LocatorField supplies the name and, if it has an Id, overrides the
                // LocatorFieldId read just above.
                if (e.TryGetProperty("LocatorField", out JsonElement lfNode)) { if (ResolveElement(lfNode).ValueKind == JsonValueKind.Object) { JsonElement n = ResolveElement(lfNode); field.LocatorFieldName = Value(n, "Name"); if (n.TryGetProperty("Id", out JsonElement id)) field.LocatorFieldId = id.GetGuid(); } }
                if (e.TryGetProperty("Locator", out JsonElement locatorNode))
                {
                    if (ResolveElement(locatorNode).ValueKind == JsonValueKind.Object)
                    {
                        JsonElement stored = ResolveElement(locatorNode);
                        field.Locator = ReadLocator(stored);
                        // Searches the locator's Fields and TableLocatorFields for the entry whose
                        // Id equals the chosen LocatorFieldId; a match replaces any name from
                        // LocatorField, and the last match wins.
                        foreach (JsonProperty p in stored.EnumerateObject().Where(p => p.Name is "Fields" or "TableLocatorFields"))
                            if (p.Value.ValueKind == JsonValueKind.Array)
                                foreach (JsonElement child in p.Value.EnumerateArray())
                                {
                                    JsonElement resolved = ResolveElement(child);
                                    if (resolved.TryGetProperty("Id", out JsonElement id) && id.GetGuid() == field.LocatorFieldId)
                                        field.LocatorFieldName = Value(resolved, "Name");
                                }
                    }
                }
                // Rebuilds the field from the stored form so the overlaid values take effect on
                // the restored result.
                restored.ExtractionField = field.Restore();
            }
        }

        /// <summary>
        /// Makes Newtonsoft skip the three properties that RestoreLegacyProvenance rebuilds from
        /// the raw JSON, on top of what the base resolver already filters.
        /// </summary>
        private sealed class PublicationLegacyResolver : WritablePropertiesOnlyResolver
        {
            protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, Newtonsoft.Json.MemberSerialization serialization)
            {
                IList<Newtonsoft.Json.Serialization.JsonProperty> properties = base.CreateProperties(type, serialization);
                foreach (Newtonsoft.Json.Serialization.JsonProperty p in properties)
                    if (typeof(IExtractionField).IsAssignableFrom(type) && p.PropertyName == "Locator" ||
                        type == typeof(WorkflowDocument) && p.PropertyName == "ExecutedLocators" ||
                        type == typeof(DocumentType) && p.PropertyName == "DocumentTypeFields")
                        p.Ignored = true;
                return properties;
            }
        }

        /// <summary>
        /// Returns the named string property, or null when the node is not an object, lacks the
        /// property, or holds JSON null.
        /// </summary>
        internal static string? Value(JsonElement node, string name) => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out JsonElement v) ? v.GetString() : null;
    }
}
