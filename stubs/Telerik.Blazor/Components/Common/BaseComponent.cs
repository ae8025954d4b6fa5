// Stand-in for Telerik UI for Blazor: BaseComponent, the base class of the Telerik components, that the
// portal's own pages derive from (and use as the type argument of their string localizers).
using Microsoft.AspNetCore.Components;

namespace Telerik.Blazor.Components.Common
{
    public abstract class BaseComponent : ComponentBase, IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}
