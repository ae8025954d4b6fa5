/*
 * Checks a field alternative against a list of allowed entries and, on a match, rewrites the
 * alternative to that entry's value and display text. The entries come from a list-type object
 * that is swapped out whenever ListType is set. Saving, loading, settings validation,
 * child-component enumeration, item storing and component-id lookup or replacement are all passed
 * on to that object. On save, the list type, the list-type object and the restriction flag are
 * written in that order. On load, ListType must be set before the object reads its settings,
 * because the setter creates a new object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleListType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules
{
    [Serializable]
    public class ValidationRuleList : ValidationRuleBase
    {
        private ValidationRuleListTypes _listType;
        public override ValidationRuleTypes ValidationRuleType { get; } = ValidationRuleTypes.List;

        /// <summary>
        /// Setting the kind through the property, not the field, means ListTypeObject is created
        /// here and is never null after construction.
        /// </summary>
        public ValidationRuleList()
        {
            this.ListType = ValidationRuleListTypes.Fixed;
        }

        public override IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, IValidationRuleField subField,
            IDocumentProcess docProcess, IProgress<ProgressMessage> progress, CancellationToken ct, Common.Settings.SettingsProfile validationSettings = null)
        {
            // The entries are generated again on every call from the document and process.
            // AllowEmptyField is passed so the list-type object decides how empty entries are
            // treated.
            var values = this.ListTypeObject.GenerateValues(doc, docProcess, this.AllowEmptyField);

            //1. find match on display value
            var valid = values.FirstOrDefault(p => p.DisplayValue.Equals(currAlternative.DisplayValue, StringComparison.InvariantCultureIgnoreCase));

            // Second pass: the alternative's raw Value is compared with each entry's display text,
            // still case-insensitively.
            if (valid == null)
            {
                //empty entries in the values might cause matches on empty results, so find all and only accept a single match
                var found = values.Where(p => p.DisplayValue.Equals(currAlternative.Value, StringComparison.InvariantCultureIgnoreCase)).ToList();
                // Only a unique match is accepted. With zero matches the code falls through to the
                // value comparison below.
                if (found.Count == 1)
                {
                    valid = found.First();
                }
                else if(found.Count > 1)
                {
                    // Two or more entries with the same display text make the choice ambiguous, so
                    // the rule throws instead of picking one.
                    throw new Exception($"List validation rule '{this.Name}' error: More than 1 instance of display value '{currAlternative.Value}' found");
                }
            }

            if (valid == null)
            {
                // Third pass: the raw Value is compared with each entry's Value, and the first hit
                // wins.
                valid = values.FirstOrDefault(p => p.Value.Equals(currAlternative.Value, StringComparison.InvariantCultureIgnoreCase));
            }

            // A match normalises the alternative to the list's own spelling. For example, "abc"
            // matched case-insensitively to an entry with value "ABC" is stored as "ABC", along
            // with that entry's display text.
            if (valid != null)
            {
                currAlternative.Value = valid.Value;
                currAlternative.DisplayValue = valid.DisplayValue;
                return new ValidationRuleResult(true);
            }
            else
            {
                // A value with no match fails only when IsRestricted is set. Otherwise the list
                // acts as a suggestion and any value passes.
                return IsRestricted ? new ValidationRuleResult(false, "Value cannot be found in the list") : new ValidationRuleResult(true);
            }
        }

        public ValidationRuleListTypes ListType
        {
            get { return this._listType; }
            set
            {
                this._listType = value;
                // Every assignment builds a new list-type object, even when the same kind is
                // assigned again, so settings held by the previous object are dropped. An
                // undefined enum value throws.
                this.ListTypeObject = _listType switch
                {
                    ValidationRuleListTypes.Fixed => new ValidationRuleListTypeFixed(),
                    ValidationRuleListTypes.Dictionary => new ValidationRuleListTypeDict(),
                    ValidationRuleListTypes.ExtractionField => new ValidationRuleListTypeField(),
                    _ => throw new Exception("Unknown validation rule list type: " + _listType.ToString()),
                };
            }
        }

        public ValidationRuleListTypeBase ListTypeObject { get; set; }

        /// <summary>
        /// When false, values that are not in the list still validate as true.
        /// </summary>
        public bool IsRestricted { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement node = base.SaveToXml(xml);

            XmlElement xmlDictNode = xml.CreateElement("ListType");
            // The kind is stored as its integer enum value, and LoadFromXml casts that integer
            // back.
            xmlDictNode.InnerText = ((int)this.ListType).ToString();
            node.AppendChild(xmlDictNode);

            // The list-type object writes its own element here. LoadFromXml reads it back from the
            // child node named ListTypeObject.
            node.AppendChild(ListTypeObject.SaveToXml(xml));

            xmlDictNode = xml.CreateElement("IsRestricted");
            xmlDictNode.InnerText = this.IsRestricted.ToString();
            node.AppendChild(xmlDictNode);

            return node;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // This must come first: the setter replaces ListTypeObject, so settings loaded into
            // the old object would be lost.
            this.ListType = (ValidationRuleListTypes)SettingsLoader.LoadInteger(xnMain, "ListType", optional);
            this.ListTypeObject.LoadFromXml(xnMain.SelectSingleNode("ListTypeObject"), optional);

            this.IsRestricted = SettingsLoader.LoadBoolean(xnMain, "IsRestricted", optional);

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> errors = new List<ValidateResult>();

            var baseErrors = base.Validate();
            // The list-type object's errors are appended after the base rule's errors.
            baseErrors.AddRange(this.ListTypeObject.Validate());
            errors.AddRange(baseErrors);

            return errors;
        }

        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // The list-type object's components are yielded lazily, one at a time, as the caller
            // enumerates.
            foreach(var comp in this.ListTypeObject.GetChildComponents())
            {
                yield return comp;
            }
        }

        /// <summary>
        /// This rule stores nothing of its own; storing and unstoring are handled entirely by the
        /// list-type object.
        /// </summary>
        public override void StoreItems()
        {
            this.ListTypeObject.StoreItems();
        }

        public override void UnStoreItems()
        {
            this.ListTypeObject.UnStoreItems();
        }

        /// <summary>
        /// Component ids belong only to the list-type object, so both the lookup and the
        /// replacement are delegated to it.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            return this.ListTypeObject.HasComponentId(id);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            this.ListTypeObject.ReplaceComponentId(oldId, newId);
        }
    }
}
