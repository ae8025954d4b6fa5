/*
 * Base node for hierarchical view models shown in tree views. Each node holds a parent reference,
 * a name, display flags and a lazily created children collection that subclasses fill by
 * overriding LoadChildren. Icon, IsExpanded, IsSelected and IsEditing raise change notifications;
 * Name and Label do not. TreePath walks the parent links, SetTreeSelected selects a node and
 * expands its ancestors, and Dispose tears down the subtree recursively.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Common.UI.Gui
{
    public class TreeViewItemViewModel : ObservableObjectWithContext, IPageViewModel
    {
        RadObservableCollection<TreeViewItemViewModel> children;
        TreeViewItemViewModel parent;
        string name;
        string label;
        string icon;
        private bool isExpanded;
        bool isSelected;
        bool editing;

        #region Constructor


        public TreeViewItemViewModel(TreeViewItemViewModel parent, bool lazyLoadChildren = false)
        {
            this.parent = parent;
        }

        public TreeViewItemViewModel(TreeViewItemViewModel parent, bool lazyLoadChildren, string name)
            : this(parent, lazyLoadChildren)
        {
            this.Name = name;
        }

        public TreeViewItemViewModel()
        {
            // This empty constructor is needed for xaml templates
        }

        #endregion // Constructor

        #region IHierarchicalViewModel Interface


        public virtual string Name
        {
            get { return name; }
            set
            {
                name = value;
                
            }
        }

        [Display(AutoGenerateField = false)]
        public virtual string TreePath
        {
            get
            {
                // Prepends each name from this node up to the root, so every segment ends with a
                // backslash. For example, root "Sites" with child "Docs" gives "Sites\Docs\". A
                // null name adds an empty segment.
                string path = "";
                TreeViewItemViewModel p = this;
                while (p != null)
                {
                    path = p.Name + "\\" + path;
                    p = p.parent;
                }
                   


                return path;
            }

        }

        [Display(AutoGenerateField = false)]
        public string Label
        {
            get { return label; }
            set
            {
                label = value;
            }
        }

        [Display(AutoGenerateField = false)]
        public bool IsDraggable { get; set; }

        [Display(AutoGenerateField = false)]
        public bool IsDropEnabled { get; set; }

        [Display(AutoGenerateField = false)]
        public virtual string Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                OnPropertyChanged("Icon");
            }
        }

        [Display(AutoGenerateField = false)]
        public bool HasChildren
        {
            // Checks only the backing field, so it stays false until Children has been read once,
            // even if LoadChildren would add items.
            get
            {
                return this.children != null && this.children.Any();
            }
        }

        [Display(AutoGenerateField = false)]
        public RadObservableCollection<TreeViewItemViewModel> Children
        {
            get
            {
                // The collection is created before LoadChildren runs, so an override can add to
                // Children without coming back into this branch. Loading happens once per node.
                if (this.children == null)
                {
                    this.children = new RadObservableCollection<TreeViewItemViewModel>();
                    LoadChildren();
                }
                return this.children;
            }
        }

        [Display(AutoGenerateField = false)]
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (value != isExpanded)
                {
                    isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        [Display(AutoGenerateField = false)]
        public virtual bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (value != isSelected)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }
        [Display(AutoGenerateField = false)]
        public bool IsEditing
        {
            get { return this.editing; }
            set
            {
                // Changes are ignored unless IsEditable is true, and that includes turning editing
                // off.
                if (this.editing != value && this.IsEditable)
                {
                    this.editing = value;
                    OnPropertyChanged("IsEditing");
                }
            }
        }

        [Display(AutoGenerateField = false)]
        public bool IsEditable { get; set; }

        /// <remarks>
        /// Invoked when the child items need to be loaded on demand.
        /// Subclasses can override this to populate the Children collection.
        /// </remarks>
        public virtual void LoadChildren() { }

        public void SetTreeSelected()
        {
            // This node loads its children itself. Ancestors get the isExpanded field set directly
            // and raise no notification; only this node's IsExpanded setter notifies.
            TreeViewItemViewModel p = this;
            p.IsSelected = true;
            p.LoadChildren();
            p = p.Parent;
            while (p != null)
            {
                p.isExpanded = true;
                p = p.Parent;
            }
                
            IsExpanded = true;
        }

        [Display(AutoGenerateField = false)]
        public TreeViewItemViewModel Parent 
        { 
            get { return parent; } 
            set { parent = value; } }

        /// <summary>
        /// Public so that other objects can raise change notifications on this node.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName); 
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Base cleanup runs first. Then each child is disposed and its slot set to null
                // while notifications are suspended, so no change event is raised per child.
                base.Dispose(true);
                parent = null;

                if (children != null)
                {
                    children.SuspendNotifications();
                    for (int i = 0; i < this.children.Count; i++)
                    {
                        this.children[i]?.Dispose();
                        this.children[i] = null;
                    }
                    children.ResumeNotifications();

                    children = null;
                }
            }
        }

        #endregion // IHierarchicalViewModel Interface
    }
}
