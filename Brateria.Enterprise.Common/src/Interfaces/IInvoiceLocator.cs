using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator that reads the header and amounts of invoices.
/// </summary>
public interface IInvoiceLocator : ILocator
{
    List<IInvoiceLocatorField> Fields { get; set; }
}
