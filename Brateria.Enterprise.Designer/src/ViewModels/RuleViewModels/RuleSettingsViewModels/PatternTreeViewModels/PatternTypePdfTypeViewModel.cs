/*
 * Edits a PDF-type pattern: the PDF type, a compare logic and a count, plus the list of all
 * CompareLogic values with descriptions. Setters store without checking for a change, so every
 * assignment raises its notification. Compare logic and count also make the enclosing pattern tree
 * node redraw.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Core.Settings.PatternTypes;
using System.Collections.Generic;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels
{
    public class PatternTypePdfTypeViewModel : PatternTypeSimpleViewModel
    {
        public PatternTypePdfTypeViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
        {
        }

        /// <summary>
        /// Null when the wrapped pattern is not a PatternTypePdfType.
        /// </summary>
        public PatternTypePdfType PatternType { get { return base.PatternType as PatternTypePdfType; } }
        public PatternTypePdfTypes PdfType
        {
            get { return PatternType.PdfType; }
            set
            {
                // Unlike the other two setters, this one only announces its own property and does
                // not redraw the parent node.
                PatternType.PdfType = value;
                OnPropertyChanged("PdfType");
            }
        }
        public CompareLogic CompareLogic
        {
            get { return PatternType.CompareLogic; }
            set
            {
                PatternType.CompareLogic = value;
                OnPropertyChanged("CompareLogic");
                RefreshParentView();
            }
        }
        public int Count
        {
            get { return PatternType.Count; }
            set
            {
                PatternType.Count = value;
                OnPropertyChanged("Count");
                RefreshParentView();
            }
        }
        public IEnumerable<KeyValuePair<string, string>> CompareLogicList { get { return EnumHelper.GetAllValuesAndDescriptions<CompareLogic>(); } }
    }
}
