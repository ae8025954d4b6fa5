/*
 * Serializable type with no members beyond a public parameterless constructor.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable()]
    public class OmrResult
    {
        public OmrResult() { }
    }
}
