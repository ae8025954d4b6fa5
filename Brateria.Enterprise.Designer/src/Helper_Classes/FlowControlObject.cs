using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// A node of the rules flow as FlowControl lays it out: its id, the nodes it leads to and the nodes that lead to it.
    /// </summary>
    public class FlowControlObject
    {
        public FlowControlObject(Guid currentGuid)
        {
            CurrentGuid = currentGuid;
        }

        public Guid CurrentGuid { get; }

        public List<Guid> Children { get; } = new List<Guid>();

        public List<Guid> Parents { get; } = new List<Guid>();
    }
}
