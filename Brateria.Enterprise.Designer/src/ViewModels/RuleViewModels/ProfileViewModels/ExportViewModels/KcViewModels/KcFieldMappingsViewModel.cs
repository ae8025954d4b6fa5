/*
 * Hands the content type and tree parent to the base class, keeps a caller-given header text, and
 * exposes the base content type as a CeContentType.
 */
using Brateria.Enterprise.Activities.ExportKc.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.KcViewModels;

public class KcFieldMappingsViewModel : BaseFieldMappingsViewModel
{
    #region Constructor
    public KcFieldMappingsViewModel(CeContentType contentType, TreeViewItemViewModel parent, string fieldsColumnHeader) : base(contentType, parent)
    {
        FieldsColumnHeader = fieldsColumnHeader;
    }
    #endregion
    #region Properties
    public CeContentType ContentType
    {
        // The as-cast returns null instead of throwing when the stored base value is not a
        // CeContentType.
        get => BaseContentType as CeContentType;
        set => BaseContentType = value;
    }
    #endregion
}
