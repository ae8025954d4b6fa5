/*
 * Delegates formatting to a user-written script class whose name matches this formatter's Name. In
 * the designer, setting Name also creates or renames the matching script document, while outside
 * it Name is a plain value. FormatValue looks the class up in the compiled script assembly, runs
 * its FormatField and turns an invalid result into an exception for the base Execute to record.
 * StoreItems, UpdateFromStored and UnStoreItems carry the script text through copy and paste.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Scripting;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters
{
    [Serializable]
    public class FieldFormatterScript : FieldFormatterBase, IScriptObject
    {
        /// <summary>
        /// FolderName locates this formatter's script documents in every ScriptHandler call;
        /// DefaultName is used only when a default document is created for a new formatter.
        /// </summary>
        public const string FolderName = "FieldFormatters";
        public const string DefaultName = "SampleFieldFormatter";

        public FieldFormatterScript()
            : base()
        {

        }

        public override FieldFormatterTypes FieldFormatterType
        {
            get { return FieldFormatterTypes.Script; }
        }
        /// <summary>
        /// True only while LoadFromXml runs, so a name read from settings does not create a new
        /// default script document.
        /// </summary>
        bool _isLoading = false;
        public override string Name
        {
            get { return base.Name; }
            set
            {

                // While StoredScript holds text, between StoreItems and UnStoreItems, the name is
                // set directly with no document changes. Otherwise, in the designer, a value that
                // is not a valid class name is dropped and Name keeps its old value.
                if (Global.ExecutingAssembly == ExecutingAssembly.Designer && StoredScript == null)
                {
                    // This is in the designer, so other tasks like creating the .cs files should be managed here
                    if (ScriptHandler.IsValidClassName(value))
                    {
                        // Update the filename for the associated script
                        if (!String.IsNullOrEmpty(this.Name) && !this.Name.Equals(value))
                        {
                            ScriptHandler.UpdateDocumentName(Name, value);
                        }

                        // Name is still null only on the first naming of a formatter that is not
                        // being loaded; that case creates its script document from DefaultName.
                        if (Name == null && !_isLoading)
                        {
                            ScriptHandler.AddDocumentDefault(value, FolderName, DefaultName);
                        }
                        // update the friendly name for the script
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
        /// Write-only: accepts only a valid class name that no script class already uses, otherwise
        /// ignores the value, and never creates or renames documents.
        /// </summary>
        public string NameNoScriptUpdate
        {
            set
            {
                if (ScriptHandler.IsValidClassName(value))
                {
                    if (ScriptHandler.ClassNameExists(value) == false)
                    {
                        base.Name = value;
                    }
                    
                }
            }
        }
        
        public override string FormatValue(string value, Action<string> logMsg, Action<string> logInfo, CancellationToken ct, SrcApplications source)
        {
            // Find the script assembly compiled for this project
            Assembly ass = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(ProjectId.ToString()));
            Type t = null;
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                //in the designer, get assemble from scritping manager
                Assembly assembly = ScriptHandler.GetCompilationAssembly(ct).Result;
                
                // Matching ignores case and takes the first exported type whose simple name equals
                // Name.
                t = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(this.Name, StringComparison.InvariantCultureIgnoreCase));

            }
            else
            {
                if (ass == null)
                {
                    throw new Exception("ScriptHandler assembly was not loaded");

                }
                // check if the executing assembly has any types that match the name of this formatter
                t = ass.ExportedTypes.FirstOrDefault(p => p.Name.Equals(this.Name, StringComparison.InvariantCultureIgnoreCase));


            }
            if (t == null)
            {
                throw new Exception("Script formatter " + this.Name + " has no corresponding class in scripting solution");
            }
            // The matched class must derive from FieldFormatterScriptBase and have a public
            // parameterless constructor, otherwise this line throws.
            FieldFormatterScriptBase obj = (FieldFormatterScriptBase)Activator.CreateInstance(t);
            obj.LogInfo = logInfo;
            obj.LogMsg = logMsg;
            obj.CancellationToken = ct;
            // The two enums are converted by underlying numeric value.
            obj.SourceApplication = (SourceApplications)source;
            //execute the function formattefield
            
            FieldFormatterResult result = null;
            result = obj.FormatField(value);
            // The script's error text becomes the exception message, which the base Execute stores
            // as the alternative's ErrDescription.
            if (!result.IsValid)
            {
                throw new Exception(result.ErrorDescription);
            }
            return result.FormattedValue;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);
            
            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Raised around the base load so the Name setter skips creating a default document for
            // the saved name.
            _isLoading = true;
            base.LoadFromXml(xnMain, optional);
             _isLoading = false;
            return this;
        }


        #region "Validate"
        public override List<ValidateResult> Validate()
        {
            // Only in the designer is the script class checked; a non-null message from
            // ScriptHandler becomes one validation error.
            List<ValidateResult> ret = base.Validate();

            // Check that script exists
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                string result = ScriptHandler.GetScriptClassValidationError(Name, FolderName, true);
                if (result != null)
                {
                    ret.Add(new ValidateResult(result));
                }
            }

            return ret;
        }
        #endregion
        
        #region "Copy Paste"
        public string StoredScript { get; set; }
        public override void StoreItems()
        {
            // Store the scripting file so can be more robust if file is deleted
            StoredScript = ScriptHandler.DocumentLoadAndGetText(this.Name, FolderName, "", true, true);
        }
        /// <summary>
        /// Only the script text is dropped; the base StoredComponents list is left untouched.
        /// </summary>
        public override void UnStoreItems()
        {
            // Remove the stored scripting file
            StoredScript = null;
        }
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // Add a new scripting file
            switch (logic)
            {
           
                // Keep and Duplicate both add a document from the stored text and differ only in
                // the fourth AddDocument argument; Overwrite replaces the existing document, and
                // any other logic value does nothing.
                case RulePasteLogic.Keep:
                    ScriptHandler.AddDocument(FolderName, Name, StoredScript, false, true);
                    break;
                case RulePasteLogic.Duplicate:
                    // Restore the old file
                    ScriptHandler.AddDocument(FolderName, Name, StoredScript, true, true);
                    break;

                case RulePasteLogic.Overwrite:
                    // Overwrite this file
                    ScriptHandler.OverwriteDocument(FolderName, Name, StoredScript);
                    break;
            }
        }

        #endregion
    }
}
