/*
 * WPF user control whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    public partial class ProfileSaveView : UserControl
    {
        public ProfileSaveView()
        {
            InitializeComponent();
        }
    }
}
