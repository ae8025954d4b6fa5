/*
 * Narrows the PDF export type view model to the standard variant and exposes its settings with
 * their specific type.
 */
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels;

public class PdfExportTypeStandardViewModel : PdfExportTypeBaseViewModel
{
    public PdfExportTypeStandardViewModel(PdfExportTypeStandardSettings settings, TreeViewItemViewModel parent)
        : base(settings, parent) { }

    /// <summary>
    /// Null if the public BaseSettings is later set to another settings type.
    /// </summary>
    public PdfExportTypeStandardSettings Settings => BaseSettings as PdfExportTypeStandardSettings;
}
