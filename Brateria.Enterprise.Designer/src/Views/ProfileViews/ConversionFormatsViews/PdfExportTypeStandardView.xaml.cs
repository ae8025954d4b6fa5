/*
 * Code-behind for a control that just loads its XAML-defined layout through InitializeComponent,
 * with no handlers or other code of its own.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ConversionFormatsViews
{
    /// <summary>
    /// Interaction logic for PdfExportTypeStandardView.xaml
    /// </summary>
    public partial class PdfExportTypeStandardView : UserControl
    {
        #region Constructors

        public PdfExportTypeStandardView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
