/*
 * Abstract base for view models that edit a recognition settings profile, exposing the selected
 * profile as BaseRecognitionSettings and wrapping its Region in a RegionViewModel. The constructor
 * builds RegionVm first and then calls the abstract RefreshEngine that subclasses supply. A test
 * file name set here is forwarded to RegionVm. UpdateSubElements rebuilds RegionVm and carries the
 * current test file name across.
 */
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Activities.Recognition.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels
{
    public abstract class RecognitionSettingsViewModel : SettingsProfileViewModel
    {
        private ProfileStringSelectViewModel _imageCleanupSettingsVm;

        private string _testFileName;

        public RecognitionSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
            // RegionVm must exist before RefreshEngine runs, because the derived override executes
            // before the derived constructor body and may read it.
            RegionVm = new RegionViewModel(BaseSettings.Region);

            RefreshEngine();
        }

        public RegionViewModel RegionVm { get; set;}

        public BaseRecognitionSettings BaseSettings
        {
            // A direct cast, so a profile of another type throws InvalidCastException instead of
            // yielding null.
            get { return (BaseRecognitionSettings)SelectedProfile; }
            set
            {
                SelectedProfile = value;
                OnPropertyChanged(nameof(BaseSettings));
            }
        }

        public ProfileStringSelectViewModel ImageCleanupSettingsVm
        {
            get { return _imageCleanupSettingsVm; }
            set
            {
                _imageCleanupSettingsVm = value;
                OnPropertyChanged(nameof(ImageCleanupSettingsVm));
            }
        }

        public abstract void RefreshEngine();

        public override string TestFileName
        {
            get
            {
                return _testFileName;
            }
            set
            {
                _testFileName = value;
                // Keeps the region editor working on the same test file as this view model.
                RegionVm.TestFileName = value;
                OnPropertyChanged(nameof(TestFileName));
                // Makes the command re-query CanExecute now that the file name has changed.
                base.ProcessTestFileCommand.InvalidateCanExecute();
            }
        }

        protected override void UpdateSubElements()
        {
            // A fresh RegionViewModel starts without a test file, so the current name is copied in
            // explicitly.
            RegionVm = new RegionViewModel(BaseSettings.Region) { TestFileName = TestFileName };

            OnPropertyChanged(nameof(BaseSettings));
            OnPropertyChanged(nameof(RegionVm));
        }
    }
}
