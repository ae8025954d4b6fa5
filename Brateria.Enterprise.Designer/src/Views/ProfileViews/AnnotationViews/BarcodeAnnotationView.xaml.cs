/*
 * Code-behind that only loads the XAML and forwards each text box's preview right-button press,
 * with the current DataContext, to the shared CommonEventHandler.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.AnnotationViews
{
    public partial class BarcodeAnnotationView : UserControl
    {
        public BarcodeAnnotationView()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
