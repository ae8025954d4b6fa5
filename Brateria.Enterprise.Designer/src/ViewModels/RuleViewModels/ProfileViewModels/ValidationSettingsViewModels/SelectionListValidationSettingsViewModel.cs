using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows;
using Microsoft.Win32;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels
{
  /// <summary>
  /// Editor for selection-list validation: picks the catalog file and checks the whole
  /// configuration on request.
  /// </summary>
  public sealed class SelectionListValidationSettingsViewModel : SettingsProfileViewModel
  {
    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectionListValidationSettingsViewModel"/> class.
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <param name="parent">The parent.</param>
    public SelectionListValidationSettingsViewModel(SettingsProfile profile, TreeViewItemViewModel parent)
      : base(profile, parent)
    {
    }
    #endregion

    #region Properties


    /// <summary>
    /// Gets the validation settings.
    /// </summary>
    /// <value>The settings.</value>
    public SelectionListValidationSettings Settings => (SelectionListValidationSettings)SelectedProfile;


    /// <summary>
    /// Gets the document profiles.
    /// </summary>
    /// <value>The document profiles.</value>
    public IEnumerable<ValidationSettings> DocumentProfiles => (ProfilesCollection.ValidationSettingsProfiles ?? new List<SettingsProfile>()).OfType<ValidationSettings>().Where(x => !x.IsDefault && x.ProfileType == ValidationProfileTypes.Single).OrderBy(x => x.Name);

    /// <summary>
    /// Gets the score scales.
    /// </summary>
    /// <value>The score scales.</value>
    public Array ScoreScales => Enum.GetValues(typeof(SelectionListScoreScale));

    /// <summary>
    /// Gets the validation message.
    /// </summary>
    /// <value>The message.</value>
    public string ValidationMessage { get; private set; }

    /// <summary>
    /// Gets the browse catalog command.
    /// </summary>
    /// <value>The browse catalog command.</value>
    public DelegateCommand BrowseCatalogCommand
    {
      get
      {
        // Each read of the property builds a new command, which keeps no state of its own.
        return new DelegateCommand(_ =>
        {
          // CheckFileExists stops the dialog from accepting a path that does not exist when it is
          // picked.
          var dialog = new OpenFileDialog { Filter = "Selection list catalog (*.json)|*.json", CheckFileExists = true };
          // ShowDialog returns a nullable bool. Cancel or close gives false, and CatalogPath stays
          // unchanged.
          if (dialog.ShowDialog() != true)
          {
            return;
          }
          Settings.CatalogPath = dialog.FileName;
          // CatalogPath belongs to the settings object, so the change notice is raised for
          // Settings as a whole.
          OnPropertyChanged(nameof(Settings));
        });
      }
    }

    /// <summary>
    /// Gets the validate configuration command.
    /// </summary>
    /// <value>The validate configuration command.</value>
    public DelegateCommand ValidateConfigurationCommand
    {
      get
      {
        return new DelegateCommand(_ =>
        {
          // An empty result list means the configuration has no errors.
          var result = Settings.Validate();
          // With no errors the fixed success text is shown. Otherwise each ErrString goes on its
          // own line, so two errors give two lines joined by Environment.NewLine.
          ValidationMessage = result.Count == 0 ? "Configuratie is geldig." : string.Join(Environment.NewLine, result.Select(x => x.ErrString));
          // ValidationMessage has a plain private setter with no notification, so the change is
          // raised here.
          OnPropertyChanged(nameof(ValidationMessage));
        });
      }
    }

    #endregion
  }
}
