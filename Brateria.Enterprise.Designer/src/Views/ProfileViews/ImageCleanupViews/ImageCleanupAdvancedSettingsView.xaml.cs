/*
 * Code-behind for a WPF user control; the constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ImageCleanupViews
{
    public partial class ImageCleanupAdvancedSettingsView : UserControl
    {
        public ImageCleanupAdvancedSettingsView()
        {
            InitializeComponent();
        }
    }
}
