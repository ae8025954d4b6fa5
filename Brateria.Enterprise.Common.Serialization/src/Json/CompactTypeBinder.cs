/*
 * Maps JSON type names to CLR types and back for Json.NET, under an allowlist. The static
 * constructor fills two shared dictionaries once. One holds compact aliases and full names. The
 * other maps each type to one alias. Each legacy or current assembly-qualified name is resolved,
 * and names that cannot be loaded are skipped. When reading, BindToType tries the dictionary, then
 * the name with a legacy prefix stripped, then a guarded load of Brateria.Enterprise. types from
 * listed assemblies, and otherwise throws. When writing, BindToName emits the alias for registered
 * types, full names for allowlisted types, and throws for anything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace Brateria.Enterprise.Common.Json
{
  /// <summary>
  /// Custom type binder for serialization of compact JSON
  /// Locators and settings classes are serialized in a compact format
  /// </summary>
  public class CompactTypeBinder : ISerializationBinder
  {
    /// <summary>
    /// Lookup used when reading; it holds each compact alias and also each registered type's full
    /// name, so both spellings resolve to the same type.
    /// </summary>
    private static readonly Dictionary<string, Type> CompactToFullTypeMap;
    /// <summary>
    /// Lookup used when writing, from a type to the single alias emitted for it.
    /// </summary>
    private static readonly Dictionary<Type, string> FullToCompactTypeMap;
    /// <summary>
    /// Namespace prefixes a type name must start with to be loaded or written outside the
    /// registered maps; matching is ordinal, so case must agree.
    /// </summary>
    private static readonly string[] AllowedTypePrefixes =
    {
      "Brateria.Enterprise."
    };
    /// <summary>
    /// Simple assembly name prefixes accepted alongside the namespace prefix; the CE* entries let
    /// legacy assembly names pass the name check before ResolveMappedType rewrites them.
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
    /// Runs once before the binder is first used; the dictionaries are written only here, through
    /// RegisterType, and are only read afterwards.
    /// </summary>
    static CompactTypeBinder()
    {
      CompactToFullTypeMap = new Dictionary<string, Type>();
      FullToCompactTypeMap = new Dictionary<Type, string>();

      // Framework collections are registered by typeof, so they can be written under an alias even
      // though IsAllowedClrType rejects them; for example a Dictionary<string, string> is written
      // as SelectionListStringMap and read back from that alias.
      RegisterType("SelectionListStringMap", typeof(Dictionary<string, string>));
      RegisterType("SelectionListScoreMap", typeof(Dictionary<string, double>));
      RegisterType("SelectionListPages", typeof(Dictionary<int, string>));
      RegisterType("SelectionListLabels", typeof(List<string>));
      RegisterType("SelectionListLabelArray", typeof(string[]));
      RegisterType("SelectionListScoreArray", typeof(double[]));

      // Register every locator class (legacy JSON uses CEActExtraction.* names)
      // AddressLocator is intentionally NEVER registered — obsolete type, must not be deserialized.
      var locMap = new Dictionary<string, string>
      {
        // Activity types
        ["Alt"] = "Brateria.Enterprise.Common.Structures.Alternative, Brateria.Enterprise.Common",
        ["ExtractionResults"] = "Brateria.Enterprise.Common.Structures.ExtractionResults, Brateria.Enterprise.Common",
        ["WorkflowDocument"] = "Brateria.Enterprise.Common.Structures.WorkflowDocument, Brateria.Enterprise.Common",
        ["ImportInfo"] = "Brateria.Enterprise.Common.Structures.ImportInfo, Brateria.Enterprise.Common",
        ["OcrResult"] = "Brateria.Enterprise.Common.Structures.OcrResult, Brateria.Enterprise.Common.Serialization",
        ["ExtInfoExportSettings"] = "Brateria.Enterprise.Activities.ExtInfoExport.Settings.ExtInfoExportSettings, Brateria.Enterprise.Activities.ExtInfoExport",
        ["CleanupAdvancedSettings"] = "Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupAdvancedSettings, Brateria.Enterprise.Activities.ImageCleanup",
        ["CleanupSettings"] = "Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupSettings, Brateria.Enterprise.Activities.ImageCleanup",
        ["BarcodeSettings"] = "Brateria.Enterprise.Activities.Recognition.Settings.BarcodeSettings, Brateria.Enterprise.Activities.Recognition",
        ["IcrSettings"] = "Brateria.Enterprise.Activities.Recognition.Settings.IcrSettings, Brateria.Enterprise.Activities.Recognition",
        ["OcrSettings"] = "Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings, Brateria.Enterprise.Activities.Recognition",
        ["OmrSettings"] = "Brateria.Enterprise.Activities.Recognition.Settings.OmrSettings, Brateria.Enterprise.Activities.Recognition",
        ["RoutingProject"] = "Brateria.Enterprise.Activities.Routing.Settings.Project, Brateria.Enterprise.Activities.Routing",
        ["ZoneSelectionSettings"] = "Brateria.Enterprise.Activities.ZoneSelection.Settings.ZoneSelectionSettings, Brateria.Enterprise.Activities.ZoneSelection",

        ["ExtractionResult"] = "CEActExtraction.Settings.ExtractionResult, CEActExtraction",
        ["ExtractionField"] = "CEActExtraction.Settings.ExtractionField, CEActExtraction",
        ["ExtractionSettings"] = "CEActExtraction.Settings.ExtractionSettings, CEActExtraction",
        ["Dictionary"] = "CEActExtraction.Settings.Databases.Dictionary, CEActExtraction",
        ["LocalDatabase"] = "CEActExtraction.Settings.Databases.LocalDatabase, CEActExtraction",
        ["RelationalDatabase"] = "CEActExtraction.Settings.Databases.RelationalDatabase, CEActExtraction",

        ["ScriptLocator"] = "CEActExtraction.Settings.Locators.ScriptLocator, CEActExtraction",
        ["TableLocator"] = "CEActExtraction.Settings.Locators.TableLocator, CEActExtraction",
        ["BarcodeLocator"] = "CEActExtraction.Settings.Locators.BarcodeLocator, CEActExtraction",
        ["ZoneLocator"] = "CEActExtraction.Settings.Locators.ZoneLocator, CEActExtraction",
        ["DatabaseLocator"] = "CEActExtraction.Settings.Locators.DatabaseLocator, CEActExtraction",
        ["ComboLocator"] = "CEActExtraction.Settings.Locators.ComboLocator, CEActExtraction",
        ["TrainableLocator"] = "CEActExtraction.Settings.Locators.TrainableLocator, CEActExtraction",
        ["InvoiceLocator"] = "CEActExtraction.Settings.Locators.InvoiceLocator, CEActExtraction",
        ["FunctionFileLocator"] = "CEActExtraction.Settings.Locators.FunctionFileLocator, CEActExtraction",
        ["ClassLocator"] = "CEActExtraction.Settings.Locators.ClassLocator, CEActExtraction",
        ["NlpLocator"] = "CEActExtraction.Settings.Locators.NlpLocator, CEActExtraction",
        ["PersonLocator"] = "CEActExtraction.Settings.Locators.PersonLocator, CEActExtraction",
        ["SignatureLocator"] = "CEActExtraction.Settings.Locators.SignatureLocator, CEActExtraction",
        ["MailHeaderLocator"] = "CEActExtraction.Settings.Locators.MailHeaderLocator, CEActExtraction",
        ["FormatLocator"] = "CEActExtraction.Settings.Locators.FormatLocator, CEActExtraction",

        ["TrainableLocatorField"] = "CEActExtraction.Settings.Locators.TrainableLocatorField, CEActExtraction",
        ["NlpLocatorField"] = "CEActExtraction.Settings.Locators.NlpLocatorField, CEActExtraction",
        ["TableLocatorField"] = "CEActExtraction.Settings.Locators.TableLocatorField, CEActExtraction",
        ["ZoneLocatorField"] = "CEActExtraction.Settings.Locators.ZoneLocatorField, CEActExtraction",
        ["DatabaseLocatorField"] = "CEActExtraction.Settings.Locators.DatabaseLocatorField, CEActExtraction",
        ["InvoiceLocatorField"] = "CEActExtraction.Settings.Locators.InvoiceLocatorField, CEActExtraction",
        ["FunctionFileLocatorField"] = "CEActExtraction.Settings.Locators.FunctionFileLocatorField, CEActExtraction",
        ["ClassLocatorField"] = "CEActExtraction.Settings.Locators.ClassLocatorField, CEActExtraction",
        ["MailHeaderLocatorField"] = "CEActExtraction.Settings.Locators.MailHeaderLocatorField, CEActExtraction",

        ["OcrEngineAbbyySettings"] = "CEActRecognition.Settings.Engines.OcrEngineAbbyySettings, CEActRecognition",
        ["IcrEngineAbbyySettings"] = "CEActRecognition.Settings.Engines.IcrEngineAbbyySettings, CEActRecognition",
        ["BarcodeEngineAsposeSettings"] = "CEActRecognition.Settings.Engines.BarcodeEngineAsposeSettings, CEActRecognition",
        ["BarcodeEngineAbbyySettings"] = "CEActRecognition.Settings.Engines.BarcodeEngineAbbyySettings, CEActRecognition",
        ["BarcodeEngineSettings"] = "CEActRecognition.Settings.Engines.BarcodeEngineSettings, CEActRecognition"
      };

      // Each of these locators is registered under three keys, all pointing at one current type:
      // for OnnxClassifierLocator these are OnnxClassifierLocator,
      // CEActExtraction.Settings.ExtractionTypes.OnnxClassifierLocator and
      // CEActExtraction.Settings.Locators.OnnxClassifierLocator.
      var extLocators = new[]
      {
        "SelectionListLocator",
        "SelectionListModelLocator",
        "OnnxClassifierLocator"
      };
      foreach (var n in extLocators)
      {
        var full = "Brateria.Enterprise.Activities.Extraction.Settings.Locators." + n + ", Brateria.Enterprise.Activities.Extraction";
        locMap[n] = full;
        locMap["CEActExtraction.Settings.ExtractionTypes." + n] = full;
        locMap["CEActExtraction.Settings.Locators." + n] = full;
      }

      foreach (var entry in locMap)
      {
        // An exception while resolving or registering one entry skips only that entry, so a
        // missing activity assembly neither stops the remaining registrations nor fails the type
        // initializer.
        try
        {
          // Prefer the legacy (pre-6.0) type by string; only fall back to
          // an explicit v6.0 namespace if the legacy assembly is unavailable.
          var mappedType = ResolveMappedType(entry.Value);
          // A null result leaves the alias unregistered; reading that alias later fails the
          // namespace prefix check in BindToType and ends in the unknown-type exception.
          if (mappedType != null)
          {
            RegisterType(entry.Key, mappedType);
          }
        }
        catch
        {
          // If resolution fails, leave binder unchanged.
        }
      }
    }

    /// <summary>
    /// Called automatically
    /// </summary>
    /// <param name="assemblyName">Name of the assembly which holds the type</param>
    /// <param name="typeName">Name of the type</param>
    /// <returns>Type object created from the type name</returns>
    public Type BindToType(string assemblyName, string typeName)
    {
      // Checked before any lookup, with ordinal matching, so the bare name and any qualified name
      // ending in .AddressLocator are refused with NotSupportedException rather than the allowlist
      // exception.
      if (typeName == "AddressLocator" || typeName.EndsWith(".AddressLocator", StringComparison.Ordinal))
        throw new NotSupportedException("AddressLocator has been removed in Brateria 6.0; no automatic replacement is available.");

      // Get from dictionary
      if (CompactToFullTypeMap.TryGetValue(typeName, out Type retVal))
      {
        // A map hit ignores assemblyName, so an alias or full name resolves the same whatever
        // assembly the JSON names.
        return retVal;
      }

      // On a miss, a legacy ExtractionTypes-prefixed name is retried as a bare alias; for example
      // CEActExtraction.Settings.ExtractionTypes.ZoneLocator is looked up as ZoneLocator.
      if (typeName.Contains("CEActExtraction.Settings.ExtractionTypes."))
      {
        // Currently, still old locator definitions are after new ones
        var locatorTypes = typeName.Replace("CEActExtraction.Settings.ExtractionTypes.", "");
        if (CompactToFullTypeMap.TryGetValue(locatorTypes, out retVal))
        {
          return retVal;
        }
      }

      // Legacy CE* type names never pass this step because they lack the Brateria.Enterprise.
      // prefix. They load only through the map above.
      if (TryResolveAllowedType(assemblyName, typeName, out retVal))
      {
        return retVal;
      }

      // Reached for names that are neither registered nor under an allowed namespace and assembly,
      // or that could not be loaded.
      throw CreateUnknownTypeException(assemblyName, typeName);
    }

    /// <summary>
    /// Called automatically
    /// </summary>
    /// <param name="serializedType">Type of the object the formatter creates a new instance of</param>
    /// <param name="assemblyName">Name of the assembly the type belongs to</param>
    /// <param name="typeName">Name of the type the formatter creates a new instance of</param>
    public void BindToName(Type serializedType, out string assemblyName, out string typeName)
    {
      // Registered types are written as the bare alias with a null assembly name, which BindToType
      // maps straight back.
      if (FullToCompactTypeMap.TryGetValue(serializedType, out string compactName))
      {
        assemblyName = null;
        typeName = compactName;
      }
      else if (IsAllowedClrType(serializedType))
      {
        assemblyName = serializedType.Assembly.FullName;
        typeName = serializedType.FullName;
      }
      else
      {
        // Writing fails for a type that is neither registered nor allowlisted; for example,
        // Dictionary<string, int> has no alias and its definition lies outside the allowed
        // namespace.
        throw new JsonTypeAllowListException(
          serializedType.Assembly.GetName().Name,
          serializedType.FullName,
          $"Type '{serializedType.FullName}' is not registered in the compact JSON type allowlist.");
      }

    }

    /// <summary>
    /// Maps the alias and, when the type has a full name, the full name too, overwriting earlier
    /// mappings for either key; the reverse map keeps only the first alias seen for a type.
    /// </summary>
    private static void RegisterType(string compactName, Type fullType)
    {
      CompactToFullTypeMap[compactName] = fullType;
      if (!string.IsNullOrWhiteSpace(fullType.FullName))
      {
        CompactToFullTypeMap[fullType.FullName] = fullType;
      }
      if (!FullToCompactTypeMap.ContainsKey(fullType))
      {
        FullToCompactTypeMap[fullType] = compactName;
      }
    }

    /// <summary>
    /// Tries the name as given, then with legacy CE* tokens rewritten; for example
    /// CEActExtraction.Settings.ExtractionResult, CEActExtraction becomes
    /// Brateria.Enterprise.Activities.Extraction.Settings.ExtractionResult,
    /// Brateria.Enterprise.Activities.Extraction.
    /// </summary>
    private static Type ResolveMappedType(string typeName)
    {
      var direct = Type.GetType(typeName);
      if (direct != null)
      {
        return direct;
      }

      // Legacy (pre-6.0) classes still live in the old assembly namespaces — prefer
      // those before hopping to a v6.0 namespace.
      var v1Resolved
        = typeName.Replace("CEAct", "Brateria.Enterprise.Activities.")
          .Replace("CEConnectorGeneral", "Brateria.Enterprise.Activities.ExportGeneral")
          .Replace("CEConnectorKc", "Brateria.Enterprise.Activities.ExportKc")
          .Replace("CECommon", "Brateria.Enterprise.Common")
          .Replace("CEScripting", "Brateria.Enterprise.Scripting")
          .Replace("CEImport", "Brateria.Enterprise.Core")
          .Replace("CEStructures", "Brateria.Enterprise.Structures");

      // A name with no CE* token, such as the current OnnxClassifierLocator name, is left
      // unchanged and yields null here once Type.GetType has failed.
      if (v1Resolved != typeName)
      {
        return ResolveAssemblyQualifiedType(v1Resolved);
      }

      return null;
    }

    private static bool TryResolveAllowedType(string assemblyName, string typeName, out Type resolvedType)
    {
      resolvedType = null;
      if (!IsAllowedTypeName(assemblyName, typeName))
      {
        return false;
      }

      // With no assembly name the type name stays unqualified, and ResolveAssemblyQualifiedType
      // then returns null unless Type.GetType finds it.
      string assemblyQualifiedName = string.IsNullOrWhiteSpace(assemblyName)
        ? typeName
        : $"{typeName}, {assemblyName}";

      // The second call adds the search of loaded assemblies and Assembly.Load for the name as
      // given, which matters when the rewrite changed nothing.
      resolvedType = ResolveMappedType(assemblyQualifiedName) ?? ResolveAssemblyQualifiedType(assemblyQualifiedName);
      // The loaded type is checked again because the name check looks only at prefixes; a
      // Brateria.Enterprise. generic whose type arguments lie outside the namespace is refused
      // here.
      return resolvedType != null && IsAllowedClrType(resolvedType);
    }

    private static bool IsAllowedTypeName(string assemblyName, string typeName)
    {
      if (!AllowedTypePrefixes.Any(prefix => typeName.StartsWith(prefix, StringComparison.Ordinal)))
      {
        return false;
      }

      return string.IsNullOrWhiteSpace(assemblyName)
        || AllowedAssemblyPrefixes.Any(prefix => assemblyName.StartsWith(prefix, StringComparison.Ordinal));
    }

    private static bool IsAllowedClrType(Type type)
    {
      // Arrays are judged by their element type and constructed generic types by their definition
      // and type arguments, recursively. For example, an array of an allowed type passes, while
      // string[] does not.
      if (type.IsArray)
      {
        var elementType = type.GetElementType();
        return elementType != null && IsAllowedClrType(elementType);
      }

      if (type.IsGenericType && !type.IsGenericTypeDefinition)
      {
        // A constructed generic passes only when its definition is itself allowed, so List<T> of
        // an allowed type fails because List<T> belongs to System.Collections.Generic.
        return IsAllowedClrType(type.GetGenericTypeDefinition())
          && type.GetGenericArguments().All(IsAllowedClrType);
      }

      // Plain types need both an allowed full name prefix and an allowed simple assembly name; a
      // generic parameter has a null full name and is refused.
      return type.FullName != null
        && AllowedTypePrefixes.Any(prefix => type.FullName.StartsWith(prefix, StringComparison.Ordinal))
        && AllowedAssemblyPrefixes.Any(prefix => type.Assembly.GetName().Name?.StartsWith(prefix, StringComparison.Ordinal) == true);
    }

    /// <summary>
    /// Tries Type.GetType, then splits off the assembly part and loads the type from it; returns
    /// null instead of throwing when there is no assembly part or loading fails.
    /// </summary>
    private static Type ResolveAssemblyQualifiedType(string assemblyQualifiedTypeName)
    {
      var direct = Type.GetType(assemblyQualifiedTypeName);
      if (direct != null)
      {
        return direct;
      }

      // The assembly part follows the first comma after any generic argument list.
      var separatorIndex = assemblyQualifiedTypeName.IndexOf(',', assemblyQualifiedTypeName.LastIndexOf(']') + 1);
      // For A.B`1[[C.D, E]], F the search starts after the last closing bracket and finds the
      // comma before F; for X.Y, Z it starts at index 0.
      if (separatorIndex < 0)
      {
        return null;
      }

      string typeName = assemblyQualifiedTypeName.Substring(0, separatorIndex).Trim();
      string assemblyName = assemblyQualifiedTypeName.Substring(separatorIndex + 1).Trim();
      try
      {
        // Matching by simple name ignores version and culture, so an assembly already loaded in
        // the domain is used before another load is attempted.
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
          .FirstOrDefault(candidate => candidate.GetName().Name == new AssemblyName(assemblyName).Name)
          ?? Assembly.Load(new AssemblyName(assemblyName));
        return assembly.GetType(typeName);
      }
      catch
      {
        return null;
      }
    }

    private static JsonTypeAllowListException CreateUnknownTypeException(string assemblyName, string typeName)
    {
      string assemblyQualifiedName = string.IsNullOrWhiteSpace(assemblyName)
        ? typeName
        : $"{typeName}, {assemblyName}";
      return new JsonTypeAllowListException(
        assemblyName,
        typeName,
        $"Type '{assemblyQualifiedName}' is not registered in the compact JSON type allowlist.");
    }
  }

  /// <summary>
  /// Derives from JsonSerializationException, so code catching Json.NET serialization errors also
  /// catches allowlist failures, with both name parts kept for inspection.
  /// </summary>
  public sealed class JsonTypeAllowListException : JsonSerializationException
  {
    public JsonTypeAllowListException(string assemblyName, string typeName, string message)
      : base(message)
    {
      AssemblyName = assemblyName;
      TypeName = typeName;
    }

    public string AssemblyName { get; }

    public string TypeName { get; }
  }
}
