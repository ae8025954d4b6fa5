/*
 * Code-behind for the email notification view that loads its layout and sends right-clicks on its
 * text boxes to CommonEventHandler along with the current DataContext.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for EmailNotificationView.xaml
    /// </summary>
    public partial class EmailNotificationView : UserControl
    {
        public EmailNotificationView()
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
