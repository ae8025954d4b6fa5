/*
 * Code-behind for a control that only loads its XAML layout through InitializeComponent and adds
 * no handlers or logic of its own.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ConversionFormatsViews
{
    /// <summary>
    /// Interaction logic for PdfExportSettingsView.xaml
    /// </summary>
    public partial class PdfExportSettingsView : UserControl
    {
        #region Constructors

        public PdfExportSettingsView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
