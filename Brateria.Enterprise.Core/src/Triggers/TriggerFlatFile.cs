/*
 * Holds the settings of file-import triggers: an abstract base with source and destination paths,
 * five concrete trigger kinds, and an exception type that carries a message and optionally an
 * inner exception. Saving goes from the subclass through base.SaveToXml, which builds a "Trigger"
 * element holding FilePath and DestPath; the subclass then appends its own child elements and
 * returns that same element. Loading runs the same way: the base reads the two paths from the node
 * through SettingsLoader, then the subclass reads its own values, and every LoadFromXml returns
 * the instance itself. Only TriggerScript adds validation rules and keeps script text through
 * StoreItems, UnStoreItems and ApplyScript.
 */
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Structures;

namespace Brateria.Enterprise.Core.Triggers
{
    /// <summary>
    /// Base for file-import triggers. Each subclass calls the base SaveToXml and LoadFromXml first,
    /// and element names must match between save and load.
    /// </summary>
    [Serializable()]
    public abstract class TriggerBase
    {
        public string FilePath { get; set; }
        public string DestPath { get; set; }

        //---------------------------------
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // Subclasses append their own child elements to this "Trigger" element.
            var item = xml.CreateElement("Trigger");

            // One element variable is reused for each child, and each child is appended as soon as
            // it is filled, so the saved order is FilePath then DestPath.
            XmlElement element;
            element = xml.CreateElement("FilePath");
            element.InnerText = FilePath;
            item.AppendChild(element);

            element = xml.CreateElement("DestPath");
            element.InnerText = DestPath;
            item.AppendChild(element);

            return item;
        }

        /// <summary>
        /// A subclass override calls this first, so the base paths are set before the subclass
        /// reads its own values from the same node.
        /// </summary>
        public virtual TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The optional flag is passed unchanged to every SettingsLoader call.
            FilePath = SettingsLoader.LoadString(xnMain, "FilePath", optional);
            DestPath = SettingsLoader.LoadString(xnMain, "DestPath", optional);

