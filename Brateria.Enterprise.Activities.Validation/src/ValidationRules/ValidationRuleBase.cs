/*
 * Provides the shared base for validation rules: identity and message settings, saving them to XML
 * and reading them back, and an Execute loop over a field's alternatives. Execute hands each
 * alternative to the virtual ValidateAlternatives and merges the results. The class also supports
 * copy and paste through a lazily created list of stored components, which is left out of
 * serialization.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    [Serializable]
    public abstract class ValidationRuleBase : IValidationRule, IGuidIdentified
    {
        /// <summary>
        /// Each new rule gets a fresh Id. MakeSuspiciousValid defaults to true, and AllowEmptyField
        /// stays false.
        /// </summary>
        public ValidationRuleBase()
        {
            Id = Guid.NewGuid();
            MakeSuspiciousValid = true;
        }

        public Guid Id { get; set; }

        public Guid ProjectId { get; set; }

        public virtual string Name { get; set; }

        public string Description { get; set; }

        public string ErrDescription { get; set; }

        public bool AllowEmptyField { get; set; }

        public bool MakeSuspiciousValid { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named after the runtime type's full name, so each derived rule writes
            // its own tag. Overrides can append their own children to the returned element.
            XmlElement xnMain = xml.CreateElement(GetType().FullName);

            XmlElement xnTemp = xml.CreateElement("Id");
            xnTemp.InnerText = Id.ToString();
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("Name");
            xnTemp.InnerText = Name;
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("Description");
            xnTemp.InnerText = Description;
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("ErrDescription");
            xnTemp.InnerText = ErrDescription;
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("AllowEmptyField");
            xnTemp.InnerText = AllowEmptyField.ToString();
            xnMain.AppendChild(xnTemp);

            xnTemp = xml.CreateElement("MakeSuspiciousValid");
            xnTemp.InnerText = MakeSuspiciousValid.ToString();
            xnMain.AppendChild(xnTemp);

            return xnMain;
        }

        public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The Id read here replaces the one generated in the constructor.
            Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
            Name = SettingsLoader.LoadString(xnMain, "Name", optional);
            Description = SettingsLoader.LoadString(xnMain, "Description", optional);
            ErrDescription = SettingsLoader.LoadString(xnMain, "ErrDescription", optional);
            AllowEmptyField = SettingsLoader.LoadBoolean(xnMain, "AllowEmptyField", optional);
            MakeSuspiciousValid = SettingsLoader.LoadBoolean(xnMain, "MakeSuspiciousValid", optional);
            return this;
        }

        public virtual void Migrate(ConfigMigration migration)
        {
        }

        public abstract ValidationRuleTypes ValidationRuleType { get; }

        /// <summary>
        /// The result starts valid for all alternatives. Each failing alternative is marked on
        /// itself and overwrites the result's message, so the last failure's text wins. Any passing
        /// alternative sets IsValidAny. Example: for three alternatives where only the second fails
        /// with "X", IsValidAll is false, IsValidAny is true and ErrDescription is "X".
        /// </summary>
        public virtual IValidationRuleResult Execute(WorkflowDocument doc, IExtractionResult field, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications source, IDocumentProcess docProcess, IValidationRuleField subField = null)
        {
            progress.Report(new ProgressMessage("Executing Validation rule: " + Name, processId, ProgressTypes.Obsolete));
            // A field with no alternatives gets one empty Alternative added to it, so the loop
            // runs at least once. This changes the caller's field.
            if (!field.Alternatives.Any())
            {
                field.Alternatives.Add(new Alternative());
            }

            ValidationRuleResult result = new ValidationRuleResult(true);

            foreach (var alt in field.Alternatives)
            {
                var resultAlt = ValidateAlternatives(doc, field, alt, subField, docProcess, progress, ct);

                if (!resultAlt.IsValidAll)
                {
                    alt.ErrDescription = resultAlt.ErrDescription;
                    alt.IsValidationRuleValid = false;
                    result.ErrDescription = resultAlt.ErrDescription;
                    result.IsValidAll = resultAlt.IsValidAll;
                }
                else
                {
                    // A passing run clears any message left on the alternative by an earlier run.
                    alt.ErrDescription = "";
                    alt.IsValidationRuleValid = true;
                    result.IsValidAny = true;
                }

            }
            return result;

        }

        /// <summary>
        /// Execute calls this once per alternative and never passes validationSettings, so that
        /// argument is null there.
        /// </summary>
        public virtual IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, IValidationRuleField subField, IDocumentProcess docProcess, IProgress<ProgressMessage> progress, CancellationToken ct, SettingsProfile validationSettings = null)
        {
            return null;
        }

        /// <summary>
        /// The base adds no checks of its own and returns an empty list.
        /// </summary>
        public virtual System.Collections.Generic.List<ValidateResult> Validate()
        {
            var results = new System.Collections.Generic.List<ValidateResult>();

            return results;
        }

        /// <summary>
        /// The list is created on first read, so callers never get null. Because the backing field
        /// is not serialized, it is null again after deserialization and gets recreated here.
        /// </summary>
        public System.Collections.Generic.List<IItemsCopyPaste> StoredComponents
        {
            get
            {
                _storedComponents = _storedComponents ?? new System.Collections.Generic.List<IItemsCopyPaste>();
                return _storedComponents;
            }
        }

        public virtual void StoreItems()
        {
        }

        public virtual void UnStoreItems()
        {
            // If the list was never created, there is nothing to undo. Otherwise each component
            // unstores its own items before the list is emptied.
            if (_storedComponents != null)
            {
                _storedComponents.ForEach(p => p.UnStoreItems());
                _storedComponents.Clear();
            }
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }

        /// <summary>
        /// Enumeration is lazy, so adding to or removing from StoredComponents while a caller
        /// iterates makes the List enumerator throw.
        /// </summary>
        public virtual System.Collections.Generic.IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            foreach (IItemsCopyPaste c in StoredComponents)
            {
                yield return c;
            }
        }
        /// <summary>
        /// The base rule holds no component ids, so this returns false and ReplaceComponentId does
        /// nothing.
        /// </summary>
        public virtual bool HasComponentId(Guid id)
        {
            return false;
        }

        public virtual void ReplaceComponentId(Guid oldId, Guid newId)
        {
        }

        [NonSerialized]
        private List<IItemsCopyPaste> _storedComponents;
    }
}
