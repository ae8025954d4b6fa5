/*
 * Code-behind that only builds the view from its XAML markup and adds no logic.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class ApplicationView : UserControl
    {
        public ApplicationView()
        {
            InitializeComponent();
        }
    }
}
