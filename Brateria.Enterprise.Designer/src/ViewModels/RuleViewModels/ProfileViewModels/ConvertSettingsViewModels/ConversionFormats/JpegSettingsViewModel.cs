/*
 * Presents JPEG conversion settings as two profile selectors: one for a JPEG compression profile
 * and one for an image cleanup profile. Both are built in the constructor from the shared
 * ProfilesCollection lists and start from the names currently stored in the JpegSettings. The
 * properties holding them raise change notification when replaced.
 */
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.CompressionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats;

public class JpegSettingsViewModel : TypeSettingsViewModel
{
    private ProfileStringSelectViewModel _jpegCompressionSettingsVm;
    private ProfileStringSelectViewModel _imageCleanupSettingsVm;

    public JpegSettingsViewModel(JpegSettings settings, TreeViewItemViewModel parent)
        : base(settings, parent)
    {
        // Arguments are the title, the candidate profiles, the current selection, the view model
        // type for this profile kind, the settings being edited, and this as parent.
        JpegCompressionSettingsVm = new ProfileStringSelectViewModel(Resources.CompressionSettingsView_Title,
            ProfilesCollection.JpegCompressionSettingsProfiles, settings.CompressionSettings,
            typeof(JpegCompressionSettingsViewModel), settings, this);

        ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Resources.ImageCleanUpView_Title,
            ProfilesCollection.ImageCleanupSettingsProfiles, settings.ImageCleanupSettings,
            typeof(ImageCleanupSettingsViewModel), settings, this);
    }

    /// <summary>
    /// Null if BaseSettings is not a JpegSettings; the constructor takes one, so it is normally
    /// set.
    /// </summary>
    public JpegSettings Settings => BaseSettings as JpegSettings;

    /// <summary>
    /// Assigned in the constructor; replacing it notifies the view so the selector is rebound.
    /// </summary>
    public ProfileStringSelectViewModel JpegCompressionSettingsVm
    {
        get => _jpegCompressionSettingsVm;
        set
        {
            _jpegCompressionSettingsVm = value;
            OnPropertyChanged("JpegCompressionSettingsVm");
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
