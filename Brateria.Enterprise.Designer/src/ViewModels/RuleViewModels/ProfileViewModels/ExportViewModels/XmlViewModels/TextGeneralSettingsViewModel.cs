/*
 * Binds the text-file export options to the view: each property reads and writes the
 * ExportTypeSettingsText held by the base class and raises its own change notification. Settings
 * is an as-cast, so if the base holds settings of another type it is null and every property here
 * throws on access.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Activities.ExportGeneral.Structures;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.XmlViewModels
{
	public class TextGeneralSettingsViewModel : BaseGeneralSettingsViewModel
	{
		public TextGeneralSettingsViewModel(ExportTypeSettingsText settings, TreeViewItemViewModel parent) : base(settings, parent)
		{
		}


		public ExportTypeSettingsText Settings
		{
			get { return BaseSettings as ExportTypeSettingsText; }
			// Setting this replaces the shared settings object, and the base notifies only
			// BaseSettings, not the individual option properties such as Separator or
			// FileExtension.
			set { BaseSettings = value; }
		}


		public string Separator
		{
			get { return Settings.Separator; }
			set { Settings.Separator = value; OnPropertyChanged(nameof(Separator)); }
		}


		public string FileExtension
		{
			get { return Settings.FileExtension; }
			set { Settings.FileExtension = value; OnPropertyChanged(nameof(FileExtension)); }
		}


		public bool IsAddDoubleQuotes
		{
			get { return Settings.IsAddDoubleQuotes; }
			set { Settings.IsAddDoubleQuotes = value; OnPropertyChanged(nameof(IsAddDoubleQuotes)); }
		}


		public bool IsAppendToExistingFile
		{
			get { return Settings.IsAppendToExistingFile; }
			set { Settings.IsAppendToExistingFile = value; OnPropertyChanged(nameof(IsAppendToExistingFile)); }
		}


		public bool IsIncludeFieldNames
		{
			get { return Settings.IsIncludeFieldNames; }
			set { Settings.IsIncludeFieldNames = value; OnPropertyChanged(nameof(IsIncludeFieldNames)); }
		}


		public bool IsIncludeHeaderRow
		{
			get { return Settings.IsIncludeHeaderRow; }
			set { Settings.IsIncludeHeaderRow = value; OnPropertyChanged(nameof(IsIncludeHeaderRow)); }
		}


		public bool IsTableSeparation
		{
			get { return Settings.IsTableSeparation; }
			set { Settings.IsTableSeparation = value; OnPropertyChanged(nameof(IsTableSeparation)); }
		}
	}
}
