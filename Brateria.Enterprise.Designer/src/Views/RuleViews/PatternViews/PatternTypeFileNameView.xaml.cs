using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypeFileNameView.xaml
/// </summary>
public partial class PatternTypeFileNameView : UserControl
{
    /// <summary>
    /// Nothing beyond loading the XAML layout happens in code-behind.
    /// </summary>
    public PatternTypeFileNameView()
    {
        InitializeComponent();
    }
}
