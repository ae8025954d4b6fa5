/*
 * Code-behind with no logic of its own: the constructor loads the XAML-defined layout, which
 * carries all content and bindings.
 */
using System.Windows.Controls;


namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for SeparationSettingsView.xaml
    /// </summary>
    public partial class SeparationSettingsView : UserControl
    {
        #region Constructor
        public SeparationSettingsView()
        {
            InitializeComponent();
        } 
        #endregion
    }
}
