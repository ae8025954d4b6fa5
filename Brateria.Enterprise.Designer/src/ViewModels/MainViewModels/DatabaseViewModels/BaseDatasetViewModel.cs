/*
 * Sits between the UI and a BaseDataset, exposing its settings as bindable properties. Most
 * setters write through to the dataset and raise a notification only when the value differs.
 * IsConnected, IsBusy and BusyContent hold UI state that is never written to the dataset.
 * BrowseCommand defers to the abstract Browse that each subclass supplies. EditDictionaryCommand
 * opens the file named by the connection string in its associated application.
 */
using System;
using System.Runtime.CompilerServices;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Activities.Removal.Settings;
using Brateria.Enterprise.Activities.Sort;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System.Diagnostics;
using System.IO;
using Brateria.Enterprise.Activities.Routing.Settings;
using Process = System.Diagnostics.Process;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    /// <summary>
    /// Abstract: subclasses must supply Browse.
    /// </summary>
    public abstract class BaseDatasetViewModel : TreeViewItemViewModel, ISettingsObjectViewModel
    {
        private bool _isConnected;
        private bool _isBusy;
        private string _busyContent;
        private DelegateCommand _browseCommand;
        private DelegateCommand _editDictionaryCommand;

        public BaseDatasetViewModel(BaseDataset database)
        {
            Database = database;
        }

        /// <summary>
        /// Raises a notification on every set, even when the value is the same.
        /// </summary>
        public bool IsConnected 
        {
            get => _isConnected;
            set
            {
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public BaseDataset Database { get; set; }

        /// <summary>
        /// Virtual so database datasets can add a preview reload. Here a change only re-queries
        /// EditDictionaryCommand. Its CanExecute reads this property, and the command does not see
        /// the change otherwise.
        /// </summary>
        public virtual string ConnectionString
        {
            get => Database.ConnectionString;
            set
            {
                // The null check avoids calling Equals on a null string; a null current value
                // always counts as changed.
                if (Database.ConnectionString == null || !Database.ConnectionString.Equals(value))
                {
                    Database.ConnectionString = value;
                    OnPropertyChanged("ConnectionString");
                    EditDictionaryCommand.InvalidateCanExecute();
                }
            }
        }

        public string IgnoreChars
        {
            get => Database.IgnoreChars;
            set
            {
                // The string != operator handles null on either side, so this needs no separate
                // null check.
                if (Database.IgnoreChars != value)
                {
                    Database.IgnoreChars = value;
                    OnPropertyChanged("IgnoreChars");
                }
            }
        }

        public bool IsIgnoreSpaces 
        {
            get => Database.IsIgnoreSpaces;
            set
            {
                if (Database.IsIgnoreSpaces != value)
                {
                    Database.IsIgnoreSpaces = value;
                    OnPropertyChanged("IsIgnoreSpaces");
                }
            }
        }
        public bool IsIgnoreCase
        {
            get => Database.IsIgnoreCase;
            set
            {
                if (Database.IsIgnoreCase != value)
                {
                    Database.IsIgnoreCase = value;
                    OnPropertyChanged("IsIgnoreCase");
                }
            }
        }

        public string Description
        {
            get => Database.Description;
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
            get => Database.Id;
            set
            {
                // Guid is a value type, so Equals is safe here without a null check.
                if (!Database.Id.Equals(value))
                {
                    Database.Id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        public string BusyContent
        {
            get => _busyContent;
            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged("BusyContent");
                }
            }
        }

        public DelegateCommand BrowseCommand
        {
            get
            {
                // Created on first read and cached, so bindings always get the same instance; it
                // can always execute.
                if (_browseCommand == null)
                {
                    _browseCommand = new DelegateCommand((object p) =>
                    {
                        Browse();
                    },
                    (object p) =>
                    {
                        return true;
                    });
                }

                return _browseCommand;
            }
        }

        public DelegateCommand EditDictionaryCommand 
        {
            get
            {
                // Enabled only while ConnectionString has non-whitespace text. The
                // ConnectionString setters call InvalidateCanExecute so this is re-evaluated.
                if (_editDictionaryCommand == null)
                {
                    _editDictionaryCommand = new DelegateCommand((object p) =>
                    {
                        EditDictionary();
                    },
                    (object p) =>
                    {
                        return !string.IsNullOrWhiteSpace(ConnectionString);
                    });
                }

                return _editDictionaryCommand;
            }
        }

        private void EditDictionary()
        {
            // The connection string is treated as a file path and resolved through
            // ParseRelativePath against the currently loaded configuration id.
            string path = ProjectsCollection.ParseRelativePath(ConnectionString, Global.LoadedConfigId);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                // UseShellExecute lets the operating system open the file with whatever
                // application is associated with its type, rather than running it as a program.
                ProcessStartInfo startInfo = new()
                {
                    FileName = path,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            else
            {
                // A blank resolved path or a missing file gives a popup instead of starting a
                // process.
                MessageHandler.SendPopupError(Properties.Resources.Message_Error_FileNotFound_Title, Properties.Resources.Message_Error_DictionaryFileNotFound);
            }
        }
        
        /// <summary>
        /// Exposes the same dataset object through the ISettingsObject interface.
        /// </summary>
        public ISettingsObject SettingsObject => Database;

        protected abstract void Browse();
    }
}
