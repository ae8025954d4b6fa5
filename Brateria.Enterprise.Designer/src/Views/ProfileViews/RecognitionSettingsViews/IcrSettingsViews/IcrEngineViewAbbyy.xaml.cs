/*
 * Code-behind for a WPF user control; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.RecognitionSettingsViews.IcrSettingsViews
{
    public partial class IcrEngineViewAbbyy : UserControl
    {
        public IcrEngineViewAbbyy()
        {
            InitializeComponent();
        }
    }
}
