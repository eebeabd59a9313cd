/*
 * Supplies ribbon, menu and tree icons and writes Windows .ico files. Names starting with "sign:"
 * go to SignLib; any other name gets a blank bitmap. IcoWriter encodes every bitmap to PNG first,
 * then writes the header, the directory entries and the PNG data.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace EvacPlan
{
    /// <summary>Значки ленты, меню и деревьев. Рисунков значков пока нет: пустая прозрачная заготовка,
    /// кроме «sign:КОД» — это знак из библиотеки.</summary>
    public static class Icons
    {
        public static Image Get(string name, int size)
        {
            // Substring(5) drops the five-character "sign:" prefix. A null name gets the blank
            // bitmap.
            if (name != null && name.StartsWith("sign:")) return SignLib.SquareIcon(name.Substring(5), size);
            return new Bitmap(size, size);
        }
    }

    /// <summary>Запись значка Windows (.ico): каждая картинка — отдельный PNG-элемент.</summary>
    public static class IcoWriter
    {
        public static void Write(string path, Bitmap[] images)
        {
            // PNG lengths must be known before the directory offsets can be written.
            byte[][] png = new byte[images.Length][];
            for (int i = 0; i < images.Length; i++)
                using (MemoryStream ms = new MemoryStream()) { images[i].Save(ms, ImageFormat.Png); png[i] = ms.ToArray(); }
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write((short)0); w.Write((short)1); w.Write((short)images.Length);
                // Data starts after the 6-byte header and the 16-byte entries, so for two images
                // it starts at 38.
                int offset = 6 + 16 * images.Length;
                for (int i = 0; i < images.Length; i++)
                {
                    // In ICO entries, a byte value of 0 means 256 pixels.
                    w.Write((byte)(images[i].Width >= 256 ? 0 : images[i].Width));
                    w.Write((byte)(images[i].Height >= 256 ? 0 : images[i].Height));
                    w.Write((byte)0); w.Write((byte)0);
                    w.Write((short)1); w.Write((short)32);
                    w.Write(png[i].Length); w.Write(offset);
                    offset += png[i].Length;
                }
                // The data follows the entry order, so each stored offset points at its own image.
                foreach (byte[] p in png) w.Write(p);
            }
        }
    }
}
