/*
 * Edits the two bounding dates of a period pattern type, storing each directly on the wrapped
 * PatternTypePeriod. Every assignment, even of an unchanged date, raises the property change and
 * makes the enclosing pattern tree node redraw.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using System;
using Brateria.Enterprise.Core.Settings.PatternTypes;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels
{
    public class PatternTypePeriodViewModel : PatternTypeSimpleViewModel
    {
        public PatternTypePeriodViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
        {
        }

        public PatternTypePeriod PatternType { get { return base.PatternType as PatternTypePeriod; } }
        /// <summary>
        /// The two dates are kept independently; neither setter compares one with the other.
        /// </summary>
        public DateTime DateBefore
        {
            get { return PatternType.DateBefore; }
            set
            {
                PatternType.DateBefore = value;
                OnPropertyChanged("DateBefore");
                RefreshParentView();
            }
        }
        public DateTime DateAfter
        {
            get { return PatternType.DateAfter; }
            set
            {
                PatternType.DateAfter = value;
                OnPropertyChanged("DateAfter");
                RefreshParentView();
            }
        }

    }
}
