/*
 * Binds the settings of one ABBYY OCR engine to a settings screen. Most properties read and write
 * the cast `EngineSettings` object, then raise a change notification under the property's own
 * name. The four output options (deskewed coordinates, preview image, markdown file and export
 * quality) are stored on the parent's `BaseSettings` instead, so the parent must cast to
 * `RecognitionSettingsViewModel`; the constructor also casts it to `OcrSettingsViewModel`.
 * Dictionary selection relies on a cached list that starts with a `"<None>"` placeholder standing
 * for "no dictionary". The browse command picks a `.ptn` patterns file and writes it back through
 * `OcrPatternsFile`, so that setter's checks apply.
 */
using System.Collections.Generic;
using System.Linq;

using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
using System.IO;


namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels
{

	public class OcrEngineAbbyyViewModel : OcrEngineBaseViewModel
	{
		#region Constructors

		public OcrEngineAbbyyViewModel(OcrEngineAbbyySettings selectedEngine, TreeViewItemViewModel parent)
			: base(selectedEngine, parent)
		{
			// If `parent` is not an `OcrSettingsViewModel`, or its profile is not `OcrSettings`,
			// the `as` casts yield null and this line throws. The selector shows the barcode
			// settings profiles and starts from the OCR profile's current
			// `IncludedBarcodeSettings`.
			IncludedBarcodeSettingsVm = new ProfileStringSelectViewModel("Included Barcode Settings", ProfilesCollection.BarcodeSettingsProfiles, (((parent as OcrSettingsViewModel).SelectedProfile as OcrSettings).IncludedBarcodeSettings), typeof(BarcodeSettingsViewModel), (parent as OcrSettingsViewModel).SelectedProfile as OcrSettings, this);
		}
		#endregion

		#region Properties

		public ProfileStringSelectViewModel IncludedBarcodeSettingsVm { get; set; }
		public override OcrEngineTypes OcrEngineType
		{
			get
			{
				return OcrEngineTypes.Abbyy;
			}
		}

		public OcrEngineAbbyySettings EngineSettings
		{
			get
			{
				// This is a direct cast, so it throws `InvalidCastException` if the base
				// `Settings` holds any other engine type.
				return (OcrEngineAbbyySettings)this.Settings;
			}
			set
			{
				this.Settings = value;
				this.OnPropertyChanged("EngineSettings");
			}
		}

		public AbbyyProfiles AbbyyProfile
		{
			get
			{
				return this.EngineSettings.AbbyyProfile;
			}
			set
			{
				this.EngineSettings.AbbyyProfile = value;
				this.OnPropertyChanged("AbbyyProfile");
			}
		}

		public string WordSepExcludedChars
		{
			get
			{
				// The property is reached through the base `OcrEngineSettings` type. The setter
				// trims the value, and a null value stays null because of `?.`.
				return ((OcrEngineSettings)this.EngineSettings).WordSepExcludedChars;
			}
			set
			{
				((OcrEngineSettings)this.EngineSettings).WordSepExcludedChars = value?.Trim();
				this.OnPropertyChanged("WordSepExcludedChars");
			}
		}

		public IEnumerable<KeyValuePair<string, string>> EngineTypesList
		{
			get
			{
				// Lists the `BarcodeEngineTypes` values, each paired with its description.
				return EnumHelper.GetAllValuesAndDescriptions<BarcodeEngineTypes>();
			}
		}

		public bool AllowWordsFromDictionaryOnly
		{
			get
			{
				return this.EngineSettings.AllowWordsFromDictionaryOnly;
			}
			set
			{
				this.EngineSettings.AllowWordsFromDictionaryOnly = value;
				this.OnPropertyChanged("AllowWordsFromDictionaryOnly");
			}
		}

		public string OcrPatternsFile
		{
			get
			{
				return this.EngineSettings.OcrPatternsFile;
			}
			set
			{
				// Clearing always goes through: any blank value is assigned and notified, even if
				// the stored path is already empty. A non-blank value is assigned only if it
				// differs from the current path. For example, setting "a.ptn" when "a.ptn" is
				// stored does nothing.
				if (string.IsNullOrWhiteSpace(value) || !this.EngineSettings.OcrPatternsFile.Equals(value))
				{
					this.EngineSettings.OcrPatternsFile = value;
					this.OnPropertyChanged("OcrPatternsFile");
				}
			}
		}

		public bool UseOcrPatternsFileOnly
		{
			get
			{
				return this.EngineSettings.UseOcrPatternsFileOnly;
			}
			set
			{
				this.EngineSettings.UseOcrPatternsFileOnly = value;
				this.OnPropertyChanged("UseOcrPatternsFileOnly");
			}
		}

		public bool StoreCharInfo
		{
			get
			{
				return this.EngineSettings.StoreCharInfo;
			}
			set
			{
				this.EngineSettings.StoreCharInfo = value;
				this.OnPropertyChanged("StoreCharInfo");
			}
		}

		public bool OptimizeAmounts
		{
			get
			{
				return this.EngineSettings.OptimizeAmounts;
			}
			set
			{
				this.EngineSettings.OptimizeAmounts = value;
				this.OnPropertyChanged("OptimizeAmounts");
			}
		}

		public bool IgnoreSeparators
		{
			get
			{
				return this.EngineSettings.IgnoreSeparators;
			}
			set
			{
				this.EngineSettings.IgnoreSeparators = value;
				this.OnPropertyChanged("IgnoreSeparators");
			}
		}

		public PreferExistingTextLogic PreferExistingText
		{
			get
			{
				return this.EngineSettings.PreferExistingText;
			}
			set
			{
				this.EngineSettings.PreferExistingText = value;
				this.OnPropertyChanged("PreferExistingText");
			}
		}

		public IEnumerable<KeyValuePair<string, string>> PreferExistingTextLogicList
		{
			get
			{
				return EnumHelper.GetAllValuesAndDescriptions<PreferExistingTextLogic>();
			}
		}

		public bool RecognizeGeneratedFiles
		{
			get
			{
				return this.EngineSettings.RecognizeGeneratedFiles;
			}
			set
			{
				this.EngineSettings.RecognizeGeneratedFiles = value;
				this.OnPropertyChanged("RecognizeGeneratedFiles");
			}
		}

		public BaseDataset SelectedDictionary
		{
			get
			{
				// No dictionary is shown as the `"<None>"` placeholder, which is always at index 0
				// of `DictionariesList`.
				if (this.EngineSettings.Dictionary == null)
				{
					return this.DictionariesList.First();
				}

				return this.EngineSettings.Dictionary;
			}
			set
			{
				if (this.EngineSettings.Dictionary == value)
				{
					return;
				}

				// Picking the placeholder clears the dictionary. Any other item is stored via `as
				// Dictionary`, so a `BaseDataset` that is not a `Dictionary` is stored as null.
				if (value.Name.Equals("<None>"))
				{
					this.EngineSettings.Dictionary = null;
				}
				else
				{
					this.EngineSettings.Dictionary = value as Dictionary;
				}

				this.OnPropertyChanged("SelectedDictionary");
			}
		}

		private List<BaseDataset> _dictionariesList;

		public List<BaseDataset> DictionariesList
		{
			get
			{
				if (this._dictionariesList != null)
				{
					return this._dictionariesList;
				}

				// The list is built on first access and then reused, so dictionaries added to
				// `DatabasesCollection` later do not appear. For example, dictionaries [A, B]
				// become [`<None>`, A, B].
				this._dictionariesList = DatabasesCollection.Dictionaries.ToList();
				this._dictionariesList.Insert(0, new Dictionary() { Name = "<None>" });
				return this._dictionariesList;
			}
		}

		public bool WriteDeskewedCoordinates
		{
			get
			{
				// If `Parent` is not a `RecognitionSettingsViewModel`, `as` yields null and
				// reading or writing this option throws `NullReferenceException`.
				return (this.Parent as RecognitionSettingsViewModel).BaseSettings.WriteDeskewedCoordinates;
			}
			set
			{
				(this.Parent as RecognitionSettingsViewModel).BaseSettings.WriteDeskewedCoordinates = value;
				this.OnPropertyChanged("WriteDeskewedCoordinates");
			}
		}

		public bool CreatePreviewImage
		{
			get
			{
				return (this.Parent as RecognitionSettingsViewModel).BaseSettings.CreatePreviewImage;
			}
			set
			{
				(this.Parent as RecognitionSettingsViewModel).BaseSettings.CreatePreviewImage = value;
				this.OnPropertyChanged("CreatePreviewImage");
			}
		}

		public bool IsGenerateMarkdownFile
		{
			get
			{
				return (this.Parent as RecognitionSettingsViewModel).BaseSettings.IsGenerateMarkdownFile;
			}
			set
			{
				(this.Parent as RecognitionSettingsViewModel).BaseSettings.IsGenerateMarkdownFile = value;
				this.OnPropertyChanged("IsGenerateMarkdownFile");
			}
		}

		public ValidationExportQualities ExportQuality
		{
			get
			{
				return (this.Parent as RecognitionSettingsViewModel).BaseSettings.ValidationExportQuality;
			}
			set
			{
				(this.Parent as RecognitionSettingsViewModel).BaseSettings.ValidationExportQuality = value;
				this.OnPropertyChanged("ExportQuality");
			}
		}

		public IEnumerable<KeyValuePair<string, string>> ExportQualityList
		{
			get
			{
				return EnumHelper.GetAllValuesAndDescriptions<ValidationExportQualities>();
			}
		}

		private DelegateCommand _browseOcrPatternsFileCommand;

		public DelegateCommand BrowseOcrPatternsFileCommand
		{
			// The command is created on first access and can always execute.
			get { return this._browseOcrPatternsFileCommand ?? (this._browseOcrPatternsFileCommand = new DelegateCommand(p => { this.BrowseOcrPatternsFile(); }, p => true)); }
		}

		public IEnumerable<KeyValuePair<string, string>> AbbyyProfilesList
		{
			get
			{
				return EnumHelper.GetAllValuesAndDescriptions<AbbyyProfiles>();
			}
		}

		#endregion

		#region Actions

		/// <summary>
		/// Opens a file dialog filtered to `.ptn` files and stores the chosen path. The dialog
		/// starts in the current file's folder only when the path is non-blank and that folder
		/// exists. A bare file name gives an empty folder name, which fails `Directory.Exists`.
		/// </summary>
		private void BrowseOcrPatternsFile()
		{
			BrowseHandler browseDialog = new BrowseHandler();

			if (!string.IsNullOrWhiteSpace(this.OcrPatternsFile)
				&& Directory.Exists(Path.GetDirectoryName(this.OcrPatternsFile)))
			{
				browseDialog.InitialDirectory = Path.GetDirectoryName(this.OcrPatternsFile);
			}

			browseDialog.DefaultExtension = ".ptn";
			browseDialog.DefaultFilter = "Ocr Patterns File (.ptn)|*.ptn";

			if (!string.IsNullOrWhiteSpace(this.OcrPatternsFile)
				&& Directory.Exists(Path.GetDirectoryName(this.OcrPatternsFile)))
			{
				browseDialog.InitialDirectory = Path.GetDirectoryName(this.OcrPatternsFile);
			}

			if (browseDialog.OpenFileDialog())
			{
				// Assigning through the property, not the settings object, applies the setter's
				// change check and raises the notification.
				this.OcrPatternsFile = browseDialog.SelectedLocation;
			}
		}

		#endregion
	}
}
