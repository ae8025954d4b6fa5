/*
 * Binds the PDF tagging type of a PdfTaggingSettings profile to the view and supplies the choices
 * for it.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.PdfTagging.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.PdfTaggingViewModels;

public sealed class PdfTaggingViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
    : SettingsProfileViewModel(selectedProfile, parent)
{
    #region Public properties

    /// <summary>
    /// Typed view of SelectedProfile that hides the base Settings; the cast throws if the profile
    /// is another settings type.
    /// </summary>
    public new PdfTaggingSettings Settings
    {
        get { return (PdfTaggingSettings) SelectedProfile; }
        set {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
    }
    
    public PdfTaggingTypes PdfTaggingType
    {
        get => Settings.PdfTaggingType;
        set
        {
            // Writes and notifies only on a real change, so setting the current value again raises
            // nothing.
            if (Settings.PdfTaggingType != value)
            {
                Settings.PdfTaggingType = value;
                OnPropertyChanged("PdfTaggingType");
            }
        }
    }

    #endregion

    #region List properties

    /// <summary>
    /// Static because it depends only on the enum; it yields key and description pairs for every
    /// value.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> PdfTaggingTypesList =>
        EnumHelper.GetAllValuesAndDescriptions<PdfTaggingTypes>();
    
    #endregion
}
