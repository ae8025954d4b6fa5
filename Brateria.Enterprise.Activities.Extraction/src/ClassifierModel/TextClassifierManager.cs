using System;

namespace Brateria.Enterprise.ClassifierModel
{
    /// <summary>
    /// Hands out one shared TextClassifierBert, counting its users; the instance is disposed when
    /// the last user releases it or the manager is disposed.
    /// </summary>
    public class TextClassifierManager : IDisposable
    {
        private readonly object _lock = new();
        private readonly TextClassifierOptions _options;
        private TextClassifierBert _classifier;
        private int _users;

        public TextClassifierManager(TextClassifierOptions options)
        {
            _options = options;
        }

        public TextClassifierBert GetClassifier()
        {
            lock (_lock)
            {
                _classifier ??= new TextClassifierBert(_options);
                _users++;
                return _classifier;
            }
        }

        public void ReleaseClassifier()
        {
            lock (_lock)
            {
                if (_users > 0 && --_users == 0)
                {
                    _classifier?.Dispose();
                    _classifier = null;
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _classifier?.Dispose();
                _classifier = null;
                _users = 0;
            }
        }
    }
}
