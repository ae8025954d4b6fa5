using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypeFieldView.xaml
/// </summary>
public partial class PatternTypeFieldView : UserControl
{
    /// <summary>
    /// This view only loads its XAML; behaviour lives in markup.
    /// </summary>
    public PatternTypeFieldView()
    {
        InitializeComponent();
    }
}
