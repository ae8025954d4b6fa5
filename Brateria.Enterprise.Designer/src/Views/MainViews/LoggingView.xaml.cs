/*
 * Code-behind that does nothing beyond loading the view's XAML layout.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class LoggingView : UserControl
    {
        public LoggingView()
        {
            InitializeComponent();
        }
    }
}
