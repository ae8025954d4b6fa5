using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypePeriodView.xaml
/// </summary>
public partial class PatternTypePeriod : UserControl
{
    /// <summary>
    /// Only loads the XAML layout; no further code-behind behaviour.
    /// </summary>
    public PatternTypePeriod()
    {
        InitializeComponent();
    }
}
