using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeZoneSettingsViewModels
{
    /// <summary>
    /// View model for barcode zone settings. It has no engine view model and no image cleanup.
    /// </summary>
    public class BarcodeZoneSettingsViewModel : RecognitionSettingsViewModel
    {
        public BarcodeZoneSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent) { }

        /// <summary>
        /// Gets or sets the Selected Profile
        /// </summary>
        public BarcodeZoneSettings Settings
        {
            get { return (BarcodeZoneSettings)SelectedProfile; }
            set { SelectedProfile = value; OnPropertyChanged("Settings"); }
        }

        /// <summary>
        /// The list of types supported by this Barcode Zone Settings
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> SupportedBarcodeTypes
        {
            // The key is the enum name and the value is its description. SetSelectedTypes parses
            // the key back.
            get { return Settings.SupportedTypes.Select(e => { var value = e; return new KeyValuePair<string, string>(value.ToString(), e.Description()); }); }
        }

        /// <summary>
        /// Gets the list of types supported by this Barcode Zone Settings
        /// </summary>
        public List<CheckedListItem<BarCodeReadType>> SelectedBarcodeTypes
        {
            // Builds a new list on each read. Two bindings, here and through BarcodeSelectedTypes,
            // get separate item instances over the same Settings.Types.
            get { return SetSelectedTypes(); }
        }

        /// <summary>
        /// Gets the Barcode Selected Types
        /// </summary>
        public List<CheckedListItem<BarCodeReadType>> BarcodeSelectedTypes
        {
           
            get { return SetSelectedTypes(); }
        }

        /// <summary>
        /// Refreshes the Image Cleanup and other engines if available
        /// </summary>
        public override void RefreshEngine()
        {
            // Barcode zones have no engine or image cleanup view model to rebuild.
            return;
        }

        private List<CheckedListItem<BarCodeReadType>> SetSelectedTypes()
        {
            var tmp = new List<CheckedListItem<BarCodeReadType>>();
            foreach (var item in SupportedBarcodeTypes)
            {
                // Keys come from the enum's own ToString, so they parse back to the same value.
                Enum.TryParse(item.Key, out BarCodeReadType value);
                CheckedListItem<BarCodeReadType> temp = new CheckedListItem<BarCodeReadType>(Settings.Types, value, item.Value);
                tmp.Add(temp);
            }
            return tmp;
        }
    }
}
