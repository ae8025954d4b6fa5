using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A field of the invoice locator (amount, date, number...).
/// </summary>
public interface IInvoiceLocatorField : ILocatorField
{
    int MaxAlternatives { get; set; }

    int AlternativeIndex { get; set; }

    string DefaultValue { get; set; }

    string MergeChars { get; set; }

    bool IsFixedField { get; set; }

    List<IAlternative> Results { get; set; }
}
