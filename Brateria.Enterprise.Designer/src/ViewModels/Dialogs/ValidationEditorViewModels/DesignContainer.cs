/*
 * Keeps a tree of designer view models in step with the validation form container it wraps.
 * Children are added through AddItem or InsertItem. A subclass that subscribes
 * Children_CollectionChanged then copies each single add or remove into the container's Items list
 * at the same position. LoadItem maps each stored form item type to its view model. The Add
 * helpers build new form items with default texts and names, then pass them to AddItem. Context
 * menu entries carry command keys that RunContext dispatches to those helpers, and button and
 * group names are kept unique against MainParent.AllElements.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
  public abstract class DesignContainer : DesignBaseItem
  {
    public DesignContainer(ValidationFormBaseItem item, TreeViewItemViewModel parent) : base(item, parent)
    {
      BaseItem = item;
    }

    /// <summary>
    /// Only the first entry of NewItems or OldItems is read, so each change is expected to carry
    /// one item. On Add, the form item goes into Items at the index its view model now has in
    /// Children. For example, a view model inserted at Children index 1 puts its BaseItem at Items
    /// index 1, so both lists keep the same order.
    /// </summary>
    protected void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Add:
          {
            DesignBaseItem itemToAdd = (DesignBaseItem)e.NewItems[0];
            // The index is looked up after the add, so it reflects where Children actually placed
            // the item.
            int newIndex = Children.IndexOf(itemToAdd);

            Item.Items.Insert(newIndex, itemToAdd.BaseItem);

            itemToAdd.Parent = this;
            break;
          }
        case NotifyCollectionChangedAction.Remove:
          {
            // Removal from Items is by reference to the wrapped form item, not by position.
            DesignBaseItem itemToRemove = e.OldItems[0] as DesignBaseItem;
            Item.Items.Remove(itemToRemove.BaseItem);
            itemToRemove.Parent = null;
            break;
          }

        // Reset leaves Items untouched, so clearing Children does not clear the stored form.
        case NotifyCollectionChangedAction.Reset:
          {
            break;
          }
        default:
          // Move and Replace actions reach this branch and throw.
          throw new Exception("Unhandled accounts observablecollection action: " + e.Action);
      }
    }

    /// <summary>
    /// Evaluates to null when BaseItem is not a ValidationFormContainer, and every use of Items or
    /// ColWidths then throws.
    /// </summary>
    private ValidationFormContainer Item => BaseItem as ValidationFormContainer;


    /// <summary>
    /// Only the checkbox, combobox and textbox view models receive the field; every other type
    /// ignores it. An unrecognised item type throws, so this method never returns null.
    /// </summary>
    public DesignBaseItem LoadItem(ValidationField field, ValidationFormBaseItem item)
    {
      DesignBaseItem retValue;

      switch (item)
      {
        case ValidationFormButton button:
          retValue = new DesignButton(button, this);
          break;
        case ValidationFormLookupButton lookupButton:
          retValue = new DesignLookupButton(lookupButton, this);
          break;
        case ValidationFormCheckbox checkbox:
          retValue = new DesignCheckbox(field, this, checkbox);
          break;
        case ValidationFormCombobox combobox:
          retValue = new DesignCombobox(field, this, combobox);
          break;
        case ValidationFormTextBox textbox:
          retValue = new DesignTextBox(field, this, textbox);
          break;
        case ValidationFormExpander expander:
          retValue = new DesignExpander(expander, this);
          break;
        case ValidationFormTable table:
          retValue = new DesignTable(table, this);
          break;
        case ValidationFormPlaceHolder placeHolder:
          retValue = new DesignPlaceHolder(placeHolder, this);
          break;
        case ValidationFormLabel label:
          retValue = new DesignLabel(label, this);
          break;
        case ValidationFormCombiner combiner:
          retValue = new DesignCombine(combiner, this);
          break;
        default:
          throw new Exception("Invalid validation template design type: " + item);
      }
      return retValue;
    }

    [Display(Name = "Column widths", Order = 4, GroupName = "Label")]
    public string ColWidths
    {
      get => Item.ColWidths;
      set
      {
        try
        {
          // Every semicolon-separated part must parse as an int. For example, "20;30;50" is
          // stored, but "20;;50", "20;30;" and "20;abc" fail on an empty or non-numeric part.
          string[] splitValue = value.Split(';');
          foreach (string w in splitValue)
          {
            int.Parse(w);
          }
          Item.ColWidths = value;
        }
        catch (Exception)
        {
          // On failure the previous value stays in place. A null value also ends here, because
          // Split throws before anything is stored.
          MessageHandler.SendPopupError("Invalid column widths", "Column widths not valid. Allowed format: 20;30;50");
        }
      }
    }

    public void AddItem(DesignBaseItem item)
    {
      // When the collection handler is subscribed, this Add already inserts the form item into
      // Items and sets Parent. The explicit assignment below still covers containers without that
      // subscription.
      Children.Add(item);
      item.Parent = this;

      //Add all items to the list of all elements. This is used for uniqueness naming of the elements.
      MainParent.AllElements.Add(item);
    }

    public void InsertItem(int index, DesignBaseItem item)
    {
      // Same as AddItem, but the handler uses the view model's new index, so the form item lands
      // at the same position.
      Children.Insert(index, item);
      item.Parent = this;

      //Add all items to the list of all elements. This is used for uniqueness naming of the elements.
      MainParent.AllElements.Add(item);
    }

    public void RemoveItem(DesignBaseItem item)
    {
      Children.Remove(item);
      item.Parent = null;

      //Remove all items with the same field from the list of all elements
      MainParent.AllElements.RemoveAll(p => p.Field != null && p.Field == item.Field);
    }

    public override bool HasField(ValidationField field)
    {
      // Recurses through nested containers and returns true as soon as any child reports the
      // field; an empty container returns false.
      return Children.Any(p => (p as DesignBaseItem)!.HasField(field));
    }
    
    protected internal void AddButton()
    {
      string btnName = "Button1";
      int counter = 2;

      // Tries Button1, Button2 and so on until no element has that name, ignoring case. For
      // example, existing "button1" and "Button2" yield "Button3".
      while (MainParent.AllElements.Any(p => p.Name != null && p.Name.Equals(btnName, StringComparison.InvariantCultureIgnoreCase)))
      {
        btnName = "Button" + counter;
        counter++;
      }

      ValidationFormButton item = new ValidationFormButton()
      {
        Text = btnName,
        Name = btnName
      };

      DesignButton button = new DesignButton(item, this);

      AddItem(button);
    }

    protected internal void AddLookupButton()
    {
      // Lookup buttons get no name, so no uniqueness check is needed here.
      ValidationFormLookupButton item = new ValidationFormLookupButton()
      {
        Text = "Lookup",
        LookupType = ValidationFormLookupTypes.ValidationRule
      };

      DesignLookupButton button = new DesignLookupButton(item, this);

      AddItem(button);
    }

    protected internal void AddGroup()
    {
      string expName = "Group1";
      int counter = 2;

      // Same numbering scheme as AddButton, with the prefix Group; blank names are skipped in the
      // comparison.
      while (MainParent.AllElements.Any(p => !String.IsNullOrWhiteSpace(p.Name) && p.Name.Equals(expName, StringComparison.InvariantCultureIgnoreCase)))
      {
        expName = "Group" + counter;
        counter++;
      }

      ValidationFormExpander item = new ValidationFormExpander()
      {
        Header = "Validation Group",
        Name = expName
      };

      DesignExpander expander = new DesignExpander(item, this);

      AddItem(expander);
    }

    protected internal void AddCombine()
    {
      ValidationFormCombiner item = new ValidationFormCombiner();

      DesignCombine combo = new DesignCombine(item, this);

      AddItem(combo);
    }

    protected internal void AddPlaceHolder()
    {
      ValidationFormPlaceHolder item = new ValidationFormPlaceHolder();
      DesignPlaceHolder placeHolder = new DesignPlaceHolder(item, this);

      AddItem(placeHolder);
    }

    protected internal void AddTable()
    {
      // The fixed name is not checked against AllElements, so adding two tables gives both the
      // name MyTable.
      ValidationFormTable item = new ValidationFormTable() { Name = "MyTable" };

      DesignTable table = new DesignTable(item, this);

      AddItem(table);
    }

    protected internal void AddLabel()
    {
      ValidationFormLabel item = new ValidationFormLabel() { Text = "Label1", Name = "lbl1"};

      DesignLabel label = new DesignLabel(item, this);

      AddItem(label);
    }

    public override void ComposeContextMenuTree()
    {
      // The menu is rebuilt from scratch on each call, so entries never accumulate.
      ContextMenuItems.Clear();

      // The Add entry has no command of its own and only groups the sub-entries below it.
      ContextMenuItem item1 = new ContextMenuItem("ADD", "Add", (DelegateCommand)null, true, @"/Brateria.Enterprise.Designer;component/Images/a.add.png");

      ContextMenuItems.Add(item1);

      item1.SubItems.Add(new ContextMenuItem("ADDBUTTON", "Button", RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.button.png"));
      item1.SubItems.Add(new ContextMenuItem("ADDLOOKUPBUTTON", "Lookup button", RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.button.png"));
      // The Combine entry's flag is false inside a DesignCombine, and the Group entry's flag is
      // true only for a DesignTabItem; all other entries pass true.
      item1.SubItems.Add(new ContextMenuItem("ADDCOMBINE", "Combine", RunContextCommand, this is not DesignCombine, @"/Brateria.Enterprise.Designer;component/Images/a.combine.png"));
      item1.SubItems.Add(new ContextMenuItem("ADDEXPANDER", "Group", RunContextCommand, (this is DesignTabItem) == true, @"/Brateria.Enterprise.Designer;component/Images/a.group.png"));
      item1.SubItems.Add(new ContextMenuItem("ADDLABEL", "Label", RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.label.png"));
      item1.SubItems.Add(new ContextMenuItem("ADDPLACEHOLDER", "Placeholder", RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.placeholder.png"));
      item1.SubItems.Add(new ContextMenuItem("ADDTABLE", "Table", RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.table.png"));

      ContextMenuItems.Add(new ContextMenuItem("REMOVE", "Remove", RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.delete.png"));
    }

    protected override void RunContext(string param)
    {
      // Marks this node as selected before the action runs, so the main view model sees it as the
      // current item.
      MainParent.SelectedTemplateItem = this;

      // Keys are compared after ToUpper, so their case does not matter, and an unknown key such as
      // ADD does nothing. ADDEXPANDER creates a group through AddGroup.
      switch (param.ToUpper())
      {
        case "ADDBUTTON":
          AddButton();
          break;
        case "ADDLOOKUPBUTTON":
          AddLookupButton();
          break;
        case "ADDCOMBINE":
          AddCombine();
          break;
        case "ADDEXPANDER":
          AddGroup();
          break;
        case "ADDLABEL":
          AddLabel();
          break;
        case "ADDPLACEHOLDER":
          AddPlaceHolder();
          break;
        case "ADDTABLE":
          AddTable();
          break;
        case "REMOVE":
          MainParent.RemoveItem(this);
          break;
      }
    }
  }
}
