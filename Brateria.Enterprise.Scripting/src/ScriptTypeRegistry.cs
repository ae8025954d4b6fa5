using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Scripting
{
    //---------------------------------------------------------------------
    /// <summary>
    /// Describes a script type as defined in <see cref="ScriptTypes"/>.
    /// </summary>
    //---------------------------------------------------------------------
    public sealed class ScriptTypeDefinition
    {
        //---------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptTypeDefinition"/> class.
        /// </summary>
        /// <param name="scriptType">The matching <see cref="ScriptTypes"/> enumeration.</param>
        /// <param name="folderName">The folder name used by the IDE for scripting files.</param>
        /// <param name="defaultName">The default new script name.</param>
        /// <param name="baseType">The base class used by generated scripts.</param>
        /// <param name="showInScriptingView">Indicates whether the type is shown in the scripting view.</param>
        /// <param name="canCreateFromScriptingView">Indicates whether the type exposes the Create button.</param>
        /// <param name="showUnlinkedInOther">Indicates whether the type is shown under the Other root.</param>
        /// <param name="isError">Indicates whether the entry is an error placeholder.</param>
        //---------------------------------------------------------------------
        public ScriptTypeDefinition(ScriptTypes? scriptType, string folderName, string defaultName, Type baseType,
                                    bool showInScriptingView, bool canCreateFromScriptingView,
                                    bool showUnlinkedInOther, bool isError = false)
        {
            // Values are stored without checks. A null folder, default name or base type is
            // allowed and marks an entry that folder lookups or type creation must treat
            // specially. isError is true only for the Error entry.
            ScriptType = scriptType;
            FolderName = folderName;
            DefaultName = defaultName;
            BaseType = baseType;
            ShowInScriptingView = showInScriptingView;
            CanCreateFromScriptingView = canCreateFromScriptingView;
            ShowUnlinkedInOther = showUnlinkedInOther;
            IsError = isError;
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Gets the related enumeration value.
        /// </summary>
        //---------------------------------------------------------------------
        public ScriptTypes? ScriptType { get; }

        //---------------------------------------------------------------------
        /// <summary>
        /// Gets the folder name used for storing scripts.
        /// </summary>
        //---------------------------------------------------------------------
        public string FolderName { get; }

        //---------------------------------------------------------------------
        /// <summary>
        /// Gets the default file name for new scripts.
        /// </summary>
        //---------------------------------------------------------------------
        public string DefaultName { get; }

        //---------------------------------------------------------------------
        /// <summary>
        /// Gets the base class for generated scripts.
        /// </summary>
        //---------------------------------------------------------------------
        public Type BaseType { get; }

        //---------------------------------------------------------------------
        /// <summary>
        /// Gets a value indicating whether the scripting view exposes the type.
        /// </summary>
        //---------------------------------------------------------------------
        public bool ShowInScriptingView { get; }

        //---------------------------------------------------------------------
        /// <summary>
        /// Gets a value indicating whether the scripting view can create new scripts.
        /// </summary>
        //---------------------------------------------------------------------
        public bool CanCreateFromScriptingView { get; }

        //---------------------------------------------------------------------
        /// <summary>
        /// Gets a value indicating whether the entry appears under the Other root.
        /// </summary>
        //---------------------------------------------------------------------
        public bool ShowUnlinkedInOther { get; }

        //---------------------------------------------------------------------
        /// <summary>
        /// Gets a value indicating whether the entry represents an error placeholder.
        /// </summary>
        //---------------------------------------------------------------------
        public bool IsError { get; }
    }

    //---------------------------------------------------------------------
    /// <summary>
    /// Central registry of script types and their adapter settings.
    /// </summary>
    //---------------------------------------------------------------------
    public static class ScriptTypeRegistry
    {
        //---------------------------------------------------------------------
        /// <summary>
        /// The folder name used for "Global Functions" scripts.
        /// </summary>
        //---------------------------------------------------------------------
        public const string GlobalFunctionsFolderName = "GlobalFunctions";

        //---------------------------------------------------------------------
        /// <summary>
        /// The default file name for "Global Functions" scripts.
        /// </summary>
        //---------------------------------------------------------------------
        public const string GlobalFunctionsDefaultName = "SampleGlobal";

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// Gets all script types in definition order.
        /// </summary>
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        public static IReadOnlyList<ScriptTypeDefinition> All => _definitions;

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// Gets the script types that should appear in the scripting view.
        /// </summary>
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        public static IEnumerable<ScriptTypeDefinition> GetScriptingViewDefinitions()
        {
            // Yields nine entries, including OtherScript, whose FolderName and DefaultName are
            // null. Callers must not assume every entry here has a folder. The query is lazy, so
            // each enumeration filters the array again.
            return _definitions.Where(p => p.ShowInScriptingView);
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// Gets the script folders shown under the Other root.
        /// </summary>
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        public static IEnumerable<string> GetOtherScriptFolders()
        {
            // Yields the ten folders from Activities through ValidationRules. Blank folder names
            // are dropped before Distinct, and Distinct ignores case, so "Validation" and
            // "validation" would collapse into the first one seen. The query is lazy and runs
            // again on every enumeration.
            return _definitions.Where(p => p.ShowUnlinkedInOther)
                               .Select(p => p.FolderName)
                               .Where(p => !string.IsNullOrWhiteSpace(p))
                               .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// Tries to find a definition by script type.
        /// </summary>
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        public static bool TryGetByScriptType(ScriptTypes scriptType, out ScriptTypeDefinition definition)
        {
            // ScriptType is nullable, so the lifted comparison never matches the entries without
            // an enumeration value. Those entries are reachable only through TryGetByFolder.
            definition = _definitions.FirstOrDefault(p => p.ScriptType == scriptType);
            // False when no entry carries this enumeration value. In that case definition is null.
            return definition != null;
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// Tries to find a definition by folder name.
        /// </summary>
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        public static bool TryGetByFolder(string folderName, out ScriptTypeDefinition definition)
        {
            // Entries with a blank folder are skipped first, so OtherScript never matches. A null
            // or unknown folderName finds nothing, because Equals with a null argument returns
            // false. The match ignores case, so "activities" finds the Activities entry.
            definition = _definitions.FirstOrDefault(p =>
                !string.IsNullOrWhiteSpace(p.FolderName) &&
                p.FolderName.Equals(folderName, StringComparison.OrdinalIgnoreCase));
            // False for a null, blank or unknown folder, and definition is then null.
            return definition != null;
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// Gets the default name for the given folder, or an empty string if unknown.
        /// </summary>
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        public static string GetDefaultNameForFolder(string folderName)
        {
            // An unknown or null folder yields an empty string rather than null, so callers can
            // concatenate the result without a check.
            if (!TryGetByFolder(folderName, out ScriptTypeDefinition definition))
                return "";

            // The only entry with a null DefaultName also has a null folder and never reaches this
            // point. The fallback still keeps the result non-null if the table changes.
            return definition.DefaultName ?? "";
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// Gets the base type for the given folder, or null if unknown.
        /// </summary>
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        public static Type GetBaseTypeForFolder(string folderName)
        {
            // Returns null both for an unknown folder and for GlobalFunctions, which has no base
            // type. Use TryGetByFolder when the two cases must be told apart.
            if (!TryGetByFolder(folderName, out ScriptTypeDefinition definition))
                return null;

            // May be null for a known folder.
            return definition.BaseType;
        }

        /// <summary>
        /// Lookups return the first match, so order decides which entry wins, and All exposes this
        /// same order. Folder names must differ ignoring case, or the later entry can never be
        /// reached by folder. Entries with a null ScriptType (Error, ZoneSelection, DocReview,
        /// FileInsertion) can be found only by folder. The OtherScript entry has no folder or
        /// default name, so folder lookups and the Other root never see it. GlobalScript has no
        /// base type.
        /// </summary>
        private static readonly ScriptTypeDefinition[] _definitions = new[]
        {
            new ScriptTypeDefinition(ScriptTypes.FlowConditionScript, "FlowConditions", "SampleFlowCondition", typeof(FlowConditionScriptBase), true, true, false),
            new ScriptTypeDefinition(ScriptTypes.ActivityConditionScript, "ActivityConditions", "SampleActivityCondition", typeof(ActivityConditionScriptBase), true, true, false),
            new ScriptTypeDefinition(ScriptTypes.FileImportScript, "FileImport", "SampleFileImport", typeof(FileImportScriptBase), true, true, false),
            new ScriptTypeDefinition(ScriptTypes.ConversionScript, "Conversion", "SampleConversion", typeof(ConversionScriptBase), true, true, false),
            new ScriptTypeDefinition(ScriptTypes.SelectionListClassificationScript, "SelectionListClassification", "SampleSelectionListClassify", typeof(SelectionListScriptBase), true, true, false),
            new ScriptTypeDefinition(ScriptTypes.ClassificationScript, "Classification", "SampleClassification", typeof(ClassificationScriptBase), true, true, false),
            new ScriptTypeDefinition(ScriptTypes.GlobalScript, GlobalFunctionsFolderName, GlobalFunctionsDefaultName, null, true, true, false),
            new ScriptTypeDefinition(ScriptTypes.RulePatternScript, "RulePatterns", "SampleRulePattern", typeof(RulePatternScriptBase), true, true, false),
            new ScriptTypeDefinition(ScriptTypes.OtherScript, null, null, null, true, false, false),
            new ScriptTypeDefinition(ScriptTypes.ActivityScript, "Activities", "SampleActivity", typeof(ActivityScriptBase), false, false, true),
            new ScriptTypeDefinition(null, "Error", "SampleActivityError", typeof(ActivityErrorScriptBase), false, false, true, true),
            new ScriptTypeDefinition(ScriptTypes.ExtractionScript, "Extraction", "SampleExtraction", typeof(ExtractionScriptBase), false, false, true),
            new ScriptTypeDefinition(ScriptTypes.ValidationScript, "Validation", "SampleValidation", typeof(ValidationScriptBase), false, false, true),
            new ScriptTypeDefinition(null, "ZoneSelection", "SampleZoneSelection", typeof(ZoneSelectionScriptBase), false, false, true),
            new ScriptTypeDefinition(null, "DocReview", "SampleDocReview", typeof(ValidationScriptBase), false, false, true),
            new ScriptTypeDefinition(null, "FileInsertion", "SampleFileInsertionDownload", typeof(FileInsertionDownloadScriptBase), false, false, true),
            new ScriptTypeDefinition(ScriptTypes.LocatorScript, "Locators", "SampleLocator", typeof(LocatorScriptBase), false, false, true),
            new ScriptTypeDefinition(ScriptTypes.FieldFormatterScript, "FieldFormatters", "SampleFieldFormatter", typeof(FieldFormatterScriptBase), false, false, true),
            new ScriptTypeDefinition(ScriptTypes.ValidationRuleScript, "ValidationRules", "SampleValidationRule", typeof(ValidationRuleScriptBase), false, false, true)
        };
    }
}
