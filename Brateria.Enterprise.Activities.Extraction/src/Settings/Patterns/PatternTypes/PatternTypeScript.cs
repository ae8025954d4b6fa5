/*
 * Matches a document by handing it to a user-written rule script whose class is named in
 * ScriptClass. IsMatch finds that class by case-insensitive name: in the designer it looks in the
 * compiled script assembly, elsewhere in the loaded assembly whose full name contains the project
 * id. It then creates an instance, routes the script's logging to the progress reporter and asks
 * it about a copy of the import info. StoreItems, UnStoreItems and ApplyScript carry the script
 * source with the pattern so it can be re-added later under the chosen paste rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;

[Serializable]
public class PatternTypeScript : PatternTypeSimple
{
    public const string FolderName = "RulePatterns";
    public const string DefaultName = "SampleRulePattern";

    public string StoredScript { get; set; }

    private string _scriptClass;

    public string ScriptClass
    {
        get => _scriptClass;
        set
        {
            // In the designer an invalid class name is ignored and the previous value is kept,
            // which also applies to names read by LoadFromXml; other hosts accept any string.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                if (ScriptHandler.IsValidClassName(value))
                {
                    _scriptClass = value;
                }
            }
            else
            {
                _scriptClass = value;
            }
        }
    }

    /// <summary>
    /// The comparator, match object and dictionary arguments play no part here; the script alone
    /// decides.
    /// </summary>
    public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
    {
        Type classObj = null;

        if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
        {
            // Blocks on the compilation task until the assembly is available.
            var compilationAssembly = ScriptHandler.GetCompilationAssembly(ct).Result;
            classObj = compilationAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(ScriptClass, StringComparison.InvariantCultureIgnoreCase));
        }
        else
        {
            // Throws when no loaded assembly's full name contains the project id; otherwise the
            // first such assembly is used.
            var runTimeAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(projectId.ToString())) ?? throw new Exception("ScriptHandler assembly was not loaded");
            classObj = runTimeAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(ScriptClass, StringComparison.InvariantCultureIgnoreCase));
        }

        if (classObj == null)
        {
            throw new Exception("Script pattern " + ScriptClass + " has no corresponding class in scripting solution");
        }

        // The class must derive from RulePatternScriptBase and be creatable by
        // Activator.CreateInstance, otherwise this throws.
        var script = (RulePatternScriptBase)Activator.CreateInstance(classObj);

        // Messages are reported with process id 0; progress is dereferenced only when the script
        // logs, so a null progress fails then and not here.
        script.LogInfo = s => progress.Report(new ProgressMessage(s, 0, ProgressTypes.Normal));
        script.LogMsg = s => progress.Report(new ProgressMessage(s, 0, ProgressTypes.Message));
        script.CancellationToken = ct;

        bool isMatch = false;
        // The script receives an SCImportInfo initialised from info rather than info itself.
        var infoClone = new SCImportInfo();
        infoClone.Initialize(info);
        isMatch = script.IsMatch(infoClone);
        return isMatch;
    }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var xmlMain = base.SaveToXml(xml);

        var xnScriptClass = xml.CreateElement("ScriptClass");
        xnScriptClass.InnerText = ScriptClass;
        xmlMain.AppendChild(xnScriptClass);

        return xmlMain;
    }

    public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);
        ScriptClass = SettingsLoader.LoadString(xnMain, "ScriptClass", optional);
        return this;
    }

    public override List<ValidateResult> Validate(List<Guid> parentIds)
    {
        var result = base.Validate(parentIds);

        if (string.IsNullOrWhiteSpace(ScriptClass))
        {
            // A blank class name is an error in every host; the check against the script folder
            // runs only in the designer.
            result.Add(new ValidateResult("Script pattern type scriptclass not set", ValidateResult.Weights.Error));
        }
        else if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
        {
            var error = ScriptHandler.GetScriptClassValidationError(ScriptClass, FolderName, true);
            if (error != null)
            {
                result.Add(new ValidateResult(error, ValidateResult.Weights.Error));
            }
        }

        return result;
    }

    public override void StoreItems()
    {
        // Keeps the script's source text on the pattern so it travels with it until UnStoreItems
        // clears it.
        StoredScript = ScriptHandler.DocumentLoadAndGetText(ScriptClass, FolderName, "", true, true);
    }

    public override void UnStoreItems()
    {
        StoredScript = null;
    }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
    }

    internal void ApplyScript(RulePasteLogic itemLogic)
    {
        // Keep adds the stored text under the current class name; Duplicate adopts the name
        // AddDocument returns, so the pattern points at the new document; Overwrite replaces the
        // existing document's text. Any other value does nothing.
        switch (itemLogic)
        {
            case RulePasteLogic.Keep:
                {
                    ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, false, true);
                    break;
                }
            case RulePasteLogic.Duplicate:
                {
                    ScriptClass = ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, true, true);
                    break;
                }
            case RulePasteLogic.Overwrite:
                {
                    ScriptHandler.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                    break;
                }
        }
    }
}
