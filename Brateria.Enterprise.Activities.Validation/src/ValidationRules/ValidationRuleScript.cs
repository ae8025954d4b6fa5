/*
 * Runs a user-written script class as a validation rule. The class is found by matching the rule's
 * name against types in the compiled scripting assembly, then created and connected to progress
 * logging, cancellation and, optionally, the batch process. Its verdict is written onto each
 * alternative and combined into one rule result. In the designer, naming or renaming the rule
 * creates or renames the matching script document, and loading from XML suppresses creation of a
 * default one. StoreItems, UnStoreItems and UpdateFromStored carry the script text in StoredScript
 * so that a copied rule can recreate its script when pasted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using Extraction = Brateria.Enterprise.Scripting.Objects;
using System.Threading;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    [Serializable]
    public class ValidationRuleScript : ValidationRuleBase, IScriptObject
    {
        public const string FolderName = "ValidationRules";
        public const string DefaultName = "SampleValidationRule";

        public string StoredScript { get; set; }

        public override ValidationRuleTypes ValidationRuleType { get; } = ValidationRuleTypes.Script;

        /// <summary>
        /// Set only while LoadFromXml runs, so a name assigned during loading does not add a new
        /// default script document.
        /// </summary>
        private bool _isLoading;

        #region Name
        public override string Name
        {
            get => base.Name;
            set
            {
                // In the designer, with no stored script pending, a name that is not a valid class
                // name is silently ignored. Outside the designer, or while StoredScript holds
                // text, the name is assigned with no document handling.
                if (Global.ExecutingAssembly == ExecutingAssembly.Designer && StoredScript == null)
                {
                    if (ScriptHandler.IsValidClassName(value))
                    {
                        if (!string.IsNullOrEmpty(base.Name) && !base.Name.Equals(value))
                        {
                            // Renaming an already-named rule renames its script document so the
                            // class keeps matching the rule name.
                            ScriptHandler.UpdateDocumentName(base.Name, value);
                        }
                        if (base.Name == null && !_isLoading)
                        {
                            // A first name given outside loading creates a new script document
                            // from the default template in the rules folder.
                            ScriptHandler.AddDocumentDefault(value, FolderName, DefaultName);
                        }
                        base.Name = value;
                    }
                }
                else
                {
                    base.Name = value;
                }
            }
        }

        /// <summary>
        /// Assigns the name without touching any script document. An invalid class name, or one
        /// that already exists, is ignored.
        /// </summary>
        public string NameNoScriptUpdate
        {
            set
            {
                if (ScriptHandler.IsValidClassName(value))
                {
                    if (!ScriptHandler.ClassNameExists(value))
                    {
                        base.Name = value;
                    }
                }
            }
        }


        #endregion Name

        public override IValidationRuleResult Execute(WorkflowDocument doc, IExtractionResult field, int processId, IProgress<ProgressMessage> progress,
            CancellationToken ct, SrcApplications source, IDocumentProcess docProcess, IValidationRuleField subField = null)
        {
            progress.Report(new ProgressMessage("Executing Validation rule: " + Name, processId, ProgressTypes.Normal));

            // An empty field gets one blank alternative so the script's verdict has somewhere to
            // be recorded.
            if (!field.Alternatives.Any())
            {
                field.Alternatives.Add(new Alternative());
            }
            // Resetting to null marks alternatives the script has not judged. After the script
            // runs, those take its overall verdict, while any the script set itself keep their
            // own.
            field.Alternatives.ForEach(p => { p.IsValidationRuleValid = null; });

            ValidationRuleResult result = new ValidationRuleResult(true);

            Type objType = null;
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                // In the designer the scripts are compiled on demand, and this blocks on the task
                // until compilation finishes.
                var assembly = ScriptHandler.GetCompilationAssembly(ct).Result;
                objType = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(this.Name, StringComparison.InvariantCultureIgnoreCase));
            }
            else
            {
                // At runtime the scripts must already be loaded, in an assembly whose full name
                // contains the project id. In both branches the class name is matched
                // case-insensitively against the rule name.
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(this.ProjectId.ToString()))
                    ?? throw new Exception("ScriptHandler assembly was not loaded");
                objType = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase));
            }
            if (objType == null)
            {
                throw new Exception("Script validation rule " + Name + " has no corresponding class in scripting solution");
            }

            // If the class does not derive from ValidationRuleScriptBase, the cast throws
            // InvalidCastException.
            ValidationRuleScriptBase scriptObj = (ValidationRuleScriptBase)Activator.CreateInstance(objType);
            // Script info messages are reported with the Obsolete progress type, and regular
            // messages with Normal.
            scriptObj.LogInfo = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Obsolete));
            scriptObj.LogMsg = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Normal));
            scriptObj.CancellationToken = ct;
            scriptObj.SourceApplication = (SourceApplications)source;
            // Batch is assigned only when a document process is supplied.
            if (docProcess != null)
            {
                scriptObj.Batch = new Extraction::SCProcess();
                scriptObj.Batch.Initialize(docProcess);
            }

            Extraction::ValidationRuleResult scriptResult;
            try
            {
                SCExtractionResult extractionResult = new SCExtractionResult();
                extractionResult.Initialize(field);
                // A null document reaches the script as null rather than as a wrapper.
                scriptResult = scriptObj.Validate(doc==null?null:new Extraction::SCDocument(doc), extractionResult);
            }
            catch (Exception ex)
            {
                // If the script throws, every alternative is marked invalid with the exception
                // message and the exception is rethrown unchanged.
                foreach (IAlternative alternative in field.Alternatives)
                {
                    alternative.IsValidationRuleValid = false;
                    alternative.ErrDescription = ex.Message;
                }
                throw;
            }

            foreach (IAlternative alternative in field.Alternatives)
            {
                // For example, if the script returns invalid with "Bad date", each alternative it
                // left untouched gets false and "Bad date", and the result's IsValidAll becomes
                // false. Each alternative that passes sets IsValidAny instead.
                if (alternative.IsValidationRuleValid == null)
                {
                    if (!scriptResult.IsValid)
                    {
                        alternative.IsValidationRuleValid = false;
                        alternative.ErrDescription = scriptResult.ErrorDescription;
                        result.ErrDescription = scriptResult.ErrorDescription;
                        result.IsValidAll = false;
                    }
                    else
                    {
                        alternative.ErrDescription = "";
                        alternative.IsValidationRuleValid = true;
                        result.IsValidAny = true;
                    }
                }
                else
                {
                    // Alternatives the script judged itself keep their verdict, but they still
                    // feed IsValidAll and IsValidAny, and they copy the script's error text into
                    // the result.
                    result.ErrDescription = scriptResult.ErrorDescription;
                    if (alternative.IsValidationRuleValid == false)
                    {
                        result.IsValidAll = false;
                    }
                    else
                    {
                        result.IsValidAny = true;
                    }
                }
            }

            return result;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Only base settings are saved; the script text lives in the script document that
            // carries the rule's name.
            return base.SaveToXml(xml);
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Guards the Name setter while the base settings are read, so a loaded rule does not
            // add a default script.
            _isLoading = true;
            base.LoadFromXml(xnMain, optional);
            _isLoading = false;
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            var errors = base.Validate();

            // The script class is checked only in the designer, where the scripting solution is
            // available.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                string error = ScriptHandler.GetScriptClassValidationError(Name, ValidationRuleScript.FolderName);
                if (error != null)
                {
                    errors.Add(new ValidateResult(error));
                }
            }
            return errors;
        }
        public override void StoreItems()
        {
            // While StoredScript is not null, the Name setter skips all designer document
            // handling.
            this.StoredScript = ScriptHandler.DocumentLoadAndGetText(Name, FolderName, "");
        }
        public override void UnStoreItems()
        {
            this.StoredScript = null;
        }
        /// <summary>
        /// Keep and Duplicate both add the stored script as a document and differ only in the flag
        /// passed. Overwrite replaces the existing document. Cancel and any other value do nothing.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            switch (logic)
            {
                case RulePasteLogic.Keep:
                    ScriptHandler.AddDocument(FolderName, this.Name, this.StoredScript, false);
                    break;
                case RulePasteLogic.Duplicate:
                    ScriptHandler.AddDocument(FolderName, this.Name, this.StoredScript, true);
                    break;
                case RulePasteLogic.Overwrite:
                    ScriptHandler.OverwriteDocument(ValidationRuleScript.FolderName, this.Name, this.StoredScript);
                    break;
                case RulePasteLogic.Cancel:
                default:
                    break;
            }
        }
    }
}
