using System.Windows.Media;

namespace Jalvaro.UI
{
    /// <summary>
    /// Converts the packed colours of the UI interfaces (0xAARRGGBB) to WPF colours.
    /// </summary>
    public static class UIColorConverter
    {
        public static Color ToColor(uint color)
        {
            return Color.FromArgb((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color);
        }
    }
}
