using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for PdfTaggingSettingsView.xaml
    /// </summary>
    public partial class PdfTaggingSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public PdfTaggingSettingsView()
        {
            // Only the constructor; all behaviour comes from the XAML.
            InitializeComponent();
        }
    }
}
