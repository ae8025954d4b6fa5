using Brateria.Enterprise.Common.UI.Gui;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.DatabaseViews
{
    /// <summary>
    /// The code behind for the <see cref="RelationalDatabaseView"/> XAML.
    /// </summary>
    public partial class RelationalDatabaseView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RelationalDatabaseView"/> class.
        /// </summary>
        public RelationalDatabaseView()
        {
            InitializeComponent();
        }

        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Wheel scrolling is left to the shared handler, so the database views behave alike.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
    }
}
