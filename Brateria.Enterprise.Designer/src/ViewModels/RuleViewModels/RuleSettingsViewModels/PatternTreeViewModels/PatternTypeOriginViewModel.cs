/*
 * Edits the origin type of an origin pattern type and supplies every OriginTypes value with its
 * description for the picker. Only an actual change is stored, announced and passed up to the
 * enclosing pattern tree node for redraw.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using System.Collections.Generic;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels
{
    public class PatternTypeOriginViewModel : PatternTypeSimpleViewModel
    {
        public PatternTypeOriginViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
        {
        }

        /// <summary>
        /// Cast of the base pattern; null when the wrapped pattern is of another type.
        /// </summary>
        public PatternTypeOrigin PatternType { get { return base.PatternType as PatternTypeOrigin; } }

        public OriginTypes OriginType
        {
            get { return PatternType.OriginType; }
            set
            {
                if (value != PatternType.OriginType)
                {
                    PatternType.OriginType = value;
                    OnPropertyChanged("OriginType");
                    RefreshParentView();
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> OriginTypesList { get { return EnumHelper.GetAllValuesAndDescriptions<OriginTypes>(); } }
    }
}
