/*
 * Code-behind for the status bar control, which only loads its XAML layout.
 */
using System.Windows.Controls;
using System.Windows;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    /// <summary>
    /// Interaction logic for StatusBarView.xaml
    /// </summary>
    public partial class StatusBarView : UserControl
    {
        public StatusBarView()
        {
            InitializeComponent();
        }
    }
}
