using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypeLocatorView.xaml
/// </summary>
public partial class PatternTypeLocatorView : UserControl
{
    /// <summary>
    /// Only the XAML layout is loaded; no code-behind behaviour exists.
    /// </summary>
    public PatternTypeLocatorView()
    {
        InitializeComponent();
    }
}
