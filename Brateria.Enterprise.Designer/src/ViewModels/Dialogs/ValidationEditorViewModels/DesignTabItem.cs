/*
 * Wraps a validation form tab for the visual designer, pairing the tab settings object with a WPF
 * Grid that hosts its content. The tab-loading constructor first runs the general constructor to
 * create the grid, then builds a design object for each stored item and adds one grid row per
 * item. Name and TabWidth write straight through to the tab and raise change notifications.
 * GenerateItem writes the designer's current children back into the tab's item list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignTabItem :DesignContainer
    {
        public DesignTabItem(ValidationFormTab tab, IEnumerable<ValidationField> fields, ValidationEditorDialogViewModel parent)
            : this((ValidationFormBaseItem)tab, parent)
        {
            // Items are loaded in their stored order, so the designer children and grid rows
            // follow the saved layout.
            foreach (var item in tab.Items)
            {
                // A field item needs its matching ValidationField, found by exact, case-sensitive
                // Name, and First throws if there is no match, so fields must cover every field
                // item in the tab; non-field items get null.
                var design = LoadItem(item is ValidationFormField ? fields.First(p => p.Name.Equals(item.Name)) : null, item);
                AddItem(design);
                Grid.RowDefinitions.Add(new RowDefinition());
            }
            // Subscribed only after the loop, so the handler sees none of the initial additions.
            Children.CollectionChanged += Children_CollectionChanged;
        }
        public DesignTabItem(ValidationFormBaseItem item, ValidationEditorDialogViewModel parent) : base(item, parent)
        {
            ObjectType = "Tab item";
            Parent = parent;
            Grid = new Grid
            {
                Background = new SolidColorBrush(Colors.WhiteSmoke),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
        }

        [Display(AutoGenerateField = false)]
        public Grid Grid { get; set; }

        /// <summary>
        /// Reads null when the base item is not a ValidationFormTab.
        /// </summary>
        private ValidationFormTab Item { get { return BaseItem as ValidationFormTab; } }

        [Display(Name = "Name", Order = 2, GroupName = "General")]
        public override string Name
        {
            get { return Item.Name; }
            set
            {
                Item.Name = value;
                OnPropertyChanged();
            }
        }

        [Display(Name = "Tab width", Order = 3, GroupName = "View", Description = "Width of this tab. Values below 300px will be ignored")]
        public int TabWidth
        {
            get { return Item.TabWidth; }
            set
            {
                Item.TabWidth = value;
                OnPropertyChanged();
            }
        }

        #region Methods

        protected internal override ValidationFormBaseItem GenerateItem()
        {
            // Clearing first makes the tab mirror Children exactly, so removed designer items are
            // not left behind and the list is rebuilt in the current child order.
            Item.Items.Clear();
            foreach (DesignBaseItem item in Children)
            {
                Item.Items.Add(item.GenerateItem());
            }
            return Item;
        }
        #endregion
    }

}
