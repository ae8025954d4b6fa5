/*
 * A script-based download type that stores the name of a script class, saves and loads it in XML,
 * and checks it. Before a rule is copied, StoreItems saves the script's text from the
 * FileInsertion folder. On paste, UpdateFromStored adds that text back or overwrites the document,
 * and UnStoreItems clears it. HasScriptCnt and ReplaceScript find references to the class with a
 * null-safe, case-insensitive name match.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Scripting;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings.DownloadType
{
    [System.Serializable]
    public class DownloadTypeScript : DownloadTypeBase
    {
        /// <summary>
        /// Script folder used when validating, storing and pasting, so all three look in the same
        /// place.
        /// </summary>
        public const string FolderName = "FileInsertion";
        public const string DefaultName = "SampleFileInsertionDownload";

        public string ScriptClass { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);
            // Saved as a child element named ScriptClass, which is the element name LoadFromXml
            // reads back.
            XmlElement xnScriptClass = xml.CreateElement(nameof(ScriptClass));
            xnScriptClass.InnerText = ScriptClass;
            xnMain.AppendChild(xnScriptClass);
            return xnMain;
        }

        public override DownloadTypeBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            ScriptClass = SettingsLoader.LoadString(xnMain, nameof(ScriptClass), optional);

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = new List<ValidateResult>();

            if (string.IsNullOrWhiteSpace(ScriptClass))
            {
                result.Add(new ValidateResult($"File insertion download script class cannot be empty"));
            }

            // The script is compiled and checked only when running in the designer. Other hosts
            // get only the empty-name check.
            if (Common.Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                var compileError = ScriptHandler.GetScriptClassValidationError(ScriptClass, FolderName, true);
                if (compileError != null)
                {
                    result.Add(new ValidateResult(compileError, ValidateResult.Weights.Error));
                }
            }

            return result;
        }

        /// <summary>
        /// Filled only by StoreItems and read by UpdateFromStored, so it is null unless StoreItems
        /// ran first.
        /// </summary>
        public string StoredScript { get; set; }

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
            switch (logic)
            {
                case RulePasteLogic.Keep:
                    ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, false, true);
                    break;
                case RulePasteLogic.Duplicate:
                    // Only Duplicate keeps the name AddDocument returns, so this setting then
                    // points at the added copy even when that copy's name differs.
                    ScriptClass = ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, true, true);
                    break;
                case RulePasteLogic.Overwrite:
                    ScriptHandler.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                    break;
            }
        }

        /// <summary>
        /// Returns 1 or 0 so callers can add up the results across settings. A null ScriptClass
        /// counts as 0.
        /// </summary>
        public override int HasScriptCnt(string scriptClass)
        {
            return ScriptClass?.Equals(scriptClass, System.StringComparison.InvariantCultureIgnoreCase) == true ? 1 : 0;
        }

        public override void ReplaceScript(string oldName, string newName)
        {
            // Any other name, or a null ScriptClass, is left unchanged.
            if (ScriptClass?.Equals(oldName, System.StringComparison.InvariantCultureIgnoreCase) == true)
            {
                ScriptClass = newName;
            }
        }
    }
}
