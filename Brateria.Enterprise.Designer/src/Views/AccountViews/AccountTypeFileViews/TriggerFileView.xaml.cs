/*
 * Code-behind for a WPF user control that only builds its XAML-defined layout when the constructor
 * runs.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeFileViews
{
    /// <summary>
    /// Interaction logic for TriggerFileView.xaml
    /// </summary>
    public partial class TriggerFileView : UserControl
    {
        public TriggerFileView()
        {
            InitializeComponent();
        }
    }
}
