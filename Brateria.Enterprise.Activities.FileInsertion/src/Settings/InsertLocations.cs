/*
 * Where an inserted file goes: before the first or after the last document, before or after every
 * document, or first or last in the batch. Each value has a Description text.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings
{
    public enum InsertLocations
    {
        [Description("Before first document")]
        Start,
        [Description("After last document")]
        End,
        [Description("Before every document")]
        BeforeEveryDoc,
        [Description("After every document")]
        AfterEveryDoc,
        [Description("First in batch")]
        StartBatch,
        [Description("Last in batch")]
        EndBatch,
    }
}
