/*
 * Provides the shared base for barcode engine view models, wrapping one BarcodeEngineSettings
 * object. It turns the engine's supported barcode types into name and description pairs and then
 * into checkable list items tied to Settings.Types. It also exposes MaxProcessors. Derived classes
 * only need to report their EngineType.
 */
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;

using System;
using System.Collections.Generic;
using System.Linq;


namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels
{
    public abstract class BarcodeEngineBaseViewModel : TreeViewItemViewModel
    {
        #region Constructor
        public BarcodeEngineBaseViewModel(BarcodeEngineSettings selectedEngine, TreeViewItemViewModel parent) :
            base(parent, false)
        {
            _selectedEngine = selectedEngine;
        }

        #endregion Constructor

        #region Public properties

        public abstract BarcodeEngineTypes EngineType { get; }

        /// <summary>
        /// Pairs each supported enum value's name with its description; SetSelectedTypes parses the
        /// name back into the enum.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> SupportedBarcodeTypes
        {
            get
            {
                return Settings.SupportedTypes.Select(
                    e => new KeyValuePair<string, string>(e.ToString(),
                        EnumHelper.Description(e)));
            }
        }

        /// <summary>
        /// This property and BarcodeSelectedTypes both build a new list on every read, so items are
        /// never shared between reads or between the two properties.
        /// </summary>
        public List<CheckedListItem<BarCodeReadType>> SelectedBarcodeTypes
        {
            get { return SetSelectedTypes(); }
        }

        public List<CheckedListItem<BarCodeReadType>> BarcodeSelectedTypes
        {
            get { return SetSelectedTypes(); }
        }

        public BarcodeEngineSettings Settings
        {
            get { return _selectedEngine; }
            // Replacing the settings object does not raise notifications for the properties
            // derived from it, such as MaxProcessors.
            set
            {
                _selectedEngine = value;
                this.OnPropertyChanged(nameof(Settings));
            }
        }

        public int MaxProcessors
        {
            get { return Settings.MaxProcessors; }
            set
            {
                // Raises the change notification only when the value actually changes.
                if (Settings.MaxProcessors != value)
                {
                    Settings.MaxProcessors = value;
                    this.OnPropertyChanged(nameof(MaxProcessors));
                }
            }
        }

        #endregion Public properties

        #region Private fields

        private BarcodeEngineSettings _selectedEngine;

        #endregion Private fields

        #region Private methods

        /// <summary>
        /// Each item receives Settings.Types together with its own type and description. With, say,
        /// two supported types the result has two items in SupportedTypes order.
        /// </summary>
        private List<CheckedListItem<BarCodeReadType>> SetSelectedTypes()
        {
            List<CheckedListItem<BarCodeReadType>> retValue = new List<CheckedListItem<BarCodeReadType>>();

            foreach (KeyValuePair<string, string> pair in SupportedBarcodeTypes)
            {
                // The return value is ignored; a name that fails to parse leaves type at
                // default(BarCodeReadType).
                Enum.TryParse(pair.Key, out BarCodeReadType type);
                var item = new CheckedListItem<BarCodeReadType>(Settings.Types, type, pair.Value);
                retValue.Add(item);
            }
            return retValue;
        }
        #endregion Private methods
    }
}
