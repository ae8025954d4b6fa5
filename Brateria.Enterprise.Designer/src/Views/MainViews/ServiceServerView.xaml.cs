/*
 * Code-behind limited to initializing the XAML layout; the class adds no behaviour.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class ServiceServerView : UserControl
    {
        public ServiceServerView()
        {
            InitializeComponent();
        }
    }
}
