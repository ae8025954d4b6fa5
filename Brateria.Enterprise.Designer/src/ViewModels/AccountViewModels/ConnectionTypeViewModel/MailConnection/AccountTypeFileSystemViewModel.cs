using System.Collections.Generic;
using System.Windows;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection;

using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection
{
    /// <summary>
    /// The account type file system view model.
    /// </summary>
    public class AccountTypeFileSystemViewModel : AccountTypeBaseViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AccountTypeFileSystemViewModel"/> class.
        /// </summary>
        /// <param name="account">
        /// The account.
        /// </param>
        /// <param name="accountType">
        /// The account type.
        /// </param>
        public AccountTypeFileSystemViewModel(BaseAccountSettings account, AccountTypes accountType) : base(account, accountType)
        {
            // Builds the trigger view model at once, so ImportTypeVm is set after construction. An
            // unhandled TriggerType makes the constructor throw.
            this.RefreshImportype();
        }

        #region Fields

        private FileImportTypeViewModel _importTypeVm;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        public override string Name => this.Account.AccountType.ToString();

        /// <summary>
        /// Gets a list of import types.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ImportTypesList
        {
            get
            {
                // Each read returns a new list built from the TriggerTypes values and
                // descriptions.
                return new List<KeyValuePair<string, string>>(EnumHelper.GetAllValuesAndDescriptions<TriggerTypes>());
            }
        }

        /// <summary>
        /// Gets or sets ImportTypeVM. Determines what UI elements should be used to configure the importer and also
        /// determines when input files should be accepted for import for this account configuration.
        /// </summary>
        public FileImportTypeViewModel ImportTypeVm
        {
            get => this._importTypeVm;

            set
            {
                this._importTypeVm = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets ImportType.
        /// </summary>
        public TriggerTypes ImportType
        {
            get => this.Account.TriggerType;

            set
            {
                this.Account.TriggerType = value;
                base.OnPropertyChanged();
                // Both visibility properties are computed from TriggerType, so they must be
                // re-raised whenever it changes.
                base.OnPropertyChanged(nameof(NonScriptImportSettingsVisibility));
                base.OnPropertyChanged(nameof(ScriptImportSettingsVisibility));

                // This must run after the account value is stored, because RefreshImportype
                // switches on Account.TriggerType. Run earlier, it would rebuild the view model
                // for the old trigger.
                this.RefreshImportype();
            }
        }

        /// <summary>
        /// Reset ImportTypeViewModel.
        /// </summary>
        public void RefreshImportype()
        {
            FileImportTypeViewModel tempImportVm;
            // Every TriggerTypes value needs a case here. Any other value throws, both here and
            // from the constructor.
            switch (Account.TriggerType)
            {
                case TriggerTypes.MinTimeModified:
                    tempImportVm = new TriggerMinDateModifiedViewModel(Account, this);
                    break;
                case TriggerTypes.TriggerSimple:
                    tempImportVm = new TriggerFileSimpleViewModel(Account, this);
                    break;
                case TriggerTypes.TriggerXml:
                    tempImportVm = new TriggerFileXmlViewModel(Account, this);
                    break;
                case TriggerTypes.Script:
                    tempImportVm = new TriggerScriptViewModel(Account, this);
                    break;
                default:
                    throw new System.Exception("Unhandled account import type: " + Account.TriggerType);
            }
            // Assigning through the property raises the change notification that swaps the trigger
            // settings view. The previous view model is replaced here, not disposed.
            this.ImportTypeVm = tempImportVm;
        }

        /// <summary>
        /// Gets or sets import sort type.
        /// </summary>
        public FileImportSortTypes ImportSortType
        {
            get => this.Account.ImportSortType;

            set
            {
                this.Account.ImportSortType = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets a list of import sort types.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ImportSortTypesList => EnumHelper.GetAllValuesAndDescriptions<FileImportSortTypes>();

        /// <summary>
        /// Gets non script import settings visibility.
        /// </summary>
        public Visibility NonScriptImportSettingsVisibility
        {
            get
            {
                // Exactly one of the two settings panels is visible for any trigger type. The
                // script panel takes FileScript and this panel takes everything else.
                switch (this.Account.TriggerType)
                {
                    case TriggerTypes.Script:
                        return Visibility.Collapsed;
                    default:
                        return Visibility.Visible;
                }
            }
        }
        
        /// <summary>
        /// Gets Script import settings visibility.
        /// </summary>
        public Visibility ScriptImportSettingsVisibility
        {
            get
            {
                switch (this.Account.TriggerType)
                {
                    case TriggerTypes.Script:
                        return Visibility.Visible;
                    default:
                        return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether is continuous execution enabled.
        /// </summary>
        public bool IsContinuousExecution
        {
            get => this.Account.IsContinuousExecution;

            set
            {
                this.Account.IsContinuousExecution = value;
                base.OnPropertyChanged();
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Dispose of resources.
        /// </summary>
        /// <param name="disposing">
        /// A value indicating whether to dispose of resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed only when disposing is true.
            if (disposing)
            {
                base.Dispose(true);
            }
        }
        #endregion
    }
}
