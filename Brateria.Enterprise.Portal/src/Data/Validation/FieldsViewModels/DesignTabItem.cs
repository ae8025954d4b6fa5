/*
 * Wraps a validation form tab as a view item whose Name is copied from the tab when the item is
 * built and can be changed later through the virtual property.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

namespace Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;

public class DesignTabItem 
{
    public DesignTabItem(ValidationFormTab tab)
    {
        Name = tab.Name;
    }

    public DesignTabItem(ValidationFormTab tab, IEnumerable<ValidationField> fields)
    {
        Name = tab.Name;
    }
    
    public virtual string Name { get; set; }
}
