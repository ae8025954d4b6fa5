/*
 * Code-behind for the extended information export view that loads its layout and sends
 * right-clicks on its text boxes to CommonEventHandler along with the current DataContext.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ExtInfoExportView.xaml
    /// </summary>
    public partial class ExtInfoExportView : UserControl
    {
        public ExtInfoExportView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The preview event tunnels, so the shared handler runs before the text box handles the
        /// right-click itself.
        /// </summary>
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
