/*
 * Shows a combiner group in the tree and builds its child nodes from the combiner's stored items
 * when it is constructed. Form-field entries are matched to editor fields by name before loading.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignCombine : DesignContainer
    {
        public DesignCombine(ValidationFormCombiner item, TreeViewItemViewModel parent) : base(item, parent)
        {
            ObjectType = "Combine";
            // Entries that are ValidationFormField are matched by name against
            // MainParent.CurrentFieldsAll. First throws if no field has that name, and MainParent
            // needs the parent chain to reach the dialog already. Other entries get a null field,
            // and a null result from LoadItem is skipped.
            foreach (var itemBaseItem in item.Items)
            {
                var design = LoadItem(itemBaseItem is ValidationFormField ? MainParent.CurrentFieldsAll.First(p => p.Name.Equals(itemBaseItem.Name)) : null
                    , itemBaseItem);
                if (design != null)
                {
                    AddItem(design);
                }
            }
            
            // Subscribed after loading, so the AddItem calls above do not invoke the handler.
            Children.CollectionChanged += Children_CollectionChanged;
        }

        public override string TreeDisplayValue => ObjectType;

        private ValidationFormCombiner Item => BaseItem as ValidationFormCombiner;
        
        /// <summary>
        /// A plain stored value hidden from the grid, unlike the base Name, which reads from Field.
        /// </summary>
        [Display(AutoGenerateField = false)]
        public override string Name { get; set; }
    }
}
