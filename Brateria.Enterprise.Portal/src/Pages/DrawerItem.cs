/*
 * Plain data holder for a drawer entry's text, icon and description.
 */
namespace Brateria.Enterprise.Portal.Pages
{
    public class DrawerItem
    {
        public string Text { get; set; }
        public string Icon { get; set; }
        public string Description { get; set; }
    }
}
