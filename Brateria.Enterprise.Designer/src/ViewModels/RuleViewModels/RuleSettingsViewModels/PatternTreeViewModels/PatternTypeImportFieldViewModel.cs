/*
 * Edits the field name of an import-field pattern type; each change is announced and the enclosing
 * pattern tree node is told to redraw.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Core.Settings.PatternTypes;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels
{
    public class PatternTypeImportFieldViewModel : PatternTypeSimpleViewModel
    {
        public PatternTypeImportFieldViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
        {
        }

        /// <summary>
        /// Hides the base property with a cast; it is null if the wrapped pattern is not a
        /// PatternTypeImportField.
        /// </summary>
        public PatternTypeImportField PatternType { get { return base.PatternType as PatternTypeImportField; } }
        public string FieldName
        {
            get { return PatternType.FieldName; }
            set
            {
                PatternType.FieldName = value;
                OnPropertyChanged("FieldName");
                RefreshParentView();
            }
        }
    }
}
