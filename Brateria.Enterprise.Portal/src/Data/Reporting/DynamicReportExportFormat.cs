/*
 * Report export formats; Pdf is zero, so an unset format means Pdf.
 */
namespace Brateria.Enterprise.Portal.Data.Reporting
{
    public enum DynamicReportExportFormat
    {
        Pdf,
        Excel
    }
}
