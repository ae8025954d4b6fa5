/*
 * Code-behind that only initializes the XAML-defined output view and holds no logic.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class OutputView : UserControl
    {
        public OutputView()
        {
            InitializeComponent();
        }
    }
}
