/*
 * Lists three formatter kinds, simple, date and script, numbered zero to two.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public enum FormatterTypes
    {
        Simple = 0,
        Date = 1,
        Script = 2
    }
}
