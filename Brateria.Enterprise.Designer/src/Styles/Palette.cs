/*
 * Holds one shared set of named colours for themed resources to bind to. Only the two header
 * colours, the background and the first accent raise PropertyChanged, and only when their value
 * actually changes. The red, green, orange, grey and blue colours are plain auto-properties with
 * no notification.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace Brateria.Enterprise.Designer.Styles;

/// <summary> 
/// Singleton colour palette that raises PropertyChanged so themed resources can bind to it
/// </summary>
public class Palette : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged with the given property name. Nothing happens when there are no
    /// subscribers.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Created once when the type is initialised, and shared through Instance.
    /// </summary>
    private static readonly Palette          _instance = new Palette();
    public static           Palette Instance => _instance;

    private Color _solidColorHeader1;
    private Color _solidColorHeader2;
    private Color _solidColorBackground;
    private Color _solidColorAccent1;


    public Color SolidColorHeader1
    {
        get => _solidColorHeader1;
        set
        {
            // The equality check suppresses redundant notifications: assigning the colour already
            // stored raises no event.
            if (value == _solidColorHeader1) return;
            _solidColorHeader1 = value;
            OnPropertyChanged(nameof(SolidColorHeader1));
        }
    }
    public Color SolidColorHeader2
    {
        get => _solidColorHeader2;
        set
        {
            if (value == _solidColorHeader2) return;
            _solidColorHeader2 = value;
            OnPropertyChanged(nameof(SolidColorHeader2));
        }
    }
    public Color SolidColorBackground
    {
        get => _solidColorBackground;
        set
        {
            if (value == _solidColorBackground) return;
            _solidColorBackground = value;
            OnPropertyChanged(nameof(SolidColorBackground));
        }
    }
    public Color SolidColorAccent1
    {
        get => _solidColorAccent1;
        set
        {
            if (value == _solidColorAccent1) return;
            _solidColorAccent1 = value;
            OnPropertyChanged(nameof(SolidColorAccent1));
        }
    }

    /// <summary>
    /// From here on the properties raise no change notification, so a binding picks up a new value
    /// only when it reads the property again.
    /// </summary>
    public Color RedLightTransparent { get; set; }
    public Color RedLight { get; set; }
    public Color RedDark { get; set; }

    public Color GreenLightTransparent { get; set; }
    public Color GreenLight { get; set; }
    public Color GreenDark { get; set; }

    public Color OrangeLightTransparent { get; set; }
    public Color OrangeLight { get; set; }
    public Color OrangeDark { get; set; }
    public Color OrangeSearchResult { get; set; }

    public Color GreyLightTransparent { get; set; }
    public Color GreyLight { get; set; }
    public Color GreyDark { get; set; }

    public Color BlueLightTransparent { get; set; }
    public Color BlueLight { get; set; }
    public Color BlueDark { get; set; }
}
