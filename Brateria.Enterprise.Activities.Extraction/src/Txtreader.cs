/*
 * Declares an empty internal text reader type with no members.
 */
namespace Brateria.Enterprise.Activities.Extraction;

internal class TxtReader
{
}
