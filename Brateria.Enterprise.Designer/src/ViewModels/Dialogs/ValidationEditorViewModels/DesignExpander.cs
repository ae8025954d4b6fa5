/*
 * Wraps a stored expander as a container node. Its constructor builds child view models from the
 * saved items, and its properties edit the header, the name and the expanded state.
 */
using System.Linq;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using System.ComponentModel.DataAnnotations;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
  public class DesignExpander : DesignContainer
  {
    public DesignExpander(ValidationFormExpander item, TreeViewItemViewModel parent) : base(item, parent)
    {
      ObjectType = "Expander Group";
      foreach (ValidationFormBaseItem baseItem in item.Items)
      {
        // A field item is paired with the ValidationField of the same name in CurrentFieldsAll on
        // the dialog two levels up. First throws if no field has that name, and the cast needs the
        // grandparent to be that dialog.
        DesignBaseItem localItem = LoadItem(baseItem is ValidationFormField
          ? (parent.Parent as ValidationEditorDialogViewModel).CurrentFieldsAll.First(p => p.Name.Equals(baseItem.Name))
          : null, baseItem);

        if (localItem != null)
        {
          AddItem(localItem);
        }
      }

      // Subscribing only after loading stops the AddItem calls above from inserting the already
      // stored items into Items a second time.
      Children.CollectionChanged += Children_CollectionChanged;
    }

    private ValidationFormExpander Item => BaseItem as ValidationFormExpander;

    [Display(Name = "Header", Order = 1, GroupName = "Appearance")]
    public string Header
    {
      get => Item.Header;
      set => Item.Header = value;
    }

    public override string Name
    {
      get => Item.Name;
      set
      {
        // A name already used by any element, ignoring case, is silently ignored. This includes
        // the expander's own current name.
        if (!MainParent.AllElements.Any(p=>p.Name != null && p.Name.Equals(value, System.StringComparison.InvariantCultureIgnoreCase)))
        {
          Item.Name = value;
        }
      }
    }

    [Display(Name = "Expanded", Order = 2, GroupName = "Appearance")]
    public bool IsExpanderExpanded
    {
      get => Item.IsExpanded;
      set => Item.IsExpanded = value;
    }
  }
}
