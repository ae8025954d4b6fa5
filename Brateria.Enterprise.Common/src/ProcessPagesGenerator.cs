using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Turns a page string such as "1-N", "1;3;5-7", "2-(N-1)" or "N" into 1-based page numbers.
    /// Items are separated by ';' or ','; an item is a page or a from-to range. A page is a number,
    /// N (the last page) or (N-k) (k pages before the last). Pages are not limited to pageCount,
    /// so callers can tell a range that runs past the document; numbers below 1 are left out.
    /// </summary>
    public static class ProcessPagesGenerator
    {
        /// <summary>
        /// Stands for N when the caller has no document to count pages of.
        /// </summary>
        private const int DefaultPageCount = 9999;

        /// <summary>
        /// Without a page count, N stands for page 9999; every step is 1.
        /// </summary>
        public static List<int> GenerateProcessPages(string pages)
        {
            return GenerateProcessPages(pages, DefaultPageCount, 1);
        }

        /// <summary>
        /// Ranges take every step-th page from their first page on: "1-N" with step 2 on 5 pages
        /// gives 1, 3, 5. A step below 1 counts as 1. A range whose first page lies after its last
        /// gives no pages. Each page is listed once, in the order the items name them. An empty
        /// string gives an empty list; an item that cannot be read throws FormatException.
        /// </summary>
        public static List<int> GenerateProcessPages(string pages, int pageCount, int step)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(pages))
            {
                return result;
            }

            step = Math.Max(1, step);
            foreach (var rawItem in pages.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = rawItem.Replace(" ", "").Trim();
                if (item.Length == 0)
                {
                    continue;
                }

                int separator = FindRangeSeparator(item);
                int from = ParsePage(separator < 0 ? item : item.Substring(0, separator), pageCount, pages);
                int to = separator < 0 ? from : ParsePage(item.Substring(separator + 1), pageCount, pages);

                for (int page = from; page <= to; page += step)
                {
                    if (page >= 1 && !result.Contains(page))
                    {
                        result.Add(page);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The '-' between the two pages of a range, skipping the one inside "(N-k)".
        /// </summary>
        private static int FindRangeSeparator(string item)
        {
            int depth = 0;
            for (int i = 0; i < item.Length; i++)
            {
                switch (item[i])
                {
                    case '(':
                        depth++;
                        break;
                    case ')':
                        depth--;
                        break;
                    case '-' when depth == 0 && i > 0:
                        return i;
                }
            }

            return -1;
        }

        private static int ParsePage(string text, int pageCount, string pages)
        {
            if (text.Equals("N", StringComparison.OrdinalIgnoreCase))
            {
                return pageCount;
            }

            if (text.StartsWith("(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal))
            {
                string inner = text.Substring(1, text.Length - 2);
                if (inner.Length > 2 && (inner[0] == 'N' || inner[0] == 'n') && inner[1] == '-' &&
                    int.TryParse(inner.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out int offset))
                {
                    return pageCount - offset;
                }
            }
            else if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int page))
            {
                return page;
            }

            throw new FormatException($"Invalid page string '{pages}': '{text}' is not a page number, N or (N-k).");
        }
    }
}
