/*
 * BaseRow owns a list of string results that its subclasses fill, and SearchRow presizes and seeds
 * that list from given values. LookupResult maps keys to values and looks them up ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Common.Structures
{
    public class BaseRow
    {
        public BaseRow()
        {
            Results = new List<string>();
        }
        public List<string> Results { get; set; }
    }

    public class LookupResult
    {
        public LookupResult()
        {
            Results = new Dictionary<string, string>();
        }
        public Dictionary<string,string> Results { get; set; }

        /// <summary>
        /// Compares keys with invariant-culture, case-insensitive matching, so "total" finds a key
        /// stored as "TOTAL". If two keys differ only by case, the first in enumeration order is
        /// returned. When nothing matches, it throws instead of returning null.
        /// </summary>
        public string GetValue(string key)
        {
           if(Results.Any(p => p.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase)))
           {
              return Results.First(p => p.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Value;
           }
           throw new Exception("Lookup result key " + key + " does not exist");
        }
    }

    public class SearchRow : BaseRow
    {
        /// <summary>
        /// Replaces the list made by the base constructor and copies the first size items of
        /// initialValues. initialValues must hold at least size items or the indexer throws, and a
        /// size of 0 gives an empty list.
        /// </summary>
        public SearchRow(int size, List<string> initialValues)
        {
            Results = new List<string>(size);
            for (int i = 0; i < size; i++)
            {
                Results.Add(initialValues[i]);
            }
        }
    }
}
