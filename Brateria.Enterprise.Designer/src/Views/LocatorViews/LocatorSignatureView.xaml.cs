/*
 * Code-behind for the signature locator view; its only logic sends the preview mouse-wheel event
 * to the CommonEventHandler method that the other locator views also use.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorSignatureView.xaml
    /// </summary>
    public partial class LocatorSignatureView : UserControl
    {
        public LocatorSignatureView()
        {
            InitializeComponent();
        }
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
    }
}
