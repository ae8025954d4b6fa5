using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for RedactionSettingsView.xaml
    /// </summary>
    public partial class RedactionSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public RedactionSettingsView()
        {
            // The code-behind only initializes the component; the panel works through bindings.
            InitializeComponent();
        }
    }
}
