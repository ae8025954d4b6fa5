using System;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Progress reporter that calls its handler at once on the reporting thread. Unlike
    /// Progress&lt;T&gt; it posts nothing to a synchronization context, so it suits console
    /// programs and code that must see each report before it goes on.
    /// </summary>
    public class ConsoleProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public ConsoleProgress(Action<T> handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public void Report(T value)
        {
            _handler(value);
        }
    }
}
