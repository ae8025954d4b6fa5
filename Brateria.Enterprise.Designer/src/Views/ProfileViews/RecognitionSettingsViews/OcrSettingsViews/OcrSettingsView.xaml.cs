/*
 * Code-behind for a WPF user control whose constructor just loads its XAML.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews.OcrSettingsViews
{
    public partial class OcrSettingsView : UserControl
    {
        public OcrSettingsView()
        {
            InitializeComponent();
        }
    }
}
