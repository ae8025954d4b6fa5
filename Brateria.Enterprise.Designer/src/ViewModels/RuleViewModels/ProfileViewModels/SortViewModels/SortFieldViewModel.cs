/*
 * Wraps one sort field for editing in the designer tree, passing each edit to the underlying
 * SortField and raising notifications only when the value actually changes. It supplies the choice
 * lists the editor binds to: sort types and directions from their enum descriptions, and
 * formatters with a leading placeholder. For extraction-field sorting it also supplies the field
 * names gathered from all non-default extraction profiles. Changing the sort type also refreshes
 * the dependent object list and its selection.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Sort.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SortViewModels
{
    public partial class SortFieldViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Cache behind ExtractionFieldNamesList; it stays null until that property is first read,
        /// and AddExtractionFieldName relies on it having been created there.
        /// </summary>
        private List<string> _extractionFieldNamesList;

        public SortFieldViewModel(SortField field, List<SortField> fields, TreeViewItemViewModel parent) : base(parent, false)
        {
            Field = field;
            Fields = fields;
        }

        public SortField Field { get; set; }
        public List<SortField> Fields { get; set; }

        public string Pattern
        {
            get => Field.Pattern;
            set
            {
                if (Field.Pattern != value)
                {
                    Field.Pattern = value;
                    OnPropertyChanged("Pattern");
                }
            }
        }

        public SortTypes SortType
        {
            get => Field.SortType;
            set
            {
                if (Field.SortType != value)
                {
                    Field.SortType = value;
                    OnPropertyChanged("SortType");
                    // SortTypeObjectsList and the selected object both depend on the sort type, so
                    // their bindings are refreshed as well.
                    OnPropertyChanged("SelectedSortTypeObject");
                    OnPropertyChanged("SortTypeObjectsList");
                }
            }
        }

        public SortDirections SortDirection
        {
            get => Field.SortDirection;
            set
            {
                if (Field.SortDirection != value)
                {
                    Field.SortDirection = value;
                    OnPropertyChanged("SortDirection");
                }
            }
        }

        public FieldFormatterBase SelectedFieldFormatter
        {
            get => Field.Formatter;
            set
            {
                if (Field.Formatter != value)
                {
                    // The placeholder is matched by name because FieldFormattersList creates a new
                    // placeholder object on every read; choosing it clears the formatter to null.
                    if (value.Name.Equals("<None>"))
                    {
                        Field.Formatter = null;
                    }
                    else
                    {
                        Field.Formatter = value;
                        OnPropertyChanged("SelectedFieldFormatter");
                    }
                }
            }
        }

        public List<FieldFormatterBase> FieldFormattersList
        {
            get
            {
                // Built fresh on every read: the formatters are sorted by name and a '<None>'
                // entry is inserted at index 0, so formatters B and A give the list <None>, A, B.
                List<FieldFormatterBase> lffb = FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList();
                lffb.Insert(0, new FieldFormatterSimple()
                {
                    Name = "<None>"
                });
                return lffb;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> SortTypesList
            => EnumHelper.GetAllValuesAndDescriptions<SortTypes>();

        public IEnumerable<KeyValuePair<string, string>> SortDirectionsList
            => EnumHelper.GetAllValuesAndDescriptions<SortDirections>();

        public IEnumerable<string> SortTypeObjectsList
        {
            get
            {
                // ExtractionField sorting offers extraction field names. File name, document type
                // and origin need no object list and return null. Any other value throws.
                return SortType switch
                {
                    SortTypes.ExtractionField => ExtractionFieldNamesList,
                    SortTypes.FileName or SortTypes.DocumentType or SortTypes.Origin => null,
                    _ => throw new System.Exception("Unhandled sort type: " + SortType.ToString())
                };
            }
        }

        /// <summary>
        /// Names of the fields of the non-default extraction profiles, built on first read.
        /// </summary>
        public List<string> ExtractionFieldNamesList
        {
            get
            {
                // Filled once only, so profiles or fields added afterwards are not picked up. A
                // name that appears in several profiles is added once per profile.
                if (_extractionFieldNamesList == null)
                {
                    _extractionFieldNamesList = new List<string>();
                    foreach (var extraction in ProfilesCollection.ExtractionSettingsProfiles.OfType<ExtractionSettings>().Where(p => !p.IsDefault))
                    {
                        extraction.LoadAllExtractionFields().ForEach(AddExtractionFieldName);
                    }
                }
                return _extractionFieldNamesList;
            }
        }

        private void AddExtractionFieldName(IExtractionField p) => _extractionFieldNamesList.Add(p.Name);
    }
}
