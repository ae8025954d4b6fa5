/*
 * Chooses a row style for paste items by their conflict status, using three style properties that
 * must be assigned from outside; any other item falls back to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    public class ConflictStatusRowStyleSelector : StyleSelector
    {
        public Style WillBeAddedStyle { get; set; }
        public Style SameContentStyle { get; set; }
        public Style DifferentContentStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is PasteComponentItem pasteItem)
            {
                // A status outside the three listed cases also falls back to the base selector,
                // and a style property left unset yields null for its rows.
                return pasteItem.Status switch
                {
                    ConflictStatus.WillBeAdded => WillBeAddedStyle,
                    ConflictStatus.SameContent => SameContentStyle,
                    ConflictStatus.DifferentContent => DifferentContentStyle,
                    _ => base.SelectStyle(item, container)
                };
            }
            return base.SelectStyle(item, container);
        }
    }
}
