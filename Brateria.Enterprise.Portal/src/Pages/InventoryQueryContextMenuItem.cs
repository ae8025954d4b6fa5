/*
 * Describes one context menu entry: its command name, icon, text, disabled flag and separator
 * flag.
 */
namespace Brateria.Enterprise.Portal.Pages
{
    public class InventoryQueryContextMenuItem
    {
        public string CommandName { get; set; }
        public string Icon { get; set; }
        public bool Disabled { get; set; }
        public bool Separator { get; set; }
        public string Text { get; set; } = string.Empty;
    }
}
