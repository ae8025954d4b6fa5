/*
 * Lists how match conditions combine: a single match, And, Or, or Not.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns
{
    public enum MatchLogic
    {
        Match,
        And,
        Or,
        Not
    }
}
