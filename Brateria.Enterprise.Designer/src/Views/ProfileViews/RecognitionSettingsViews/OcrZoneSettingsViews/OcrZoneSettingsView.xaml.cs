/*
 * Code-behind for a WPF user control; the constructor only loads its markup-defined layout.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews.OcrZoneSettingsViews
{
    public partial class OcrZoneSettingsView : UserControl
    {
        public OcrZoneSettingsView()
        {
            InitializeComponent();
        }
    }
}
