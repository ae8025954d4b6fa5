/*
 * A label variant shown in the tree as the fixed text "<Placeholder>". It hides its name, text and
 * alignment from the generated property grid. Because those overrides are auto-properties, their
 * values live in this object's own backing fields and do not pass through the label's accessors.
 */
using System.ComponentModel.DataAnnotations;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignPlaceHolder : DesignLabel
    {
        #region Construction

        public DesignPlaceHolder(ValidationFormPlaceHolder item, TreeViewItemViewModel parent) : base(item, parent)
        {
            ObjectType = "<Placeholder>";
        }


        #endregion

        #region Properties

        [Display(AutoGenerateField = false)]
        public override string TreeDisplayValue => "<Placeholder>";

        #endregion

        #region Properties (Display)

        [Display(AutoGenerateField = false)]
        public override string Name { get; set; }
        
        [Display(AutoGenerateField = false)]
        public override string Text { get; set; }

        [Display(AutoGenerateField = false)]
        public override DesignFieldHorizontalAlignment HorizontalAlignment { get; set; }

        #endregion
    }
}
