using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypeAttCountView.xaml
/// </summary>
public partial class PatternTypeAttCountView : UserControl
{
    /// <summary>
    /// The code-behind adds nothing beyond loading the XAML layout.
    /// </summary>
    public PatternTypeAttCountView()
    {
        InitializeComponent();
    }
}
