/*
 * Code-behind for a WPF user control whose constructor only builds the controls declared in its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ImageCleanupViews;

/// <summary>
/// Interaction logic for ImageCleanupSettingsView.xaml
/// </summary>
public partial class ImageCleanupSettingsView : UserControl
{
    public ImageCleanupSettingsView()
    {
        InitializeComponent();
    }
}
