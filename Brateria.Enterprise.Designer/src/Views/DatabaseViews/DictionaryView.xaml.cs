using Brateria.Enterprise.Common.UI.Gui;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.DatabaseViews
{
    /// <summary>
    /// The code behind for the <see cref="DictionaryView"/> XAML.
    /// </summary>
    public partial class DictionaryView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryView"/> class.
        /// </summary>
        public DictionaryView()
        {
            InitializeComponent();
        }

        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Preview wheel events go to the shared handler, so this view scrolls the same way as
            // the other database views.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
    }
}
