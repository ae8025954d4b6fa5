/*
 * Editor view model for a delimited text dataset whose columns are shown in a preview grid.
 * Construction either calls UpdateDataGrid or marks the view disconnected. It then builds the
 * column checkbox list, from the preview captions when connecting or from the saved column
 * selection when not. RefreshFieldSettings turns the checked columns into per-field option
 * entries, reusing stored options by name, and the save actions trim those options to the saved
 * selection. Changing the delimiter or browsing to a new file updates the grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Routing.Settings;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;

using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    public class LocalDatabaseViewModel : BaseDatabaseViewModel, IScriptViewModel
    {
        public LocalDatabaseViewModel(BaseDataset database, bool loadNoConnect) : base(database)
        {
            // UpdateDataGrid from the base class runs only when connecting; with loadNoConnect the
            // view is marked disconnected instead.
            if (!loadNoConnect)
            {
                UpdateDataGrid();
            }
            else
            {
                IsConnected = false;
            }

            UpdateSelectedColumns(loadNoConnect);
        }

        public LocalDatabase LocalDatabase
        {
            get { return Database as LocalDatabase; }
        }

        public string Delimiter
        {
            get { return LocalDatabase.Delimiter; }
            set
            {
                if (LocalDatabase.Delimiter != value)
                {
                    LocalDatabase.Delimiter = value;
                    OnPropertyChanged("Delimiter");
                    // The grid is updated on every real delimiter change.
                    UpdateDataGrid();
                }
            }
        }

        private RadObservableCollection<LocalDatabaseFieldViewModel> _fields;

        public RadObservableCollection<LocalDatabaseFieldViewModel> Fields
        {
            get { return _fields ??= new RadObservableCollection<LocalDatabaseFieldViewModel>(); }
        }

        private DelegateCommand _refreshFieldsCommand;

        public DelegateCommand RefreshFieldsCommand
        {
            get
            {
                // Always executable; rebuilds Fields from the currently checked columns.
                return _refreshFieldsCommand ??= new DelegateCommand(p =>
                {
                    RefreshFieldSettings();
                },
                p => true);
            }
        }

        protected override void UpdateSelectedColumns(bool loadNoConnect)
        {
            if (!loadNoConnect)
            {
                // Without preview captions nothing is rebuilt here, and IsConnected is not set.
                if (LocalDatabase.DataListPreviewCaptions != null)
                {
                    IsConnected = true;
                    // Both lists are sorted in place, which also fixes the order of the checkbox
                    // list built below.
                    LocalDatabase.SelectedColumns.Sort();
                    LocalDatabase.DataListPreviewCaptions.Sort();

                    var invalidFields = new StringBuilder();

                    foreach (var col in LocalDatabase.SelectedColumns)
                    {
                        // Saved columns are compared ignoring case; each one missing from the
                        // preview captions adds a line to the warning.
                        if (!LocalDatabase.DataListPreviewCaptions.Any(p => p.Equals(col, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            invalidFields.AppendLine(string.Format(Resources.Message_Error_DatabaseInvalidColumn, col));
                        }
                    }

                    if (invalidFields.Length > 0)
                    {
                        // If the user accepts, the selection is regenerated and the checkbox list
                        // rebuilt; if declined, the existing checkbox list is kept. Field settings
                        // are refreshed either way.
                        if (MessageHandler.SendConfirm(Resources.Message_Error_DatabaseColumnMismatch_Title, string.Format(Resources.Message_Error_DatabaseColumnMismatch, invalidFields)))
                        {
                            LocalDatabase.GenerateSelectedColumns();

                            SelectedColumns.Clear();
                            foreach (var col in LocalDatabase.DataListPreviewCaptions)
                            {
                                // Each item is built with the database's SelectedColumns list
                                // alongside the caption.
                                var item = new CheckedListItem<string>(LocalDatabase.SelectedColumns, col, col);
                                SelectedColumns.Add(item);
                            }
                        }
                    }
                    else
                    {
                        SelectedColumns.Clear();
                        foreach (var col in LocalDatabase.DataListPreviewCaptions)
                        {
                            var item = new CheckedListItem<string>(LocalDatabase.SelectedColumns, col, col);
                            SelectedColumns.Add(item);
                        }
                    }

                    RefreshFieldSettings();
                }
            }
            else
            {
                // Disconnected: only the saved columns are listed, since no captions were read.
                SelectedColumns.Clear();
                foreach (var col in LocalDatabase.SelectedColumns)
                {
                    var item = new CheckedListItem<string>(LocalDatabase.SelectedColumns, col, col);
                    SelectedColumns.Add(item);
                }

                RefreshFieldSettings();
            }
        }

        protected override void Browse()
        {
            var browseHandler = new BrowseHandler { DefaultExtension = ".*", DefaultFilter = "Text Files (.txt .csv)|*.txt;*.csv" };
            // The stored path may be relative and is resolved against the loaded configuration.
            var existingPath = ProjectsCollection.ParseRelativePath(ConnectionString, Global.LoadedConfigId);

            if (!string.IsNullOrWhiteSpace(existingPath) && Directory.Exists(Path.GetDirectoryName(existingPath)))
            {
                browseHandler.InitialDirectory = Path.GetDirectoryName(existingPath);
            }

            if (browseHandler.OpenFileDialog())
            {
                ConnectionString = browseHandler.SelectedLocation;
                // After a new file is chosen, the grid is updated from it.
                UpdateDataGrid();
            }
        }

        private RadObservableCollection<CheckedListItem<string>> _selectedColumns;

        public RadObservableCollection<CheckedListItem<string>> SelectedColumns
        {
            get { return _selectedColumns ??= new RadObservableCollection<CheckedListItem<string>>(); }
        }

        public void RefreshFieldSettings()
        {
            var newFields = new List<ILocalDatabaseField>();
            // Unchecked columns get no entry, so their options are dropped from FieldSettings.
            foreach (var column in SelectedColumns.Where(p => p.IsChecked))
            {
                // Stored options are matched by name ignoring case, so edits survive. For example,
                // column "City" keeps options saved as "city", while a column with no match gets a
                // fresh LocalDatabaseField.
                var existing = LocalDatabase.FieldSettings.FirstOrDefault(p => p.Name.Equals(column.Name, StringComparison.InvariantCultureIgnoreCase));

                if (existing != null)
                {
                    newFields.Add(existing);
                }
                else
                {
                    newFields.Add(new LocalDatabaseField { Name = column.Name });
                }
            }

            LocalDatabase.FieldSettings = newFields;

            // Fields is rebuilt from the new list so the field editors match FieldSettings, each
            // with this view as parent.
            Fields.Clear();
            newFields.ForEach(p => Fields.Add(new LocalDatabaseFieldViewModel(p, this)));
        }

        public void OnSaveAction()
        {
            // Sorting in place also changes the saved column order.
            LocalDatabase.SelectedColumns.Sort();

            var newFields = new List<ILocalDatabaseField>();
            // Keeps options only for selected columns, in sorted order. For example, selection
            // ["B","A"] with options for "a" and "c" leaves just the "a" options. Unlike
            // RefreshFieldSettings, selected columns without options get no new entry.
            foreach (var column in LocalDatabase.SelectedColumns)
            {
                var existing = LocalDatabase.FieldSettings.FirstOrDefault(p => p.Name.Equals(column, StringComparison.InvariantCultureIgnoreCase));

                if (existing != null)
                {
                    newFields.Add(existing);
                }
            }

            LocalDatabase.FieldSettings = newFields;
        }

        public void OnSaveAsAction(string oldName = "")
        {
            // Same sorting and trimming as OnSaveAction.
            LocalDatabase.SelectedColumns.Sort();

            var newFields = new List<ILocalDatabaseField>();
            foreach (var column in LocalDatabase.SelectedColumns)
            {
                var existing = LocalDatabase.FieldSettings.FirstOrDefault(p => p.Name.Equals(column, StringComparison.InvariantCultureIgnoreCase));

                if (existing != null)
                {
                    newFields.Add(existing);
                }
            }

            LocalDatabase.FieldSettings = newFields;
        }
    }
}
