/*
 * Tracks a check mark on a tree node and lets subclasses respond to it. Setting IsChecked stores
 * the value, calls the subclass's UpdateCheckState and then notifies. IsCheckedNoTrigger changes
 * the same field and sends the same notification without that call. HasCheckedChildren walks the
 * subtree recursively.
 */
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public abstract class CheckedTreeViewItemViewModel : TreeViewItemViewModel
    {
        bool _isChecked;


        protected abstract void UpdateCheckState();

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    UpdateCheckState();
                    OnPropertyChanged("IsChecked");
                }
            }
        }
        /// <summary>
        /// Sets the check without calling UpdateCheckState, yet still raises "IsChecked" so bound
        /// controls refresh.
        /// </summary>
        public bool IsCheckedNoTrigger
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public CheckedTreeViewItemViewModel(TreeViewItemViewModel parent)
            : base(parent, false, "")
        {
            this.Parent = parent;
        }

        /// <summary>
        /// True when this node or any descendant is checked. Every child must be a
        /// CheckedTreeViewItemViewModel, or the foreach cast throws InvalidCastException.
        /// </summary>
        public bool HasCheckedChildren
        {
            get
            {
                if (IsChecked)
                    return true;
                if (this.HasChildren)
                    foreach (CheckedTreeViewItemViewModel child in this.Children)
                        if (child.HasCheckedChildren)
                            return true;

                return false;
            }
        }
    }
}
