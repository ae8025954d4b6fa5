/*
 * Binds an OCR zone settings profile to the editor; every property casts `SelectedProfile` to
 * `OcrZoneSettings`. The profile's supported languages become checkable items linked to its
 * `Languages` setting. The dictionary choice uses a cached list headed by a `"<None>"`
 * placeholder. Whether a dictionary is set decides which of the pattern or dictionary inputs is
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Recognition.Contracts.Configuration;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.DocumentViewerDialogViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common;


namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrZoneSettingsViewModels
{

	public class OcrZoneSettingsViewModel : RecognitionSettingsViewModel
	{
		#region Constructors

		public OcrZoneSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
			: base(selectedProfile, parent)
		{
		}
		#endregion

		#region Properties
		public OcrZoneSettings Settings
		{
			get
			{
				return (OcrZoneSettings)this.SelectedProfile;
			}
			set
			{
				this.SelectedProfile = value;
				this.OnPropertyChanged("Settings");
			}
		}

		public IEnumerable<KeyValuePair<string, string>> SupportedOcrLanguages
		{
			get
			{
				// Pairs each supported language's enum name with its description.
				// `SetSelectedLanguages` parses the name back into the enum.
				return
					this.Settings.SupportedLanguages.Select(
						e => new KeyValuePair<string, string>(e.ToString(), EnumHelper.Description(e)));
			}
		}

		public List<CheckedListItem<OcrLanguages>> OcrSelectedLanguages
		{
			get
			{
				// Builds a new list on every read, so bindings get fresh items each time.
				return this.SetSelectedLanguages();
			}
		}

		public RecognitionFieldMarkingType FieldMarkingType
		{
			get
			{
				return this.Settings.FieldMarkingType;
			}
			set
			{
				this.Settings.FieldMarkingType = value;
				this.OnPropertyChanged("FieldMarkingType");
			}
		}

		public string CharSet
		{
			get
			{
				return this.Settings.CharSet;
			}
			set
			{
				this.Settings.CharSet = value;
				this.OnPropertyChanged("CharSet");
			}
		}

		public string Pattern
		{
			get
			{
				return this.Settings.Pattern;
			}
			set
			{
				this.Settings.Pattern = value;
				this.OnPropertyChanged("Pattern");
			}
		}

		public bool AllowWordsFromDictionaryOnly
		{
			get
			{
				return this.Settings.AllowWordsFromDictionaryOnly;
			}
			set
			{
				this.Settings.AllowWordsFromDictionaryOnly = value;
				this.OnPropertyChanged("AllowWordsFromDictionaryOnly");
			}
		}

		public BaseDataset SelectedDictionary
		{
			get
			{
				if (this.Settings.Dictionary == null)
				{
					return this.DictionariesList.First();
				}

				return this.Settings.Dictionary;
			}
			set
			{
				// The same reference is ignored. The placeholder maps to null, and any other
				// dataset is stored as given, without a cast.
				if (this.Settings.Dictionary == value)
				{
					return;
				}

				if (value.Name.Equals("<None>"))
				{
					this.Settings.Dictionary = null;
				}
				else
				{
					this.Settings.Dictionary = value;
				}

				this.OnPropertyChanged("SelectedDictionary");
				// Both visibility properties depend on `Dictionary`, so they must be refreshed
				// whenever it changes.
				this.OnPropertyChanged("PatternVisibility");
				this.OnPropertyChanged("DictionaryVisibility");
			}
		}

		private List<BaseDataset> _dictionariesList;

		public Visibility PatternVisibility
		{
			get
			{
				// The pattern input shows only when there is no dictionary; the dictionary input
				// does the reverse. `Hidden` keeps the control's layout space, unlike `Collapsed`.
				if (this.Settings.Dictionary == null)
				{
					return Visibility.Visible;
				}

				return Visibility.Hidden;
			}
		}

		public Visibility DictionaryVisibility
		{
			get
			{
				if (this.Settings.Dictionary == null)
				{
					return Visibility.Hidden;
				}

				return Visibility.Visible;
			}
		}

		public IEnumerable<KeyValuePair<string, string>> FieldMarkingTypesList
		{
			get
			{
				return EnumHelper.GetAllValuesAndDescriptions<RecognitionFieldMarkingType>();
			}
		}

		public List<BaseDataset> DictionariesList
		{
			get
			{
				if (this._dictionariesList != null)
				{
					return this._dictionariesList;
				}

				// Built once and cached, so later additions to `DatabasesCollection` do not
				// appear. Index 0 is the `"<None>"` entry that `SelectedDictionary` returns when
				// no dictionary is set.
				this._dictionariesList = DatabasesCollection.Dictionaries.ToList();
				this._dictionariesList.Insert(0, new Dictionary() { Name = "<None>" });
				return this._dictionariesList;
			}
		}

		#endregion

		#region methods

		/// <summary>
		/// Zone settings have no engine to refresh, so this override does nothing.
		/// </summary>
		public override void RefreshEngine()
		{
		}

		private List<CheckedListItem<OcrLanguages>> SetSelectedLanguages()
		{
			List<CheckedListItem<OcrLanguages>> ocrSelectedLanguages = new List<CheckedListItem<OcrLanguages>>();
			foreach (var value in this.SupportedOcrLanguages)
			{
				OcrLanguages item;
				// The key came from the enum's own `ToString` above, so it parses back to the same
				// value. The `TryParse` result is not checked.
				Enum.TryParse(value.Key, out item);

				// Each item receives the profile's `Languages` collection, the language value and
				// its description.
				CheckedListItem<OcrLanguages> checkedItem = new CheckedListItem<OcrLanguages>(this.Settings.Languages, item, value.Value);
				ocrSelectedLanguages.Add(checkedItem);
			}

			return ocrSelectedLanguages;
		}

		#endregion
	}
}
