/*
 * Code-behind for a user control that only builds its content from the markup, so any behaviour
 * comes from that markup and the DataContext it is given.
 */
using Microsoft.Win32;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.RuleViews
{
    /// <summary>
    /// Interaction logic for ProfileStringSelectView.xaml
    /// </summary>
    public partial class ProfileStringSelectView : UserControl
    {
        public ProfileStringSelectView()
        {
            InitializeComponent();
        }
    }
}
