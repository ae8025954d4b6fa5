/*
 * Provides the shared core of field formatters: an identity, name and description that round-trip
 * through XML, and an Execute routine that runs the subclass's FormatValue over every alternative
 * of an extracted field. Subclasses override FormatValue and usually extend SaveToXml and
 * LoadFromXml by calling the base first, so the three common child elements come before their own.
 * The copy-paste and id-maintenance members are hooks that do little or nothing here and are
 * overridden where a formatter holds extra resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Threading;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common;


namespace Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters
{
    [Serializable]
    abstract public class FieldFormatterBase : IFieldFormatter, IGuidIdentified
    {
        #region "Constructor"
        /// <summary>
        /// Every new instance gets a fresh Id; LoadFromXml then replaces it with the saved one, so
        /// a loaded formatter keeps its identity across saves.
        /// </summary>
        public FieldFormatterBase()
        {
            // Add a unique ID
            Id = Guid.NewGuid();
        }
        #endregion
        #region "Properties"
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }

        public virtual string Name { get; set; }

        public string Description { get; set; }

        public abstract FieldFormatterTypes FieldFormatterType { get; }


        #endregion
        #region "Loading and Saving"
        /// <summary>
        /// Save the rule to xml
        /// </summary>
        /// <param name="xml"></param>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type's full name, so each subclass
            // writes under its own element name and then appends its own children after these
            // three.
            XmlElement xnMain = xml.CreateElement(this.GetType().FullName);

            XmlElement xn;
            xn = xml.CreateElement("Id");
            xn.InnerText = Id.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("Name");
            xn.InnerText = Name;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("Description");
            xn.InnerText = Description;
            xnMain.AppendChild(xn);

            return xnMain;
        }

        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            return this;
        }

        public virtual void Migrate(ConfigMigration migration)
        {
        }
        #endregion
        public virtual List<ValidateResult> Validate()
        {
            List<ValidateResult> ret = new List<ValidateResult>();

            
            return ret;
        }

        /// <summary>
        /// For each alternative the value is replaced by the formatted one. An exception is caught
        /// per alternative so the remaining alternatives still run, and its message is kept in
        /// ErrDescription rather than propagated.
        /// </summary>
        public string Execute(WorkflowDocument doc, IExtractionResult field, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications source)
        {
            progress.Report(new ProgressMessage("Executing field formatter: " + this.Name, processId, ProgressTypes.Normal));

            // Execute the rule - set to the input string and overwrite for each part
            foreach (var alternative in field.Alternatives)
            {
                Action<string> logMsg = s => progress.Report(new ProgressMessage(s, processId));
                Action<string> logInfo = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Normal));
                try
                {
                    
                    // IsValidationConfirmed is set before formatting, so it stays set even when
                    // FormatValue throws for this alternative.
                    alternative.IsValidationConfirmed = true;
                    alternative.Value =  FormatValue(alternative.Value, logMsg, logInfo, ct, source);
                }
                catch (Exception ex)
                {
                    alternative.IsValidationRuleValid = false;
                    alternative.ErrDescription = "Formatter '" + this.Name + "' failed: " + ex.Message;
                }

                
            }
            // Only the first alternative decides the return value: its error text if it failed,
            // otherwise its formatted value. Alternatives must hold at least one entry, or First
            // throws.
            if (field.Alternatives.First().IsValidationRuleValid == false)
            {
                return field.Alternatives.First().ErrDescription;
            }
            return field.Alternatives.First().Value;
        }

        public abstract string FormatValue(string value, Action<string> logMsg, Action<string> logInfo, CancellationToken ct, SrcApplications source);

        #region Copy Paste

        private List<IItemsCopyPaste> _storedComponents;
        /// <summary>
        /// Created on first read, so callers never see null.
        /// </summary>
        public List<IItemsCopyPaste> StoredComponents
        {
            get
            {
                if (_storedComponents == null)
                {
                    _storedComponents = new List<IItemsCopyPaste>();
                }

                return _storedComponents;
            }
        }

        public virtual void StoreItems()
        {
            
        }

        /// <summary>
        /// Cascades UnStoreItems to each stored child before emptying the list; nothing happens if
        /// the list was never created.
        /// </summary>
        public virtual void UnStoreItems()
        {
            if (_storedComponents != null)
            {
                _storedComponents.ForEach(p => p.UnStoreItems());
                _storedComponents.Clear();
            }
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
           
        }

        public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (var c in this.StoredComponents)
            {
                yield return c;
            }
        }

        #endregion

        #region Id Maintenance

        public virtual bool HasComponentId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceComponentId(Guid oldId, Guid newId)
        {
           
        }

        #endregion


    }
}
