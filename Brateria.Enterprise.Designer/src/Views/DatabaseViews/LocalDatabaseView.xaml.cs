using Brateria.Enterprise.Common.UI.Gui;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.DatabaseViews
{
    /// <summary>
    /// The code behind for the <see cref="LocalDatabaseView"/> XAML.
    /// </summary>
    public partial class LocalDatabaseView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LocalDatabaseView"/> class.
        /// </summary>
        public LocalDatabaseView()
        {
            InitializeComponent();
        }

        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Delegates to the shared wheel handler, which keeps scrolling the same across the
            // database views.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
    }
}
