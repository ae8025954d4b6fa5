/*
 * Describes one grid column: its header text, a binding name and visibility, which is visible by
 * default. FieldLookupDialog uses Label and IsVisible and relies on header order.
 */
using Brateria.Enterprise.Common.Structures;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Common.UI.Gui;

public class GridHeader
{
    public GridHeader(string label, string bindingName)
    {
        this.Label = label;
        this.BindingName = bindingName;
        this.IsVisible = true;
    }

    public string Label { get; set; }

    public string BindingName { get; set; }

    public bool IsVisible { get; set; }
}
