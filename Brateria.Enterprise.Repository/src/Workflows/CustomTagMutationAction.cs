/*
 * Chooses whether a custom tag mutation assigns or removes the tag.
 */
namespace Brateria.Enterprise.Repository.Workflows;

public enum CustomTagMutationAction
{
    Assign = 0,
    Remove = 1
}
