/*
 * Holds the text, icon and description of one drawer entry.
 */
namespace Brateria.Enterprise.ValidationPreview.Pages;

public class DrawerItem
{
    public string? Text { get; set; }
    public string? Icon { get; set; }
    public string? Description { get; set; }
}
