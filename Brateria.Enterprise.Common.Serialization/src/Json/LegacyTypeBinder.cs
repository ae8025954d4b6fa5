/*
 * Maps type names from older JSON to current CLR types and limits which types Newtonsoft.Json may
 * create or write. The static constructor fills both dictionaries once from a name table,
 * resolving each target through ResolveMappedType, which renames CE* prefixes and falls back to
 * ResolveAssemblyQualifiedType. BindToType tries an exact map hit, then three namespace rewrites
 * that only look in the map again, then the allowlist path through TryResolveAllowedType and
 * IsAllowedClrType. BindToName and BindToType depend on the maps being filled first, and only the
 * static constructor writes them. IsKnownLegacyTypeName only looks at the strings and loads
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace Brateria.Enterprise.Common.Json
{
    /// <summary>
    /// Binder for Newtonsoft.Json type names. Reading accepts a name only if it is in the legacy
    /// map, reaches a map key through one of the namespace rewrites, or names a type under
    /// Brateria.Enterprise. from an allowed assembly. Anything else throws. Writing emits the
    /// current assembly and full type name and never a legacy key.
    /// </summary>
    public class LegacyTypeBinder : ISerializationBinder
    {
        /// <summary>
        /// Keys are the table's legacy names plus each resolved type's FullName, added by
        /// RegisterType. A current full name without an assembly therefore also matches in a single
        /// lookup in BindToType.
        /// </summary>
        private static readonly Dictionary<string, Type> LegacyCompactToFullTypeMap;
        /// <summary>
        /// Filled together with the forward map. BindToName only uses it to test whether a type is
        /// mapped.
        /// </summary>
        private static readonly Dictionary<Type, string> LegacyFullToCompactTypeMap;

        /// <summary>
        /// Matched ordinally and case-sensitively. The trailing dot keeps a namespace such as
        /// Brateria.EnterpriseTools from passing.
        /// </summary>
        private static readonly string[] AllowedTypePrefixes =
        {
            "Brateria.Enterprise."
        };

        /// <summary>
        /// Compared with the assembly simple name in IsAllowedClrType and with the assembly string
        /// from the JSON in IsAllowedTypeName. The CE* entries have no trailing dot, so any
        /// assembly whose name starts with those letters, such as CEActExtraction, passes.
        /// </summary>
        private static readonly string[] AllowedAssemblyPrefixes =
        {
            "Brateria.Enterprise.",
            "CEAct",
            "CECommon",
            "CEConnector",
            "CEImport",
            "CEScripting",
            "CEStructures"
        };

        /// <summary>
        /// Runs once, before the class is first used. It fills both maps in place, and in the code
        /// here nothing writes to them afterwards.
        /// </summary>
        static LegacyTypeBinder()
        {
            LegacyCompactToFullTypeMap = new Dictionary<string, Type>();
            LegacyFullToCompactTypeMap = new Dictionary<Type, string>();

            // Common Structures
            var mappings = new Dictionary<string, string>
            {
                { "Alternative", "Brateria.Enterprise.Common.Structures.Alternative, Brateria.Enterprise.Common" },
                { "ExtractionResults", "Brateria.Enterprise.Common.Structures.ExtractionResults, Brateria.Enterprise.Common" },
                { "WorkflowDocument", "Brateria.Enterprise.Common.Structures.WorkflowDocument, Brateria.Enterprise.Common" },
                { "ImportInfo", "Brateria.Enterprise.Common.Structures.ImportInfo, Brateria.Enterprise.Common" },
                { "OcrResult", "Brateria.Enterprise.Common.Structures.OcrResult, Brateria.Enterprise.Common.Serialization" },
                
                // Activity Settings
                { "ExtInfoExportSettings", "Brateria.Enterprise.Activities.ExtInfoExport.Settings.ExtInfoExportSettings, Brateria.Enterprise.Activities.ExtInfoExport" },
                { "CleanupAdvancedSettings", "Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupAdvancedSettings, Brateria.Enterprise.Activities.ImageCleanup" },
                { "CleanupSettings", "Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupSettings, Brateria.Enterprise.Activities.ImageCleanup" },
                { "BarcodeSettings", "Brateria.Enterprise.Activities.Recognition.Settings.BarcodeSettings, Brateria.Enterprise.Activities.Recognition" },
                { "IcrSettings", "Brateria.Enterprise.Activities.Recognition.Settings.IcrSettings, Brateria.Enterprise.Activities.Recognition" },
                { "OcrSettings", "Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings, Brateria.Enterprise.Activities.Recognition" },
                { "OmrSettings", "Brateria.Enterprise.Activities.Recognition.Settings.OmrSettings, Brateria.Enterprise.Activities.Recognition" },
                { "RoutingProject", "Brateria.Enterprise.Activities.Routing.Settings.Project, Brateria.Enterprise.Activities.Routing" },
                { "ZoneSelectionSettings", "Brateria.Enterprise.Activities.ZoneSelection.Settings.ZoneSelectionSettings, Brateria.Enterprise.Activities.ZoneSelection" },

                // Extraction
                { "CEActExtraction.Settings.ExtractionResult", "CEActExtraction.Settings.ExtractionResult, CEActExtraction" },
                { "ExtractionResult", "CEActExtraction.Settings.ExtractionResult, CEActExtraction" },
                { "CEActExtraction.Settings.ExtractionField", "CEActExtraction.Settings.ExtractionField, CEActExtraction" },
                { "ExtractionField", "CEActExtraction.Settings.ExtractionField, CEActExtraction" },

                { "CEActExtraction.Settings.ExtractionTypes.Dictionary", "CEActExtraction.Settings.Databases.Dictionary, CEActExtraction" },
                { "CEActExtraction.Settings.Databases.Dictionary", "CEActExtraction.Settings.Databases.Dictionary, CEActExtraction" },
                { "Dictionary", "CEActExtraction.Settings.Databases.Dictionary, CEActExtraction" },
                
                { "CEActExtraction.Settings.ExtractionTypes.LocalDatabase", "CEActExtraction.Settings.Databases.LocalDatabase, CEActExtraction" },
                { "CEActExtraction.Settings.Databases.LocalDatabase", "CEActExtraction.Settings.Databases.LocalDatabase, CEActExtraction" },
                { "LocalDatabase", "CEActExtraction.Settings.Databases.LocalDatabase, CEActExtraction" },

                { "CEActExtraction.Settings.ExtractionTypes.RelationalDatabase", "CEActExtraction.Settings.Databases.RelationalDatabase, CEActExtraction" },
                { "CEActExtraction.Settings.Databases.RelationalDatabase", "CEActExtraction.Settings.Databases.RelationalDatabase, CEActExtraction" },
                { "RelationalDatabase", "CEActExtraction.Settings.Databases.RelationalDatabase, CEActExtraction" },

                // Locators
                { "CEActExtraction.Settings.ScriptLocator", "CEActExtraction.Settings.Locators.ScriptLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.ScriptLocator", "CEActExtraction.Settings.Locators.ScriptLocator, CEActExtraction" },
                { "ScriptLocator", "CEActExtraction.Settings.Locators.ScriptLocator, CEActExtraction" },

                { "CEActExtraction.Settings.TableLocator", "CEActExtraction.Settings.Locators.TableLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.TableLocator", "CEActExtraction.Settings.Locators.TableLocator, CEActExtraction" },
                { "TableLocator", "CEActExtraction.Settings.Locators.TableLocator, CEActExtraction" },

                { "CEActExtraction.Settings.BarcodeLocator", "CEActExtraction.Settings.Locators.BarcodeLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.BarcodeLocator", "CEActExtraction.Settings.Locators.BarcodeLocator, CEActExtraction" },
                { "BarcodeLocator", "CEActExtraction.Settings.Locators.BarcodeLocator, CEActExtraction" },

                { "CEActExtraction.Settings.ZoneLocator", "CEActExtraction.Settings.Locators.ZoneLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.ZoneLocator", "CEActExtraction.Settings.Locators.ZoneLocator, CEActExtraction" },
                { "ZoneLocator", "CEActExtraction.Settings.Locators.ZoneLocator, CEActExtraction" },

                { "CEActExtraction.Settings.DatabaseLocator", "CEActExtraction.Settings.Locators.DatabaseLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.DatabaseLocator", "CEActExtraction.Settings.Locators.DatabaseLocator, CEActExtraction" },
                { "DatabaseLocator", "CEActExtraction.Settings.Locators.DatabaseLocator, CEActExtraction" },

                { "CEActExtraction.Settings.ComboLocator", "CEActExtraction.Settings.Locators.ComboLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.ComboLocator", "CEActExtraction.Settings.Locators.ComboLocator, CEActExtraction" },
                { "ComboLocator", "CEActExtraction.Settings.Locators.ComboLocator, CEActExtraction" },

                { "CEActExtraction.Settings.TrainableLocator", "CEActExtraction.Settings.Locators.TrainableLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.TrainableLocator", "CEActExtraction.Settings.Locators.TrainableLocator, CEActExtraction" },
                { "TrainableLocator", "CEActExtraction.Settings.Locators.TrainableLocator, CEActExtraction" },

                { "CEActExtraction.Settings.InvoiceLocator", "CEActExtraction.Settings.Locators.InvoiceLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.InvoiceLocator", "CEActExtraction.Settings.Locators.InvoiceLocator, CEActExtraction" },
                { "InvoiceLocator", "CEActExtraction.Settings.Locators.InvoiceLocator, CEActExtraction" },

                { "CEActExtraction.Settings.FunctionFileLocator", "CEActExtraction.Settings.Locators.FunctionFileLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.FunctionFileLocator", "CEActExtraction.Settings.Locators.FunctionFileLocator, CEActExtraction" },
                { "FunctionFileLocator", "CEActExtraction.Settings.Locators.FunctionFileLocator, CEActExtraction" },

                { "CEActExtraction.Settings.ClassLocator", "CEActExtraction.Settings.Locators.ClassLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.ClassLocator", "CEActExtraction.Settings.Locators.ClassLocator, CEActExtraction" },
                { "ClassLocator", "CEActExtraction.Settings.Locators.ClassLocator, CEActExtraction" },

                { "CEActExtraction.Settings.NlpLocator", "CEActExtraction.Settings.Locators.NlpLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.NlpLocator", "CEActExtraction.Settings.Locators.NlpLocator, CEActExtraction" },
                { "NlpLocator", "CEActExtraction.Settings.Locators.NlpLocator, CEActExtraction" },

                { "CEActExtraction.Settings.PersonLocator", "CEActExtraction.Settings.Locators.PersonLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.PersonLocator", "CEActExtraction.Settings.Locators.PersonLocator, CEActExtraction" },
                { "PersonLocator", "CEActExtraction.Settings.Locators.PersonLocator, CEActExtraction" },

                { "CEActExtraction.Settings.SignatureLocator", "CEActExtraction.Settings.Locators.SignatureLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.SignatureLocator", "CEActExtraction.Settings.Locators.SignatureLocator, CEActExtraction" },
                { "SignatureLocator", "CEActExtraction.Settings.Locators.SignatureLocator, CEActExtraction" },

                { "CEActExtraction.Settings.MailHeaderLocator", "CEActExtraction.Settings.Locators.MailHeaderLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.MailHeaderLocator", "CEActExtraction.Settings.Locators.MailHeaderLocator, CEActExtraction" },
                { "MailHeaderLocator", "CEActExtraction.Settings.Locators.MailHeaderLocator, CEActExtraction" },

                { "CEActExtraction.Settings.FormatLocator", "CEActExtraction.Settings.Locators.FormatLocator, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.FormatLocator", "CEActExtraction.Settings.Locators.FormatLocator, CEActExtraction" },
                { "FormatLocator", "CEActExtraction.Settings.Locators.FormatLocator, CEActExtraction" },

                // Locator fields
                { "CEActExtraction.Settings.TrainableLocatorField", "CEActExtraction.Settings.Locators.TrainableLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.TrainableLocatorField", "CEActExtraction.Settings.Locators.TrainableLocatorField, CEActExtraction" },
                { "TrainableLocatorField", "CEActExtraction.Settings.Locators.TrainableLocatorField, CEActExtraction" },

                { "CEActExtraction.Settings.NlpLocatorField", "CEActExtraction.Settings.Locators.NlpLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.NlpLocatorField", "CEActExtraction.Settings.Locators.NlpLocatorField, CEActExtraction" },
                { "NlpLocatorField", "CEActExtraction.Settings.Locators.NlpLocatorField, CEActExtraction" },

                { "CEActExtraction.Settings.TableLocatorField", "CEActExtraction.Settings.Locators.TableLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.TableLocatorField", "CEActExtraction.Settings.Locators.TableLocatorField, CEActExtraction" },
                { "TableLocatorField", "CEActExtraction.Settings.Locators.TableLocatorField, CEActExtraction" },

                { "CEActExtraction.Settings.ZoneLocatorField", "CEActExtraction.Settings.Locators.ZoneLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.ZoneLocatorField", "CEActExtraction.Settings.Locators.ZoneLocatorField, CEActExtraction" },
                { "ZoneLocatorField", "CEActExtraction.Settings.Locators.ZoneLocatorField, CEActExtraction" },

                { "CEActExtraction.Settings.DatabaseLocatorField", "CEActExtraction.Settings.Locators.DatabaseLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.DatabaseLocatorField", "CEActExtraction.Settings.Locators.DatabaseLocatorField, CEActExtraction" },
                { "DatabaseLocatorField", "CEActExtraction.Settings.Locators.DatabaseLocatorField, CEActExtraction" },

                { "CEActExtraction.Settings.InvoiceLocatorField", "CEActExtraction.Settings.Locators.InvoiceLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.InvoiceLocatorField", "CEActExtraction.Settings.Locators.InvoiceLocatorField, CEActExtraction" },
                { "InvoiceLocatorField", "CEActExtraction.Settings.Locators.InvoiceLocatorField, CEActExtraction" },

                { "CEActExtraction.Settings.FunctionFileLocatorField", "CEActExtraction.Settings.Locators.FunctionFileLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.FunctionFileLocatorField", "CEActExtraction.Settings.Locators.FunctionFileLocatorField, CEActExtraction" },
                { "FunctionFileLocatorField", "CEActExtraction.Settings.Locators.FunctionFileLocatorField, CEActExtraction" },

                { "CEActExtraction.Settings.ClassLocatorField", "CEActExtraction.Settings.Locators.ClassLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.ClassLocatorField", "CEActExtraction.Settings.Locators.ClassLocatorField, CEActExtraction" },
                { "ClassLocatorField", "CEActExtraction.Settings.Locators.ClassLocatorField, CEActExtraction" },

                { "CEActExtraction.Settings.MailHeaderLocatorField", "CEActExtraction.Settings.Locators.MailHeaderLocatorField, CEActExtraction" },
                { "CEActExtraction.Settings.Locators.MailHeaderLocatorField", "CEActExtraction.Settings.Locators.MailHeaderLocatorField, CEActExtraction" },
                { "MailHeaderLocatorField", "CEActExtraction.Settings.Locators.MailHeaderLocatorField, CEActExtraction" },

                // Recognition
                { "CEActRecognition.Settings.OcrEngineAbbyySettings", "CEActRecognition.Settings.Engines.OcrEngineAbbyySettings, CEActRecognition" },
                { "CEActRecognition.Settings.Engines.OcrEngineAbbyySettings", "CEActRecognition.Settings.Engines.OcrEngineAbbyySettings, CEActRecognition" },
                { "OcrEngineAbbyySettings", "CEActRecognition.Settings.Engines.OcrEngineAbbyySettings, CEActRecognition" },

                { "CEActRecognition.Settings.IcrEngineAbbyySettings", "CEActRecognition.Settings.Engines.IcrEngineAbbyySettings, CEActRecognition" },
                { "CEActRecognition.Settings.Engines.IcrEngineAbbyySettings", "CEActRecognition.Settings.Engines.IcrEngineAbbyySettings, CEActRecognition" },
                { "IcrEngineAbbyySettings", "CEActRecognition.Settings.Engines.IcrEngineAbbyySettings, CEActRecognition" },

                { "CEActRecognition.Settings.BarcodeEngineAsposeSettings", "CEActRecognition.Settings.Engines.BarcodeEngineAsposeSettings, CEActRecognition" },
                { "CEActRecognition.Settings.Engines.BarcodeEngineAsposeSettings", "CEActRecognition.Settings.Engines.BarcodeEngineAsposeSettings, CEActRecognition" },
                { "BarcodeEngineAsposeSettings", "CEActRecognition.Settings.Engines.BarcodeEngineAsposeSettings, CEActRecognition" },

                { "CEActRecognition.Settings.BarcodeEngineAbbyySettings", "CEActRecognition.Settings.Engines.BarcodeEngineAbbyySettings, CEActRecognition" },
                { "CEActRecognition.Settings.Engines.BarcodeEngineAbbyySettings", "CEActRecognition.Settings.Engines.BarcodeEngineAbbyySettings, CEActRecognition" },
                { "BarcodeEngineAbbyySettings", "CEActRecognition.Settings.Engines.BarcodeEngineAbbyySettings, CEActRecognition" },

                { "CEActRecognition.Settings.BarcodeEngineSettings", "CEActRecognition.Settings.Engines.BarcodeEngineSettings, CEActRecognition" },
                { "CEActRecognition.Settings.Engines.BarcodeEngineSettings", "CEActRecognition.Settings.Engines.BarcodeEngineSettings, CEActRecognition" },
                { "BarcodeEngineSettings", "CEActRecognition.Settings.Engines.BarcodeEngineSettings, CEActRecognition" },
            };

            // These locators have no old CEActExtraction type, so each gets its bare name plus the
            // ExtractionTypes. and Locators. forms. For OnnxClassifierLocator the target is
            // "Brateria.Enterprise.Activities.Extraction.Settings.Locators.OnnxClassifierLocator,
            // Brateria.Enterprise.Activities.Extraction".
            string[] newLocatorNames = { "SelectionListLocator", "SelectionListModelLocator", "OnnxClassifierLocator" };
            // Uses indexer assignment instead of Add, so a key that is already in the table is
            // overwritten rather than throwing.
            foreach (var name in newLocatorNames)
            {
                // Example: SelectionListLocator becomes
                // "Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionListLocator,
                // Brateria.Enterprise.Activities.Extraction". Note that no flat
                // CEActExtraction.Settings.SelectionListLocator key is added here.
                var newTypeStr = $"{"Brateria.Enterprise.Activities.Extraction.Settings.Locators"}.{name}, {"Brateria.Enterprise.Activities.Extraction"}";
                mappings[name] = newTypeStr;
                mappings["CEActExtraction.Settings.ExtractionTypes." + name] = newTypeStr;
                mappings["CEActExtraction.Settings.Locators." + name] = newTypeStr;
            }

            // Several keys share one target string, so the same type is resolved and registered
            // more than once. RegisterType allows this: it overwrites forward entries and writes
            // the reverse entry only once per type.
            foreach (var kv in mappings)
            {
                // A target that cannot be found or loaded is skipped rather than failing type
                // initialization, which would make every use of the binder throw. Its bare and CE*
                // keys then fail the Brateria.Enterprise. name check and end in the allowlist
                // exception.
                try
                {
                    var type = ResolveMappedType(kv.Value);
                    if (type != null)
                    {
                        RegisterType(kv.Key, type);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The order of checks matters. The removed-type guard runs first, so an AddressLocator
        /// name never reaches the map or the allowlist. Exact map hits come next. Each rewrite
        /// branch then retries only the map, never the allowlist. Every branch ignores assemblyName
        /// except the final allowlist step and the exception.
        /// </summary>
        public Type BindToType(string? assemblyName, string typeName)
        {
            // Matches the bare name, or any name ending in ".AddressLocator", using ordinal
            // comparison. A name such as MyAddressLocator, with no dot before the suffix, does not
            // match.
            if (typeName == "AddressLocator" || typeName.EndsWith(".AddressLocator", StringComparison.Ordinal))
            {
                throw new NotSupportedException("AddressLocator has been removed in Brateria 6.0; no automatic replacement is available.");
            }

            // An exact key covers legacy short names, the CE* namespace forms from the table, and
            // the current FullName of every registered type.
            if (LegacyCompactToFullTypeMap.TryGetValue(typeName, out var type))
            {
                return type;
            }

            // Uses Contains rather than StartsWith, so the segment can appear anywhere in the
            // name. After the rewrite only the map is consulted. A miss falls through, and a name
            // such as CEActExtraction.Settings.ExtractionTypes.Foo then also enters the next
            // branch as CEActExtraction.Settings.Locators.ExtractionTypes.Foo.
            if (typeName.Contains("CEActExtraction.Settings.ExtractionTypes."))
            {
                var mappedType = typeName.Replace("CEActExtraction.Settings.ExtractionTypes.", "CEActExtraction.Settings.Databases.");
                if (LegacyCompactToFullTypeMap.TryGetValue(mappedType, out type))
                {
                    return type;
                }
            }

            // Handles flat names that have no explicit key. Example:
            // CEActExtraction.Settings.SelectionListLocator is not in the table, but it is
            // rewritten to CEActExtraction.Settings.Locators.SelectionListLocator, which is a key.
            // The excluded segments stop an already nested name from being rewritten to
            // Locators.Locators.
            if (typeName.StartsWith("CEActExtraction.Settings.") && !typeName.Contains(".Locators.") && !typeName.Contains(".Databases.") && !typeName.Contains(".Engines."))
            {
                var mappedType = typeName.Replace("CEActExtraction.Settings.", "CEActExtraction.Settings.Locators.");
                if (LegacyCompactToFullTypeMap.TryGetValue(mappedType, out type))
                {
                    return type;
                }
            }

            // Same approach for recognition settings: CEActRecognition.Settings.X is retried as
            // CEActRecognition.Settings.Engines.X. Names that already contain .Engines. skip this
            // step, because the rewrite would produce Engines.Engines.
            if (typeName.StartsWith("CEActRecognition.Settings.") && !typeName.Contains(".Engines."))
            {
                var mappedType = typeName.Replace("CEActRecognition.Settings.", "CEActRecognition.Settings.Engines.");
                if (LegacyCompactToFullTypeMap.TryGetValue(mappedType, out type))
                {
                    return type;
                }
            }

            // Reached only for names the legacy map does not cover. The type must start with
            // Brateria.Enterprise. and resolve to an allowed CLR type.
            if (TryResolveAllowedType(assemblyName, typeName, out type))
            {
                return type;
            }

            throw CreateUnknownTypeException(assemblyName, typeName);
        }

        /// <summary>
        /// The map check runs before the allowlist. A mapped type outside the Brateria.Enterprise.
        /// namespace, for example one Type.GetType found directly in a CE* assembly, is therefore
        /// still written. Both success branches write the live Assembly.FullName and Type.FullName,
        /// so a type read through a short legacy key is written back under its current name.
        /// </summary>
        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            if (LegacyFullToCompactTypeMap.ContainsKey(serializedType))
            {
                assemblyName = serializedType.Assembly.FullName!;
                typeName = serializedType.FullName!;
            }
            else
            {
                if (IsAllowedClrType(serializedType))
                {
                    assemblyName = serializedType.Assembly.FullName!;
                    typeName = serializedType.FullName!;
                    return;
                }

                // Reports the assembly simple name, whereas the success branches write the full
                // display name with version and key.
                throw new JsonTypeAllowListException(
                    serializedType.Assembly.GetName().Name,
                    serializedType.FullName,
                    $"Type '{serializedType.FullName}' is not registered in the legacy JSON type allowlist.");
            }
        }

        /// <summary>
        /// Looks only at strings. It loads nothing and does not check the allowlist, so true does
        /// not mean BindToType will succeed. For example, Brateria.Metadata.Foo returns true here,
        /// but BindToType throws for it because it is neither mapped nor under Brateria.Enterprise.
        /// </summary>
        public static bool IsKnownLegacyTypeName(string? assemblyName, string? typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return false;
            }

            if (LegacyCompactToFullTypeMap.ContainsKey(typeName))
            {
                return true;
            }

            // No rewrite or lookup follows, so any name containing this segment counts, even one
            // that BindToType would not resolve.
            if (typeName.Contains("CEActExtraction.Settings.ExtractionTypes.", StringComparison.Ordinal))
            {
                return true;
            }

            // Brateria.Metadata. counts as legacy here, although BindToType has no branch for it
            // and the allowlist requires Brateria.Enterprise.
            if (typeName.StartsWith("CEActExtraction.Settings.", StringComparison.Ordinal)
                || typeName.StartsWith("CEActRecognition.Settings.", StringComparison.Ordinal)
                || typeName.StartsWith("Brateria.Metadata.", StringComparison.Ordinal))
            {
                return true;
            }

            // Falls back to the assembly name, so an unknown type name in a CE* or
            // Brateria.Metadata assembly still counts as legacy.
            return IsLegacyAssemblyName(assemblyName);
        }

        /// <summary>
        /// Adds both the legacy key and the resolved FullName as forward keys. After ZoneLocator is
        /// registered, for example, its current full name also resolves in one lookup. Forward
        /// entries are overwritten on repeat. The reverse value is FullName, or Name when FullName
        /// is null, and is the same each time for a given type.
        /// </summary>
        private static void RegisterType(string typeName, Type fullType)
        {
            LegacyCompactToFullTypeMap[typeName] = fullType;
            // A null FullName would otherwise be used as a dictionary key and throw. The
            // whitespace test also skips blank names.
            if (!string.IsNullOrWhiteSpace(fullType.FullName))
            {
                LegacyCompactToFullTypeMap[fullType.FullName!] = fullType;
            }

            if (!LegacyFullToCompactTypeMap.ContainsKey(fullType))
            {
                LegacyFullToCompactTypeMap[fullType] = fullType.FullName ?? fullType.Name;
            }
        }

        /// <summary>
        /// Tries the name as given first, then with old assembly and namespace prefixes renamed.
        /// Replace acts anywhere in the string, namespace and assembly alike. Example:
        /// "CEActExtraction.Settings.Locators.ZoneLocator, CEActExtraction" becomes
        /// "Brateria.Enterprise.Activities.Extraction.Settings.Locators.ZoneLocator,
        /// Brateria.Enterprise.Activities.Extraction".
        /// </summary>
        private static Type? ResolveMappedType(string typeName)
        {
            // The literal name is tried first, so a CE* assembly that can still be found wins over
            // its renamed counterpart.
            var type = Type.GetType(typeName);
            if (type != null)
            {
                return type;
            }

            // Each Replace is ordinal and changes every occurrence in both the namespace and the
            // assembly part, including inside a longer identifier. Example:
            // "CEActRecognition.Settings.Engines.X, CEActRecognition" becomes
            // "Brateria.Enterprise.Activities.Recognition.Settings.Engines.X,
            // Brateria.Enterprise.Activities.Recognition". A CEConnector prefix that is not
            // followed by General or Kc is left unchanged.
            var mappedAssemblyQualifiedTypeName = typeName
                .Replace("CEAct", "Brateria.Enterprise.Activities.")
                .Replace("CEConnectorGeneral", "Brateria.Enterprise.Activities.ExportGeneral")
                .Replace("CEConnectorKc", "Brateria.Enterprise.Activities.ExportKc")
                .Replace("CECommon", "Brateria.Enterprise.Common")
                .Replace("CEScripting", "Brateria.Enterprise.Scripting")
                .Replace("CEImport", "Brateria.Enterprise.Core")
                .Replace("CEStructures", "Brateria.Enterprise.Structures");

            // An unchanged string means no old prefix was present and the first lookup already
            // failed, so null is returned without trying again. Otherwise the renamed string goes
            // through the manual split-and-load path.
            return mappedAssemblyQualifiedTypeName == typeName ? null : ResolveAssemblyQualifiedType(mappedAssemblyQualifiedTypeName);
        }

        /// <summary>
        /// The string check runs before any type lookup or assembly load, so names outside the
        /// prefixes never reach Assembly.Load. The resolved type is then checked again with
        /// IsAllowedClrType, because the string check saw only the text from the JSON, not the type
        /// actually found.
        /// </summary>
        private static bool TryResolveAllowedType(string? assemblyName, string typeName, out Type mappedType)
        {
            mappedType = null!;
            if (!IsAllowedTypeName(assemblyName, typeName))
            {
                return false;
            }

            // With a blank assemblyName only the bare type name remains. Type.GetType searches for
            // that only in the calling assembly and the core library, and
            // ResolveAssemblyQualifiedType returns null because there is no comma to split on.
            var assemblyQualifiedTypeName = string.IsNullOrWhiteSpace(assemblyName)
                ? typeName
                : $"{typeName}, {assemblyName}";

            // When ResolveMappedType returns null, the same name is retried through
            // ResolveAssemblyQualifiedType. That method's manual assembly load is skipped by
            // ResolveMappedType for names without an old prefix.
            mappedType = ResolveMappedType(assemblyQualifiedTypeName)
                        ?? ResolveAssemblyQualifiedType(assemblyQualifiedTypeName)!;
            return mappedType != null && IsAllowedClrType(mappedType);
        }

        /// <summary>
        /// The type name must carry the Brateria.Enterprise. prefix. An assembly name is optional,
        /// but when present it must start with an allowed prefix. Both checks are ordinal.
        /// </summary>
        private static bool IsAllowedTypeName(string? assemblyName, string typeName)
        {
            if (!AllowedTypePrefixes.Any(prefix => typeName.StartsWith(prefix, StringComparison.Ordinal)))
            {
                return false;
            }

            // A missing assembly name passes here. IsAllowedClrType later still checks the
            // assembly the type actually came from.
            return string.IsNullOrWhiteSpace(assemblyName)
                   || AllowedAssemblyPrefixes.Any(prefix => assemblyName.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// Same CE* list as AllowedAssemblyPrefixes but without Brateria.Enterprise., plus
        /// Brateria.Metadata. Only IsKnownLegacyTypeName calls it.
        /// </summary>
        private static bool IsLegacyAssemblyName(string? assemblyName)
        {
            return !string.IsNullOrWhiteSpace(assemblyName)
                   && (assemblyName.StartsWith("CEAct", StringComparison.Ordinal)
                       || assemblyName.StartsWith("CECommon", StringComparison.Ordinal)
                       || assemblyName.StartsWith("CEConnector", StringComparison.Ordinal)
                       || assemblyName.StartsWith("CEImport", StringComparison.Ordinal)
                       || assemblyName.StartsWith("CEScripting", StringComparison.Ordinal)
                       || assemblyName.StartsWith("CEStructures", StringComparison.Ordinal)
                       || assemblyName.StartsWith("Brateria.Metadata", StringComparison.Ordinal));
        }

        /// <summary>
        /// An array type is judged by its element type, recursively, so Brateria.Enterprise.X[][]
        /// passes when X does. A constructed generic passes when its definition and every type
        /// argument pass. A non-generic type needs both an allowed namespace and an allowed
        /// assembly simple name. Generic parameters have a null FullName and fail.
        /// </summary>
        private static bool IsAllowedClrType(Type type)
        {
            if (type.IsArray)
            {
                var elementType = type.GetElementType();
                return elementType != null && IsAllowedClrType(elementType);
            }

            // The generic definition must pass on its own. Example:
            // List<Brateria.Enterprise.Common.Structures.Alternative> fails because List`1 lies in
            // the System.Collections.Generic namespace, so standard library collections and
            // Nullable<T> never pass.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                return IsAllowedClrType(type.GetGenericTypeDefinition())
                       && type.GetGenericArguments().All(IsAllowedClrType);
            }

            // The namespace and the assembly simple name are each checked against their own list.
            // A Brateria.Enterprise. type in an assembly outside the list fails, and so does a
            // type in a CE* assembly whose namespace does not start with Brateria.Enterprise.
            return type.FullName != null
                   && AllowedTypePrefixes.Any(prefix => type.FullName.StartsWith(prefix, StringComparison.Ordinal))
                   && AllowedAssemblyPrefixes.Any(prefix => type.Assembly.GetName().Name?.StartsWith(prefix, StringComparison.Ordinal) == true);
        }

        /// <summary>
        /// Splits the name by hand when Type.GetType cannot find the type. Example: "A.B,
        /// Brateria.Enterprise.Common" gives type "A.B" and assembly "Brateria.Enterprise.Common".
        /// An already loaded assembly with that simple name is preferred over Assembly.Load. Any
        /// load failure gives null.
        /// </summary>
        private static Type? ResolveAssemblyQualifiedType(string assemblyQualifiedTypeName)
        {
            // Type.GetType returns null when it does not find the type, and control then falls to
            // the manual split below.
            var type = Type.GetType(assemblyQualifiedTypeName);
            if (type != null)
            {
                return type;
            }

            // Finds the first comma outside square brackets, so commas inside generic argument
            // lists do not split the name. Example: for "X`1[[A, L1]], L2" the inner comma is at
            // depth 2 and is skipped. The split then gives type "X`1[[A, L1]]" and assembly "L2".
            var commaIndex = -1;
            var bracketDepth = 0;
            for (var i = 0; i < assemblyQualifiedTypeName.Length && commaIndex < 0; i++)
            {
                var c = assemblyQualifiedTypeName[i];
                if (c == '[') bracketDepth++;
                else if (c == ']') bracketDepth--;
                else if (c == ',' && bracketDepth == 0) commaIndex = i;
            }
            // Without a top-level comma there is no assembly to load, so the name cannot be
            // resolved here.
            if (commaIndex < 0)
            {
                return null;
            }

            var typeName = assemblyQualifiedTypeName[..commaIndex].Trim();
            var assemblyName = assemblyQualifiedTypeName[(commaIndex + 1)..].Trim();
            try
            {
                // The AssemblyName constructor throws on a malformed string. The catch turns that
                // into null, the same as for a failed Assembly.Load.
                var parsedAssemblyName = new System.Reflection.AssemblyName(assemblyName);
                // Matching is by simple name only. A loaded assembly with another version or
                // public key is used instead of loading the requested one, and the first match
                // GetAssemblies returns wins.
                var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                                         .FirstOrDefault(candidate => candidate.GetName().Name == parsedAssemblyName.Name)
                                     ?? System.Reflection.Assembly.Load(parsedAssemblyName);

                // The single-argument Assembly.GetType returns null for a type that is not present
                // instead of throwing.
                return loadedAssembly.GetType(typeName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the same assembly-qualified text as TryResolveAllowedType, but only for the
        /// message. The assembly and type names are passed to the exception as separate values.
        /// </summary>
        private static JsonTypeAllowListException CreateUnknownTypeException(string? assemblyName, string typeName)
        {
            var assemblyQualifiedTypeName = string.IsNullOrWhiteSpace(assemblyName)
                ? typeName
                : $"{typeName}, {assemblyName}";

            return new JsonTypeAllowListException(assemblyName, typeName, $"Type '{assemblyQualifiedTypeName}' is not registered in the legacy JSON type allowlist.");
        }
    }
}
