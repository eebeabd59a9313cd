/*
 * Holds the application's fixed colour palette: a green accent with a darker variant, and light
 * greys for ribbon, panels, borders and headers.
 */
using System.Drawing;

namespace EvacPlan
{
    /// <summary>Палитра приложения.</summary>
    public static class Theme
    {
        public static readonly Color Accent     = Color.FromArgb(0, 122, 74);
        public static readonly Color AccentDark = Color.FromArgb(0, 92, 56);
        public static readonly Color RibbonBg   = Color.FromArgb(248, 249, 250);
        public static readonly Color Panel      = Color.FromArgb(240, 242, 245);
        public static readonly Color Border     = Color.FromArgb(205, 210, 216);
        public static readonly Color Header     = Color.FromArgb(226, 232, 238);
    }
}
