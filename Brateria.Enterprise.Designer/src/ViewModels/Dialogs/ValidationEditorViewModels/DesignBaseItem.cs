/*
 * Wraps a ValidationFormBaseItem as a node in the validation editor's tree and exposes its
 * settings as grid properties through Display attributes. MainParent finds the editor dialog by
 * walking up the Parent chain, and the context menu uses it to select and remove this node.
 * GenerateItem walks the tree back into the model: container nodes rebuild their item lists from
 * their child nodes, recursively. Subclasses set ObjectType and Field, which feed the tree label
 * and the Name shown in the grid.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public abstract class DesignBaseItem : TreeViewItemViewModel
    {
        public DesignBaseItem(ValidationFormBaseItem item, TreeViewItemViewModel parent) : base(parent, false)
        {
            BaseItem = item;
        }

        protected internal ValidationFormBaseItem BaseItem { get; set; }

        /// <summary>
        /// Requires a ValidationEditorDialogViewModel somewhere above this node. The loop stops
        /// only on that type, so a chain without one runs off its top end.
        /// </summary>
        [Display(AutoGenerateField = false)]
        protected ValidationEditorDialogViewModel MainParent
        {
            get
            {
                var p = Parent;
                while (!(p is ValidationEditorDialogViewModel))
                {
                    p = p.Parent;
                }

                return p as ValidationEditorDialogViewModel;
            }
        }

        [Display(AutoGenerateField = false)]
        public virtual string TreeDisplayValue => $"{ObjectType}: {Name}";

        [Display(Name = "Type", Order = 1, GroupName = "General")]
        public string ObjectType { get; protected set; }

        /// <summary>
        /// The setter discards assignments, so the grid cannot rename the node; the value comes
        /// from Field.Name.
        /// </summary>
        [Display(Name = "Name", Order = 2, GroupName = "General")]
        public override string Name
        {
            get => Field.Name;
            set
            {
            }
        }

        [Display(AutoGenerateField = false)]
        internal ValidationField Field { get; set; }

        /// <summary>
        /// The assembly path is turned into a URI path and unescaped, so a location such as
        /// C:\App\X.dll gives the icons folder beside it, C:\App\icons.
        /// </summary>
        protected string GetIconsDirectory()
        {
            var entryAssemblyLocation = Assembly.GetExecutingAssembly().Location;
            var uri = new UriBuilder(entryAssemblyLocation);
            var path = Uri.UnescapeDataString(uri.Path);
            return Path.Combine(Path.GetDirectoryName(path), "icons");
        }

        /// <summary>
        /// For expanders and combiners, the list is cleared before the children are added again, so
        /// repeated calls never duplicate entries and the order follows Children. Every child must
        /// be a DesignBaseItem, or the foreach cast fails. Other node types return BaseItem
        /// unchanged.
        /// </summary>
        protected internal virtual ValidationFormBaseItem GenerateItem()
        {
            switch (this)
            {
                case DesignExpander:
                    (BaseItem as ValidationFormExpander)!.Items.Clear();
                    foreach (DesignBaseItem design in Children)
                    {
                        (BaseItem as ValidationFormExpander)!.Items.Add(design.GenerateItem());
                    }

                    break;
                case DesignCombine:
                    (BaseItem as ValidationFormCombiner)!.Items.Clear();
                    foreach (DesignBaseItem design in Children)
                    {
                        (BaseItem as ValidationFormCombiner)!.Items.Add(design.GenerateItem());
                    }

                    break;
            }

            return BaseItem;
        }
        
        /// <summary>
        /// Subclasses override this; the base version matches no field.
        /// </summary>
        public virtual bool HasField(ValidationField field) => false;


        #region [ Context menu ]

        public override void ComposeContextMenuTree()
        {
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("REMOVE",
                                                     "Remove",
                                                     RunContextCommand,
                                                     true,
                                                     "/Brateria.Enterprise.Designer;component/Images/a.delete.png"));
        }

        /// <summary>
        /// The node is selected before dispatching, so even an unrecognised command changes the
        /// selection. The parameter is upper-cased, so "remove" also matches the REMOVE id above.
        /// </summary>
        protected override void RunContext(string param)
        {
            MainParent.SelectedTemplateItem = this;
            switch (param.ToUpper())
            {
                case "REMOVE":
                    MainParent.RemoveItem(this);
                    break;
            }
        }

        #endregion
    }
}
