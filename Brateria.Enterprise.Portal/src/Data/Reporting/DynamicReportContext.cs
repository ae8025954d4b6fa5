/*
 * Two reporting contexts; PortalReporting is zero, the default for unset values.
 */
namespace Brateria.Enterprise.Portal.Data.Reporting
{
    public enum DynamicReportContext
    {
        PortalReporting,
        InventoryReporting
    }
}
