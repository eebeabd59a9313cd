/*
 * Buffers drawing entities as group-code/value pairs and writes them out as a DXF file. Shapes
 * call Line, Poly, Rect and Text, which append to sb. Save then wraps that buffer in a header, a
 * layer table and the ENTITIES section, so it must come after all entity calls. Export runs this
 * whole sequence for the visible shapes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EvacPlan
{
    /// <summary>Запись примитивов в DXF (AC1009/R12 — максимально совместимо). Экран y вниз, DXF y вверх: пишем H−y.</summary>
    public class DxfWriter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly float pageH;
        readonly StringBuilder sb = new StringBuilder();
        public DxfWriter(float pageHeight) { pageH = pageHeight; }

        void G(int code, string v) { sb.Append(code).Append("\r\n").Append(v).Append("\r\n"); }
        /// <summary>
        /// Floats use the invariant culture and at most four decimals, so 12.34567 becomes 12.3457
        /// and 3 stays 3.
        /// </summary>
        void G(int code, float v) { G(code, v.ToString("0.####", Inv)); }
        void G(int code, int v) { G(code, v.ToString(Inv)); }

        /// <summary>
        /// Tests run in order and the first match wins. For example, (230, 200, 40) fails the red
        /// test because G is not below 100, so it yields 2. A color that matches no test falls back
        /// to 7.
        /// </summary>
        static int Aci(Color c)
        {
            if (c.R > 200 && c.G < 100 && c.B < 100) return 1; // красный
            if (c.R > 200 && c.G > 180 && c.B < 100) return 2; // жёлтый
            if (c.G > 100 && c.R < 100 && c.B < 120) return 3; // зелёный
            if (c.B > 140 && c.R < 100) return 5;              // синий
            return 7;                                          // белый/чёрный(фон листа)
        }
        void Head(string type, string layer, Color c)
        { G(0, type); G(8, string.IsNullOrEmpty(layer) ? "0" : layer); G(62, Aci(c)); }
        /// <summary>
        /// With a page height of 800, a screen y of 100 is written as 700. Z under code+20 is
        /// always zero.
        /// </summary>
        void Pt(int code, PointF p) { G(code, p.X); G(code + 10, pageH - p.Y); G(code + 20, 0f); }

        // ---- public API ----
        public void Line(PointF a, PointF b, string layer, Color c)
        { Head("LINE", layer, c); Pt(10, a); Pt(11, b); }

        public void Poly(IList<PointF> pts, bool closed, string layer, float width, Color c)
        {
            // Fewer than two points write nothing, not even the entity header.
            if (pts.Count < 2) return;
            // Group 66 signals that vertices follow. The zero point is only the header's
            // placeholder; each VERTEX below carries the real coordinates up to SEQEND.
            Head("POLYLINE", layer, c); G(66, 1); G(10, 0f); G(20, 0f); G(30, 0f);
            G(70, closed ? 1 : 0);
            if (width > 0f) { G(40, width); G(41, width); }
            foreach (var p in pts) { G(0, "VERTEX"); G(8, string.IsNullOrEmpty(layer) ? "0" : layer); Pt(10, p); }
            G(0, "SEQEND");
        }

        public void Rect(RectangleF r, string layer, Color c)
        { Poly(Geo.Corners(r), true, layer, 0f, c); }

        public void Text(PointF p, float h, string text, string layer, float rot, Color c)
        {
            if (string.IsNullOrEmpty(text)) return;
            Head("TEXT", layer, c); Pt(10, p); G(40, h); G(1, text);
            if (rot != 0f) G(50, -rot); // CCW экранный = − по DXF
        }

        /// <summary>Записать DXF-файл (с заголовком, таблицей слоёв и ENTITIES).</summary>
        public void Save(string path, PlanDocument doc)
        {
            var o = new StringBuilder();
            Action<int, string> p = (code, v) => o.Append(code).Append("\r\n").Append(v).Append("\r\n");
            p(0, "SECTION"); p(2, "HEADER");
            p(9, "$ACADVER"); p(1, "AC1009");
            p(9, "$DWGCODEPAGE"); p(3, "ANSI_1251");
            p(9, "$EXTMIN"); p(10, "0"); p(20, "0");
            p(9, "$EXTMAX"); p(10, doc.PageWidth.ToString(Inv)); p(20, doc.PageHeight.ToString(Inv));
            p(0, "ENDSEC");
            p(0, "SECTION"); p(2, "TABLES");
            p(0, "TABLE"); p(2, "LAYER"); p(70, doc.Layers.Count.ToString());
            foreach (var l in doc.Layers)
            { p(0, "LAYER"); p(2, l.Name); p(70, "0"); p(62, "7"); p(6, "CONTINUOUS"); }
            p(0, "ENDTAB"); p(0, "ENDSEC");
            p(0, "SECTION"); p(2, "ENTITIES");
            // The buffered entities are copied in here, so calls made after Save never reach the
            // file.
            o.Append(sb);
            p(0, "ENDSEC"); p(0, "EOF");
            System.IO.File.WriteAllText(path, o.ToString(), Encoding.GetEncoding(1251));
        }

        /// <summary>Экспорт видимых слоёв + подложки.</summary>
        public static void Export(PlanDocument doc, string path)
        {
            // Demo.Guard throws InvalidOperationException, so the method stops here before any
            // writer or file is created.
            Demo.Guard();
            var w = new DxfWriter(doc.PageHeight);
            foreach (var sh in doc.Shapes.Where(doc.IsVisible))
                sh.ExportDxf(w);
            w.Save(path, doc);
        }
    }
}
