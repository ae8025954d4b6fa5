/*
 * Adds sorting and paging of the document history rows to the inventory query page. SortHistory
 * records the chosen field and direction and returns to the first page. VisibleHistory orders
 * DocumentHistoryItems by that choice and returns one page of 15 rows.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Portal.Shared;
using Brateria.Enterprise.Portal.Shared.Components;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages
{
    [Authorize]
    [Authorize(Policy = "AppInventory")]
    [Layout(typeof(MainLayout))]
    [Route("/inventoryquery")]
    public partial class InventoryQuery : InventoryQueryModel
    {
        /// <summary>
        /// A null value falls through to ordering by Note once a direction is set.
        /// </summary>
        private string? _historySort;
        private EvviviaSortDirection _historyDirection;
        private int _historyPage = 1;
        private InventoryDocumentHistoryItem? _selectedHistory;

        private void SortHistory(string field, EvviviaSortDirection direction)
        {
            _historySort = field;
            _historyDirection = direction;
            // A new order starts from the first rows instead of keeping an unrelated page
            // position.
            _historyPage = 1;
        }

        private IEnumerable<InventoryDocumentHistoryItem> VisibleHistory
        {
            get
            {
                IEnumerable<InventoryDocumentHistoryItem> rows = DocumentHistoryItems;
                // Any field name not listed, including null, sorts by Note.
                Func<InventoryDocumentHistoryItem, object?> order = row => _historySort switch {
                    nameof(InventoryDocumentHistoryItem.EventTime) => row.EventTime,
                    nameof(InventoryDocumentHistoryItem.FromProcessStep) => row.FromProcessStep,
                    nameof(InventoryDocumentHistoryItem.ToProcessStep) => row.ToProcessStep,
                    nameof(InventoryDocumentHistoryItem.FromState) => row.FromState,
                    nameof(InventoryDocumentHistoryItem.ToState) => row.ToState,
                    nameof(InventoryDocumentHistoryItem.User) => row.User,
                    _ => row.Note
                };
                // A direction other than Ascending or Descending keeps the rows in their source
                // order.
                rows = _historyDirection == EvviviaSortDirection.Ascending ? rows.OrderBy(order)
                    : _historyDirection == EvviviaSortDirection.Descending ? rows.OrderByDescending(order)
                    : rows;
                const int pageSize = 15;
                // Example: 31 items give Ceiling(31/15) = 3 pages, and 0 items still give 1 page.
                int pageCount = Math.Max(1, (int)Math.Ceiling(DocumentHistoryItems.Count / (double)pageSize));
                // The getter writes the clamped value back, so page 5 becomes 3 once only 3 pages
                // remain.
                var page = _historyPage = Math.Clamp(_historyPage, 1, pageCount);
                // For page 3 this skips 30 rows, which leaves 1 row from 31 items.
                return rows.Skip((page - 1) * pageSize).Take(pageSize);
            }
        }
    }
}
