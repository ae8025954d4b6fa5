/*
 * Edits the text fields of one zone locator through a bindable list of item view models whose adds
 * and removes are copied into Locator.Fields by one change handler. AddItem, CopyItem and
 * RemoveItem only change that list, and the handler keeps the locator in step. The context menu
 * sends its keys to RunContext, which picks the action; Copy and Remove act on SelectedItem.
 */
using System.Collections.Specialized;
using System.ComponentModel;

using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;

using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorZoneFieldsViewModel : ObservableObjectWithContext
    {
        private RadObservableCollection<LocatorZoneItemViewModel> _items;
        private LocatorZoneTextFieldViewModel _selectedItem;

        public LocatorZoneFieldsViewModel(ZoneLocator locator)
            : base()
        {
            Locator = locator;
        }

        public ZoneLocator Locator { get; set; }

        /// <summary>
        /// Reads only the first new or old item of each event, so each change must carry one item.
        /// Reset leaves Locator.Fields as it was, and Move, Replace or any other action throws.
        /// </summary>
        private void Fields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    Locator.Fields.Add(((LocatorZoneTextFieldViewModel)e.NewItems[0]).Field);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Locator.Fields.Remove((e.OldItems[0] as LocatorZoneTextFieldViewModel).Field);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Not supported
                    break;
                default:
                    throw new Exception("Unhandled Zone locator fields observablecollection action: " + e.Action.ToString());
            }
        }

        /// <summary>
        /// Gets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public RadObservableCollection<LocatorZoneItemViewModel> Items
        {
            get
            {
                // The handler is attached as soon as the list is built, before any item can be
                // added through it.
                if (_items == null)
                {
                    _items = new RadObservableCollection<LocatorZoneItemViewModel>();
                    _items.CollectionChanged += Fields_CollectionChanged;
                }
                return _items;
            }
        }

        public LocatorZoneTextFieldViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }

        /// <summary>
        /// Adds a text field with a new Id, named by the first free name of the form &lt;New Field
        /// n&gt;.
        /// </summary>
        protected internal void AddItem()
        {
            ZoneLocatorTextField settings = new();

            int counter = 1;

            settings.Id = Guid.NewGuid();
            settings.Name = "<New Field " + (1).ToString() + ">";



            // With <New Field 1> taken, the counter gives 1 once more and then 2, so the loop ends
            // at <New Field 2>.
            while (Items.Any(p => p.Name.Equals(settings.Name)))
            {
                settings.Name = "<New Field " + (counter++).ToString() + ">";
            }        

            // Adding to Items raises Add, which also adds the field to Locator.Fields.
            Items.Add(new LocatorZoneTextFieldViewModel(0, 0, settings, Locator.Fields, null, null));
        }


        /// <summary>
        /// Adds a clone of the selected item's field with a unique name and a new Id; does nothing
        /// when nothing is selected.
        /// </summary>
        protected internal void CopyItem()
        {
            if (SelectedItem != null)
            {

                // Make new item from copy
                ZoneLocatorTextField settings = ObjectCopier.Clone(SelectedItem.Field);

                int counter = 1;
                // The base name is kept so suffixes do not stack: if Total is taken and Total -
                // Copy1 exists, the loop ends at Total - Copy2.
                string name = settings.Name;
                // Get unique name
                while (Items.Any(p => p.Name.Equals(settings.Name)))
                {
                    settings.Name = name + " - Copy" + (counter++).ToString();
                }

                // New guid
                settings.Id = Guid.NewGuid();

                Items.Add(new LocatorZoneTextFieldViewModel(0, 0, settings, Locator.Fields, null, null));
            }
        }

        /// <summary>
        /// The change handler drops the field from Locator.Fields; Items is announced as changed
        /// even when nothing was selected.
        /// </summary>
        protected internal void RemoveItem()
        {
            if (SelectedItem != null)
            {
                MessageHandler.SendMessage("Field removed: " + SelectedItem.Name);

                _items.Remove(SelectedItem);
            }

            OnPropertyChanged(nameof(Items));
        }

        /// <summary>
        /// Rebuilt on each call, so Copy and Remove are enabled only if an item is selected when
        /// the menu is composed.
        /// </summary>
        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, (SelectedItem != null), "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, (SelectedItem != null), "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        }

        /// <summary>
        /// Matching is case-insensitive against the keys set in ComposeContextMenu, and an unknown
        /// key does nothing.
        /// </summary>
        protected override void RunContext(string param)
        {
            switch (param.ToUpper())
            {
                case "ADD": AddItem(); break;
                case "COPY": CopyItem(); break;
                case "REMOVE": RemoveItem(); break;
            }
        }
    }
}
