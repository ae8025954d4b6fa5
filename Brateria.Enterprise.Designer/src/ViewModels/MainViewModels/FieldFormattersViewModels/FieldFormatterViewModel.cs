/*
 * One field formatter in the tree, wrapping a FieldFormatterBase and the list that owns it.
 * Renaming trims the new name and checks it against every formatter, ignoring case. Scripts are
 * renamed only in advanced mode and must form a valid, unused class name. EditItem loads a
 * settings copy by Id and opens a dialog, or brings an existing one forward. When the dialog
 * closes, Item is re-read from FieldFormattersCollection.AllItems and the parent's entry with the
 * same Id is replaced by this node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Activities.Removal.Settings;
using Brateria.Enterprise.Activities.Sort;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.ZoneSelection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels
{
    public class FieldFormatterViewModel : TreeViewItemViewModel, IGuidIdentified, ISettingsObjectViewModel
    {
        /// <summary>
        /// Holds the caller's list, not a copy, so RemoveItem changes that shared list.
        /// </summary>
        private readonly List<FieldFormatterBase> _items;
        private string _linkedTo;
        private readonly string _typeDesc;

        public FieldFormatterViewModel(TreeViewItemViewModel parent, FieldFormatterBase item, string typeDesc, string linkedTo, List<FieldFormatterBase> items) : base(parent, lazyLoadChildren: false)
        {
            Item = item;
            _typeDesc = typeDesc;
            _linkedTo = linkedTo;
            _items = items;
        }

        public List<FieldFormatterBase> Items => _items;
        public ISettingsObject SettingsObject => Item;
        public FieldFormatterBase Item { get; set; }
        public override string Name
        {
            get => Item.Name;
            set
            {
                // Trimmed before comparing, so " Total " is stored and checked as "Total".
                value = value?.Trim();
                if (Item.Name == null || !Item.Name.Equals(value))
                {
                    // Names are unique across all formatters, ignoring case, apart from this one.
                    // With "date1" already taken, renaming to "Date1" gives the error popup.
                    if (!FieldFormattersCollection.AllItems.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) && p != Item))
                    {
                        if (Item is not FieldFormatterScript script)
                        {
                            Item.Name = value;
                        }
                        else
                        {
                            if (MainSettings.IsAdvancedMode)
                            {
                                if (Scripting.ScriptHandler.ClassNameExists(value))
                                {
                                    MessageHandler.SendPopupError(Properties.Resources.Message_ObjectName_Title, string.Format(Properties.Resources.Message_Error_ScriptNameExists, value));
                                }
                                else if (Scripting.ScriptHandler.IsValidClassName(value))
                                {
                                    Item.Name = value;
                                }
                                else
                                {
                                    MessageHandler.SendPopupError(Properties.Resources.Message_ObjectName_Title, string.Format(Properties.Resources.Message_Error_CClassNameNotValid, value));
                                }
                            }
                            else 
                            {
                                MessageHandler.SendPopupError(Properties.Resources.Message_ObjectName_Title, Properties.Resources.Message_Error_ScriptsNotInStandardMode);
                            }
                        }
                    }
                    else
                    {
                        MessageHandler.SendPopupError(Properties.Resources.Message_ObjectName_Title, string.Format(Properties.Resources.Message_Error_FormatterNameExists, value));
                    }

                    // Raised even when the rename is rejected, so bound editors re-read Item.Name
                    // and show the kept name.
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Description
        {
            get => Item.Description;
            set
            {
                if (Item.Description == null || !Item.Description.Equals(value))
                {
                    Item.Description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public Guid Id
        {
            get => Item.Id;
            set
            {
                if (!Item.Id.Equals(value))
                {
                    Item.Id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public string LinkedTo
        {
            get => _linkedTo;
            set
            {
                _linkedTo = value;
                OnPropertyChanged("LinkedTo");
            }
        }
        
        internal void RemoveItem()
        {
            _items.Remove(Item);
        }
        public void EditItem()
        {
            MessageHandler.SendMessage(string.Format(Properties.Resources.Message_EditProfile, Name));
            
            // The dialog edits the object returned by LoadSettingsCopy, not Item itself.
            FieldFormatterBase data = FieldFormattersCollection.LoadSettingsCopy(Id, Items);
            // Data must be one of the four types checked below for the cast further down to
            // succeed. The checks are independent ifs, so a later match overrides an earlier one.
            Type t  = typeof(object);
            ScrollBarVisibility scrollBarVisibility = ScrollBarVisibility.Auto;
            
            if (data is FieldFormatterSimple)
            {
                t = typeof(FieldFormatterSimpleViewModel);
            }

            if (data is FieldFormatterDate)
            {
                t = typeof(FieldFormatterDateViewModel);
            }

            if (data is FieldFormatterAmount)
            {
                t = typeof(FieldFormatterAmountViewModel);
            }

            if (data is FieldFormatterScript)
            {
                t = typeof(FieldFormatterScriptViewModel);
                // Script formatters turn off dialog scrolling and open maximized.
                scrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            // The chosen view model type is built with data as its only constructor argument.
            FieldFormatterBaseViewModel viewModel = (FieldFormatterBaseViewModel)Activator.CreateInstance(t, new List<object> { data }.ToArray());
            SettingsDialogViewModel vm = new SettingsDialogViewModel(viewModel, this, data.GetType().ToString(), Items) { ScrollBarVisibility = scrollBarVisibility };
            // The window is matched on a title equal to DialogName, so a dialog that is already
            // open for it is activated instead of opened twice.
            Window alreadyCreatedWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title.Equals(vm.DialogName));
            
            if (alreadyCreatedWindow == null)
            {
                SettingsDialog dlg = new SettingsDialog();
                // The handler detaches itself when it runs, so each dialog triggers it at most
                // once.
                dlg.PreviewClosed += Dialog_PreviewClosed;
                dlg.DataContext = vm;
                // The first window of the application becomes the owner.
                dlg.Owner = (ContentControl) Application.Current.Windows[0];

                if (data is FieldFormatterScript)
                {
                    dlg.WindowState = WindowState.Maximized;
                }
                dlg.Show();
            }
            else
            {
                alreadyCreatedWindow.Activate();
            }
        }

        private void Dialog_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {
            // The dialog worked on a copy, so the current object is fetched again by Id. First
            // needs that Id to exist in AllItems.
            Item = FieldFormattersCollection.AllItems.First(p => p.Id.Equals(Item.Id));
            // The parent must be a FieldFormattersViewModel. Assigning through the indexer
            // replaces each entry with a matching Id, which notifies the tree so it shows the
            // refreshed node.
            for (int i = 0; i < (Parent as FieldFormattersViewModel).Items.Count; i++)
            {
                if (Id.Equals((Parent as FieldFormattersViewModel).Items[i].Id))
                {
                    (Parent as FieldFormattersViewModel).Items[i] = this;
                }
            }
            (sender as SettingsDialog).PreviewClosed -= Dialog_PreviewClosed;
            // Focus goes back to the first window of the application.
            Application.Current.Windows[0].Activate();
        }
    }
}
