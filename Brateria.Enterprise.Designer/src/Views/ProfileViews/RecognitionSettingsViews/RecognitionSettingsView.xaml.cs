/*
 * Code-behind for a WPF user control whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews
{
    public partial class RecognitionSettingsView : UserControl
    {
        public RecognitionSettingsView()
        {
            InitializeComponent();
        }
    }
}
