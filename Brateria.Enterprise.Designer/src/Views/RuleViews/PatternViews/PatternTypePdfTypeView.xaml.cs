using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypePdfTypeView.xaml
/// </summary>
public partial class PatternTypePdfTypeView : UserControl
{
    /// <summary>
    /// Code-behind holds no logic beyond loading the XAML layout.
    /// </summary>
    public PatternTypePdfTypeView()
    {
        InitializeComponent();
    }
}
