/*
 * Runs a locator whose matching logic lives in a user-written script class, and keeps that script
 * document in step with the locator's name. Execute looks up the compiled class whose simple name
 * matches Name. In the designer's advanced mode it comes from a fresh in-memory build; otherwise
 * it comes from an already loaded assembly whose full name contains ProjectId. It then
 * instantiates the class as LocatorScriptBase, wires logging, cancellation and a batch wrapper,
 * and unwraps the returned alternatives. The Name setter creates or renames the script document
 * only in the designer and only while no copied script is held. StoreItems, UpdateFromStored and
 * UnStoreItems carry the script text through a copy/paste.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using LocatorTypes = Brateria.Enterprise.Common.Interfaces.LocatorTypes;
using System.Diagnostics;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    [Serializable]
    public class ScriptLocator : BaseLocator, IScriptObject
    {
        #region Constructor

        public ScriptLocator()
        {
        }

        #endregion

        #region Properties

        public const string FolderName = "Locators";
        public const string DefaultName = "SampleLocator";
        /// <summary>
        /// True only while LoadFromXml runs, so a name restored from XML does not make the Name
        /// setter add a new default script document.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Script text captured by StoreItems for copy/paste; while it is non-null the Name setter
        /// assigns the name directly without touching any script document.
        /// </summary>
        public string StoredScript { get; set; }

        public override LocatorTypes LocatorType => LocatorTypes.ScriptLocator;

        public override string Name
        {
            get { return base.Name; }
            set
            {
                // Outside the designer, or during a paste that carries its own script, the name is
                // stored as is with no script document changes.
                if (Global.ExecutingAssembly != ExecutingAssembly.Designer || StoredScript != null)
                {
                    base.Name = value;
                    return;
                }

                // An invalid class name is silently ignored, and the previous name stays in place.
                if (!ScriptHandler.IsValidClassName(value))
                    return;


                //rename...
                if (!string.IsNullOrEmpty(base.Name) && !base.Name.Equals(value))
                {
                    // Must run before base.Name is overwritten, because the old name is read from
                    // base.Name to locate the document to rename.
                    ScriptHandler.UpdateDocumentName(base.Name, value);
                }

                //new one just created...
                if (base.Name == null && !_isLoading)
                {
                    // A first assignment on a locator that is not being loaded creates a script
                    // document in the Locators folder from the DefaultName template.
                    ScriptHandler.AddDocumentDefault(value, FolderName, DefaultName);
                }

                base.Name = value;
            }
        }

        /// <summary>
        /// Disables saving to script.
        /// </summary>
        public string NameNoScriptUpdate
        {
            set
            {
                // The name is set only if it is a valid class name not already used by another
                // script class; otherwise the value is dropped and no document is created or
                // renamed.
                if (ScriptHandler.IsValidClassName(value) && !ScriptHandler.ClassNameExists(value))
                    base.Name = value;
            }
        }

        #endregion

        #region Private Class Functions

        /// <summary>
        /// Runs a regex search over the reader's text using this locator's Patterns, Region and
        /// IgnoreEmptyAlternatives, and returns only the alternatives.
        /// </summary>
        private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
        {
            var result = reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives);
            return result.Alternatives;
        }

        #endregion

        #region Base Overrides

        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files,
            int processId, IProgress<ProgressMessage> progress, CancellationToken ct,
            bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst=false)
        {
            progress.Report(new ProgressMessage("Executing script locator: " + Name, processId,
                ProgressTypes.Normal));

            //use latest script
            Type type = null;
            // In advanced designer mode the scripting solution is rebuilt in memory on every call,
            // so the latest edits run; the call blocks until the build finishes.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer && ScriptHandler.IsAdvancedMode)
            {
                var build = ScriptHandler.BuildInMemoryAsync(ct).Result;
                if (build.InMemoryAssembly != null)
                {
                    Assembly assembly = Assembly.Load(build.InMemoryAssembly, build.InMemorySymbolStore);
                    // The match ignores case and compares only the simple type name, so the first
                    // exported class in any namespace with this name is used.
                    type = assembly.ExportedTypes.FirstOrDefault(p =>
                        p.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase));
                }
                else
                {
                    // A failed build has no assembly, so its build error message is thrown
                    // instead.
                    throw new Exception(ScriptHandler.GetBuildErrorMessage(build));
                }
            }
            else
            {
                // The scripting assembly is identified by its full name containing the ProjectId
                // GUID text.
                var assembly =
                    AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(ProjectId.ToString()));
                if (assembly != null)
                    type =
                        assembly.ExportedTypes.FirstOrDefault(
                            p => p.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase));
                else
                    throw new Exception("ScriptHandler assembly was not loaded");
            }

            // Either branch can end with no matching class, which is reported here.
            if (type == null)
                throw new Exception("Script locator " + Name + " has no corresponding class in scripting solution");

            // The cast throws if the matched class does not derive from LocatorScriptBase.
            var locatorScript = (LocatorScriptBase) Activator.CreateInstance(type);
            locatorScript.LogMsg = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Obsolete));
            locatorScript.LogInfo = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Normal));
            locatorScript.SourceApplication = SourceApplications.ExtractionActivity;
            locatorScript.CancellationToken = ct;
            locatorScript.Batch = new SCProcess();
            locatorScript.Batch.Initialize(docProcess);

            List<SCAlternative> resultAlternatives = null;
            try
            {
                // A null file list reaches the script as null rather than as an empty list.
                var scDocs = files?.Select(p => new SCDocument(p)).ToList();

                resultAlternatives = locatorScript.Execute(targetText, scDocs, ignorePageRestrictions, fileCriteria);
            }
            catch (Exception ex)
            {
                //get script line
                var st = new StackTrace(ex, true);
                // line stays 0 when no frame comes from a file under a scripting/brateriascripting
                // folder, for example when no symbols are available.
                int line = 0;
                foreach (var frame in st.GetFrames())
                {
                    var file = frame.GetFileName();
                    if (file != null && file.Contains(@$"scripting{Path.DirectorySeparatorChar}brateriascripting{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                    {
                        line = frame.GetFileLineNumber();
                        break;
                    }
                }
                // Every exception from the script, cancellation included, is rewrapped as a
                // ScriptException carrying the first script line found.
                throw new ScriptException($"Script Error: Line: {line} : Message: {ex.Message}") { Line = line};
            }

            // A null result returns null and leaves StoredAlternatives unchanged; otherwise null
            // entries are dropped and each remaining item is unwrapped to its BaseObject.
            if (resultAlternatives == null)
                return null;
            var result = resultAlternatives.Where(p => p!=null).Select(p => (IAlternative)p.BaseObject).ToList();
            StoredAlternatives = result;
            return result;
        }

        #endregion

        #region XML Functions

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            return base.SaveToXml(xml);
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The flag brackets the base load so the name assignment it triggers skips creating a
            // default script document.
            _isLoading = true;
            base.LoadFromXml(xnMain, optional);
            _isLoading = false;
            return this;
        }

        #endregion

        #region Validation


        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = base.Validate();

            // Script class checks run only in the designer, and a problem is reported as a
            // warning, not an error.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                string validationError = ScriptHandler.GetScriptClassValidationError(Name, FolderName, true);
                if (validationError != null)
                    result.Add(new ValidateResult(validationError, ValidateResult.Weights.Warning));
            }

            return result;
        }

        /// <summary>
        /// Collects necessary information for copy/paste operation
        /// </summary>
        public override void StoreItems()
        {
            base.StoreItems();
            // Captures the script text for the current name so a later paste can recreate the
            // document.
            StoredScript = ScriptHandler.DocumentLoadAndGetText(Name, FolderName, "", true, true);
        }

        /// <summary>
        /// Removes stored items to allow garbage collection
        /// </summary>
        public override void UnStoreItems()
        {
            base.UnStoreItems();
            StoredScript = null;
        }

        /// <summary>
        /// Updates stored items based on user option during copy/paste operation
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            // Keep adds the stored script under the same name, Duplicate adds it with
            // duplicateIfExists set, and Overwrite replaces the existing document; any other value
            // throws.
            switch (logic)
            {
                case RulePasteLogic.Keep:
                    ScriptHandler.AddDocument(FolderName, Name, StoredScript);
                    break;
                case RulePasteLogic.Duplicate:
                    ScriptHandler.AddDocument(FolderName, Name, StoredScript,
                        duplicateIfExists: true);
                    break;
                case RulePasteLogic.Overwrite:
                    ScriptHandler.OverwriteDocument(FolderName, Name, StoredScript);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("itemLogic", logic, null);
            }
        }

        #endregion
    }
}
