/*
 * Code-behind for the script formatter view; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.FieldFormatterViews;

/// <summary>
/// Interactielogica voor FieldFormatterScriptView.xaml
/// </summary>
public partial class FieldFormatterScriptView : UserControl
{
    public FieldFormatterScriptView()
    {
        InitializeComponent();
    }
}
