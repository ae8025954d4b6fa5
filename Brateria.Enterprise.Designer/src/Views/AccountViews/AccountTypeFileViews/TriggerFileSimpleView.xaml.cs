/*
 * Code-behind for a WPF user control with no logic of its own; the constructor only loads the XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeFileViews
{
    /// <summary>
    /// Interaction logic for TriggerFileSimpleView.xaml
    /// </summary>
    public partial class TriggerFileSimpleView : UserControl
    {
        public TriggerFileSimpleView()
        {
            InitializeComponent();
        }
    }
}
