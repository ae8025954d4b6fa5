/*
 * Exposes a zone locator's registration fields as a collection of field view models. Additions to
 * and removals from Items are copied into Locator.RegistrationFields. A context menu offers add,
 * copy and remove, and copy and remove are enabled only while an item is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorZoneRegFieldsViewModel : ObservableObjectWithContext
    {
        public LocatorZoneRegFieldsViewModel(ZoneLocator locator)
        {
            Locator = locator;
        }

        public ZoneLocator Locator { get; set; }

        private RadObservableCollection<LocatorZoneRegFieldViewModel> _items;
        private LocatorZoneRegFieldViewModel _selectedItem;

        /// <summary>
        /// Only NewItems[0] and OldItems[0] are copied, so each notification is expected to carry a
        /// single item. A Reset, which clearing Items raises, leaves RegistrationFields as they
        /// are. Move and Replace throw.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    Locator.RegistrationFields.Add(((LocatorZoneRegFieldViewModel)e.NewItems[0]).Field);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Locator.RegistrationFields.Remove((e.OldItems[0] as LocatorZoneRegFieldViewModel).Field);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception("Unhandled Zone locator fields observablecollection action: " + e.Action.ToString());
            }
        }

        /// <summary>
        /// Created on first access so the handler is attached once, before any item can be added.
        /// </summary>
        public RadObservableCollection<LocatorZoneRegFieldViewModel> Items
        {
            get
            {
                if (_items is null)
                {
                    _items = new RadObservableCollection<LocatorZoneRegFieldViewModel>();
                    _items.CollectionChanged += Items_CollectionChanged;
                }

                return _items;
            }
        }

        public LocatorZoneRegFieldViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    OnPropertyChanged("SelectedItem");
                }
            }
        }

        protected internal void AddItem()
        {
        }

        protected internal void CopyItem()
        {
        }

        protected internal void RemoveItem()
        {
        }

        /// <summary>
        /// Adds a leading separator, then three commands routed through RunContextCommand to
        /// RunContext by their keys. Their enabled states are fixed at the moment the menu is
        /// composed.
        /// </summary>
        public override void ComposeContextMenu()
        {
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, base.RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, base.RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, base.RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        }

        /// <summary>
        /// Keys are matched after ToUpper, so case does not matter. An unknown key does nothing.
        /// </summary>
        protected override void RunContext(string param)
        {
            switch (param.ToUpper())
            {
                case "ADD":
                    AddItem();
                    break;
                case "COPY":
                    CopyItem();
                    break;
                case "REMOVE":
                    RemoveItem();
                    break;
            }
        }
    }
}
