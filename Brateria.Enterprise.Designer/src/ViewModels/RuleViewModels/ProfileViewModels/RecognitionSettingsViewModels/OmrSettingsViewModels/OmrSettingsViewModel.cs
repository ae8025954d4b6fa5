/*
 * Binds an OMR settings profile to the editor: the checkmark type (chosen from a list of enum
 * descriptions) and the minimum fill percentage. The profile is read by casting `SelectedProfile`
 * to `OmrSettings`. The test-file and engine-refresh hooks are overridden as no-ops.
 */
using System.Collections.Generic;

using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Recognition.Contracts.Configuration;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels;
using Brateria.Enterprise.Common.UI.Gui;


namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OmrSettingsViewModels
{

	public class OmrSettingsViewModel : RecognitionSettingsViewModel
	{
		#region Constructors

		public OmrSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
			: base(selectedProfile, parent)
		{
		}
		#endregion

		#region Properties
		public OmrSettings Settings
		{
			get
			{
				return (OmrSettings)this.SelectedProfile;
			}
			set
			{
				this.SelectedProfile = value;
				this.OnPropertyChanged("Settings");
			}
		}

		public RecognitionCheckmarkType CheckmarkType
		{
			get
			{
				return this.Settings.CheckmarkType;
			}
			set
			{
				this.Settings.CheckmarkType = value;
				this.OnPropertyChanged("CheckmarkType");
			}
		}

		public int MinFillPerc
		{
			get
			{
				return this.Settings.MinFillPerc;
			}
			set
			{
				// Stored as given, with no range check.
				this.Settings.MinFillPerc = value;
				this.OnPropertyChanged("MinFillPerc");
			}
		}

		public IEnumerable<KeyValuePair<string, string>> CheckmarkTypesList
		{
			get
			{
				return EnumHelper.GetAllValuesAndDescriptions<RecognitionCheckmarkType>();
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// OMR settings have no test-file processing here, so the override does nothing.
		/// </summary>
		protected override void ProcessTestFile()
		{
		}

		public override void RefreshEngine()
		{
		}

		#endregion
	}
}
