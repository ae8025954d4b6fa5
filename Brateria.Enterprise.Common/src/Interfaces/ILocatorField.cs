using System;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A named output field of a locator.
/// </summary>
public interface ILocatorField : IValidate, IItemsCopyPaste
{
    Guid Id { get; set; }

    string Name { get; set; }
}
