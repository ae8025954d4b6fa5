/*
 * Code-behind that loads the XAML and hands text boxes' preview right-button presses, along with
 * the DataContext, to the shared CommonEventHandler.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.AnnotationViews
{
    public partial class TextAnnotationView : UserControl
    {
        public TextAnnotationView()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
