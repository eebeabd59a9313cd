/*
 * RenderCtx adjusts colours for black-and-white printing and for a dark canvas, and creates pens
 * whose width never drops below one screen pixel at the current zoom. Fonts caches world-unit
 * fonts keyed by name, size and weight, and measures text on one shared 1×1 bitmap graphics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace EvacPlan
{
    public class RenderCtx
    {
        /// <summary>Все цвета тёмные (для печати В/Б).</summary>
        public bool Mono = false;
        /// <summary>Белый текст на чёрном фоне холста.</summary>
        public bool DarkBg = false;
        /// <summary>Текущий масштаб в пикселах на 1 мм (для ограничения минимальной толщины).</summary>
        public float Zoom = 4f;
        public PlanDocument Doc;

        public Color PageColor { get { return DarkBg ? Color.Black : Color.White; } }

        public Color Map(Color c)
        {
            // Fully transparent colours pass through unchanged.
            if (c.A == 0) return c;
            // Integer luminance with weights of 30/59/11 percent: white gives 255 and pure red
            // (255,0,0) gives 76.
            int lum = (c.R * 30 + c.G * 59 + c.B * 11) / 100;
            if (Mono)
            {
                // Luminance above 190 becomes white and anything else becomes black, so red at 76
                // turns black.
                int v = lum > 190 ? 255 : 0;
                c = Color.FromArgb(c.A, v, v, v);
                lum = v;
            }
            // Runs after the mono step, so with both flags set, every black produced by Mono is
            // turned white for the dark canvas.
            if (DarkBg && lum < 60) c = Color.FromArgb(c.A, 255, 255, 255);
            return c;
        }
        public Pen Pen(Color c, float w)
        {
            // The minimum width is 1/Zoom mm, one pixel at the current scale: with Zoom 4 that is
            // 0.25 mm. Each call creates a new Pen.
            return new Pen(Map(c), Math.Max(w, 1f / Zoom));
        }
        public SolidBrush Brush(Color c) { return new SolidBrush(Map(c)); }
    }

    /// <summary>Кэш шрифтов в единицах мира (работает с Graphics.ScaleTransform).</summary>
    public static class Fonts
    {
        static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();
        public static Font Get(string name, float size, bool bold)
        {
            // Sizes are clamped to 0.05, and the key uses the invariant culture. Cached fonts are
            // shared, so callers must not dispose them. If creating the font throws, Arial is used
            // instead.
            size = Math.Max(0.05f, size);
            string key = name + "|" + size.ToString(Geo.Inv) + "|" + bold;
            Font f;
            if (!cache.TryGetValue(key, out f))
            {
                try { f = new Font(name, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.World); }
                catch { f = new Font("Arial", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.World); }
                cache[key] = f;
            }
            return f;
        }
        /// <summary>
        /// Used only for measuring. The lock serialises MeasureString calls on this one Graphics.
        /// </summary>
        static readonly Graphics mg = Graphics.FromImage(new Bitmap(1, 1));
        public static SizeF Measure(string text, string name, float size, bool bold, float maxW = 0f)
        {
            // измерение ведётся в увеличенном размере для стабильности и затем делится
            Font f = Get(name, size * 10f, bold);
            SizeF s;
            // The wrap width is scaled by 10 along with the font and truncated to an integer: size
            // 3 with maxW 50 measures a 30-unit font within 500, and the result is then divided by
            // 10.
            lock (mg) s = maxW > 0 ? mg.MeasureString(text ?? "", f, (int)(maxW * 10f)) : mg.MeasureString(text ?? "", f);
            return new SizeF(s.Width / 10f, s.Height / 10f);
        }
    }
}
