using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypeOriginView.xaml
/// </summary>
public partial class PatternTypeOriginView : UserControl
{
    /// <summary>
    /// This constructor only loads the XAML layout, nothing else.
    /// </summary>
    public PatternTypeOriginView()
    {
        InitializeComponent();
    }
}
