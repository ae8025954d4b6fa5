/*
 * Chooses how a value is compared: contains, equals, starts with, or ends with.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns
{
    public enum MatchComparators
    {
        Contains,
        Equals,
        StartsWith,
        EndsWith
    }
}
