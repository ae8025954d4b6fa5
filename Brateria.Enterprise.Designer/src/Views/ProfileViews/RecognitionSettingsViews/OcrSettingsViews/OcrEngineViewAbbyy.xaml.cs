/*
 * Code-behind for a WPF user control; the constructor just loads its XAML.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews.OcrSettingsViews
{
    public partial class OcrEngineViewAbbyy : UserControl
    {
        public OcrEngineViewAbbyy()
        {
            InitializeComponent();
        }
    }
}
