/*
 * Shared base for the compression profile editors. It exposes the selected SettingsProfile as
 * BaseCompressionSettings and passes the color and mono quality values through to the nested
 * settings objects. The JPEG and TIFF view models build on BaseSettings.
 */
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.CompressionSettingsViewModels
{
    public class BaseCompressionSettingsViewModel : SettingsProfileViewModel
    {

        public BaseCompressionSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
         :  base(selectedProfile, parent)
        { }
        //################################
        //--- Public Member for Binding
        //################################

        public BaseCompressionSettings BaseSettings
        {
            // Casts on every read, so the selected profile must be a BaseCompressionSettings or a
            // type derived from it.
            get { return (BaseCompressionSettings) SelectedProfile; }
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("BaseSettings");
            }
        }

        /// <summary>
        /// Reads and writes straight into the nested color settings and raises the notification
        /// even when the value is unchanged. QualityMono below does the same for the mono settings.
        /// </summary>
        public int QualityColor
        {
            get { return BaseSettings.CompressionSettingsColor.Quality; }
            set
            {
                BaseSettings.CompressionSettingsColor.Quality = value;
                OnPropertyChanged("QualityColor");
            }
        }

        public int QualityMono
        {
            get { return BaseSettings.CompressionSettingsMono.Quality; }
            set
            {
                BaseSettings.CompressionSettingsMono.Quality = value;
                OnPropertyChanged("QualityMono");
            }
        }

    }
}
