/*
 * Exposes the Pattern text of a file name pattern type to the designer, writing it to the
 * underlying PatternTypeFileName and refreshing the parent view on each change.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;

public class PatternTypeFileNameViewModel : PatternTypeSimpleViewModel
{

    public PatternTypeFileNameViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
    {
    }

    #region PUBLIC PROPERTIES

    public new PatternTypeFileName PatternType => base.PatternType as PatternTypeFileName;

    /// <summary>
    /// Every set, even to the same text, raises the notification and refreshes the parent view.
    /// </summary>
    public string Pattern
    {
        get => PatternType.Pattern;
        set
        {
            PatternType.Pattern = value;
            OnPropertyChanged("Pattern");
            RefreshParentView();
        }
    }

    #endregion
}
