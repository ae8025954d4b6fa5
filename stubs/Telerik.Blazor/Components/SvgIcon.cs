// Stand-in for Telerik UI for Blazor (Telerik.SvgIcons): the icons the portal passes to command buttons,
// drawn as inline SVG paths on a 24 by 24 grid.
namespace Telerik.SvgIcons
{
    public interface ISvgIcon
    {
        string Name { get; }
        string Content { get; }
    }

    public static class SvgIcon
    {
        public static ISvgIcon Plus { get; } = new Icon("plus", "<path d=\"M12 5v14M5 12h14\" />");

        private sealed record Icon(string Name, string Content) : ISvgIcon;
    }
}
