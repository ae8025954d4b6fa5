/*
 * Backs a dialog for editing which columns a table shows and how each is displayed. The dialog
 * model holds the editable list of column view models plus the fields that could be added, and
 * selects the first column on open. Its context menu has an ADD submenu offering only fields not
 * yet present and a REMOVE entry that acts on the selected column. Menu clicks arrive in
 * RunContext as command ids and become additions or removals on Fields. Each column view model
 * copies a table textbox's settings on construction and keeps its width mode, visibility and
 * display type consistent for binding.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignTableFieldCollectionDialogViewModel : ObservableObjectWithContext
    {
        private DesignTableFieldViewModel _selectedField;
        /// <summary>
        /// Backing store for Fields, created on first read.
        /// </summary>
        private RadObservableCollection<DesignTableFieldViewModel> _fields;
        public DesignTableFieldCollectionDialogViewModel(List<DesignTableFieldViewModel> fields, List<ValidationField> availableFields)
        {
            AvailableFields = availableFields;
            Fields.AddRange(fields);
            // Opening with an empty list leaves SelectedField null, which disables REMOVE in the
            // context menu.
            if (Fields.Count > 0)
            {
                SelectedField = Fields[0];
            }
        }

        public List<ValidationField> AvailableFields { get; set; }

        public DesignTableFieldViewModel SelectedField
        {
            get { return _selectedField; }
            set
            {
                _selectedField = value;
                OnPropertyChanged();
            }
        }

        public RadObservableCollection<DesignTableFieldViewModel> Fields
        {
            get
            {
                if (_fields == null)
                {
                    _fields = new RadObservableCollection<DesignTableFieldViewModel>();
                }
                return _fields;
            }
        }

        #region Context stuff
        public override void ComposeContextMenu()
        {
            // Rebuilt from scratch each time, so the offered fields reflect the current Fields.
            ContextMenuItems.Clear();
            // Fields already present are filtered out by exact, case-sensitive name; for example,
            // with available A, B, C and columns A, C, only B is offered.
            var ava = AvailableFields.Where(p => !Fields.Any(q => q.Name.Equals(p.Name))).ToList();
            // ADD is enabled only when at least one field remains to offer.
            ContextMenuItem add = new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, ava.Any(), "/Brateria.Enterprise.Designer;component/Images/a.plus.png");
            foreach (var field in ava)
            {
                // Each submenu id carries the field name after a FIELD_ prefix that RunContext
                // strips back off.
                add.SubItems.Add(new ContextMenuItem("FIELD_" + field.Name, field.Name, RunContextCommand, true, null));
            }

            ContextMenuItems.Add(add);
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedField != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        }


        protected override void RunContext(string param)
        {
            // Uppercased only for matching, so "remove" hits REMOVE; the default branch uses the
            // original param so the field name keeps its casing.
            string command = param.ToUpper();
            switch (command)
            {
                case "REMOVE":
                    RemoveField();
                    break;
                default:
                    // Every id other than REMOVE is treated as an add; for example, "FIELD_Amount"
                    // adds a column named "Amount". Replace removes every occurrence of FIELD_,
                    // not just the prefix.
                    AddField(param.Replace("FIELD_", ""));
                    break;
            }
        }

        private void RemoveField()
        {
            Fields.Remove(SelectedField);
        }

        private void AddField(string fieldName)
        {
            // New columns start as visible textboxes, with other settings left at the new object's
            // initial values.
            Fields.Add(new DesignTableFieldViewModel(new ValidationFormTableTextbox() { Name = fieldName, IsVisible = true }));
        }
        #endregion
    }


    /// <summary>
    /// Editable copy of one table column; the constructor copies values out of the textbox rather
    /// than keeping a reference to it.
    /// </summary>
    public class DesignTableFieldViewModel : Telerik.Windows.Controls.ViewModelBase
    {
        private bool _isWidthFill;
        private bool _isWidthAuto;
        private string _displayName;
        private bool _isVisible;
        private bool _isReadOnly;
        private DesignFieldTypes _displayType;
        public DesignTableFieldViewModel(ValidationFormTableTextbox field)
        {
            Name = field.Name;
            DisplayName = field.DisplayName;
            IsVisible = field.IsVisible;
            IsReadOnly = field.IsReadOnly;
            Width = field.Width;
            // Set through the backing fields, so the loaded width flags keep their values without
            // the setters clearing each other or raising notifications.
            _isWidthFill = field.IsWidthFill;
            _isWidthAuto = field.IsWidthAuto;
            // Checkbox is tested first, then combobox; any other textbox type maps to Textbox.
            DisplayType = field is ValidationFormTableCheckbox ? DesignFieldTypes.Checkbox : (field is ValidationFormTableCombobox ? DesignFieldTypes.Combobox : DesignFieldTypes.Textbox);
        }

        public string Name { get; private set; }

        /// <summary>
        /// Plain auto-property, so width edits raise no change notification.
        /// </summary>
        public int Width { get; set; }

        public bool IsWidthFill
        {
            get { return _isWidthFill; }
            set
            {
                _isWidthFill = value;
                // Turning fill on clears auto, but turning it off leaves auto as it is; for
                // example, with fill true and auto false, setting fill to false gives fixed width.
                if (value)
                {
                    _isWidthAuto = false;
                }
                // All three are raised because IsWidthFixed is derived from the other two.
                OnPropertyChanged("IsWidthFill");
                OnPropertyChanged("IsWidthAuto");
                OnPropertyChanged("IsWidthFixed");
            }
        }
        public bool IsWidthAuto
        {
            get { return _isWidthAuto; }
            set
            {
                _isWidthAuto = value;
                if (value)
                {
                    _isWidthFill = false;
                }
                OnPropertyChanged("IsWidthFill");
                OnPropertyChanged("IsWidthAuto");
                OnPropertyChanged("IsWidthFixed");
            }
        }
        public bool IsWidthFixed
        {
            get { return !IsWidthAuto && !IsWidthFill; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                OnPropertyChanged("DisplayName");
            }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                OnPropertyChanged("IsVisible");
                // ComboboxVisibility depends on IsVisible, so it is refreshed here too.
                OnPropertyChanged("ComboboxVisibility");
            }
        }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set
            {
                _isReadOnly = value;
                OnPropertyChanged("IsReadOnly");
            }
        }

        public IEnumerable<KeyValuePair<string, string>> DisplayTypesList
        {
            get
            {
                // A new list is built on every read and holds a single Textbox entry, using the
                // enum name as both key and value.
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>(DesignFieldTypes.Textbox.ToString(), DesignFieldTypes.Textbox.ToString()));
                return list;
            }
        }
        public DesignFieldTypes DisplayType
        {
            get { return _displayType; }
            set
            {
                // Assigning the current value raises nothing.
                if (value != _displayType)
                {
                    _displayType = value;
                    OnPropertyChanged("DisplayType");
                    OnPropertyChanged("ComboboxVisibility");
                }
            }
        }

        public Visibility ComboboxVisibility
        {
            get
            {
                // Visible only for a visible combobox column; a hidden column or any other display
                // type collapses it.
                if (DisplayType == DesignFieldTypes.Combobox && IsVisible)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

    }



}
