/*
 * Code-behind for a user control whose constructor only builds the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews.PatternViews;

/// <summary>
/// Interaction logic for PatternTypeImportFieldView.xaml
/// </summary>
public partial class PatternTypeImportFieldView : UserControl
{
    public PatternTypeImportFieldView()
    {
        InitializeComponent();
    }
}
