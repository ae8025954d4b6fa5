/*
 * Runs configuration validation for the designer and publishes the outcome. ValidateConfigCommand
 * starts ValidateConfig on a thread-pool task; ValidateConfig asks the CoreSettings to validate
 * itself, counts errors and warnings, ensures ValidationPresentation is a ValidationListViewModel
 * and fills it with the results. Called without a token, it owns the busy indicator and creates
 * the CancellationTokenSource that CancelTestCommand cancels; callers passing their own token
 * handle busy state and cancellation themselves. ValidateEmpty resets the display to zero counts
 * and the placeholder row. Only errors make ValidateConfig return false; warnings do not.
 */
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationViewModels
{
    public class ValidationViewModel : TreeViewItemViewModel
    {
        #region Fields
        /// <summary>
        /// Created only by a token-less ValidateConfig run, and Cancel acts on whichever source
        /// that run created last.
        /// </summary>
        private CancellationTokenSource _cts;
        private CoreSettings _settings;
        private DelegateCommand _validateConfigCommand;

        private TreeViewItemViewModel
            _validationPresentation;

        private int _errorCount;
        private int _warningCount;
        #endregion

        #region Properties
        public CoreSettings Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                OnPropertyChanged(nameof(Settings));
            }
        }

        public TreeViewItemViewModel ValidationPresentation
        {
            get { return _validationPresentation; }
            set
            {

                _validationPresentation = value;
                OnPropertyChanged(nameof(ValidationPresentation));
            }
        }

        public DelegateCommand ValidateConfigCommand
        {
            get
            {
                if (_validateConfigCommand == null)
                {
                    _validateConfigCommand = new DelegateCommand(

                        p => { ValidateConfig(); },

                        p => true);
                }

                return _validateConfigCommand;
            }
        }

        /// <summary>
        /// Validation is moved onto a thread-pool task so the UI thread stays free while it runs;
        /// the returned bool is discarded.
        /// </summary>
        private async void ValidateConfig()
        {
            await Task.Run(() => ValidateConfig(null));
        }

        public int ErrorCount
        {
            get { return _errorCount; }
            set
            {
                _errorCount = value;
                OnPropertyChanged(nameof(ErrorCount));
            }
        }

        public int WarningCount
        {
            get { return _warningCount; }
            set
            {
                _warningCount = value;
                OnPropertyChanged(nameof(WarningCount));
            }
        }

        public IEnumerable<KeyValuePair<string, string>> PresentationTypesList => EnumHelper.GetAllValuesAndDescriptions<PresentationTypes>();

        /// <summary>
        /// List is the only presentation, so PresentationTypesList offers a single choice.
        /// </summary>
        public enum PresentationTypes
        {
            List = 0
        }

        private PresentationTypes _presentationType;
        public PresentationTypes PresentationType
        {
            get { return _presentationType; }
            set
            {
                if (_presentationType != value)
                {
                    // The setter validates synchronously on the calling thread with its own token
                    // source, before the new type is stored.
                    ValidateConfig(null);
                    _presentationType = value;
                    OnPropertyChanged(nameof(PresentationType));
                }
            }
        }
        #endregion

        internal bool ValidateConfig(CancellationToken? ct = null)
        {
            // With no settings loaded, it returns false without touching the counts, the list or
            // the busy state.
            if (_settings == null)
                return false;

           
            // A null token marks an interactive run: it gets a fresh token source and shows the
            // busy indicator.
            if (ct == null)
            {
                _cts = new CancellationTokenSource();
                IsBusy = true;
                BusyContent = "Validating Configuration...";
            }

            MessageHandler.SendMessage("Validating Configuration...");
            // The cached license add-ons are copied into the static LicenseSettings before
            // Validate runs; this is null when no license is cached.
            LicenseSettings.StaticAddons = LicenseViewModel.LicenseCached?.Addons;

            // The run's own token is used for interactive runs, otherwise the caller's.
            var results = _settings.Validate(ct == null ? _cts.Token : (CancellationToken)ct!);
            // For example, results with two Errors and one Warning give ErrorCount 2 and
            // WarningCount 1, IsRecordExists true, and a return of false.
            ErrorCount = results.Where(p => p.Weight == ValidateResult.Weights.Error).Count();
            WarningCount = results.Where(p => p.Weight == ValidateResult.Weights.Warning).Count();

            // A new list view model is created only when the presentation is missing or of another
            // type; otherwise the existing one is refilled.
            if (!(ValidationPresentation is ValidationListViewModel))
            {
                ValidationPresentation = new ValidationListViewModel(this);
            }

            (ValidationPresentation as ValidationListViewModel)!.GenerateResults(results);
            MessageHandler.SendMessage("Validation completed");
         
            // Busy state is cleared only for runs that set it, leaving a caller-supplied token's
            // owner in charge of its own indicator.
            if (ct == null)
            {
                IsBusy = false;
            }
            // IsRecordExists is computed from the counts, so it needs its own notification after
            // they change.
            OnPropertyChanged(nameof(IsRecordExists));

            return ErrorCount == 0;
        }

        /// <summary>
        /// It always returns true, since both counts are set to zero before the empty list is shown
        /// with its single placeholder row.
        /// </summary>
        internal bool ValidateEmpty()
        {
            List<ValidateResult> results = new List<ValidateResult>();

            ErrorCount = 0;
            WarningCount = 0;

            if (!(ValidationPresentation is ValidationListViewModel))
            {
                ValidationPresentation = new ValidationListViewModel(this);
            }

            (ValidationPresentation as ValidationListViewModel)!.GenerateResults(results);
            OnPropertyChanged(nameof(IsRecordExists));

            return ErrorCount == 0;
        }

        public bool IsRecordExists
        {
            // Derived, with no backing field: true when at least one error or warning was counted.
            get { return ErrorCount + WarningCount > 0; }
        }


        #region IsBusy
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }
        #endregion

        #region BusyContent
        private string _busyContent;
        public string BusyContent
        {
            get => _busyContent;
            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged(nameof(BusyContent));
                }
            }
        }
        #endregion

        #region CancelTestCommand
        private DelegateCommand _cancelTestCommand;
        public DelegateCommand CancelTestCommand
        {
            get
            {
                if (_cancelTestCommand == null)
                    _cancelTestCommand = new DelegateCommand(p => Cancel(),
                        p => true);

                return _cancelTestCommand;
            }
        }

        private void Cancel()
        {
            // Cancels the source created by the last token-less ValidateConfig run; validation
            // sees this only through the token it was given.
            _cts.Cancel();
            BusyContent = "Cancelling...";
        }
        #endregion
    }
}
