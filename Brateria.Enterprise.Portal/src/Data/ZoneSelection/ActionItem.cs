/*
 * Holds the display state of one action: its name, label, tooltip, popup header, icon and icon
 * size, and its enabled, danger and selected flags. It also keeps a list of sub-items that is
 * created lazily on first access. Dispose clears and drops that list once, and later calls do
 * nothing.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection
{
    public class ActionItem
    {
        #region Props
        private List<ActionSubItem>? _items;
        private bool _isDisposed;
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public string PopupHeader { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsDanger { get; set; }
        public bool IsSelected { get; set; }
        public string Icon { get; set; }
        public int IconWidth { get; set; }
        public int IconHeight { get; set; }
        /// <summary>
        /// Never returns null: the first read creates an empty list, so callers can add to it
        /// directly.
        /// </summary>
        public List<ActionSubItem> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new List<ActionSubItem>();
                }
                return _items;
            }
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }
            if (disposing)
            {
                if (Items != null)
                {
                    Items.Clear();
                    _items = null;
                }
            }
            _isDisposed = true;
        }
        #endregion
    }
}
