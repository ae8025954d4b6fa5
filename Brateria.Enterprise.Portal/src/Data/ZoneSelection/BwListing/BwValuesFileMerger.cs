/*
 * Merges a semicolon-separated values file. Existing lines get a timestamp prefix where it is
 * missing, and lines whose value is on the omit list are dropped. Each new key then replaces any
 * line with that key and is appended with the current timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.BwListing
{
    internal static class BwValuesFileMerger
    {
        /// <summary>
        /// Keeps the first pair for each non-blank key, comparing keys case-sensitively;
        /// (a,1),(a,2),(b,3) yields (a,1),(b,3).
        /// </summary>
        internal static List<KeyValuePair<string, string>> DistinctByKey(IEnumerable<KeyValuePair<string, string>> valuesList)
        {
            List<KeyValuePair<string, string>> valuesListDistinct = new List<KeyValuePair<string, string>>();
            foreach (var itm in valuesList.Where(p => !string.IsNullOrWhiteSpace(p.Key)))
            {
                if (!valuesListDistinct.Any(v => v.Key == itm.Key))
                {
                    valuesListDistinct.Add(itm);
                }
            }
            return valuesListDistinct;
        }

        internal static List<string> MergeLines(IEnumerable<string> existingLines, List<KeyValuePair<string, string>> newValues, List<string> valuesToOmit,
            bool includeDescription, string currentTimestamp, out bool isChanged)
        {
            // With this split limit, any extra semicolons stay inside the last field.
            int fieldCount = includeDescription ? 3 : 2;

            List<string> newContent = new List<string>();

            foreach (string line in existingLines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    string[] components = line.Split(';', fieldCount);

                    // A line with fewer fields counts as lacking a timestamp; with two fields,
                    // "abc" becomes "T;abc" for timestamp T.
                    if (components.Length == fieldCount)
                    {
                        newContent.Add(line);
                    }
                    else
                    {
                        newContent.Add(currentTimestamp + ";" + line);
                    }
                }
            }

            var lineCount = newContent.Count;
            newContent.RemoveAll(line =>
            {
                var components = line.Split(';', fieldCount);
                // Lines lacking a second field are matched whole against the omit list.
                var valueFromLine = components.Length >= 2 ? components[1] : line;

                return valuesToOmit.Any(omit => omit.Equals(valueFromLine, StringComparison.OrdinalIgnoreCase));
            });

            // Only omit removals count; adding timestamp prefixes alone does not mark the file
            // changed.
            bool removedEntries = lineCount != newContent.Count;

            foreach (var value in newValues)
            {
                // Without a split limit, the second field is just the key, so an older line for
                // this key in any letter case is replaced by the line appended below.
                newContent.RemoveAll(p => p.Split(';')[1].Equals(value.Key, StringComparison.OrdinalIgnoreCase));
                string newLine;
                if (includeDescription)
                {
                    newLine = $"{currentTimestamp};{value.Key};{value.Value}";
                }
                else
                {
                    newLine = $"{currentTimestamp};{value.Key}";
                }
                newContent.Add(newLine);
            }

            // Any new value counts as a change, even one identical to an existing line.
            isChanged = newValues.Any() | removedEntries;
            return newContent;
        }
    }
}
