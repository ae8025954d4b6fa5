/*
 * Code-behind for a WPF user control; construction only loads the markup-defined layout.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews.BarcodeSettingsViews
{
    public partial class BarcodeEngineViewAspose : UserControl
    {
        public BarcodeEngineViewAspose()
        {
            InitializeComponent();
        }
    }
}
