/*
 * Edits a TIFF compression profile in the same way as the JPEG editor. The base class holds the
 * quality values, and this class adds a TIFF-typed Settings view and the color and mono
 * compression types. It also supplies the enum value lists those choices bind to. Every property
 * reads or writes SelectedProfile, directly or through BaseSettings, so all of them act on one
 * settings object.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.CompressionSettingsViewModels
{
    public class TifCompressionSettingsViewModel : BaseCompressionSettingsViewModel

    {
        public TifCompressionSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
         :  base(selectedProfile, parent)
        { }

        //################################
        //--- Public Member for Binding
        //################################

        public new TifCompressionSettings Settings
        {
            // The cast requires the selected profile to be a TifCompressionSettings.
            get { return (TifCompressionSettings) SelectedProfile; }
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }


        /// <summary>
        /// Writes into the nested color settings and notifies on every set, whether or not the
        /// value changed.
        /// </summary>
        public CompressionSettingsColor.CompressionTypesColorImage CompressionTypeColor
        {
            get { return BaseSettings.CompressionSettingsColor.CompressionTypeImage; }
            set
            {
                BaseSettings.CompressionSettingsColor.CompressionTypeImage = value;
                OnPropertyChanged("CompressionTypeColor");
            }
        }

        public CompressionSettingsMono.CompressionTypesMonoImage CompressionTypeMono
        {
            get { return BaseSettings.CompressionSettingsMono.CompressionTypeImage; }
            set
            {
                BaseSettings.CompressionSettingsMono.CompressionTypeImage = value;
                OnPropertyChanged("CompressionTypeMono");
            }
        }

        /// <summary>
        /// Built from EnumHelper on each read, so the pairs always match the current enum members.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> CompressionTypesColorList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<CompressionSettingsColor.CompressionTypesColorImage>();
            }
        }

        public IEnumerable<KeyValuePair<string, string>> CompressionTypesMonoList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<CompressionSettingsMono.CompressionTypesMonoImage>();
            }
        }
    }
}
