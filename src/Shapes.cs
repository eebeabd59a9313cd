/*
 * Defines the drawable objects of an evacuation plan. An abstract base holds the layer, colour and
 * line width, and declares the operations that the editor and the exporters call: draw, bounds,
 * hit distance, move, rotate, snap points, grips and DXF export. A point-list base implements most
 * of these over a shared Points list. The concrete shapes here are line, polyline, wall and
 * evacuation path. Coordinates are paper millimetres, and lengths and areas shown in the property
 * grid are converted to metres through the current document's scale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Xml.Serialization;

namespace EvacPlan
{
    /// <summary>
    /// XmlSerializer can only write and read a subclass held in a Shape-typed reference if that
    /// subclass is listed here.
    /// </summary>
    [XmlInclude(typeof(SignShape)), XmlInclude(typeof(PolylineShape)), XmlInclude(typeof(WallShape)),
     XmlInclude(typeof(PathShape)), XmlInclude(typeof(RectShape)), XmlInclude(typeof(EllipseShape)),
     XmlInclude(typeof(TextShape)), XmlInclude(typeof(WindowShape)), XmlInclude(typeof(StairsShape)),
     XmlInclude(typeof(DimensionShape)), XmlInclude(typeof(LegendShape)), XmlInclude(typeof(DoorShape)),
     XmlInclude(typeof(ImageShape)), XmlInclude(typeof(LineShape)), XmlInclude(typeof(GroupShape))]
    public abstract class Shape
    {
        /// <summary>
        /// These defaults apply to every shape. Subclass constructors run afterwards and may
        /// replace them, as WallShape and PathShape do with Layer, Color and LineWidth.
        /// </summary>
        protected Shape() { Layer = LayerNames.Draw; Color = Color.Black; LineWidth = 0.25f; }

        [Category("Общие"), DisplayName("Слой"), TypeConverter(typeof(LayerConverter))]
        public string Layer { get; set; }
        [Category("Общие"), DisplayName("Цвет"), XmlIgnore]
        public Color Color { get; set; }
        /// <summary>
        /// Color is excluded from XML, so the colour is saved and restored as this ARGB integer.
        /// </summary>
        [Browsable(false)] public int ColorArgb { get { return Color.ToArgb(); } set { Color = Color.FromArgb(value); } }
        [Category("Общие"), DisplayName("Толщина линии, мм")]
        public float LineWidth { get; set; }
        /// <summary>
        /// Kind is hidden from the property grid, so this read-only copy is what the grid displays.
        /// </summary>
        [Category("Общие"), DisplayName("Объект"), XmlIgnore]
        public string ObjectName { get { return Kind; } }
        [Browsable(false), XmlIgnore]
        public abstract string Kind { get; }
        [Browsable(false), XmlIgnore]
        public virtual int Z { get { return 40; } }

        public abstract void Draw(Graphics g, RenderCtx c);
        public abstract RectangleF GetBounds();
        public abstract float Distance(PointF p);
        public abstract void Move(float dx, float dy);
        public abstract void RotateAround(PointF c, float deg);
        public virtual IEnumerable<PointF> SnapPoints() { return new PointF[0]; }
        /// <summary>
        /// The default returns null, not an empty list, for shapes that have no decomposition.
        /// </summary>
        public virtual List<Shape> Explode() { return null; }

        /// <summary>Точки захвата для редактирования вершин.</summary>
        public virtual PointF[] Grips() { return new PointF[0]; }
        /// <summary>
        /// Shapes without grips ignore grip edits.
        /// </summary>
        public virtual void SetGrip(int i, PointF p) { }

        /// <summary>
        /// This is a fallback that exports only the bounding rectangle; subclasses override it to
        /// write their real geometry.
        /// </summary>
        public virtual void ExportDxf(DxfWriter w) { w.Rect(GetBounds(), Layer, Color); }

        public void Rotate90() { RotateAround(Geo.Center(GetBounds()), 90); }

        public Shape Clone()
        {
            // MemberwiseClone leaves reference members such as the Points list shared with the
            // original. DeepCopy must replace them, or editing the clone would change the source
            // shape.
            Shape s = (Shape)MemberwiseClone();
            s.DeepCopy();
            return s;
        }
        protected virtual void DeepCopy() { }

        /// <summary>Метра́ж на местности = бумага (мм) * масштаб плана.</summary>
        protected static float DocScale { get { return PlanDocument.Current == null ? 100f : PlanDocument.Current.Scale; } }
        protected static string Meters(float paperMm) { return (paperMm * DocScale / 1000f).ToString("0.00"); }

        protected static Color ParseColorField(int argb) { return Color.FromArgb(argb); }
    }

    public abstract class PolyBase : Shape
    {
        protected PolyBase() { Points = new List<PointF>(); }
        [Browsable(false)] public List<PointF> Points { get; set; }

        [Category("Геометрия"), DisplayName("Длина, м"), XmlIgnore]
        public string LengthM { get { return Meters(Geo.Length(LenPoints())); } }
        [Category("Геометрия"), DisplayName("Вершин"), XmlIgnore]
        public int VertexCount { get { return Points.Count; } }

        protected virtual bool IsClosed { get { return false; } }

        /// <summary>
        /// Returns a copy, so Points itself is never changed. For a closed shape with three or more
        /// points, the first point is appended so that the closing edge counts: a four-point square
        /// becomes five points and four segments.
        /// </summary>
        protected List<PointF> LenPoints()
        {
            List<PointF> l = new List<PointF>(Points);
            if (IsClosed && l.Count > 2) l.Add(l[0]);
            return l;
        }

        public override RectangleF GetBounds() { return Geo.Bounds(Points); }
        public override float Distance(PointF p)
        {
            List<PointF> l = LenPoints();
            // A single point is measured to directly. An empty list skips the loop and returns
            // float.MaxValue.
            if (l.Count == 1) return Geo.Dist(p, l[0]);
            float d = float.MaxValue;
            for (int i = 1; i < l.Count; i++) d = Math.Min(d, Geo.DistSeg(p, l[i - 1], l[i]));
            return d;
        }
        public override void Move(float dx, float dy)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = Geo.Add(Points[i], dx, dy);
        }
        public override void RotateAround(PointF c, float deg)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = Geo.Rot(Points[i], c, deg);
        }
        public override IEnumerable<PointF> SnapPoints() { return Points; }
        public override PointF[] Grips() { return Points.ToArray(); }
        /// <summary>
        /// Out-of-range grip indices are ignored.
        /// </summary>
        public override void SetGrip(int i, PointF p) { if (i >= 0 && i < Points.Count) Points[i] = p; }
        /// <summary>
        /// Gives the clone its own list. PointF is a struct, so the elements are copied by value.
        /// </summary>
        protected override void DeepCopy() { Points = new List<PointF>(Points); }
        public override void ExportDxf(DxfWriter w) { w.Poly(Points, IsClosed, Layer, 0, Color); }
    }

    /// <summary>Отрезок между двумя точками.</summary>
    public class LineShape : Shape
    {
        public LineShape() { }
        public LineShape(PointF a, PointF b) { X1 = a.X; Y1 = a.Y; X2 = b.X; Y2 = b.Y; }

        [Category("Геометрия")] public float X1 { get; set; }
        [Category("Геометрия")] public float Y1 { get; set; }
        [Category("Геометрия")] public float X2 { get; set; }
        [Category("Геометрия")] public float Y2 { get; set; }
        [Category("Оформление"), DisplayName("Пунктир")] public bool Dashed { get; set; }
        [Category("Геометрия"), DisplayName("Длина, м"), XmlIgnore]
        public string LengthM { get { return Meters(Geo.Dist(P1, P2)); } }

        PointF P1 { get { return new PointF(X1, Y1); } }
        PointF P2 { get { return new PointF(X2, Y2); } }

        public override string Kind { get { return "Отрезок"; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            using (Pen pen = c.Pen(Color, LineWidth))
            {
                if (Dashed) pen.DashPattern = new[] { 4f, 2f };
                g.DrawLine(pen, P1, P2);
            }
        }
        public override RectangleF GetBounds() { return Geo.Norm(P1, P2); }
        public override float Distance(PointF p) { return Geo.DistSeg(p, P1, P2); }
        public override void Move(float dx, float dy) { X1 += dx; X2 += dx; Y1 += dy; Y2 += dy; }
        public override void RotateAround(PointF c, float deg)
        {
            PointF a = Geo.Rot(P1, c, deg), b = Geo.Rot(P2, c, deg);
            X1 = a.X; Y1 = a.Y; X2 = b.X; Y2 = b.Y;
        }
        /// <summary>
        /// Snap points are both endpoints plus the midpoint.
        /// </summary>
        public override IEnumerable<PointF> SnapPoints() { return new[] { P1, P2, new PointF((X1 + X2) / 2, (Y1 + Y2) / 2) }; }
        public override PointF[] Grips() { return new[] { P1, P2 }; }
        /// <summary>
        /// Index 0 moves the first endpoint; every other index moves the second.
        /// </summary>
        public override void SetGrip(int i, PointF p)
        {
            if (i == 0) { X1 = p.X; Y1 = p.Y; return; }
            X2 = p.X; Y2 = p.Y;
        }
        public override void ExportDxf(DxfWriter w) { w.Line(P1, P2, Layer, Color); }
    }

    /// <summary>Полилиния: создаётся как замкнутая фигура (многоугольник) с возможностью заливки.</summary>
    public class PolylineShape : PolyBase
    {
        /// <summary>
        /// The default fill is semi-transparent blue (alpha 80). It is used only when the shape is
        /// both Closed and Filled.
        /// </summary>
        public PolylineShape() { FillColor = Color.FromArgb(80, 0, 120, 255); }
        [Category("Геометрия"), DisplayName("Замкнутая")] public bool Closed { get; set; }
        [Category("Оформление"), DisplayName("Заливка")] public bool Filled { get; set; }
        [Category("Оформление"), DisplayName("Цвет заливки"), XmlIgnore]
        public Color FillColor { get; set; }
        [Browsable(false)] public int FillArgb { get { return FillColor.ToArgb(); } set { FillColor = Color.FromArgb(value); } }
        [Category("Оформление"), DisplayName("Пунктир")] public bool Dashed { get; set; }
        [Category("Геометрия"), DisplayName("Площадь, м²"), XmlIgnore]
        public string AreaM2 { get { float k = DocScale / 1000f; return Closed && Points.Count > 2 ? (Geo.Area(Points) * k * k).ToString("0.00") : "—"; } }

        protected override bool IsClosed { get { return Closed; } }
        public override string Kind { get { return "Полилиния"; } }
        public override int Z { get { return Filled ? 30 : 40; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            // DrawLines needs at least two points, so shorter shapes draw nothing.
            if (Points.Count < 2) return;
            PointF[] pts = Points.ToArray();
            // The fill is painted before the outline so the outline stays on top.
            if (Closed && Filled && pts.Length > 2)
                using (SolidBrush b = c.Brush(FillColor)) g.FillPolygon(b, pts);
            // A line width of zero or less skips the outline and leaves only the fill.
            if (LineWidth > 0)
                using (Pen pen = c.Pen(Color, LineWidth))
                {
                    pen.LineJoin = LineJoin.Round;
                    if (Dashed) pen.DashPattern = new[] { 4f, 2f };
                    // A closed shape with exactly two points falls back to an open line.
                    if (Closed && pts.Length > 2) g.DrawPolygon(pen, pts); else g.DrawLines(pen, pts);
                }
        }
        public override float Distance(PointF p)
        {
            // A point inside a filled closed area counts as distance 0, so the interior can be
            // hit. Otherwise, distance is measured to the edges, including the closing edge.
            if (Closed && Filled && Points.Count > 2)
                using (GraphicsPath gp = new GraphicsPath())
                {
                    gp.AddPolygon(Points.ToArray());
                    if (gp.IsVisible(p)) return 0;
                }
            return base.Distance(p);
        }
    }

    /// <summary>Стена: многосегментная фигура заданной толщины.</summary>
    public class WallShape : PolyBase
    {
        public WallShape() { Layer = LayerNames.Walls; Thickness = 2f; }
        [Category("Геометрия"), DisplayName("Толщина на листе, мм")] public float Thickness { get; set; }
        [Category("Геометрия"), DisplayName("Толщина, м"), XmlIgnore] public string ThicknessM { get { return Meters(Thickness); } }
        [Category("Геометрия"), DisplayName("Замкнутая")] public bool Closed { get; set; }

        protected override bool IsClosed { get { return Closed; } }
        public override string Kind { get { return "Стена"; } }
        public override int Z { get { return 20; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            if (Points.Count < 2) return;
            // The pen width comes from Thickness rather than LineWidth.
            using (Pen pen = c.Pen(Color, Thickness))
            {
                pen.LineJoin = LineJoin.Miter;
                // GDI+ square caps extend each open end by half the pen width, and miter joins
                // keep the corners sharp.
                pen.StartCap = pen.EndCap = LineCap.Square;
                if (Closed && Points.Count > 2) g.DrawPolygon(pen, Points.ToArray());
                else g.DrawLines(pen, Points.ToArray());
            }
        }
        public override RectangleF GetBounds()
        {
            RectangleF r = base.GetBounds();
            // Bounds grow by half the thickness on each side to cover the stroke. A thickness of 2
            // adds 1 mm all round.
            r.Inflate(Thickness / 2, Thickness / 2);
            return r;
        }
        public override float Distance(PointF p)
        {
            // This is the distance from the centreline minus half the thickness, clamped at zero.
            // With a thickness of 2, a point 1.5 mm from the axis gives 0.5, and any point inside
            // the wall body gives 0.
            return Math.Max(0, base.Distance(p) - Thickness / 2);
        }
        public override void ExportDxf(DxfWriter w) { w.Poly(Points, Closed, Layer, Thickness, Color); }
    }

    /// <summary>Путь эвакуации: линия со стрелкой (как в примерах плана).</summary>
    public class PathShape : PolyBase
    {
        /// <summary>
        /// Paths default to the Paths layer, green, a 0.6 mm line and a 2.6 mm arrow.
        /// </summary>
        public PathShape() { Layer = LayerNames.Paths; Color = Color.FromArgb(0, 150, 64); LineWidth = 0.6f; ArrowSize = 2.6f; }
        [Category("Оформление"), DisplayName("Запасной путь (пунктир)")] public bool Reserve { get; set; }
        [Category("Оформление"), DisplayName("Размер стрелки, мм")] public float ArrowSize { get; set; }

        public override string Kind { get { return Reserve ? "Запасной путь эвакуации" : "Основной путь эвакуации"; } }
        public override int Z { get { return 60; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            if (Points.Count < 2) return;
            PointF[] pts = Points.ToArray();
            int n = pts.Length;
            // The final arrow follows the direction of the last segment, from prev to tip.
            PointF tip = pts[n - 1], prev = pts[n - 2];
            float len = Geo.Dist(prev, tip);
            // The body is a separate copy, so pts keeps the real tip for the arrowhead.
            PointF[] body = pts.ToArray();
            if (len > ArrowSize)
            {
                // Pulls the line end back 0.8 × ArrowSize from the tip so the stroke ends inside
                // the arrowhead. With len 10 and ArrowSize 2.6, t = (10 − 2.08) / 10 = 0.792. A
                // last segment no longer than the arrow is left unshortened.
                float t = (len - ArrowSize * 0.8f) / len;
                body[n - 1] = new PointF(prev.X + (tip.X - prev.X) * t, prev.Y + (tip.Y - prev.Y) * t);
            }
            using (Pen pen = c.Pen(Color, LineWidth))
            {
                pen.LineJoin = LineJoin.Round;
                // GDI+ scales dash entries by pen width, so the entries are divided by LineWidth
                // (floored at 0.1) to keep dash sizes from growing with width. At LineWidth 0.6,
                // the entries are 3.2 and 1.6.
                if (Reserve) pen.DashPattern = new[] { 3.2f / Math.Max(LineWidth, 0.1f) * 0.6f, 1.6f / Math.Max(LineWidth, 0.1f) * 0.6f };
                g.DrawLines(pen, body);
            }
            using (SolidBrush b = c.Brush(Color))
            {
                // основная стрелка у конца
                DrawArrow(g, b, tip, Math.Atan2(tip.Y - prev.Y, tip.X - prev.X), ArrowSize);
                // стрелки в серединах длинных сегментов пути
                for (int i = 1; i < n; i++)
                {
                    float segLen = Geo.Dist(pts[i - 1], pts[i]);
                    // Only segments at least 9 × ArrowSize long get a midpoint arrow, which is
                    // 23.4 mm at the default size. This test also applies to the last segment.
                    if (segLen < ArrowSize * 9) continue;
                    PointF mid = new PointF((pts[i - 1].X + pts[i].X) / 2, (pts[i - 1].Y + pts[i].Y) / 2);
                    double a = Math.Atan2(pts[i].Y - pts[i - 1].Y, pts[i].X - pts[i - 1].X);
                    DrawArrow(g, b, mid, a, ArrowSize * 0.8f);
                }
            }
        }
        /// <summary>
        /// Fills a triangle whose apex is at tip, with its base centred size units back along the
        /// angle and half-width 0.42 × size. With tip (0,0), angle 0 and size 10, the corners are
        /// (−10, 4.2) and (−10, −4.2).
        /// </summary>
        public static void DrawArrow(Graphics g, Brush b, PointF tip, double ang, float size)
        {
            float cs = (float)Math.Cos(ang), sn = (float)Math.Sin(ang);
            float bx = tip.X - cs * size, by = tip.Y - sn * size;
            float k = size * 0.42f;
            g.FillPolygon(b, new[] { tip, new PointF(bx - sn * k, by + cs * k), new PointF(bx + sn * k, by - cs * k) });
        }
        /// <summary>
        /// The hit distance is reduced by the line width and clamped at zero.
        /// </summary>
        public override float Distance(PointF p) { return Math.Max(0, base.Distance(p) - LineWidth); }
        /// <summary>
        /// Paths are always exported as open polylines, with LineWidth as the width.
        /// </summary>
        public override void ExportDxf(DxfWriter w) { w.Poly(Points, false, Layer, LineWidth, Color); }
    }
}
