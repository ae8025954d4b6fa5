/*
 * Holds a name, an icon path and an image for a tree item, and raises change notices for selection
 * and expansion only when the value actually changes.
 */
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels;

/// <summary>View model for an arbitrary named item</summary>
public class NamedViewModel : ViewModelBase
{
    #region Properties

    /// <summary>
    /// These three auto-properties raise no change notice, so they must be set before the item is
    /// bound.
    /// </summary>
    public string Name { get; set; }
    public string Icon { get; set; }
    public ImageSource Image { get; set; }

    #endregion

    #region Fields

    private bool _isSelected;
    private bool _isExpanded;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged("IsSelected");
        }
    }
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged("IsExpanded");
        }
    }

    #endregion
}
