/*
 * Code-behind for a user control with no logic of its own; InitializeComponent loads the markup,
 * which defines everything.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews
{
    /// <summary>
    /// Interaction logic for BaseFolderTreeView.xaml
    /// </summary>
    public partial class BaseFolderTreeView : UserControl
    {
        public BaseFolderTreeView()
        {
            InitializeComponent();
        }
    }
}
