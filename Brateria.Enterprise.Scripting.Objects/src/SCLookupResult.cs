/*
 * Holds the key-value results of a lookup and lets scripts read one value by key.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCLookupResult
    {
        public SCLookupResult(Dictionary<string, string> results)
        {
            Results = results;
        }

        public Dictionary<string, string> Results { get; set; }

        public string GetValue(string key)
        {
            // Keys are compared ignoring case by a linear scan. If keys differ only in case, the
            // first in enumeration order wins. A missing key throws instead of returning null.
            if (Results.Any(p => p.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase)))
            {
                return Results.First(p => p.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Value;
            }
            else
            {
                throw new Exception("Lookup result key '" + key + "' does not exist");
            }
        }
    }
}
