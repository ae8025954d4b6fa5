/*
 * A condition that runs a named script class from the "ActivityConditions" script folder.
 * Validation checks that a name is given and, only in the designer, that the script store accepts
 * it. For copy and paste, StoreItems copies the script text into StoredScript. ApplyScript later
 * writes that text back to the store by the chosen paste logic, and UnStoreItems clears it.
 */
using System;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Core.Settings.ActivityConditions
{
    [Serializable]
    public class ActivityConditionTypeScript : ActivityProcessTypeScript
    {
        public const string FolderName = "ActivityConditions";
        public const string DefaultName = "SampleActivityCondition";

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = new List<ValidateResult>();

            // Null, empty and whitespace-only names all fail here, and in the designer the store
            // check below may add a second error.
            if (string.IsNullOrWhiteSpace(ScriptClass))
                results.Add(new ValidateResult("Activity condition script class cannot be empty"));

            // The script class is checked against the script store only in the BrateriaEnterprise
            // assembly. Elsewhere only emptiness is checked.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                // A null result means the store accepts the name; any other string becomes an
                // error result.
                var err = ScriptHandler.GetScriptClassValidationError(ScriptClass, FolderName, true);
                if (err != null)
                    results.Add(new ValidateResult(err, ValidateResult.Weights.Error));
            }

            return results;
        }

        public string StoredScript { get; set; }
        public override void StoreItems()
        {
            // Captures the script's source text so it can travel with a copied condition.
            StoredScript = ScriptHandler.DocumentLoadAndGetText(ScriptClass, FolderName, "", true, true);
        }
        public override void UnStoreItems()
        {
            // Drops the captured text so it is not kept once the copy or paste has finished.
            StoredScript = null;
        }
        /// <summary>
        /// Left empty on purpose: ActivityConditionSettings.UpdateFromStored calls ApplyScript for
        /// this type instead.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
        }

        internal void ApplyScript(RulePasteLogic itemLogic)
        {
            // Keep and Overwrite leave ScriptClass unchanged. Duplicate points the condition at
            // the name that AddDocument returns for the copy. Any other logic value writes
            // nothing.
            switch (itemLogic)
            {
                case RulePasteLogic.Keep:
                    ScriptHandler.AddDocument(ActivityConditionTypeScript.FolderName, ScriptClass, StoredScript, false, true);
                    break;
                case RulePasteLogic.Duplicate:
                    ScriptClass = ScriptHandler.AddDocument(ActivityConditionTypeScript.FolderName, ScriptClass, StoredScript, true, true);
                    break;
                case RulePasteLogic.Overwrite:
                    ScriptHandler.OverwriteDocument(ActivityConditionTypeScript.FolderName, ScriptClass, StoredScript);
                    break;
            }
        }
    }
}
