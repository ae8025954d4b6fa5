/*
 * Code-behind for the selection list locator view; it holds no logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorSelectionListView.xaml
    /// </summary>
    public partial class LocatorSelectionListView : UserControl
    {
        public LocatorSelectionListView()
        {
            InitializeComponent();
        }
    }
}
