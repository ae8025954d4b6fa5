/*
 * Settings for a classification condition carried out by a script class kept in the Classification
 * script folder. Validate checks the class name, and in the designer it also asks ScriptHandler
 * for a class validation error. StoreItems captures the script text into StoredScript. ApplyScript
 * later writes that text back according to the paste logic, and UnStoreItems drops it.
 */
using System;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Scripting;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Classification.Settings.ClassificationType
{
    [Serializable]
    public class ClassificationTypeScript : ActivityProcessTypeScript
    {
        /// <summary>
        /// The script folder name used for every ScriptHandler call in this class.
        /// </summary>
        public const string FolderName = "Classification";
        public const string DefaultName = "SampleClassification";

        public override List<ValidateResult> Validate()
        {
            var retValue = new List<ValidateResult>();

            if (string.IsNullOrWhiteSpace(ScriptClass))
            {
                retValue.Add(new ValidateResult("Classification script class cannot be empty"));
            }


            // The ScriptHandler check runs only when executing in the designer. Elsewhere, only
            // the empty-name check applies.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                var check = ScriptHandler.GetScriptClassValidationError(ScriptClass, FolderName, true);
                if (check != null)
                {
                    retValue.Add(new ValidateResult(check));
                }
            }

            return retValue;
        }

        public string StoredScript { get; set; }

        /// <summary>
        /// Captures the script's text so that it can be recreated by ApplyScript after the
        /// StoreItems and UnStoreItems cycle.
        /// </summary>
        public override void StoreItems()
        {
            StoredScript = ScriptHandler.DocumentLoadAndGetText(ScriptClass, FolderName, "", true, true);
        }

        public override void UnStoreItems()
        {
            StoredScript = null;
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
        }

        /// <summary>
        /// Needs StoredScript from a previous StoreItems call.
        /// </summary>
        internal void ApplyScript(RulePasteLogic itemLogic)
        {
            switch (itemLogic)
            {
                case RulePasteLogic.Keep:
                    ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, false, true);
                    break;
                case RulePasteLogic.Duplicate:
                    // Duplicate adopts the name returned by AddDocument as ScriptClass, so this
                    // setting points to the new copy.
                    ScriptClass = ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, true, true);
                    break;
                case RulePasteLogic.Overwrite:
                    ScriptHandler.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                    break;
            }
        }

    }
}
