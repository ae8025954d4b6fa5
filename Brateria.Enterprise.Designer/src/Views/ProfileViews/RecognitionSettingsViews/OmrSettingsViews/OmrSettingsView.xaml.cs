/*
 * Code-behind for a WPF user control; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews.OmrSettingsViews
{
    public partial class OmrSettingsView : UserControl
    {
        public OmrSettingsView()
        {
            InitializeComponent();
        }
    }
}
