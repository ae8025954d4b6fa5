/*
 * Code-behind that only loads this view from its XAML markup, with no logic.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class ScriptingView : UserControl
    {
        public ScriptingView()
        {
            InitializeComponent();
        }
    }
}
