/*
 * Edits an ICR recognition profile, which is the base class's SelectedProfile cast to IcrSettings.
 * Choosing an engine type stores it in that profile and calls RefreshEngine. RefreshEngine then
 * rebuilds the engine view model and the image cleanup selector.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.IcrSettingsViewModels
{
    public class IcrSettingsViewModel : RecognitionSettingsViewModel
    {
        public IcrSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent) { }

        /// <summary>
        /// Gets or sets the Selected Profile
        /// </summary>
        public IcrSettings Settings
        {
            get { return (IcrSettings)SelectedProfile; }
            set { SelectedProfile = value; OnPropertyChanged("Settings"); }
        }

        /// <summary>
        /// Gets the list of all <see cref="IcrEngineTypes"/> 
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> EngineTypesList
        {
            get
            {
                // The list is built by hand and holds only IcrEngineTypes.Abbyy, so the picker
                // offers that one engine type.
                var types = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>(IcrEngineTypes.Abbyy.ToString(), IcrEngineTypes.Abbyy.Description()),
                };

                return types;
            }
        }

        /// <summary>
        /// Gets or sets the Selected Engine Type
        /// </summary>
        public IcrEngineTypes SelectedEngineType
        {
            get { return Settings.EngineType; }
            set
            {
                // Only a real change is stored, announced and followed by RefreshEngine. Settings
                // is written first so the switch in RefreshEngine reads the new type.
                if (Settings.EngineType != value)
                {
                    Settings.EngineType = value;
                    OnPropertyChanged("SelectedEngineType");
                    RefreshEngine();
                }
            }
        }

        /// <summary>
        /// Refreshes the ICR engine and image cleanup settings
        /// </summary>
        public override void RefreshEngine()
        {
            // Because EngineVm is cleared first, an engine type without a case leaves EngineVm
            // null while ImageCleanupSettingsVm keeps its previous value.
            EngineVm = null;
            switch (Settings.EngineType)
            {
                case IcrEngineTypes.Abbyy:
                    // The selector is built over the shared ImageCleanupAdvancedSettingsProfiles
                    // and this profile's current ImageCleanupAdvancedSettings; the cast throws
                    // unless SelectedProfile is a BaseRecognitionSettings.
                    ImageCleanupSettingsVm = new ProfileStringSelectViewModel(Properties.Resources.ImageCleanUpView_Title, ProfilesCollection.ImageCleanupAdvancedSettingsProfiles, ((BaseRecognitionSettings)SelectedProfile).ImageCleanupAdvancedSettings, typeof(ImageCleanupSettingsViewModels.ImageCleanupAdvancedSettingsViewModel), SelectedProfile, this);
                    // The 'as' cast passes null when EngineSettings is not an
                    // IcrEngineAbbyySettings.
                    EngineVm = new IcrEngineAbbyyViewModel(Settings.EngineSettings as IcrEngineAbbyySettings, this);
                    break;
            }
        }

        private IcrEngineBaseViewModel _engineVm;

        /// <summary>
        /// Gets or sets the Engine ViewModel
        /// </summary>
        public IcrEngineBaseViewModel EngineVm
        {
            get { return _engineVm; }
            // The equality check skips the notification when the same instance is assigned again.
            set { if (_engineVm != value) { _engineVm = value; OnPropertyChanged("EngineVm"); } }
        }

        protected override void ProcessTestFile()
        {
            return;
        }
    }
}
