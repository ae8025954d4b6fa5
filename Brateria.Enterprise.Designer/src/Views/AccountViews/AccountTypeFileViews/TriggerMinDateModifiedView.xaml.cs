/*
 * Code-behind for a WPF user control that only calls InitializeComponent to build its XAML layout
 * when it is created.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeFileViews
{
    /// <summary>
    /// Interaction logic for TriggerMinDateModifiedView.xaml
    /// </summary>
    public partial class TriggerMinDateModifiedView : UserControl
    {
        public TriggerMinDateModifiedView()
        {
            InitializeComponent();
        }
    }
}
