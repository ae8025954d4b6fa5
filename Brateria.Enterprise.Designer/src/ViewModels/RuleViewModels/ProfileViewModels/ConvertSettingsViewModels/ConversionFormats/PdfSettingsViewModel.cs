/*
 * Presents PDF conversion settings as two profile selectors: one for an image cleanup profile and
 * one for a PDF export profile. Each is built in the constructor from its ProfilesCollection list
 * and seeded with the current name from the PdfSettings. Replacing either selector raises change
 * notification.
 */
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats;

public class PdfSettingsViewModel : TypeSettingsViewModel
{
    private ProfileStringSelectViewModel _imageCleanupSettingsVm;
    private ProfileStringSelectViewModel _pdfExportSettingsVm;

    public PdfSettingsViewModel(PdfSettings settings, TreeViewItemViewModel parent)
        : base(settings, parent)
    {
        ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Resources.ImageCleanUpView_Title,
            ProfilesCollection.ImageCleanupSettingsProfiles, settings.ImageCleanupSettings,
            typeof(ImageCleanupSettingsViewModel), settings, this);

        // The selector passes the settings object and this view model as parent along with the
        // export profile list and its view model type.
        PdfExportSettingsVm = new ProfileStringSelectViewModel(Resources.PDFExportSettings_Title,
            ProfilesCollection.PdfExportSettingsProfiles, settings.PdfExportSettings,
            typeof(PdfExportSettingsViewModel), settings, this);
    }

    /// <summary>
    /// Null if BaseSettings holds another settings type.
    /// </summary>
    public PdfSettings Settings => BaseSettings as PdfSettings;

    public ProfileStringSelectViewModel ImageCleanupSettingsVm
    {
        get => _imageCleanupSettingsVm;
        set
        {
            _imageCleanupSettingsVm = value;
            OnPropertyChanged("ImageCleanupSettingsVm");
        }
    }

    /// <summary>
    /// Set once by the constructor; the setter notifies so a replaced selector is rebound.
    /// </summary>
    public ProfileStringSelectViewModel PdfExportSettingsVm
    {
        get => _pdfExportSettingsVm;
        set
        {
            _pdfExportSettingsVm = value;
            OnPropertyChanged("PdfExportSettingsVm");
        }
    }
}
