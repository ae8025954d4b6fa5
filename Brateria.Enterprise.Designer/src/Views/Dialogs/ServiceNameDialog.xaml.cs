/*
 * Code-behind for a service-name dialog that passes its save action to the view model. The save
 * button and pressing Enter in the text box both execute CreateServiceCommand on the
 * ServiceNameDialogViewModel in DataContext, and both pass the window itself as the parameter.
 * Cancel closes the window with a false result. Both save handlers cast DataContext directly, so
 * it must hold a ServiceNameDialogViewModel.
 */
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ServiceNameDialog.xaml
    /// </summary>
    public partial class ServiceNameDialog : RadWindow
    {
        //==================================================//
        //	constructors
        //==================================================//
        /// <summary>
        /// 初期化
        /// </summary>
        public ServiceNameDialog()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnSave_Click(object sender
                                      , RoutedEventArgs e)
        {
            ((ServiceNameDialogViewModel)DataContext).CreateServiceCommand.Execute(this);
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Enter triggers the save, and it has the same effect as clicking the save
            // button. Other keys released in the text box are ignored.
            if (e.Key == Key.Enter)
            {
                ((ServiceNameDialogViewModel)DataContext).CreateServiceCommand.Execute(this);
            }
        }
    }
}
