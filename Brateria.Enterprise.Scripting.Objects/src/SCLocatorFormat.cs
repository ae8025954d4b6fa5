using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Represents a locator with customizable formatting patterns for extracting data from an image.
/// </summary>
/// <remarks>A format locator uses a collection of extraction patterns to locate specific data based on the
/// structure of the source data. This class provides methods to add, insert, remove, and clear patterns used for
/// locating and formatting data matches. Format locators are useful for scenarios where data is organized according to
/// known templates or structures.</remarks>
public class SCLocatorFormat : SCLocator
{
    /// <summary>
    /// Gets a read-only collection of extraction patterns available for use.
    /// </summary>
    public IReadOnlyCollection<SCExtractionPattern> Patterns => [.. Locator.Patterns.Select(p => new SCExtractionPattern(p))];

    /// <summary>
    /// Adds a new extraction pattern to the collection of patterns.
    /// </summary>
    /// <param name="pattern">The extraction pattern to add to the collection. Cannot be null.</param>
    public void AddPattern(SCExtractionPattern pattern) => Locator.Patterns.Add(pattern.Pattern);
    
    /// <summary>
    /// Inserts a new extraction pattern at the specified position in the sequence.
    /// </summary>
    /// <param name="pattern">The extraction pattern to insert. Cannot be null.</param>
    /// <param name="index">The zero-based index at which the pattern should be inserted. Must be within the bounds of the current
    /// sequence.</param>
    public void InsertPattern(SCExtractionPattern pattern, int index) => Locator.Patterns.Insert(index, pattern.Pattern);
    
    /// <summary>
    /// Removes the extraction pattern at the specified index from the collection.
    /// </summary>
    /// <param name="index">The zero-based index of the extraction pattern to remove. Must be within the bounds of the collection.</param>
    public void RemovePattern(int index) => Locator.Patterns.RemoveAt(index);
    
    /// <summary>
    /// Removes all extraction patterns from the collection.
    /// </summary>
    public void ClearPatterns() => Locator.Patterns.Clear();
}
