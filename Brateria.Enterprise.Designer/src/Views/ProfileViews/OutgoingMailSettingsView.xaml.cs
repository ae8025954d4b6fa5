/*
 * WPF user control for outgoing mail settings whose code-behind only loads its markup, leaving
 * behavior to the markup.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for OutgoingMailSettingsView.xaml
    /// </summary>
    public partial class OutgoingMailSettingsView : UserControl
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public OutgoingMailSettingsView()
        {
            // Builds the control from markup; named elements are null until this call completes.
            InitializeComponent();
        }
    }
}
