/*
 * Code-behind for the formatter test view; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.FieldFormatterViews;
/// <summary>
/// Interactielogica voor FieldFormattersTestView.xaml
/// </summary>
public partial class FieldFormattersTestView : UserControl
{
    public FieldFormattersTestView()
    {
        InitializeComponent();
    }

}
