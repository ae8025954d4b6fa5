/*
 * Declares a view model that composes its context menu and exposes RunContextCommand.
 */
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Common.UI.Gui
{
    interface IContextMenu
    {
        DelegateCommand RunContextCommand
        {
            get;
        }

        void ComposeContextMenu();
    }
}
