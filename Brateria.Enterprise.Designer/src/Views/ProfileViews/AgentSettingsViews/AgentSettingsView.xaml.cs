/*
 * Code-behind whose only logic passes a text box's preview right-button press, with the current
 * DataContext, to the shared CommonEventHandler before normal handling.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.AgentSettingsViews
{
    public partial class AgentSettingsView : UserControl
    {
        public AgentSettingsView()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
