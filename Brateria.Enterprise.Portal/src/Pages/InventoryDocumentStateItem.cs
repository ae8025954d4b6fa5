/*
 * Pairs a DocumentState value with the display text shown for it.
 */
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Portal.Pages
{
    public class InventoryDocumentStateItem
    {
        public DocumentState Value { get; set; }
        public string Text { get; set; } = string.Empty;
    }
}
