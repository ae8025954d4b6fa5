/*
 * Represents a text label in the designer tree, exposing its text and horizontal alignment for
 * editing.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using System.ComponentModel.DataAnnotations;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
  public class DesignLabel : DesignBaseItem
  {
    public DesignLabel(ValidationFormLabel item, TreeViewItemViewModel parent) : base(item, parent)
    {
      ObjectType = "Label";
    }

    private ValidationFormLabel Item => BaseItem as ValidationFormLabel;

    [Display(AutoGenerateField = false)]
    public override string TreeDisplayValue => ObjectType + ": " + Text;

    [Display(Name = "Text", Order = 1, GroupName = "Appearance")]
    public virtual string Text
    {
      get => Item.Text;
      set => Item.Text = value;
    }

    [Display(Name = "Horizontal Alignment", Order = 1, GroupName = "Appearance")]
    public virtual DesignFieldHorizontalAlignment HorizontalAlignment
    {
      get => Item.HorizontalAlignment;
      set
      {
        Item.HorizontalAlignment = value;
        // Raises the change notification explicitly, which the Text setter does not do.
        OnPropertyChanged("HorizontalAlignment");
      }
    }

   
    [Display(AutoGenerateField = false)]
    public override string Name
    {
      // Always an empty string, so a label never collides with the button or group name checks,
      // which compare against non-empty candidates.
      get => "";
      set {}
    }
  }
}
