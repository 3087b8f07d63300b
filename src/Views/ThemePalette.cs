using System.Windows.Media;

namespace SelleLix.RevitPlugin.Views
{
    /// <summary>
    /// Shared brush palette for WPF views.
    ///
    /// All brushes are frozen at static-init so they can be shared across
    /// threads without lock contention and don't allocate per-render.
    /// </summary>
    internal static class ThemePalette
    {
        /// <summary>
        /// A frozen brush is read-only and can be used from any thread; changing it afterwards
        /// throws.
        /// </summary>
        private static SolidColorBrush Freeze(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // Neutral
        public static readonly SolidColorBrush FgSubtle    = Freeze(Color.FromRgb(0x8A, 0x8A, 0x9B));

        // Semantic
        public static readonly SolidColorBrush Info        = Freeze(Color.FromRgb(0x4B, 0x5D, 0xB8));
        public static readonly SolidColorBrush Success     = Freeze(Color.FromRgb(0x2D, 0x8D, 0x5F));
        public static readonly SolidColorBrush Destructive = Freeze(Color.FromRgb(0xB8, 0x2C, 0x2C));
        /// <summary>
        /// Same colour as the UpdaterStatusBorder brush in AccountWindow.xaml, which is set there
        /// directly rather than taken from here.
        /// </summary>
        public static readonly SolidColorBrush Warning     = Freeze(Color.FromRgb(0xD4, 0xA8, 0x35));

        // Brand
        public static readonly SolidColorBrush Primary     = Freeze(Color.FromRgb(0x0E, 0x7B, 0x5A)); // deep teal
    }
}
