/*
 * Acts as the program entry point: two command-line modes build output without opening a window,
 * and any other launch starts the editor form. "--make-icon" writes one icon file from a sign
 * drawn at several sizes, and "--render-sample" exports a built-in sample plan in the format its
 * extension selects. A sign definition record pairs a sign's code, name and category with its
 * drawing callback.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace EvacPlan
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Unknown "--" options are dropped so they never reach the form as a file path, e.g.
            // "--help" opens an empty editor.
            if (args.Length > 0 && args[0].StartsWith("--") && args[0] != "--make-icon" && args[0] != "--render-sample")
                args = new string[0];
            if (args.Length == 2 && args[0] == "--make-icon")
            {
                // The same sign at 256, 48, 32 and 16 pixels goes into one icon file.
                IcoWriter.Write(args[1], new Bitmap[] {
                    SignLib.Icon("E01-02",256), SignLib.Icon("E01-02",48), SignLib.Icon("E01-02",32), SignLib.Icon("E01-02",16) });
                return;
            }
            if (args.Length == 2 && args[0] == "--render-sample")
            {
                PlanDocument d0 = SampleBuilder.Build();
                // The extension is lowercased so ".PDF" matches, and any unmatched extension falls
                // through to raster export at 150.
                string e = Path.GetExtension(args[1]).ToLowerInvariant();
                if (e == ".pdf") Exporter.SavePdf(d0, args[1], 200f, false);
                else if (e == ".dxf") DxfWriter.Export(d0, args[1]);
                else if (e == ".evp") d0.Save(args[1]);
                else Exporter.SaveImage(d0, args[1], 150f, false);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread are shown in a message box.
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e)
            {
                MessageBox.Show("Ошибка: " + e.Exception.Message, "План эвакуации", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // A leftover first argument is handed to the form, and null means none was given.
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }
    }

    public class SignDef
    {
        public string Code;
        public string Name;
        public string Category;
        /// <summary>Соотношение сторон пиктограммы (ш/в).</summary>
        public float Aspect = 1f;

        /// <summary>
        /// Draws the pictogram through the given Graphics and render context.
        /// </summary>
        public Action<Graphics, RenderCtx> Paint;
    }
}
