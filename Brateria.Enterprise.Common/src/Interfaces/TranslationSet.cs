using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces
{
    /// <summary>
    /// Translation values keyed by the translation id.
    /// </summary>
    [Serializable]
    public class TranslationSet
    {
        /// <summary>
        /// Starts as an empty dictionary, so callers can add entries without a null check.
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }
}
