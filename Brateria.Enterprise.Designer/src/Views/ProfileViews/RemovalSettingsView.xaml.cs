using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for RemovalSettingsView.xaml
    /// </summary>
    public partial class RemovalSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public RemovalSettingsView()
        {
            // Only the constructor is here; the panel's behaviour is defined in XAML.
            InitializeComponent();
        }
    }
}
