/*
 * Presents the ABBYY barcode engine's settings for editing and writes each change straight back to
 * the settings objects it wraps. AbbyyProfile and the barcode locator live on this engine's
 * BarcodeEngineAbbyySettings. WriteDeskewedCoordinates, CreatePreviewImage and ExportQuality are
 * stored on the parent RecognitionSettingsViewModel's BaseSettings, so they are shared with the
 * parent rather than held per engine. The constructor builds a picker for the parent
 * BarcodeSettings' IncludedOcrSettings. The locator list is built once and cached, with a "<None>"
 * placeholder in front that stands for a null locator.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Brateria.Enterprise.Core.Settings;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels
{
    
    public class BarcodeEngineAbbyyViewModel : BarcodeEngineBaseViewModel
    {
        public BarcodeEngineAbbyyViewModel(BarcodeEngineAbbyySettings selectedEngine, TreeViewItemViewModel parent) :
            base(selectedEngine, parent)
        {
            // The parent must be a BarcodeSettingsViewModel whose SelectedProfile is
            // BarcodeSettings; otherwise the `as` casts yield null and the dereference throws
            // NullReferenceException. The same BarcodeSettings object is passed both as the source
            // of IncludedOcrSettings and as the profile the picker works against.
            IncludedOcrSettingsVm = new ProfileStringSelectViewModel("Included Ocr Settings", ProfilesCollection.OcrSettingsProfiles,
                ((parent as BarcodeSettingsViewModel).SelectedProfile as BarcodeSettings).IncludedOcrSettings, typeof(OcrSettingsViewModel), (parent as BarcodeSettingsViewModel).SelectedProfile as BarcodeSettings, this);
        }

        public ProfileStringSelectViewModel IncludedOcrSettingsVm { get; set; }

        #region Public properties

        public override BarcodeEngineTypes EngineType
        {
            get
            {
                return BarcodeEngineTypes.AbbyyReader;
            }
        }

        /// <summary>
        /// Unlike MaxProcessors in the base class, this setter raises the change notification even
        /// when the value is unchanged.
        /// </summary>
        public AbbyyProfiles AbbyyProfile
        {
            get { return ((BarcodeEngineAbbyySettings)Settings).AbbyyProfile; }
            set
            {
                ((BarcodeEngineAbbyySettings)Settings).AbbyyProfile = value;
                OnPropertyChanged(nameof(AbbyyProfile));
            }
        }

        /// <summary>
        /// Reads and writes the parent's BaseSettings through a direct cast, so a parent that is
        /// not a RecognitionSettingsViewModel throws InvalidCastException; the two properties below
        /// follow the same pattern.
        /// </summary>
        public bool WriteDeskewedCoordinates
        {
            get { return ((RecognitionSettingsViewModel)Parent).BaseSettings.WriteDeskewedCoordinates; }
            set
            {
                ((RecognitionSettingsViewModel)Parent).BaseSettings.WriteDeskewedCoordinates = value;
                this.OnPropertyChanged(nameof(WriteDeskewedCoordinates));
            }
        }

        public bool CreatePreviewImage
        {
            get { return ((RecognitionSettingsViewModel)Parent).BaseSettings.CreatePreviewImage; }
            set
            {
                ((RecognitionSettingsViewModel)Parent).BaseSettings.CreatePreviewImage = value;
                this.OnPropertyChanged(nameof(CreatePreviewImage));
            }
        }

        public ValidationExportQualities ExportQuality
        {
            get { return ((RecognitionSettingsViewModel)Parent).BaseSettings.ValidationExportQuality; }
            set
            {
                ((RecognitionSettingsViewModel)Parent).BaseSettings.ValidationExportQuality = value;
                this.OnPropertyChanged(nameof(ExportQuality));
            }
        }

        public IEnumerable<KeyValuePair<string, string>> ExportQualityList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<ValidationExportQualities>(); }
        }


        /// <summary>
        /// A stored null locator reads back as the "&lt;None&gt;" placeholder at index 0 of
        /// LocatorsWithDefaultList, so the UI always has an item selected.
        /// </summary>
        public ILocator SelectedBarcodeLocator
        {
            get
            {
                if (((BarcodeEngineAbbyySettings)Settings).BarcodeLocator == null)
                {
                    return LocatorsWithDefaultList.First();
                }
                return ((BarcodeEngineAbbyySettings)Settings).BarcodeLocator;
            }
            set
            {
                // Reference comparison: choosing "<None>" while null is stored still passes this
                // test, because the placeholder is not null, and rewrites null.
                if (((BarcodeEngineAbbyySettings)Settings).BarcodeLocator != value)
                {
                    // The placeholder is recognised by its Name alone, so any locator named
                    // "<None>" is also stored as null; value must not be null, since its Name is
                    // read.
                    if (((ISettingsObject)value).Name.Equals("<None>"))
                    {
                        ((BarcodeEngineAbbyySettings)Settings).BarcodeLocator = null;
                    }
                    else
                    {
                        ((BarcodeEngineAbbyySettings)Settings).BarcodeLocator = value;
                    }
                    this.OnPropertyChanged(nameof(SelectedBarcodeLocator));
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> AbbyyProfilesList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<AbbyyProfiles>(); }
        }

        /// <summary>
        /// Built on first read, then cached in the field below, so later changes to
        /// LocatorsCollection.BarcodeLocators are not reflected here. For example, locators named
        /// "B" and "A" give ["&lt;None&gt;", "A", "B"].
        /// </summary>
        public List<BaseLocator> LocatorsWithDefaultList
        {
            get
            {
                if (_locatorsWithDefaultList == null)
                {

                    _locatorsWithDefaultList = LocatorsCollection.BarcodeLocators.OrderBy(p => p.Name).ToList();
                    // Inserted after sorting so the placeholder stays first whatever its name
                    // sorts as; SelectedBarcodeLocator relies on it being First().
                    _locatorsWithDefaultList.Insert(0, new BarcodeLocator { Name = "<None>" });
                }
                return _locatorsWithDefaultList;
            }
        }

        #endregion Public properties

        #region Private fields

        private List<BaseLocator> _locatorsWithDefaultList;

        #endregion Private fields
    }
}
