/*
 * Presents TIFF conversion settings as two profile selectors: one for a TIFF compression profile
 * and one for an image cleanup profile. Both are built in the constructor from ProfilesCollection
 * and start from the values held in the TifSettings. Each property raises change notification when
 * its selector is replaced.
 */
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.CompressionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats;

public class TiffSettingsViewModel : TypeSettingsViewModel
{
    private ProfileStringSelectViewModel _tifCompressionSettingsVm;
    private ProfileStringSelectViewModel _imageCleanupSettingsVm;

    public TiffSettingsViewModel(TifSettings settings, TreeViewItemViewModel parent)
        : base(settings, parent)
    {
        // Candidate profiles come from the TIFF-specific compression list, and the current
        // selection from settings.CompressionSettings.
        TifCompressionSettingsVm = new ProfileStringSelectViewModel(Resources.CompressionSettingsView_Title,
            ProfilesCollection.TifCompressionSettingsProfiles, settings.CompressionSettings,
            typeof(TifCompressionSettingsViewModel), settings, this);

        ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Resources.ImageCleanUpView_Title,
            ProfilesCollection.ImageCleanupSettingsProfiles, settings.ImageCleanupSettings,
            typeof(ImageCleanupSettingsViewModel), settings, this);
    }

    /// <summary>
    /// Null if BaseSettings is not a TifSettings.
    /// </summary>
    public TifSettings Settings => BaseSettings as TifSettings;

    /// <summary>
    /// Assigned in the constructor; replacing it notifies the view.
    /// </summary>
    public ProfileStringSelectViewModel TifCompressionSettingsVm
    {
        get => _tifCompressionSettingsVm;
        set
        {
            _tifCompressionSettingsVm = value;
            OnPropertyChanged("TifCompressionSettingsVm");
        }
    }

    public ProfileStringSelectViewModel ImageCleanupSettingsVm
    {
        get => _imageCleanupSettingsVm;
        set
        {
            _imageCleanupSettingsVm = value;
            OnPropertyChanged("ImageCleanupSettingsVm");
        }
    }
}
