using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for MergeSettingsView.xaml
    /// </summary>
    public partial class MergeSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public MergeSettingsView()
        {
            // Nothing besides the constructor; behaviour is defined in XAML.
            InitializeComponent();
        }
    }
}
