/*
 * Code-behind for a WPF user control with no extra logic; its constructor loads the layout
 * described by the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeFileViews
{
    /// <summary>
    /// Interaction logic for TriggerFileXmlView.xaml
    /// </summary>
    public partial class TriggerFileXmlView : UserControl
    {
        public TriggerFileXmlView()
        {
            InitializeComponent();
        }
    }
}
