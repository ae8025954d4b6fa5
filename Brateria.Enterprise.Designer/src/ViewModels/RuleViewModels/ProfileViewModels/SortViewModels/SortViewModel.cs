/*
 * Edits a sort settings profile in the designer. Scalar options write straight through to
 * SortSettings, while the field list is mirrored as an observable collection of SortFieldViewModel
 * wrappers. Reading Fields rebuilds the wrappers from Settings.Fields, and later additions or
 * removals on that collection are copied back to Settings.Fields by the collection-changed
 * handler. The ADD and REMOVE context menu commands are routed through RunContext to AddField and
 * RemoveField, which both work on the collection the Fields getter creates.
 */
using Brateria.Enterprise.Activities.Sort.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SortViewModels
{
    public class SortViewModel : SettingsProfileViewModel
    {
        private SortFieldViewModel _selectedField;
        private RadObservableCollection<SortFieldViewModel> _fields;

        public SortViewModel(Common.Settings.SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        { }

        /// <summary>
        /// Keeps Settings.Fields in step with the wrapper collection, using only the first item of
        /// each event. Reset is ignored, so clearing the wrappers never empties the settings, while
        /// other actions such as Move or Replace throw. The Name notification is raised after every
        /// handled change.
        /// </summary>
        private void Fields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    Settings.Fields.Add((e.NewItems[0] as SortFieldViewModel).Field);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    Settings.Fields.Remove((e.OldItems[0] as SortFieldViewModel).Field);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception("Unhandled extractionfields observablecollection action: " + e.Action.ToString());
            }
            OnPropertyChanged("Name");
        }

        public SortSettings Settings
        {
            get => (SortSettings)SelectedProfile;
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }

        public RadObservableCollection<SortFieldViewModel> Fields
        {
            get
            {
                if (_fields == null)
                {
                    _fields = new RadObservableCollection<SortFieldViewModel>();
                    _fields.CollectionChanged += Fields_CollectionChanged;
                }
                // Every read discards and recreates all wrappers. Notifications are suspended
                // during the rebuild so the Add handler does not append each existing field back
                // into Settings.Fields while that list is being enumerated.
                _fields.SuspendNotifications();
                _fields.Clear();
                foreach(SortField @field in Settings.Fields)
                {
                    _fields.Add(new SortFieldViewModel(@field, Settings.Fields, this));
                }
                _fields.ResumeNotifications();
                return _fields;
            }
        }

        public SortFieldViewModel SelectedField 
        { 
            get => _selectedField;
            set
            {
                if (_selectedField != value)
                {
                    _selectedField = value;
                    OnPropertyChanged("SelectedField");
                }
            }
        }

        public int ParentLevel
        {
            get => Settings.ParentLevel;
            set
            {
                if (Settings.ParentLevel != value)
                {
                    Settings.ParentLevel = value;
                    OnPropertyChanged("ParentLevel");
                }
            }
        }

        public bool SortInDirectParent
        {
            get => Settings.SortInDirectParent;
            set
            {
                if (Settings.SortInDirectParent != value)
                {
                    Settings.SortInDirectParent = value;
                    OnPropertyChanged("SortInDirectParent");
                    OnPropertyChanged("ParentLvlVisibility");
                }
            }
        }

        /// <summary>
        /// Collapsed when sorting in the direct parent, so the parent level can be edited only
        /// otherwise; the SortInDirectParent setter raises this property's notification.
        /// </summary>
        public Visibility ParentLvlVisibility
        {
            get
            {
                if (SortInDirectParent)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public UnsortedLocations UnsortedLocation 
        { 
            get => Settings.UnsortedLocation;
            set
            {
                if (Settings.UnsortedLocation != value)
                {
                    Settings.UnsortedLocation = value;
                    OnPropertyChanged("UnsortedLocation");
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> UnsortedLocationsList
            => EnumHelper.GetAllValuesAndDescriptions<UnsortedLocations>();

        /// <summary>
        /// Requires the Fields getter to have run, because _fields is created there. Adding the
        /// wrapper fires the collection handler, which stores the new SortField in Settings.Fields.
        /// </summary>
        protected internal void AddField()
        {
            SortField sortfield = new SortField();
            _fields.Add(new SortFieldViewModel(sortfield, Settings.Fields, this));
            MessageHandler.SendMessage("Sort field added");
        }

        protected internal void RemoveField()
        {
            if (SelectedField == null)
            {
                return;
            }
            MessageHandler.SendMessage("Field removed: " + SelectedField.Name);
            // Removes every entry equal to the selected field from the settings first. Removing
            // the wrapper afterwards raises the handler's Remove, which then finds nothing left to
            // remove.
            Settings.Fields.RemoveAll(p => p.Equals(SelectedField.Field));
            if (SelectedField != null)
            {
                _fields.Remove(SelectedField);
            }
            OnPropertyChanged("Fields");
        }

        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("ADD", Designer.Properties.Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            // REMOVE is enabled only while a field is selected; the enabled state is fixed at the
            // moment the menu is composed.
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Designer.Properties.Resources.ContextMenu_Remove, RunContextCommand, (SelectedField != null), "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        }

        protected override void RunContext(string param)
        {
            // Greedily replaces everything from 'FIELDS' through the last '{' with a single '{',
            // under the global regex timeout in milliseconds. ToUpper makes the match
            // case-insensitive, so 'add' runs AddField. Unrecognised commands do nothing.
            string parsedParam = System.Text.RegularExpressions.Regex.Replace(param, "FIELDS.*{", "{", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(Common.Global.RegexTimeout));
            switch (parsedParam.ToUpper())
            {
                case "ADD":
                    AddField();
                    break;
                case "REMOVE":
                    RemoveField();
                    break;
            }
        }
    }
}
