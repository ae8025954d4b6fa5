namespace Brateria.Enterprise.Portal.Data
{
    /// <summary>
    /// Provides document searching functionality across multiple caption levels with wrap-around support.
    /// </summary>
    internal static class DocumentSearcher
    {
        /// <summary>
        /// Finds the next document whose captions contain the search text, wrapping around if needed.
        /// </summary>
        /// <param name="count">Total number of documents.</param>
        /// <param name="currentIndex">Current document index.</param>
        /// <param name="searchText">Text to search for (case-insensitive).</param>
        /// <param name="caption1">Accessor for primary (first-column) captions.</param>
        /// <param name="caption2">Accessor for secondary (second-column) captions.</param>
        /// <param name="caption3">Accessor for tertiary captions.</param>
        /// <returns>Index of the best matching document, or -1 if no match is found.</returns>
        internal static int FindNextMatchIndex(
            int count,
            int currentIndex,
            string searchText,
            Func<int, string?> caption1,
            Func<int, string?> caption2,
            Func<int, string?> caption3)
        {
            // Lowercased once; captions are lowercased per comparison, giving a case-insensitive
            // substring match.
            var lower = searchText.ToLower();

            // Pass 1: forward search on caption1
            for (var i = currentIndex + 1; i < count; i++)
            {
                // Passes run in priority order, not index order: with currentIndex 2 and count 5,
                // a caption1 match at 4 wins over a caption2 match at 3.
                if (caption1(i)?.ToLower().Contains(lower) == true) return i;
            }

            // Pass 2: forward search on caption2
            for (var i = currentIndex + 1; i < count; i++)
            {
                if (caption2(i)?.ToLower().Contains(lower) == true) return i;
            }

            // Pass 3: forward search on caption3
            for (var i = currentIndex + 1; i < count; i++)
            {
                if (caption3(i)?.ToLower().Contains(lower) == true) return i;
            }

            // Pass 4: wrap-around search on caption1
            for (var i = 0; i <= currentIndex; i++)
            {
                if (caption1(i)?.ToLower().Contains(lower) == true) return i;
            }

            // Pass 5: wrap-around search on caption2
            for (var i = 0; i <= currentIndex; i++)
            {
                // Wrap-around covers 0 through currentIndex inclusive, so the current document
                // itself can be returned.
                if (caption2(i)?.ToLower().Contains(lower) == true) return i;
            }

            // Pass 6: wrap-around search on caption3
            for (var i = 0; i <= currentIndex; i++)
            {
                if (caption3(i)?.ToLower().Contains(lower) == true) return i;
            }

            return -1;
        }

        /// <summary>
        /// Determines if any of three caption strings contain the given text.
        /// </summary>
        internal static bool IsMatch(string? caption1, string? caption2, string? caption3, string lowerSearchText)
        {
            // The search text must already be lowercased; only the captions are lowercased here.
            return caption1?.ToLower().Contains(lowerSearchText) == true ||
                   caption2?.ToLower().Contains(lowerSearchText) == true ||
                   caption3?.ToLower().Contains(lowerSearchText) == true;
        }
    }
}
