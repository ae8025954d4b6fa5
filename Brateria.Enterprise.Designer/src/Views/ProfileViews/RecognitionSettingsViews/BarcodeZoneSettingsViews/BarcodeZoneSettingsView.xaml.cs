/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews.BarcodeZoneSettingsViews
{
    public partial class BarcodeZoneSettingsView : UserControl
    {
        public BarcodeZoneSettingsView()
        {
            InitializeComponent();
        }
    }
}
