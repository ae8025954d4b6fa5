using System;
using System.Threading;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Marks the work run inside it (on the same async flow) as a simulation, as the test suite runs
    /// a workflow: activities then skip what reaches outside the batch, such as building validation
    /// pages and exporting to the portal modules. Scopes nest; disposing one restores the state
    /// before it.
    /// </summary>
    public sealed class SimulationExecutionScope : IDisposable
    {
        private static readonly AsyncLocal<bool> Active = new AsyncLocal<bool>();
        private readonly bool _previous;

        public SimulationExecutionScope()
        {
            _previous = Active.Value;
            Active.Value = true;
        }

        /// <summary>
        /// True while a scope is open on the current async flow.
        /// </summary>
        public static bool IsActive => Active.Value;

        public void Dispose()
        {
            Active.Value = _previous;
        }
    }
}
