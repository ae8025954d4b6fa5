/*
 * Holds a local database handle for code in this assembly; scripts see no members.
 */
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Scripting.Objects
{
    public sealed class SCLocalDatabase
    {
        internal IDatabaseLocal Database { get; set; }
    }
}
