/*
 * Wraps a single DocumentType as a tree item that has no children and does not sync any
 * collection. Name and DisplayName follow the same rules as the document-type tree nodes. A rename
 * assigns a Guid when the Id is still empty, and DisplayName reads as empty while it equals Name.
 */
using System;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels
{
    public sealed class ClassificationDocumentViewModel : TreeViewItemViewModel
    {
        public ClassificationDocumentViewModel(DocumentType docType, TreeViewItemViewModel parent) : base(parent)
        {
            DocumentType = docType;
        }

        public DocumentType DocumentType { get; set; }

        public override string Name
        {
            get { return DocumentType.Name; }
            set
            {
                // The value must be non-null, since Equals is called on it. Setting an unchanged
                // name returns early and raises no notification.
                if (value.Equals(DocumentType.Name))
                    return;

                DocumentType.Name = value;
                OnPropertyChanged("Name");

                if (DocumentType.Id == Guid.Empty)
                    DocumentType.Id = Guid.NewGuid();
            }
        }

        public string DisplayName
        {
            get
            {
                // For example, Name "Letter" with DisplayName "Letter" reads as "". With
                // DisplayName "Cover letter" it reads as "Cover letter".
                if (!DocumentType.DisplayName.Equals(Name))
                {
                    return DocumentType.DisplayName;
                }

                return "";
            }
            set
            {
                if (DocumentType.DisplayName != value)
                {
                    DocumentType.DisplayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }
    }
}
