/*
 * Represents one validation field in the designer tree, binding the ValidationField for name,
 * read-only state and type, and the form field for its label text.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using System.ComponentModel.DataAnnotations;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
  public class DesignField : DesignBaseItem
  {
    public DesignField(ValidationField field, ValidationFormBaseItem item, TreeViewItemViewModel parent):base(item, parent)
    {
      Field = field;
      ObjectType = "Field";
    }

    private ValidationFormField Item => BaseItem as ValidationFormField;

    /// <summary>
    /// Hidden from the property grid; the setter discards values because the name always comes from
    /// the field.
    /// </summary>
    [Display(AutoGenerateField = false)]
    public override string Name
    {
      get => Field.Name;
      set {}
    }

    [Display(Name = "Name", Order = 2, GroupName = "General")]
    public string FieldName
    {
      // Read-only copy of the field name shown in the General group.
      get => Field.Name;
    }

    [Display(Name = "Read only", Order = 3, GroupName = "Appearance")]
    public virtual bool IsReadOnly
    {
      get => Field.IsReadOnly;
      set => Field.IsReadOnly = value;
    }

    [Display(Name = "Type", Order = 0, GroupName = "Appearance")]
    public DesignFieldTypes Type
    {
      get
      {
        return Field.DesignFieldType;
      }
      set
      {
        // An unchanged value does nothing. Otherwise the new type is stored and
        // MainParent.ChangeFieldType is asked to act on this node.
        if ((Field != null) && Field.DesignFieldType != value)
        {
          Field.DesignFieldType = value;
          MainParent.ChangeFieldType(this, value);
        }
      }
    }


    [Display(Name = "Text", Order = 4, GroupName = "Label")]
    public string LabelText
    {
      get => Item.LabelText;
      // Surrounding whitespace is trimmed, and a null value is stored as null.
      set => Item.LabelText = value?.Trim();
    }

    public override bool HasField(ValidationField field)
    {
      // Compares names with case-sensitive ordinal equality, unlike the case-insensitive name
      // checks used in containers.
      return Name.Equals(field.Name);
    }
  }
}
