/*
 * Code-behind for a WPF user control whose constructor just loads its XAML layout; all behavior
 * lives in the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeFileViews
{
    /// <summary>
    /// Interaction logic for TriggerFileTextView.xaml
    /// </summary>
    public partial class TriggerFileTextView : UserControl
    {
        public TriggerFileTextView()
        {
            InitializeComponent();
        }
    }
}
