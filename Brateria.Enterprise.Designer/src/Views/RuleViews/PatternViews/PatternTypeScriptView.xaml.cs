using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypeScriptView.xaml
/// </summary>
public partial class PatternTypeScriptView : UserControl
{
    /// <summary>
    /// The view adds nothing in code-behind beyond loading its XAML.
    /// </summary>
    public PatternTypeScriptView()
    {
        InitializeComponent();
    }
}
