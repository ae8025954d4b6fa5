/*
 * Says whether a match uses a regex, fixed text, or a dictionary.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns
{
    public enum MatchObjectTypes
    {
        Regex,
        Fixed,
        Dictionary
    }
}
