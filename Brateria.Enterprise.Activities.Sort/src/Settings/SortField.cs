/*
 * Describes one sort key: which value to read from a document, the order to apply, and an optional
 * field formatter that rewrites that value before comparison. Setting SortType keeps
 * SortTypeObject in step, creating a SortTypeField only for extraction-field keys, and
 * SaveToXml/LoadFromXml round-trip the key as an XML Field element. The formatter is referenced by
 * id and resolved from the global formatter collection. A copy captured by StoreItems for
 * copy-paste takes precedence until UnStoreItems clears it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings;

namespace Brateria.Enterprise.Activities.Sort.Settings
{
    [Serializable]
    public class SortField :IItemsCopyPaste
    {
        public SortField()
        {
            // The backing field already defaults to FileName, so this assignment changes nothing
            // and SortTypeObject stays null.
            this.SortType = SortTypes.FileName;
        }
        public SortDirections SortDirection { get; set; }

        public string Pattern { get; set; }

        private SortTypes _sortType;
        public SortTypes SortType
        {
            get
            {
                return _sortType;
            }
            set
            {
                // Only a real change rebuilds SortTypeObject, so reassigning ExtractionField keeps
                // its configured field name, while switching away and back yields a fresh, empty
                // SortTypeField.
                if (_sortType != value)
                {
                    _sortType = value;
                    switch (_sortType)
                    {
                        case SortTypes.FileName:
                        case SortTypes.DocumentType:
                        case SortTypes.Origin:
                            this.SortTypeObject = null;
                            break;
                        case SortTypes.ExtractionField:
                            this.SortTypeObject = new Activities.Sort.Settings.SortType.SortTypeField();
                            break;
                        default:
                            // Reached when an out-of-range integer is cast to SortTypes, for
                            // example a stored value of 7 read by LoadFromXml.
                            throw new Exception("Unknown sort type: " + _sortType.ToString());
                    }
                }
            }
        }

        public Brateria.Enterprise.Common.Settings.ActivityProcessType SortTypeObject { get; set; }

        private Guid _formatterId;
        public Guid FormatterId
        {
            get
            {
                return _formatterId;
            }
            set
            {
                // Guid.Empty is ignored here, so a formatter can only be cleared through the
                // Formatter setter, which writes the backing field directly.
                if (!(value.Equals(Guid.Empty)))
                {
                    _formatterId = value;
                }
            }
        }

        public Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters.FieldFormatterBase Formatter
        {
            get
            {
                // A copy captured by StoreItems takes precedence; otherwise the id is looked up in
                // FieldFormattersCollection, and Guid.Empty means there is no formatter.
                if (this.StoredFieldFormatter != null)
                {
                    return this.StoredFieldFormatter;
                }
                else
                {
                    return FormatterId.Equals(Guid.Empty) ? null : Validation.Settings.FieldFormattersCollection.GetItem(FormatterId);
                }
            }
            set { if (value == null) { _formatterId = Guid.Empty; } else { _formatterId = value.Id; } }
        }

        public virtual System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            XmlElement xeMain = xml.CreateElement("Field");

            XmlElement xe;
            xe = xml.CreateElement("Pattern");
            xe.InnerText = this.Pattern;
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("SortDirection");
            xe.InnerText = ((int)this.SortDirection).ToString();
            xeMain.AppendChild(xe);

            xe = xml.CreateElement("SortType");
            xe.InnerText = ((int)this.SortType).ToString();
            xeMain.AppendChild(xe);

            this.SortTypeObject?.SaveToXml(xml);

            xe = xml.CreateElement("FormatterId");
            xe.InnerText = FormatterId.ToString();
            xeMain.AppendChild(xe);

            // The sort-type element is appended after FormatterId; LoadFromXml looks for it as the
            // child named ActivityProcessType.
            if(this.SortTypeObject != null)
            {
                xeMain.AppendChild(SortTypeObject.SaveToXml(xml));
            }
            return xeMain;
        }

        public virtual SortField LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
        {
            this.Pattern = SettingsLoader.LoadString(xnMain, "Pattern", optional);
            this.FormatterId = SettingsLoader.LoadGuid(xnMain, "FormatterId", optional);
            // SortType must be set before the sort-type element is read, because the setter
            // creates the SortTypeField that the ActivityProcessType child is loaded into; for
            // other sort types that child is ignored.
            this.SortType = (SortTypes)SettingsLoader.LoadInteger(xnMain, "SortType", optional);
            this.SortDirection = (SortDirections)SettingsLoader.LoadInteger(xnMain, "SortDirection", optional);

            var xnSortType = xnMain.SelectSingleNode("ActivityProcessType");
            if (xnSortType != null)
            {
                this.SortTypeObject?.LoadFromXml(xnSortType, optional);
            }
            return this;
        }

        internal Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters.FieldFormatterBase StoredFieldFormatter { get; set; }

        /// <summary>
        /// Snapshots the resolved formatter so it travels with this key during copy-paste and is
        /// returned by GetChildComponents.
        /// </summary>
        public void StoreItems()
        {
            if (this.Formatter != null)
            {
                this.StoredFieldFormatter = this.Formatter;
                this.StoredFieldFormatter.StoreItems();
            }
        }
        public void UnStoreItems()
        {
            this.StoredFieldFormatter?.UnStoreItems();
            this.StoredFieldFormatter = null;
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            if (this.StoredFieldFormatter != null)
            {
                yield return StoredFieldFormatter;
            }
        }

        /// <summary>
        /// Only the formatter id counts as a component referenced by this key.
        /// </summary>
        public bool HasComponentId(Guid id)
        {
            return FormatterId.Equals(id);
        }
        /// <summary>
        /// Passing Guid.Empty as newId leaves the id unchanged, since the FormatterId setter
        /// ignores it.
        /// </summary>
        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
            if (FormatterId.Equals(oldId))
            {
                FormatterId = newId;
            }
        }

        /// <summary>
        /// Reports an error only for extraction-field keys whose field name is blank; parentIds is
        /// passed through to the result unchanged.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var ret = new List<ValidateResult>();
            if(this.SortType == SortTypes.ExtractionField)
            {
                if(string.IsNullOrWhiteSpace((this.SortTypeObject as Settings.SortType.SortTypeField)!.ExtractionFieldName))
                {
                    ret.Add(new ValidateResult("Sorting type is extractionfield but no field selected", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Profile, parentIds));
                }
            }
            return ret;
        }
    }
}
