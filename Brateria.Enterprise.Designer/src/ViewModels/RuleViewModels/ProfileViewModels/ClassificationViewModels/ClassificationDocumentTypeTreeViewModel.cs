/*
 * Builds and edits a tree of classification document types, one view-model node per DocumentType,
 * where each node's Children mirror that type's DocumentTypes list. Building a node calls
 * LoadChildren, which creates a child node for each nested type, so constructing the root builds
 * the whole subtree. After loading, the node subscribes to its own Children collection, and adds
 * or removes there are copied into the model list. The ADD and REMOVE context-menu commands create
 * or drop nodes. Renames and those commands clear the shared name list held by the owning
 * ClassificationViewModel.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels
{
    public sealed class ClassificationDocumentTypeTreeViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Owning classification view model, passed unchanged to every descendant so all nodes
        /// share its Settings and DocumentTypesStringList.
        /// </summary>
        private ClassificationViewModel MainParent { get; set; }

        public ClassificationDocumentTypeTreeViewModel(TreeViewItemViewModel parent,  DocumentType documentType, 
                                                   ClassificationViewModel mainParent)
            : base(parent)
        {
            DocumentType = documentType;
            // Nodes start expanded; LoadChildren sets the flag again after each rebuild.
            IsExpanded = true;
            MainParent = mainParent;
            LoadChildren();

            // Subscribed only after LoadChildren, so filling Children from the model does not feed
            // back into the model list.
            Children.CollectionChanged += Children_CollectionChanged;
        }

        public DocumentType DocumentType { get; private set; }
        private PatternTypeSimpleViewModel _patternTypeVm;
        /// <summary>
        /// Raises PropertyChanged only when a different instance is assigned.
        /// </summary>
        public PatternTypeSimpleViewModel PatternTypeVm
        {
            get { return _patternTypeVm; }
            set
            {
                if (_patternTypeVm != value)
                {
                    _patternTypeVm = value;
                    OnPropertyChanged("PatternTypeVm");
                }
            }
        }

        /// <summary>
        /// The name lives on the wrapped DocumentType. The setter needs a non-null value, because
        /// it calls Equals on it. A type that still has an empty Id gets a new Guid the first time
        /// it is renamed, and keeps it after that.
        /// </summary>
        public override string Name
        {
            get { return DocumentType.Name; }
            set
            {
                if (value.Equals(DocumentType.Name))
                    return;

                DocumentType.Name = value;
                OnPropertyChanged("Name");

                if (DocumentType.Id == Guid.Empty)
                    DocumentType.Id = Guid.NewGuid();

                //Refresh the List of PatternNames (alternative: after closing/saving the Classification-ContextMenu)
                MainParent.DocumentTypesStringList.Clear();
            }
        }

        

        /// <summary>
        /// Returns an empty string when the display name equals Name, so a separate display name is
        /// shown only when it differs. For example, Name "Invoice" with DisplayName "Invoice" gives
        /// "". The setter compares against the stored value, not against this getter's result.
        /// </summary>
        public string DisplayName
        {
            get
            {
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

        /// <summary>
        /// Walks from this node up through its ancestor document-type nodes and stops at the first
        /// parent that is not such a node. It returns an error message if mergePattern is the same
        /// instance as any of them, and null when the drop is allowed.
        /// </summary>
        public string CanDropPattern(DocumentType mergePattern)
        {
            var dtvm = this;
            while (dtvm != null)
            {
                if (ReferenceEquals(dtvm.DocumentType, mergePattern))
                    return "Pattern cannot be added to itself or its children";

                dtvm = dtvm.Parent as ClassificationDocumentTypeTreeViewModel;
            }
            return null;
        }

        /// <summary>
        /// Lets bindings re-read Name and Icon after the underlying DocumentType was changed
        /// elsewhere.
        /// </summary>
        internal void RefreshView()
        {
            OnPropertyChanged("Name");
            OnPropertyChanged("Icon");
        }

        /// <summary>
        /// Keeps DocumentType.DocumentTypes in the same order as Children. Move and Replace actions
        /// reach the default branch and throw. Reset does nothing, so clearing Children leaves the
        /// model list untouched.
        /// </summary>
        private void Children_CollectionChanged(object sender,NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:

                    // Remove then Insert places the type at the node's index in Children. With
                    // three existing children, an added node has index 3, so its type ends up
                    // appended as the fourth entry. If the type was already in the list, it is
                    // moved rather than duplicated.
                    var position = Children.IndexOf((TreeViewItemViewModel)e.NewItems[0]);
                    DocumentType.DocumentTypes.Remove(((ClassificationDocumentTypeTreeViewModel)e.NewItems[0]).DocumentType);
                    DocumentType.DocumentTypes.Insert(position, ((ClassificationDocumentTypeTreeViewModel)e.NewItems[0]).DocumentType);
                    
                    break;

                case NotifyCollectionChangedAction.Remove:

                    DocumentType.DocumentTypes.Remove((e.OldItems[0] as ClassificationDocumentTypeTreeViewModel).DocumentType);
                    
                    break;

                case NotifyCollectionChangedAction.Reset:
                    break;

                default:
                    throw new Exception("Unhandled accounts observablecollection action: " + e.Action.ToString());
            }
        }

        public void AddPattern()
        {
            // The first candidate name is based on the child count. With 2 children it is
            // "<DocumentType3>". If any type in Settings.DocumentTypesAll already has that name,
            // ignoring case, the number goes up to 4, then 5, and so on.
            var i = Children.Count + 1;
            var newName = "<DocumentType" + i + ">";

            // reset i when old name exists
            var documentTypesAll = MainParent.Settings.DocumentTypesAll;
            while (documentTypesAll.Any(p => p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                newName = "<DocumentType" + ++i + ">";

            // The new type records the parent's Id. Its paths extend the parent's paths with " >
            // ". For example, a parent with ParentPath "A" and Name "B" gives "A > B", and a
            // parent with an empty path gives just "B". Adding the node to Children raises the Add
            // handler, which inserts the type into the model list.
            Children.Add(new ClassificationDocumentTypeTreeViewModel(this, new DocumentType(newName)
            {
                ParentId = DocumentType.Id,
                ParentPath = !string.IsNullOrWhiteSpace(DocumentType.ParentPath) ? DocumentType.ParentPath + " > " + DocumentType.Name : DocumentType.Name,
                ParentPathDisplay = !string.IsNullOrWhiteSpace(DocumentType.ParentPathDisplay) ? DocumentType.ParentPathDisplay + " > " + DocumentType.DisplayName : DocumentType.DisplayName,
            },MainParent)); 
        }

        /// <summary>
        /// A node's parent is either another document-type node or, at the top level, the
        /// ClassificationViewModel. Removing the node from a parent node's Children triggers that
        /// parent's Remove handler, which drops the DocumentType from its model list. A top-level
        /// node is instead removed from DocumentTypeVmList.
        /// </summary>
        public void RemovePattern()
        {
            var parentType = Parent as ClassificationDocumentTypeTreeViewModel;
            if (parentType != null)
            {
                parentType.Children.Remove(this);
            }

            var parent = Parent as ClassificationViewModel;
            if (parent != null)
            {
                parent.DocumentTypeVmList.Remove(this);
            }
        }

        public override void LoadChildren()
        {
            MessageHandler.Log(GetType().Name + " - LoadChildren - Begin", 1);

            // The rebuild runs with notifications suspended, so the Clear and Add calls are not
            // reported one by one.
            Children.SuspendNotifications();

            Children.Clear();
            foreach (DocumentType dt in DocumentType.DocumentTypes)
            {
                Children.Add(new ClassificationDocumentTypeTreeViewModel(this,dt, MainParent));
            }

            Children.ResumeNotifications();

            IsExpanded = true;

            MessageHandler.Log(GetType().Name + " - LoadChildren - End", -1);
        }

        public override void ComposeContextMenuTree()
        {
            // The menu is cleared first, so composing it again does not duplicate the entries. The
            // "ADD" and "REMOVE" keys must match the cases in RunContext.
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.Message_Add, RunContextCommand, isEnabled: true,
                iconPath: "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.Message_Remove, RunContextCommand, isEnabled: true,
                iconPath: "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));

            ContextMenuItems.Add(new ContextMenuItem(true));
        }

        protected override void RunContext(string param)
        {
            // The command key is upper-cased before matching, so "add" also runs ADD. Unknown keys
            // do nothing and leave the name list as it is.
            switch (param.ToUpper())
            {
                case "ADD":
                    AddPattern();
                    //Refresh the List of PatternNames (alternative: after closing/saveing the Classification-ContextMenu)
                    MainParent.DocumentTypesStringList.Clear();
                    break;

                case "REMOVE":
                    RemovePattern();
                    //Refresh the List of PatternNames (alternative: after closing/saveing the Classification-ContextMenu)
                    MainParent.DocumentTypesStringList.Clear();
                    break;
            }

        }
    }
}
