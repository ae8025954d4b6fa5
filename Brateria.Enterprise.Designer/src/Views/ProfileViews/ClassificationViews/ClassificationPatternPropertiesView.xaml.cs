/*
 * Code-behind for the pattern properties control; its only handler forwards preview mouse-wheel
 * events to CommonEventHandler.HandlePreviewMouseWheel, so scrolling here behaves like other views
 * that call the same routine.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ClassificationViews
{
    /// <summary>
    /// Interaction logic for ClassificationPatternPropertiesView.xaml
    /// </summary>
    public partial class ClassificationPatternPropertiesView : UserControl
    {
        #region Constructors

        public ClassificationPatternPropertiesView()
        {
            InitializeComponent();
        }
        #endregion

        #region Event handler

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        #endregion
    }
}
