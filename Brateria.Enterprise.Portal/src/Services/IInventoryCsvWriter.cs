/*
 * Declares one asynchronous write of an export ticket into a destination stream, with
 * cancellation.
 */
namespace Brateria.Enterprise.Portal.Services
{
    public interface IInventoryCsvWriter
    {
        Task WriteAsync(InventoryQueryExportTickets.Ticket ticket, Stream destination, CancellationToken cancellationToken);
    }
}
