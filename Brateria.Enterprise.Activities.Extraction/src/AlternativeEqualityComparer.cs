/*
 * Two alternatives count as equal when their Value strings match ignoring case under the invariant
 * culture; the hash code uses the same comparison, so hashed collections group them consistently.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction
{
    class AlternativeEqualityComparer : IEqualityComparer<IAlternative>
    {
        public bool Equals(IAlternative x, IAlternative y)
        {
            return x.Value.Equals(y.Value, StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(IAlternative obj)
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.Value);
        }
    }
}
