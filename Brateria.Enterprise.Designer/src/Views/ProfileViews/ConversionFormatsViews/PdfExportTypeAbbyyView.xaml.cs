/*
 * Code-behind that only runs InitializeComponent to build the control from its XAML; it defines no
 * event handlers or other logic.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ConversionFormatsViews
{
    /// <summary>
    /// Interaction logic for PdfExportTypeAbbyyView.xaml
    /// </summary>
    public partial class PdfExportTypeAbbyyView : UserControl
    {
        #region Constructors

        public PdfExportTypeAbbyyView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
