// Stand-in for Telerik UI for WPF: the theme palettes, as plain holders of the colours the application sets.
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class Windows8Palette
    {
        public static Windows8Palette Palette { get; } = new Windows8Palette();

        public Color AccentColor { get; set; } = Color.FromRgb(0x25, 0xA0, 0xDA);

        public Color MarkerColor { get; set; } = Colors.Black;

        public Color StrongColor { get; set; } = Color.FromRgb(0x4D, 0x4D, 0x4D);
    }

    public class GreenPalette
    {
        public enum ColorVariation
        {
            Light,
            Dark,
        }

        public static GreenPalette Palette { get; } = new GreenPalette();

        public ColorVariation Variation { get; private set; }

        public static void LoadPreset(ColorVariation variation)
        {
            Palette.Variation = variation;
        }
    }
}
