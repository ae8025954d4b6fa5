/*
 * Backs the editor for database-type datasets, working on the dataset as a BaseDatabase. A new
 * connection string triggers UpdateDataGrid, which loads a preview table into DataList. It then
 * re-raises the record-id notifications and runs the UpdateSelectedColumns hook that subclasses
 * may override. RecordIdColumnList is rebuilt from the preview captions on every read, with a
 * placeholder entry first. RecordIdColumn stores null whenever that placeholder is chosen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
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

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    public abstract class BaseDatabaseViewModel : BaseDatasetViewModel
    {
        /// <summary>
        /// Created once and reused; the getter below clears and refills it on every read.
        /// </summary>
        private RadObservableCollection<string> _recordIdColumnList;
        private DataView _dataList;

        public BaseDatabaseViewModel(BaseDataset database) : base(database)
        {
        }

        /// <summary>
        /// Uses an `as` cast, so it is null when Database is not a BaseDatabase; every member below
        /// that reads Settings depends on the dataset being one.
        /// </summary>
        public BaseDatabase Settings => Database as BaseDatabase;

        /// <summary>
        /// Unlike the base setter, a change also reloads the preview. On a successful load
        /// UpdateSelectedColumns runs twice, once inside UpdateDataGrid and once here. If the load
        /// throws, only the call here runs.
        /// </summary>
        public override string ConnectionString
        {
            get => Database.ConnectionString;
            set
            {
                // The null test avoids calling Equals on null, so a null current value always
                // counts as a change, even when the new value is also null.
                if (Database.ConnectionString == null || !Database.ConnectionString.Equals(value))
                {
                    Database.ConnectionString = value;
                    OnPropertyChanged("ConnectionString");

                    EditDictionaryCommand.InvalidateCanExecute();
                    UpdateDataGrid();
                    UpdateSelectedColumns(false);
                }
            }
        }

        /// <summary>
        /// Empty hook for subclasses; nothing here reads loadNoConnect.
        /// </summary>
        protected virtual void UpdateSelectedColumns(bool loadNoConnect)
        {

        }

        public bool IsFuzzySearch 
        {
            get => Settings.IsFuzzySearch;
            set
            {
                if (Settings.IsFuzzySearch != value)
                {
                    Settings.IsFuzzySearch = value;
                    OnPropertyChanged("IsFuzzySearch");
                }
            }
        }

        public string RecordIdColumn 
        {
            // A blank stored value falls back to the first list entry. For example, a stored null
            // reads back as "<No unique column>".
            get => !string.IsNullOrWhiteSpace(Settings.RecordIdColumn) ? Settings.RecordIdColumn : RecordIdColumnList.FirstOrDefault();
            set
            {
                // Picking the placeholder stores null, and the match ignores case.
                if (!RecordIdColumnList.First().Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    Settings.RecordIdColumn = value;
                }
                else
                {
                    Settings.RecordIdColumn = null;
                }

                // Raised even when the stored value did not change.
                OnPropertyChanged("RecordIdColumn");
            }
        }

        public RadObservableCollection<string> RecordIdColumnList
        {
            get 
            {
                if (_recordIdColumnList == null)
                {
                    _recordIdColumnList = new RadObservableCollection<string>();
                }

                // Suspending notifications lets the clear and the adds reach bindings as one
                // update instead of one per item. Example: captions ["Id","Name"] give ["<No
                // unique column>","Id","Name"].
                _recordIdColumnList.SuspendNotifications();
                _recordIdColumnList.Clear();
                _recordIdColumnList.Add("<No unique column>");
                if (Settings.DataListPreviewCaptions != null)
                {
                    _recordIdColumnList.AddRange(Settings.DataListPreviewCaptions);
                }
                _recordIdColumnList.ResumeNotifications();
                
                return _recordIdColumnList;
            }
        }

        public void UpdateDataGrid()
        {
            try
            {
                // Any exception becomes an error popup. DataList then keeps its old value, and
                // neither notification below is raised.
                DataTable result = Settings.LoadDatabasePreview();
                if (result != null)
                {
                    DataList = result.DefaultView;
                }
                else
                {
                    DataList = null;
                }
                // Makes bindings re-read the list, which is rebuilt from DataListPreviewCaptions
                // at that moment.
                OnPropertyChanged("RecordIdColumnList");
                OnPropertyChanged("RecordIdColumn");

                UpdateSelectedColumns(false);
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(Properties.Resources.Message_Database_Title, string.Format(Properties.Resources.Message_Error_DatabaseInvalid, ex.Message));
            }
        }

        public DataView DataList
        {
            get => _dataList;
            set
            {
                // Raises a change even when the same view is assigned again.
                _dataList = value;
                OnPropertyChanged("DataList");
            }
        }
    }
}
