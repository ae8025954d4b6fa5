/*
 * Code-behind for a WPF user control that does nothing beyond loading its XAML-defined layout in
 * the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeFileViews
{
    /// <summary>
    /// Interaction logic for TriggerFileScriptView.xaml
    /// </summary>
    public partial class TriggerFileScriptView : UserControl
    {
        public TriggerFileScriptView()
        {
            InitializeComponent();
        }
    }
}
