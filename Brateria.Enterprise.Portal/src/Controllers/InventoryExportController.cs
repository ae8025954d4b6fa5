using Microsoft.AspNetCore.Mvc;
using Brateria.Enterprise.Portal.Services;

namespace Brateria.Enterprise.Portal.Controllers;

/// <summary>
/// /inventory/export/{ticket}: the CSV download the inventory query page opens (downloadInventoryQuery). The ticket that
/// the page issued for the signed-in user holds the repository, the query and its parameters, and is spent on first use.
/// </summary>
[Route("inventory/export")]
public class InventoryExportController : Controller
{
    private readonly InventoryQueryExportTickets _tickets;
    private readonly IInventoryExportAccess _access;
    private readonly IInventoryCsvWriter _writer;

    public InventoryExportController(InventoryQueryExportTickets tickets, IInventoryExportAccess access, IInventoryCsvWriter writer)
    {
        _tickets = tickets;
        _access = access;
        _writer = writer;
    }

    [HttpGet("{ticket}")]
    public async Task<IActionResult> Export(string ticket, CancellationToken cancellationToken)
    {
        if (!await _access.CanViewAsync(User))
        {
            return Forbid();
        }

        var taken = _tickets.Take(ticket, User);
        if (taken == null)
        {
            return NotFound();
        }

        Response.ContentType = "text/csv; charset=utf-8";
        Response.Headers.ContentDisposition = $"attachment; filename=\"inventory_{DateTime.Now:yyyyMMddHHmmss}.csv\"";
        await _writer.WriteAsync(taken, Response.Body, cancellationToken);
        return new EmptyResult();
    }
}
