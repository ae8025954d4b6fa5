/*
 * Specializes the shared field mappings view model for Stuf content types. It reads the base
 * content type as the Stuf CEContentType and presents that type's field links as a lazily built
 * observable collection of FieldLinkViewModel wrappers.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.StufViewModels
{
    public class StufFieldMappingsViewModel : BaseFieldMappingsViewModel
    {
        public StufFieldMappingsViewModel(ICEContentType contentType, TreeViewItemViewModel parent) : base(contentType, parent)
        { }

        public Brateria.Enterprise.Activities.Stuf.Settings.CEContentType ContentType
        {
            // Uses as, so this is null when the base content type is of another kind, and
            // FieldLinks then stays empty.
            get => BaseContentType as Brateria.Enterprise.Activities.Stuf.Settings.CEContentType;
            set => BaseContentType = value;
        }

        public override FieldLinkViewModel SelectedField
        {
            get => base.SelectedField;
            set
            {
                base.SelectedField = value;
            }
        }

        public override RadObservableCollection<FieldLinkViewModel> FieldLinks
        {
            get
            {
                // Built only on the first read, so later changes to ContentType.FieldLinks are not
                // reflected. Notifications are suspended while the existing links load, so the
                // handler attached just above does not react to the initial fill.
                if (fieldLinks == null)
                {
                    fieldLinks = new RadObservableCollection<FieldLinkViewModel>();
                    fieldLinks.CollectionChanged += FieldLinks_CollectionChanged;
                    if (ContentType != null)
                    {
                        fieldLinks.SuspendNotifications();
                        fieldLinks.Clear();
                        foreach (FieldLink link in ContentType.FieldLinks)
                        {
                            fieldLinks.Add(new FieldLinkViewModel(link));
                        }
                        fieldLinks.ResumeNotifications();
                    }
                }
                return fieldLinks;
            }
        }
    }
}
