/*
 * Base for the per-format export settings view models: it holds the format-specific settings
 * object that subclasses cast to their own type, and every instance is titled "Xml Settings"
 * whatever its format.
 */
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Common.UI.Gui;



namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.XmlViewModels
{
	public abstract class BaseGeneralSettingsViewModel : TreeViewItemViewModel
	{



		IExportSettingsGeneralType _settings;


		public BaseGeneralSettingsViewModel(IExportSettingsGeneralType settings, TreeViewItemViewModel parent) : base(parent, false, $"Xml Settings")
		{
			_settings = settings;
		}



		public IExportSettingsGeneralType BaseSettings
		{
			get
			{
				return _settings;
			}
			set
			{
				_settings = value;
				// Only BaseSettings is notified here; subclass properties that read through it
				// raise no change of their own.
				OnPropertyChanged(nameof(BaseSettings));
			}
		}


	}

}
