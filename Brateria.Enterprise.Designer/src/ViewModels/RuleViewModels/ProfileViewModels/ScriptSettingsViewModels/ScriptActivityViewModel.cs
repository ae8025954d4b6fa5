/*
 * Backs a script activity profile in the designer tree, showing a preview of its script source and
 * an editable list of script properties. The isError flag, taken from the constructor argument or
 * from the settings, picks one folder and template pair ("Activities"/"SampleActivity" or
 * "Error"/"SampleActivityError"), and loading, editing and saving all use that same pair. Changes
 * to the Properties collection are copied into Settings.Properties by a change handler that is
 * attached the first time Properties is read. A confirmed EditScript call stores the editor view
 * model, and OnSaveAction and OnSaveAsAction then work on its document.
 */
#region Using Directives

using System;
using System.Collections.Specialized;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

using Brateria.Enterprise.Activities.Scripting.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.UI.ViewModels;

#endregion

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ScriptSettingsViewModels
{
    public class ScriptActivityViewModel : SettingsProfileViewModel, IScriptViewModel
    {
        private readonly bool _isError = false;
        private string _sourceCodePreview;
        private RadObservableCollection<ActivityScriptProperty> _properties;
        private ActivityScriptProperty _selectedProperty;
        private DelegateCommand _editScriptCommand;

        public ScriptActivityViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent, bool isError = false) : base(selectedProfile, parent)
        {
            // The error variant is used if either the caller asks for it or the stored settings
            // are already marked as errors.
            _isError = isError || Settings.IsError;

            // The script text is only loaded in advanced mode; otherwise the preview holds a fixed
            // notice instead.
            if (MainSettings.IsAdvancedMode)
            {
                if (!_isError)
                {
                    _sourceCodePreview = ScriptHandler.DocumentLoadAndGetText(ProfileName, "Activities", "SampleActivity", true, false);
                }
                else
                {
                    _sourceCodePreview = ScriptHandler.DocumentLoadAndGetText(ProfileName, "Error", "SampleActivityError", true, false);
                }
            }
            else
            {
                _sourceCodePreview = "Script source code can only be shown in Advanced mode";
            }
        }

        /// <summary>
        /// Keeps Settings.Properties in the same order as the bound collection, handling only the
        /// first item of each change.
        /// </summary>
        private void Properties_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // The index is read from the view collection, which already holds the new
                    // item. The item is then removed from the settings list and inserted again at
                    // that index, so both lists end up in the same order.
                    int index = Properties.IndexOf((ActivityScriptProperty)e.NewItems[0]!);
                    Settings.Properties.Remove((ActivityScriptProperty)e.NewItems[0]!);
                    Settings.Properties.Insert(index, (ActivityScriptProperty)e.NewItems[0]!);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Settings.Properties.Remove(e.OldItems[0] as ActivityScriptProperty);
                    break;
                // Reset is ignored, while Move, Replace and any other action fall through to the
                // exception below.
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception("Unhandled mailusers observablecollection action: " + e.Action);
            }
        }

        #region properties

        /// <summary>
        /// The profile is cast to ScriptSettings on every read, so the profile passed to the
        /// constructor has to be a ScriptSettings.
        /// </summary>
        public ScriptSettings Settings
        {
            get { return (ScriptSettings)SelectedProfile; }
        }

        /// <summary>
        /// Set only when the script editor dialog is confirmed, and cleared when it is cancelled,
        /// so that the save actions know whether there are edits to write.
        /// </summary>
        private ScriptEditorViewModel ScriptEditorVm { get; set; }

        public string SourceCodePreview
        {
            get { return this._sourceCodePreview; }
            set
            {
                this._sourceCodePreview = value;
                OnPropertyChanged("SourceCodePreview");
            }
        }

        public RadObservableCollection<ActivityScriptProperty> Properties
        {
            get
            {
                // The copy is built lazily from Settings.Properties. The change handler is
                // attached only after the loop, so the initial adds do not write back into
                // Settings.Properties while it is being enumerated.
                if (_properties == null)
                {
                    _properties = new RadObservableCollection<ActivityScriptProperty>();
                    foreach (ActivityScriptProperty prop in Settings.Properties)
                    {
                        _properties.Add(prop);
                    }
                    _properties.CollectionChanged += Properties_CollectionChanged;
                }
                return _properties;
            }
        }

        public ActivityScriptProperty SelectedProperty
        {
            get
            {
                return _selectedProperty;
            }
            set
            {
                this._selectedProperty = value;
                OnPropertyChanged("SelectedProperty");
            }
        }

        /// <summary>
        /// Write-only: the text is stored on the selected property unless nothing is selected or
        /// the text equals the literal "********".
        /// </summary>
        public string Value
        {
            set
            {
                if (SelectedProperty != null && !value.Equals("********"))
                {
                    SelectedProperty.Value = value;
                }
            }
        }

        public DelegateCommand EditScriptCommand
        {
            get
            {
              // Created once on first use. It can only execute in advanced mode, which matches the
              // constructor only loading the script text in that mode.
              return _editScriptCommand ??= new DelegateCommand(p => EditScript(), p => MainSettings.IsAdvancedMode);
            }
        }

        private void EditScript()
        {
            // Opens the editor on the same folder and template the constructor loaded, with the
            // Save As and Test Script options hidden.
            ScriptEditorDialogViewModel vm = new ScriptEditorDialogViewModel(ProfileName, _isError ? "Error" : "Activities", _isError ? "SampleActivityError" : "SampleActivity")
            {
                SaveAsVisibility = Visibility.Collapsed,
                TestScriptVisibility = Visibility.Collapsed
            };
            ScriptDialog dialog = new ScriptDialog { DataContext = vm, Owner = Application.Current.Windows[0], WindowState = WindowState.Maximized };
            dialog.ShowDialog();
            // A null DialogResult counts as a cancel.
            if (dialog.DialogResult ?? false)
            {
                SourceCodePreview = vm.ScriptEditorVm.GetDocumentText();
                ScriptEditorVm = vm.ScriptEditorVm;
            }
            else
            {
                ScriptEditorVm = null!;
            }
        }

        public void OnSaveAction()
        {
            if (ScriptEditorVm != null)
            {
                ScriptHandler.DocumentSave(ScriptEditorVm.Document);
            }
        }

        /// <summary>
        /// With edits pending, the edited document is saved under the settings name. If oldName is
        /// "Disabled" or "DisabledError" (case ignored), the existing document is renamed within
        /// the folder. In every other case, the template is loaded under oldName and saved under
        /// the settings name.
        /// </summary>
        public void OnSaveAsAction(string oldName = "")
        {
            string folder = _isError ? "Error" : "Activities";

            if (ScriptEditorVm != null)
            {
                ScriptHandler.DocumentSaveAs(ScriptEditorVm.Document, Settings.Name);
            }
            else if (string.Equals(oldName, "Disabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(oldName, "DisabledError", StringComparison.OrdinalIgnoreCase))
            {
                ScriptHandler.UpdateDocumentName(oldName, Settings.Name, folder);
            }
            else
            {
                string template = _isError ? "SampleActivityError" : "SampleActivity";
                ScriptHandler.DocumentLoadAndSaveAs(oldName, folder, template, Settings.Name, true);
            }
        }

        protected void AddProperty()
        {
            // Properties is evaluated before the argument, so _properties is non-null when its
            // Count is read. With two properties, the new one is named "NewProperty3", and the Add
            // passes through the change handler into Settings.Properties.
            Properties.Add(new ActivityScriptProperty() { Name = "NewProperty" + (_properties.Count + 1) });
        }

        private void RemoveProperty()
        {
            Properties.Remove(_selectedProperty);
        }

        #endregion

        #region methods
        /// <summary>
        /// The menu is rebuilt from scratch each time. REMOVE is enabled only while a property is
        /// selected.
        /// </summary>
        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("ADD", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Remove, RunContextCommand, SelectedProperty != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        }

        protected override void RunContext(string param)
        {
            // Matching ignores case, and unknown commands are ignored.
            switch (param.ToUpper())
            {
                case "ADD":
                    AddProperty();
                    break;
                case "REMOVE":
                    RemoveProperty();
                    break;
                default:
                    break;
            }
        }
        #endregion
    }
}