            return this;

        }

        /// <summary>
        /// The base has no rules; an empty list means valid.
        /// </summary>
        public virtual List<ValidateResult> Validate()
        {
            // A new list is built on every call, so a subclass or caller can add results to it
            // without touching another trigger's list.
            return new List<ValidateResult>();
        }

        /// <summary>
        /// The store hooks are no-ops here; only TriggerScript keeps content in them.
        /// </summary>
        public virtual void StoreItems()
        {

        }

        public virtual void UnStoreItems()
        {

        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {

        }


    }

    /// <summary>
    /// Wraps file-trigger failures; the two-argument constructor keeps the underlying exception as
    /// the inner exception.
    /// </summary>
    public class TriggerFileException : System.Exception
    {
        public TriggerFileException(string message)
            : base(message)
        {
        }

        public TriggerFileException(string message, System.Exception ex)
            : base(message, ex)
        {
        }
    }


    [Serializable()]
    public class TriggerDateModified : TriggerBase
    {
        public TriggerDateModified()
        {
            // Default for new instances; LoadFromXml overwrites it with the stored value.
            MinSecondsLastModified = 60;//seconds
        }

        /// <summary>
        /// Saved with int.ToString and read back with SettingsLoader.LoadInteger under the element
        /// name "MinSecondsLastModified".
        /// </summary>
        public int MinSecondsLastModified { get; set; }

        //---------------------------------
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var item = base.SaveToXml(xml);

            XmlElement element;

            element = xml.CreateElement("MinSecondsLastModified");
            element.InnerText = MinSecondsLastModified.ToString();
            item.AppendChild(element);

            return item;
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            MinSecondsLastModified = SettingsLoader.LoadInteger(xnMain, "MinSecondsLastModified", optional);
            return this;
        }

    }

    /// <summary>
    /// Adds no settings of its own, so its saved element holds only FilePath and DestPath.
    /// </summary>
    [Serializable()]
    public class TriggerFileSimple : TriggerBase
    {
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var item = base.SaveToXml(xml);
            
            return item;
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            return this;
        }

    }

    /// <summary>
    /// Like TriggerFileSimple, this trigger saves and loads only the two base paths.
    /// </summary>
    [Serializable()]
    public class TriggerFileText : TriggerBase
    {

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            return base.SaveToXml(xml);
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            return this;
        }

    }

    [Serializable()]
    public class TriggerFileXml : TriggerBase
    {
        public TriggerFileXml()
        {
            // Defaults for new instances; LoadFromXml overwrites each of them with the stored
            // value.
            TriggerFilePattern = ".*";
            // These are XPath expressions: "BrateriaImport/@Error" selects the Error attribute of
            // a BrateriaImport child element.
            XPathErrorAttribute = "BrateriaImport/@Error";
            XPathProcessIdAttribute = "BrateriaImport/@ProcessId";
        }

        public string TriggerFilePattern { get; set; }
        public string XslFileName { get; set; }
        public string XPathErrorAttribute { get; set; }
        public string XPathProcessIdAttribute { get; set; }
        public bool IncludeAllInFolder { get; set; }
        public bool IncludeTriggerFile { get; set; }

        //---------------------------------
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var item = base.SaveToXml(xml);

            XmlElement element;

            // Each property is written under an element with its own name, and LoadFromXml reads
            // back the same six names.
            element = xml.CreateElement("XslFileName");
            element.InnerText = XslFileName;
            item.AppendChild(element);

            element = xml.CreateElement("XPathErrorAttribute");
            element.InnerText = XPathErrorAttribute;
            item.AppendChild(element);

            element = xml.CreateElement("XPathProcessIdAttribute");
            element.InnerText = XPathProcessIdAttribute;
            item.AppendChild(element);

            element = xml.CreateElement("TriggerFilePattern");
            element.InnerText = TriggerFilePattern;
            item.AppendChild(element);

            element = xml.CreateElement("IncludeAllInFolder");
            // bool.ToString writes "True" or "False", and LoadBoolean reads that element back
            // under the same name.
            element.InnerText = IncludeAllInFolder.ToString();
            item.AppendChild(element);

            element = xml.CreateElement("IncludeTriggerFile");
            element.InnerText = IncludeTriggerFile.ToString();
            item.AppendChild(element);

            return item;
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            XslFileName = SettingsLoader.LoadString(xnMain, "XslFileName", optional);
            XPathErrorAttribute = SettingsLoader.LoadString(xnMain, "XPathErrorAttribute", optional);
            XPathProcessIdAttribute = SettingsLoader.LoadString(xnMain, "XPathProcessIdAttribute",optional);
            
            TriggerFilePattern = SettingsLoader.LoadString(xnMain, "TriggerFilePattern", optional);
            IncludeAllInFolder = SettingsLoader.LoadBoolean(xnMain, "IncludeAllInFolder", optional);
            IncludeTriggerFile = SettingsLoader.LoadBoolean(xnMain, "IncludeTriggerFile", optional);

            return this;
        }

    }

    [Serializable()]
    public class TriggerScript : TriggerBase
    {
        /// <summary>
        /// ScriptClass names a document in this ScriptHandler folder.
        /// </summary>
        public const string FolderName = "FileImport";
        public const string DefaultName = "SampleFileImport";

        /// <summary>
        /// Names the script document in the FileImport folder that this trigger runs; Validate,
        /// StoreItems and ApplyScript all look it up by this name.
        /// </summary>
        public string ScriptClass { get; set; }

        //---------------------------------
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var item = base.SaveToXml(xml);

            XmlElement element;

            element = xml.CreateElement("ScriptClass");
            element.InnerText = ScriptClass;
            item.AppendChild(element);

            return item;
        }

        public override TriggerBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            ScriptClass = SettingsLoader.LoadString(xnMain, "ScriptClass", optional);
            return this;
        }

        /// <summary>
        /// A blank ScriptClass always adds "Script class not set". When running in the Designer
        /// assembly, the ScriptHandler check is also made, so a blank class there can produce two
        /// entries.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var results = new List<ValidateResult>();
            if (string.IsNullOrWhiteSpace(ScriptClass))
            {
                results.Add(new ValidateResult("Script class not set"));
            }

            // The script-class check runs only in the EntConfig assembly. Its error is added with
            // Light weight, while a missing class name uses the default weight.
            if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
                var error = Scripting.ScriptHandler.GetScriptClassValidationError(ScriptClass, FolderName, true);
                if (error != null)
                {
                    // The ScriptHandler message is added with Warning weight, while the
                    // missing-name entry uses the constructor's default weight.
                    results.Add(new ValidateResult(error, ValidateResult.Weights.Warning));
                }
            }

            return results;
        }

        public string StoredScript { get; set; }

        /// <summary>
        /// Loads the text of the ScriptClass document from the FileImport folder, so the script can
        /// travel with the trigger's settings.
        /// </summary>
        public override void StoreItems()
        {
            // StoredScript holds the script text after StoreItems and null after UnStoreItems.
            StoredScript = Scripting.ScriptHandler.DocumentLoadAndGetText(ScriptClass, FolderName, "", true, true);
        }

        public override void UnStoreItems()
        {
            StoredScript = null;
        }

        /// <summary>
        /// This override does nothing; the stored script is written back only through ApplyScript.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {

        }

        /// <summary>
        /// Expects StoreItems to have filled StoredScript. AddNewAndRename can add the script under
        /// a new name, so ScriptClass takes the returned name to keep pointing at the added
        /// document. Other RulePasteLogic values do nothing.
        /// </summary>
        internal void ApplyScript(RulePasteLogic itemLogic)
        {
            // Keep adds the document under its current name with false as the fourth argument.
            // Overwrite replaces the contents of the document that has that name.
            switch (itemLogic)
            {
                case RulePasteLogic.Keep:
                    Scripting.ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, false, true);
                    break;
                case RulePasteLogic.Duplicate:
                    // Duplicate passes true and stores the returned name in ScriptClass, so the
                    // trigger points at the document that was added even if it got a different
                    // name.
                    ScriptClass = Scripting.ScriptHandler.AddDocument(FolderName, ScriptClass, StoredScript, true, true);
                    break;
                case RulePasteLogic.Overwrite:
                    Scripting.ScriptHandler.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                    break;
            }
        }
    }
}
