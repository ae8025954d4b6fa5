/*
 * Wraps a validation form tab for the design view. Only the tab's name is kept. Both constructors
 * copy Name from the tab and nothing else, so passing a null tab throws a NullReferenceException.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data.Validation;
using System.Collections.Generic;
using System.ComponentModel.Design;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels
{
    public class DesignTabItem
    {
        public DesignTabItem(ValidationFormTab tab)
        {
            Name = tab.Name;
        }

        /// <summary>
        /// Sets Name exactly as the one-argument constructor does.
        /// </summary>
        public DesignTabItem(ValidationFormTab tab, IEnumerable<Activities.Validation.Settings.ValidationField> fields)
        {
            Name = tab.Name;
        }

        public virtual string Name { get; set; }

    }
}
