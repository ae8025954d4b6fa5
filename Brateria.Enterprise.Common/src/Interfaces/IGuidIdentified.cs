using System;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// An object identified by a Guid.
/// </summary>
public interface IGuidIdentified
{
    Guid Id { get; set; }
}
