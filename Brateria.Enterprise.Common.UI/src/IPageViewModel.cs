/*
 * Declares a page view model identified only by a read-only Name.
 */
namespace Brateria.Enterprise.Common.UI.Gui
{
    public interface IPageViewModel
    {
        string Name { get; }
    }
}
