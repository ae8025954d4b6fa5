// Stand-in for Telerik UI for Blazor (Telerik.Blazor.Services): the localizer the components read their own
// texts from, when the application registers one.
namespace Telerik.Blazor.Services
{
    public interface ITelerikStringLocalizer
    {
        string this[string name] { get; }
    }
}
