/*
 * Declares the per-document result of the invoice locator: one IAlternative per header value and
 * amount, plus the file and workflow document it came from.
 */
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// The header values and amounts the invoice locator found in one document.
/// </summary>
public interface IInvoiceLocatorResult
{
    /// <summary>
    /// Net amounts run from 0 to 4, but tax amounts and tax rates run from 1 to 4, so NetAmount0
    /// has no tax counterpart.
    /// </summary>
    IAlternative NetAmount0 { get; set; }
    IAlternative NetAmount1 { get; set; }
    IAlternative NetAmount2 { get; set; }
    IAlternative NetAmount3 { get; set; }
    IAlternative NetAmount4 { get; set; }
    IAlternative TaxAmount1 { get; set; }
    IAlternative TaxAmount2 { get; set; }
    IAlternative TaxAmount3 { get; set; }
    IAlternative TaxAmount4 { get; set; }
    IAlternative TaxRate1 { get; set; }
    IAlternative TaxRate2 { get; set; }
    IAlternative TaxRate3 { get; set; }
    IAlternative TaxRate4 { get; set; }
    IAlternative SubTotal { get; set; }
    IAlternative Total { get; set; }
    IAlternative TaxTotal { get; set; }
    IAlternative Cost1 { get; set; }
    IAlternative Cost2 { get; set; }
    IAlternative Discount { get; set; }
    IAlternative Currency { get; set; }
    IAlternative InvoiceNumber { get; set; }
    IAlternative InvoiceDate { get; set; }
    IAlternative InvoiceType { get; set; }

    string FileNameFull { get; set; }

    /// <summary>
    /// Only a getter is declared, so callers set the file name only through FileNameFull.
    /// </summary>
    string FileName { get; }

    WorkflowDocument Document { get; set; }
}
