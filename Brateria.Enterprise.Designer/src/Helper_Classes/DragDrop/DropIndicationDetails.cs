/*
 * Holds the state of one drag-and-drop gesture so the UI can bind to it. That state is the dragged
 * item, the item under the pointer, the intended drop position and a message, plus a drop index
 * and a source list. The four properties with backing fields raise PropertyChanged by name only
 * when the new value differs, so repeated drag-over updates with the same value cause no binding
 * refresh. DropIndex and SourceCollection are plain auto-properties and notify nothing.
 */
using System.Collections;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Helper_Classes.DragDrop
{
    public class DropIndicationDetails : ViewModelBase
    {
        #region Properties

        private object _currentDraggedItem;
        private DropPosition _currentDropPosition;
        private object _currentDraggedOverItem;
        private string _message;

        public object CurrentDraggedOverItem
        {
            get { return _currentDraggedOverItem; }
            set
            {
                // Objects are compared by reference here, so assigning a different instance raises
                // the event even if its content is equal.
                if (_currentDraggedOverItem != value)
                {
                    _currentDraggedOverItem = value;
                    this.OnPropertyChanged("CurrentDraggedOverItem");
                }
            }
        }

        public int DropIndex { get; set; }

        public IList SourceCollection { get; set; }

        public DropPosition CurrentDropPosition
        {
            get { return _currentDropPosition; }
            set
            {
                if (_currentDropPosition != value)
                {
                    _currentDropPosition = value;
                    this.OnPropertyChanged("CurrentDropPosition");
                }
            }
        }

        public object CurrentDraggedItem
        {
            get { return _currentDraggedItem; }
            set
            {
                if (_currentDraggedItem != value)
                {
                    _currentDraggedItem = value;
                    this.OnPropertyChanged("CurrentDraggedItem");
                }
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    this.OnPropertyChanged("Message");
                }
            }
        }

        #endregion
    }
}
