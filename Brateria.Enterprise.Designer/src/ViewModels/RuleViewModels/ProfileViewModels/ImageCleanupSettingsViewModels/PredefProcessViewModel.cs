/*
 * Base view model for predefined image-cleanup processes, holding the process settings and a
 * header text.
 */
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Predefined;

using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels;

public class PredefProcessViewModel : ViewModelBase
{
    #region Constructors
    public PredefProcessViewModel(PredefinedProcess settings)
    {
        Settings = settings;
    }
    #endregion

    #region Properties
    public PredefinedProcess Settings { get; set; }
    /// <summary>
    /// Setting this raises no change notification, so subclasses set it in their constructor.
    /// </summary>
    public string Header { get; set; }
    #endregion
}//EoC
