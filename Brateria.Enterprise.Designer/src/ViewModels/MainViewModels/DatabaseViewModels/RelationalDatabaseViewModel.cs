/*
 * Wraps a dataset as a relational database for the designer and keeps a checkable column list in
 * step with the dataset's selected columns. It also offers one database-type view model each for
 * SQL Server, Oracle and PostgreSQL. The constructor either refreshes the data grid or marks the
 * model disconnected, then fills the column list, then adds the three type view models. Picking a
 * type view model writes its DbType back to the wrapped dataset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Interfaces;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    public class RelationalDatabaseViewModel : BaseDatabaseViewModel, IRelationalDataBaseViewModel
    {
        #region Private Fields

        private List<BaseDbTypeViewModel>? _dbTypeViewModels;
        private RadObservableCollection<CheckedListItem<string>> _selectedColumns;
        
        #endregion

        #region Constructor

        /// <summary>
        /// When loadNoConnect is false, the grid update runs before UpdateSelectedColumns, which
        /// reads the dataset's preview captions.
        /// </summary>
        public RelationalDatabaseViewModel(BaseDataset database, bool loadNoConnect) : base(database)
        {
            if (!loadNoConnect)
            {
                UpdateDataGrid();
            }
            else
            {
                IsConnected = false;
            }

            UpdateSelectedColumns(loadNoConnect);

            // The lazily created list starts empty, so these three entries are the only candidates
            // SelectedDbTypeViewModel can return.
            DbTypeViewModels.Add(new DbTypeSqlServerViewModel(database as IRelationalDataBaseSettings, RelationalDbTypes.SqlServer, this, true));
            DbTypeViewModels.Add(new DbTypeOracleViewModel(database as IRelationalDataBaseSettings, RelationalDbTypes.Oracle, this, true));
            DbTypeViewModels.Add(new DbTypePostgreSqlViewModel(database as IRelationalDataBaseSettings, this, true));
        }

        #endregion

        #region Public Properties

        public RelationalDatabase? RelationalDatabase => Database as RelationalDatabase;

        #endregion

        #region Protected Methods

        protected override void Browse()
        {
        }

        #endregion

        #region Public Properties

        public BaseDbTypeViewModel? SelectedDbTypeViewModel
        {
            // Returns null when no entry has the dataset's DbType, including during construction
            // before the entries are added.
            get => DbTypeViewModels.Find(i => i.DbType == RelationalDatabase.DbType);
            set
            {
                // Re-selecting the entry whose DbType is already set neither writes nor raises a
                // change notification.
                if (RelationalDatabase.DbType != value.DbType)
                {
                    RelationalDatabase.DbType = value.DbType;
                    OnPropertyChanged(nameof(SelectedDbTypeViewModel));
                }
            }
        }

        public List<BaseDbTypeViewModel> DbTypeViewModels => _dbTypeViewModels ??= new List<BaseDbTypeViewModel>();

        public bool IsDatabaseValid { get; set; }

        public RadObservableCollection<CheckedListItem<string>> SelectedColumns
        {
            get { return _selectedColumns ??= new RadObservableCollection<CheckedListItem<string>>(); }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// With loadNoConnect true, the list is rebuilt from the saved column names alone.
        /// Otherwise it is validated against the preview captions. When the captions are null,
        /// nothing changes here and IsConnected is not set.
        /// </summary>
        protected override void UpdateSelectedColumns(bool loadNoConnect)
        {
            if (!loadNoConnect)
            {
                if (RelationalDatabase.DataListPreviewCaptions != null)
                {
                    IsConnected = true;
                    StringBuilder select = new StringBuilder();

                    foreach (string column in RelationalDatabase.SelectedColumns)
                    {
                        // The match ignores case, so a saved "Name" counts as present when the
                        // caption is "NAME".
                        if (!RelationalDatabase.DataListPreviewCaptions.Any(p => p.Equals(column, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            select.AppendLine(string.Format(Resources.Message_Error_DatabaseInvalidColumn, column));
                        }
                    }

                    // Each saved column missing from the captions adds one line to the message. If
                    // the user confirms, the selection is regenerated and the list is rebuilt from
                    // the captions. If the user declines, the list is left as it was.
                    if (select.Length > 0)
                    {
                        if (MessageHandler.SendConfirm(Resources.Message_Error_DatabaseColumnMismatch_Title, string.Format(Resources.Message_Error_DatabaseColumnMismatch, select)))
                        {
                            RelationalDatabase.GenerateSelectedColumns();
                            SelectedColumns.Clear();

                            foreach (string column in RelationalDatabase.DataListPreviewCaptions)
                            {
                                CheckedListItem<string> checkedItem = new CheckedListItem<string>(RelationalDatabase.SelectedColumns, column, column);
                                SelectedColumns.Add(checkedItem);
                            }
                        }
                    }
                    else
                    {
                        // With no mismatches, every caption becomes an item, so columns not
                        // previously selected also appear.
                        SelectedColumns.Clear();

                        foreach (string column in RelationalDatabase.DataListPreviewCaptions)
                        {
                            CheckedListItem<string> checkedItem = new CheckedListItem<string>(RelationalDatabase.SelectedColumns, column, column);
                            SelectedColumns.Add(checkedItem);
                        }
                    }
                }
            }
            else
            {
                SelectedColumns.Clear();

                // Without a connection there are no captions to offer, so only previously selected
                // columns are listed.
                foreach (string column in RelationalDatabase.SelectedColumns)
                {
                    CheckedListItem<string> checkedItem = new CheckedListItem<string>(RelationalDatabase.SelectedColumns, column, column);
                    SelectedColumns.Add(checkedItem);
                }
            }
        }

        #endregion
    }
}
