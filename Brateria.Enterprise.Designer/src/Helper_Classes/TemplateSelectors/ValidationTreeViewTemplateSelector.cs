using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors
{
    /// <summary>
    /// Template selector that returns a parent template (containers) and 
    /// and a child template (items) for a TreeView.
    /// </summary>
    public class ValidationTreeViewTemplateSelector : DataTemplateSelector
    {
        #region Properties

        /// <summary>
        /// Gets or sets the parent template used for the tree view items.
        /// </summary>
        public HierarchicalDataTemplate TreeParentTemplate { get; set; }

        /// <summary>
        /// Gets or sets the child template used for the tree view items.
        /// </summary>
        public DataTemplate TreeChildTemplate { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Chooses the correct data template based on the provided type.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Containers and tables get the hierarchical template so their children can expand.
            // Every other item, including null, gets the child template, so this selector never
            // defers to the base selector.
            if (item is ViewModels.Dialogs.ValidationEditorViewModels.DesignContainer || item is ViewModels.Dialogs.ValidationEditorViewModels.DesignTable)
            {
                return TreeParentTemplate;
            }
            else
            {
                return TreeChildTemplate;
            }
        }

        #endregion
    }
}
