/*
 * Exposes the settings of an attachment count pattern type to the designer: each property reads
 * and writes the PatternTypeAttCount held by the base view model and raises its own change
 * notification.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings.PatternTypes;
using PatternTypeAttCount = Brateria.Enterprise.Core.Settings.PatternTypes.PatternTypeAttCount;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;

public class PatternTypeAttCountViewModel : PatternTypeSimpleViewModel
{
    public PatternTypeAttCountViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
    {
    }

    #region PUBLIC PROPERTIES

    /// <summary>
    /// The properties below require the base pattern type to be a PatternTypeAttCount; otherwise
    /// this cast yields null.
    /// </summary>
    public new PatternTypeAttCount PatternType => base.PatternType as PatternTypeAttCount;

    public MailAttachmentTypes AttachmentType
    {
        get => PatternType.AttachmentType;
        set
        {
            PatternType.AttachmentType = value;
            OnPropertyChanged("AttachmentType");
        }
    }

    public PatternTypeAttCount.AttCountTypes AttCountType
    {
        get => PatternType.AttCountType;
        set
        {
            PatternType.AttCountType = value;
            OnPropertyChanged("AttCountType");
        }
    }

    /// <summary>
    /// CompareLogic and Count also refresh the parent view, while AttachmentType and AttCountType
    /// only raise their own notification.
    /// </summary>
    public CompareLogic CompareLogic
    {
        get => PatternType.CompareLogic;
        set
        {
            PatternType.CompareLogic = value;
            OnPropertyChanged("CompareLogic");

            RefreshParentView();
        }
    }

    public int Count
    {
        get => PatternType.Count;
        set
        {
            PatternType.Count = value;
            OnPropertyChanged("Count");

            RefreshParentView();
        }
    }

    /// <summary>
    /// Option lists for the attachment type and compare logic choices, built afresh from the enum
    /// values and descriptions on each read.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> AttachmentTypesList => EnumHelper.GetAllValuesAndDescriptions<MailAttachmentTypes>();

    public IEnumerable<KeyValuePair<string, string>> CompareLogicList => EnumHelper.GetAllValuesAndDescriptions<CompareLogic>();

    #endregion
}
