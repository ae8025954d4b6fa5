/*
 * Exposes one stored dataset as an editable tree item. Name, description and id read from and
 * write straight to the wrapped BaseDataset, and ConnectionString gives a display copy with
 * password segments removed. EditItem opens a settings dialog on an object loaded by Id and picks
 * the editor view model from that object's runtime type. When the dialog closes,
 * Dialog_PreviewClosed looks the dataset up by Id again and points the parent's list at this item.
 * The Databases list is shared with the loader and the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.Views.Dialogs;

using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    public class DatabaseViewModel : TreeViewItemViewModel, IGuidIdentified, ISettingsObjectViewModel, IDisposable
    {
        /// <summary>
        /// Dataset list passed to LoadSettingsCopy and to the settings dialog when editing.
        /// </summary>
        private readonly List<BaseDataset> _databases;
        private string _linkedTo;
        private readonly string _typeDesc;

        public DatabaseViewModel(TreeViewItemViewModel parent, BaseDataset database, string typeDesc, string linkedTo, List<BaseDataset> databases) : base(parent, false)
        {
            Database = database;
            _typeDesc = typeDesc;
            _linkedTo = linkedTo;
            _databases = databases;
        }

        public List<BaseDataset> Databases
        {
            get { return _databases; }
        }

        public ISettingsObject SettingsObject
        {
            get { return Database; }
        }

        public BaseDataset Database { get; set; }

        public override string Name
        {
            get { return Database.Name; }
            set
            {
                // Acts only on a real change; a null stored name always counts as changed.
                if (Database.Name == null || !Database.Name.Equals(value))
                {
                    // Names must be unique across all datasets, ignoring case and excluding this
                    // dataset. Renaming "Orders" to "ORDERS" is allowed, but "orders" is rejected
                    // if another dataset already holds "Orders".
                    if (!DatabasesCollection.AllItems.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) && !ReferenceEquals(p, Database)))
                    {
                        Database.Name = value;
                    }
                    else
                    {
                        MessageHandler.SendError($"A database with name '{value}' already exists.");
                    }

                    // Raised even when the rename was rejected, so bound controls re-read and show
                    // the stored name.
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Description
        {
            get { return Database.Description; }
            set
            {
                if (Database.Description == null || !Database.Description.Equals(value))
                {
                    Database.Description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public Guid Id
        {
            get { return Database.Id; }
            set
            {
                if (!Database.Id.Equals(value))
                {
                    Database.Id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public string ConnectionString
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Database.ConnectionString))
                {
                    return "";
                }

                // Removes each segment that starts with "passw" in any case, up to and including
                // its next semicolon or the end of the string. For example,
                // "Server=a;Password=b;Db=c" becomes "Server=a;Db=c". The timeout bounds how long
                // the regex may run.
                return Regex.Replace(Database.ConnectionString, @"passw[^;]*(;|$)", "", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));
            }
        }

        public string LinkedTo
        {
            get { return _linkedTo; }
            set
            {
                _linkedTo = value;
                OnPropertyChanged("LinkedTo");
            }
        }

        public void EditItem(bool loadNoConnect)
        {
            MessageHandler.SendMessage(string.Format(Resources.Message_EditProfile, Name));
            // The dialog is given the object looked up here by Id, not Database directly.
            var cloned = DatabasesCollection.LoadSettingsCopy(Id, Databases);

            var paramList = new List<object> { cloned, loadNoConnect };

            var type = typeof(object);

            // The checks run in order and none stops early, so if the object matched more than one
            // type, the last match decides the editor type.
            if (cloned is Dictionary)
            {
                type = typeof(DictionaryViewModel);
            }
            if (cloned is LocalDatabase)
            {
                type = typeof(LocalDatabaseViewModel);
            }
            if (cloned is RelationalDatabase)
            {
                type = typeof(RelationalDatabaseViewModel);
            }

            // Passes (object, loadNoConnect) to the chosen type's constructor, matching the
            // (BaseDataset, bool) constructors of the editor view models.
            var vm = (BaseDatasetViewModel)Activator.CreateInstance(type, paramList.ToArray());

            var dialog = new SettingsDialogViewModel(vm, this, cloned.GetType().ToString(), Databases);

            // An open window whose title equals the dialog name is brought forward instead of
            // opening a second one.
            var existingWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title.Equals(dialog.DialogName));

            if (existingWindow == null)
            {
                var window = new SettingsDialog();
                // Subscribed for each new window and removed again inside the handler.
                window.PreviewClosed += Dialog_PreviewClosed;
                window.DataContext = dialog;

                // The first application window owns the dialog and is reactivated when the dialog
                // closes.
                window.Owner = (System.Windows.Controls.ContentControl)Application.Current.Windows[0];
                if (Database is BaseDatabase)
                {
                    window.WindowState = WindowState.Maximized;
                }

                window.Show();
            }
            else
            {
                existingWindow.Activate();
            }
        }

        private void Dialog_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {
            // Looks the dataset up by Id, since the object stored in the collection after editing
            // can differ from the one this item held. First throws if that Id is no longer
            // present.
            Database = DatabasesCollection.AllItems.First(p => p.Id.Equals(Database.Id));

            // Reassigns every parent slot that holds an item with this Id to this view model, so
            // the tree's list points at the refreshed item.
            for (var i = 0; i < (Parent as DatabasesViewModel).Items.Count; i++)
            {
                if (Id.Equals((Parent as DatabasesViewModel).Items[i].Id))
                {
                    (Parent as DatabasesViewModel).Items[i] = this;
                }
            }

            (sender as SettingsDialog).PreviewClosed -= Dialog_PreviewClosed;

            // Returns focus to the window used as owner in EditItem.
            Application.Current.Windows[0].Activate();
        }
    }
}
