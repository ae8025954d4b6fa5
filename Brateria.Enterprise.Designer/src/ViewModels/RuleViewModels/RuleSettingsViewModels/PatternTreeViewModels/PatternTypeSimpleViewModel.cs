/*
 * Base for the pattern-type editors in the pattern tree. It holds the wrapped PatternTypeSimple
 * and lets subclasses ask the nearest pattern node above them to redraw.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels
{
    public class PatternTypeSimpleViewModel : TreeViewItemViewModel
    {
        public PatternTypeSimpleViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, false, "")
        {
            PatternType = patternType;
        }

        public PatternTypeSimple PatternType { get; set; }

        protected void RefreshParentView()
        {
            var parent = Parent;
            // Walks up past intermediate tree items. If no ancestor is a BasePatternTreeViewModel,
            // parent ends as null and the call below throws.
            while (parent != null && !(parent is BasePatternTreeViewModel))
            {
                parent = parent.Parent;
            }
            (parent as BasePatternTreeViewModel).RefreshView();
        }
    }
}
