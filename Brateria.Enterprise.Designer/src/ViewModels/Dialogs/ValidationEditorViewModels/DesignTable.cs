/*
 * Exposes a validation form table to the designer's property grid, with each shown property
 * reading and writing the underlying ValidationFormTable directly and raising no change
 * notification. Child design items are attached through AddItem, InsertItem and RemoveItem, which
 * keep the child list, each child's Parent and the top-level AllElements list in step. A lazily
 * built command asks the parent to refresh its available fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignTable : DesignBaseItem
    {
        private Telerik.Windows.Controls.DelegateCommand _fieldCollectionCommand;

        public DesignTable(ValidationFormTable formTable, TreeViewItemViewModel parent) : base(formTable, parent)
        {
            ObjectType = "Table";
        }

        #region Properties

        /// <summary>
        /// Hidden from generated editors; the other properties reach the table through this cast.
        /// </summary>
        [Display(AutoGenerateField = false)]
        public ValidationFormTable Table { get { return BaseItem as ValidationFormTable; } }

        internal Guid Id
        {
            get { return Table.Id; }
            set { Table.Id = value; }
        }

        [Display(Name = "Name", Order = 1, GroupName = "General")]
        public override string Name
        {
            get { return Table.Name; }
            set { Table.Name = value; }
        }

        [Display(Name = "Display name", Order = 1, GroupName = "Appearance")]
        public string DisplayName
        {
            get { return Table.DisplayName; }
            set { Table.DisplayName = value; }
        }

        [Display(Name = "Visible", Order = 2, GroupName = "Appearance")]
        public bool IsVisible
        {
            get { return Table.IsVisible; }
            set { Table.IsVisible = value; }
        }

        [Display(Name = "Allow empty table", Order = 2, GroupName = "Fields")]
        public bool AllowEmptyTable
        {
            get { return Table.AllowEmptyTable; }
            set { Table.AllowEmptyTable = value; }
        }
 
        /// <summary>
        /// Has no setter and is not assigned here, so it reads null unless a subclass overrides it.
        /// </summary>
        [Display(Name = "Fields", Order = 1, GroupName = "Fields")]
        public virtual string FieldsCollection { get; }

        [Display(AutoGenerateField = false)]
        public Telerik.Windows.Controls.DelegateCommand FieldCollectionCommand
        {
            get
            {
                // Created on first access and reused afterwards; its can-execute delegate always
                // returns true.
                if (_fieldCollectionCommand == null)
                {
                    _fieldCollectionCommand = new Telerik.Windows.Controls.DelegateCommand(p => ShowFieldCollection(), p => true);
                }
                return _fieldCollectionCommand;
            }
        }
        #endregion

        #region Methods
        internal bool HasField(string fieldName)
        {
            // The comparison ignores case under the invariant culture, so "amount" matches a field
            // named "Amount".
            return Table.Fields.Any(p => p.Name.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
        }
        protected void ShowFieldCollection()
        {
            // Only raises a change notification named AvailableFields on the parent; any visible
            // response depends on the parent's handlers.
            Parent.OnPropertyChanged("AvailableFields");
        }
        public void AddItem(DesignBaseItem item)
        {
            Children.Add(item);
            // Both attach paths set Parent and register the item in MainParent.AllElements, so the
            // three stay consistent.
            item.Parent = this;
            MainParent.AllElements.Add(item);
        }
        public void InsertItem(int index, DesignBaseItem item)
        {
            Children.Insert(index, item);
            item.Parent = this;
            MainParent.AllElements.Add(item);
        }
        public void RemoveItem(DesignBaseItem item)
        {
            // Reverses the attach steps: unregister, detach, then drop from Children.
            MainParent.AllElements.Remove(item);
            item.Parent = null;
            Children.Remove(item);
        }

        #endregion
    }
}
