/*
 * Code-behind for a WPF user control whose constructor just loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews.BarcodeSettingsViews
{
    public partial class BarcodeEngineViewAbbyy : UserControl
    {
        public BarcodeEngineViewAbbyy()
        {
            InitializeComponent();
        }
    }
}
