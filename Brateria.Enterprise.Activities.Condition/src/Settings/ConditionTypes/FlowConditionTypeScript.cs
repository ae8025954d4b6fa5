/*
 * Holds the settings of a script condition: the name of a script class kept in the FlowConditions
 * scripting folder. Validation always requires a class name and checks the script itself only in
 * the designer. For copy-paste, StoreItems captures the script text and ApplyScript writes it back
 * after a paste; the route calls ApplyScript, while UpdateFromStored here does nothing.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Condition.Settings.ConditionTypes;

[Serializable]
public class FlowConditionTypeScript : ActivityProcessTypeScript
{
    public const string FolderName = "FlowConditions";
    public const string DefaultName = "SampleFlowCondition";

    #region Validation
    public override List<ValidateResult> Validate()
    {
        List<ValidateResult> results = new List<ValidateResult>();
        // An empty class name is an error, whereas a script problem found in the designer is added
        // only as a warning.
        if (string.IsNullOrWhiteSpace(ScriptClass))
            results.Add(new ValidateResult("Flow condition script class cannot be empty"));

        //can only validate script on IGT
        if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
        {
            string validationError = global::Brateria.Enterprise.Scripting.ScriptHandler.GetScriptClassValidationError(ScriptClass, FolderName, true);
            if (validationError != null)
                results.Add(new ValidateResult(validationError, ValidateResult.Weights.Warning));
        }
        return results;
    }
    #endregion

    #region Copy-paste support

    public string StoredScript { get; set; }

    //Supports copy-paste
    public override void StoreItems()
    {
        // Captures the current text of the ScriptClass document in FlowConditions so the script
        // can be recreated where the settings are pasted.
        StoredScript = global::Brateria.Enterprise.Scripting.ScriptHandler.DocumentLoadAndGetText(ScriptClass, FolderName, "", true, true);
    }

    public override void UnStoreItems()
    {
        StoredScript = null;
    }

    /// <summary>
    /// FlowConditionRoute.UpdateFromStored calls ApplyScript for script routes instead of this
    /// method.
    /// </summary>
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        //we cannot populate script changes dynamically but rather copy a script after paste 
    }

    /// <summary>
    /// Keep adds the stored text under the current class name; Duplicate adds it as a new document
    /// and adopts the name AddDocument returns; Overwrite replaces the existing document. Any other
    /// paste logic does nothing.
    /// </summary>
    internal void ApplyScript(RulePasteLogic itemLogic)
    {
        switch (itemLogic)
        {
            case RulePasteLogic.Keep:
                global::Brateria.Enterprise.Scripting.ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, false, true);
                break;
            case RulePasteLogic.Duplicate:
                ScriptClass = global::Brateria.Enterprise.Scripting.ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, true, true);
                break;
            case RulePasteLogic.Overwrite:
                global::Brateria.Enterprise.Scripting.ScriptHandler.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                break;
        }
    }
    #endregion
}
