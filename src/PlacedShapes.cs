/*
 * Implements the placed shapes of the drawing: rectangles, ellipses, text, safety signs, door,
 * window and stair openings, and a raster underlay. Each subclass of Shape supplies its GDI+
 * drawing through RenderCtx, its bounds, a hit-test distance, move and rotate edits, snap points,
 * grips and DXF output. Shapes with an angle (text, signs, openings) draw by translating and
 * rotating the Graphics between Save and Restore. They hit-test by rotating the query point back
 * by the negative angle and comparing it with their unrotated box. OpeningBase holds the centre,
 * angle and wall thickness, and each opening subclass only defines its box in a frame local to the
 * wall.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using System.Linq;

namespace EvacPlan
{
    /// <summary>Прямоугольник / эллипс</summary>
    public class RectShape : Shape
    {
        /// <summary>
        /// White is the default fill, so switching Filled on gives an opaque area until a colour is
        /// chosen.
        /// </summary>
        public RectShape() { FillColor = Color.White; }
        /// <summary>
        /// Chains to the parameterless constructor so the default fill colour still applies.
        /// </summary>
        public RectShape(RectangleF r) : this() { X = r.X; Y = r.Y; W = r.Width; H = r.Height; }

        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Ширина")]  public float W { get; set; }
        [Category("Геометрия"), DisplayName("Высота")]  public float H { get; set; }
        [Category("Оформление"), DisplayName("Заливка")] public bool Filled { get; set; }
        [Category("Оформление"), DisplayName("Цвет заливки")]
        [XmlIgnore] public Color FillColor { get; set; }
        /// <summary>
        /// FillColor is XmlIgnore, so this packed ARGB integer is what serialization stores and
        /// restores for it.
        /// </summary>
        [Browsable(false)] public int FillArgb { get { return FillColor.ToArgb(); } set { FillColor = Color.FromArgb(value); } }

        [Category("Геометрия"), DisplayName("Площадь, м²"), XmlIgnore]
        public string AreaM2 { get { float s = DocScale / 1000f; return (W * H * s * s).ToString("0.00"); } }

        protected RectangleF R => new RectangleF(X, Y, W, H);

        public override string Kind { get { return "Прямоугольник"; } }
        public override int Z { get { return Filled ? 30 : 35; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            // The fill is painted first so the outline lies on top; a LineWidth of 0 skips the
            // outline.
            if (Filled) using (var b = c.Brush(FillColor)) g.FillRectangle(b, X, Y, W, H);
            if (LineWidth > 0) using (var p = c.Pen(Color, LineWidth)) g.DrawRectangle(p, X, Y, W, H);
        }

        public override RectangleF GetBounds() { return R; }
        /// <summary>
        /// Filled is passed through so the distance can depend on whether the interior is solid.
        /// </summary>
        public override float Distance(PointF p) { return Geo.DistRect(p, R, Filled); }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        /// <summary>
        /// The rectangle stays axis-aligned: only its centre is rotated, and the sides swap for any
        /// angle not within 1° of a multiple of 180.
        /// </summary>
        public override void RotateAround(PointF c, float deg)
        {
            var nc = Geo.Rot(Geo.Center(R), c, deg);
            // E.g. 90 and -90 give |deg % 180| = 90 and swap; 180 gives 0 and keeps W and H; 45
            // also swaps.
            if (Math.Abs(deg % 180) > 1) { float t = W; W = H; H = t; }
            // Places the top-left corner again from the rotated centre, using the possibly swapped
            // sizes.
            X = nc.X - W / 2; Y = nc.Y - H / 2;
        }
        public override IEnumerable<PointF> SnapPoints()
        {
            return Geo.Corners(R).Concat(new[] { Geo.Center(R) });
        }
        /// <summary>
        /// Grip 0 is the top-left corner and grip 1 is the bottom-right; SetGrip relies on this
        /// order.
        /// </summary>
        public override PointF[] Grips() { return new[] { new PointF(X, Y), new PointF(X + W, Y + H) }; }
        public override void SetGrip(int i, PointF p)
        {
            // The grip that is not dragged stays fixed, and the rectangle is rebuilt from it and
            // the dragged point.
            RectangleF r = i == 0 ? Geo.Norm(p, new PointF(X + W, Y + H))
                                  : Geo.Norm(new PointF(X, Y), p);
            X = r.X; Y = r.Y; W = r.Width; H = r.Height;
        }
        public override void ExportDxf(DxfWriter w) { w.Rect(R, Layer, Color); }
    }

    /// <summary>
    /// Reuses the rectangle's box, grips, rotation and area, and overrides only drawing, hit
    /// distance and DXF output.
    /// </summary>
    public class EllipseShape : RectShape
    {
        public EllipseShape() { }
        public EllipseShape(RectangleF r) : base(r) { }
        public override string Kind { get { return "Эллипс"; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            if (Filled) using (var b = c.Brush(FillColor)) g.FillEllipse(b, X, Y, W, H);
            if (LineWidth > 0) using (var p = c.Pen(Color, LineWidth)) g.DrawEllipse(p, X, Y, W, H);
        }

        public override float Distance(PointF p)
        {
            float rx = W / 2, ry = H / 2;
            // A nearly zero radius would divide by zero below, so a degenerate ellipse is measured
            // as its box outline.
            if (rx < 1e-3 || ry < 1e-3) return Geo.DistRect(p, R, false);
            float cx = p.X - X - rx, cy = p.Y - Y - ry;
            // f is the normalized radius of the point: 0 at the centre, 1 on the outline, above 1
            // outside.
            float f = (float)Math.Sqrt((cx * cx) / (rx * rx) + (cy * cy) / (ry * ry));
            // Inside a filled ellipse counts as a direct hit.
            if (Filled && f <= 1) return 0;
            // Approximates the distance by scaling |f-1| by the smaller radius; e.g. rx 10, ry 5
            // and a point 20 right of centre give f 2 and a distance of 5.
            return Math.Abs(f - 1) * Math.Min(rx, ry);
        }

        public override void ExportDxf(DxfWriter w)
        {
            var pts = new List<PointF>();
            // The ellipse is written as a closed 48-vertex polyline in 7.5° steps.
            for (int i = 0; i < 48; i++)
            {
                double a = i * Math.PI * 2 / 48;
                pts.Add(new PointF(X + W / 2 + (float)Math.Cos(a) * W / 2,
                    Y + H / 2 + (float)Math.Sin(a) * H / 2));
            }
            w.Poly(pts, true, Layer, 0, Color);
        }
    }

    /// <summary>Текст</summary>
    public class TextShape : Shape
    {
        /// <summary>
        /// Text goes on the design layer, 3.5 units high in Arial, with no outline width.
        /// </summary>
        public TextShape() { Layer = LayerNames.Design; Text = "Текст"; Height = 3.5f; FontName = "Arial"; LineWidth = 0; }

        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }
        [Category("Текст"), DisplayName("Текст"),
         Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
        public string Text { get; set; }
        [Category("Текст"), DisplayName("Высота текста, мм")]  public float Height { get; set; }
        [Category("Текст"), DisplayName("Жирный")]            public bool Bold { get; set; }
        [Category("Текст"), DisplayName("Шрифт")]             public string FontName { get; set; }
        [Category("Текст"), DisplayName("Выравнивание")]      public TextAlign Align { get; set; }
        [Category("Геометрия"), DisplayName("Поворот, °")]    public float Rotation { get; set; }

        public override string Kind { get { return "Текст"; } }
        public override int Z { get { return 80; } }

        /// <summary>
        /// Maps Align to horizontal alignment around the anchor and keeps lines top-anchored; the
        /// caller disposes the result.
        /// </summary>
        StringFormat Format()
        {
            return new StringFormat
            {
                Alignment = Align == TextAlign.Влево ? StringAlignment.Near
                          : Align == TextAlign.Вправо ? StringAlignment.Far : StringAlignment.Center,
                LineAlignment = StringAlignment.Near
            };
        }

        /// <summary>
        /// Returns the measured text box relative to the unrotated anchor: left text starts at it,
        /// right text ends at it and centred text straddles it, e.g. width 20 centred spans
        /// -10..10.
        /// </summary>
        RectangleF LocalRect()
        {
            SizeF s = Fonts.Measure(Text, FontName, Height, Bold);
            float x = Align == TextAlign.Влево ? 0
                    : Align == TextAlign.Вправо ? -s.Width : -s.Width / 2;
            return new RectangleF(x, 0, s.Width, s.Height);
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            // Drawing at the origin of a translated and rotated frame lets the StringFormat
            // alignment act around the anchor; a null Text draws as empty.
            GraphicsState s = g.Save();
            g.TranslateTransform(X, Y);
            if (Rotation != 0) g.RotateTransform(Rotation);
            using (var b = c.Brush(Color))
            using (var f = Format())
                g.DrawString(Text ?? "", Fonts.Get(FontName, Height, Bold), b, 0, 0, f);
            g.Restore(s);
        }

        public override RectangleF GetBounds()
        {
            // Shifts the local box to the anchor, then takes the axis-aligned bounds of that box
            // rotated about the anchor.
            RectangleF r = LocalRect();
            r.Offset(X, Y);
            return Geo.RotBounds(r, new PointF(X, Y), Rotation);
        }
        public override float Distance(PointF p)
        {
            // Turns the point back by -Rotation so it can be compared with the unrotated box.
            PointF l = Geo.Rot(p, new PointF(X, Y), -Rotation);
            RectangleF r = LocalRect();
            r.Offset(X, Y);
            return Geo.DistRect(l, r, true);
        }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        public override void RotateAround(PointF c, float deg)
        {
            PointF n = Geo.Rot(new PointF(X, Y), c, deg);
            // Rotation is kept modulo 360, and it may be negative because C# % keeps the sign of
            // the left operand.
            X = n.X; Y = n.Y; Rotation = (Rotation + deg) % 360;
        }
        public override IEnumerable<PointF> SnapPoints() { return new[] { new PointF(X, Y) }; }
        public override PointF[] Grips() { return new[] { new PointF(X, Y) }; }
        public override void SetGrip(int i, PointF p) { X = p.X; Y = p.Y; }

        public override void ExportDxf(DxfWriter w)
        {
            // Carriage returns are removed so CRLF text splits into the same lines as LF text.
            string[] lines = (Text ?? "").Replace("\r", "").Split('\n');
            RectangleF b = GetBounds();
            // Each line becomes its own DXF text at pitch 1.15*Height. E.g. Height 3.5 gives a
            // pitch of 4.025 and baselines at Y+3.15, Y+7.175 and so on, written 2.45 high.
            float lh = Height * 1.15f;
            for (int i = 0; i < lines.Length; i++)
            {
                float lw = Fonts.Measure(lines[i], FontName, Height, Bold).Width;
                // Each line is aligned by its own measured width, then its start point is rotated
                // about the anchor.
                float x0 = Align == TextAlign.Влево ? X
                         : Align == TextAlign.Вправо ? X - lw : X - lw / 2;
                w.Text(Geo.Rot(new PointF(x0, Y + lh * (i + 1) - Height * 0.25f), new PointF(X, Y), Rotation), Height * 0.7f, lines[i],
                    Layer, Rotation, Color);
            }
        }
    }

    /// <summary>Знак безопасности.</summary>
    public class SignShape : Shape
    {
        /// <summary>
        /// A new sign goes on the signs layer with code E01-01, 7 units high and no outline width.
        /// </summary>
        public SignShape() { Layer = LayerNames.Signs; Code = "E01-01"; Size = 7; LineWidth = 0; }
        [TypeConverter(typeof(SignCodeConverter))]
        [Category("Знак"), DisplayName("Код знака")] public string Code { get; set; }
        [Category("Знак"), DisplayName("Наименование"), XmlIgnore]
        public string SignName { get { var d = SignLib.Get(Code); return d != null ? d.Name : "?"; } }
        [Category("Геометрия"), DisplayName("X (центр)")] public float X { get; set; }
        [Category("Геометрия"), DisplayName("Y (центр)")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Размер (высота), мм")] public float Size { get; set; }
        [Category("Геометрия"), DisplayName("Поворот, °")] public float Rotation { get; set; }

        /// <summary>
        /// The width-to-height ratio comes from the library entry and falls back to 1 for an
        /// unknown code.
        /// </summary>
        float Aspect { get { var d = SignLib.Get(Code); return d != null ? d.Aspect : 1; } }
        /// <summary>
        /// Unlike TextShape's, this box is in document coordinates: it is centred on (X,Y), Size
        /// high and Size*Aspect wide, e.g. Size 7 and Aspect 1 give (X-3.5, Y-3.5, 7, 7).
        /// </summary>
        RectangleF LocalRect
        {
            get
            {
                float ww = Size * Aspect;
                return new RectangleF(X - ww / 2, Y - Size / 2, ww, Size);
            }
        }

        public override string Kind { get { return "Знак " + Code; } }
        public override int Z { get { return 70; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            GraphicsState s = g.Save();
            g.TranslateTransform(X, Y);
            if (Rotation != 0) g.RotateTransform(Rotation);
            float ww = Size * Aspect;
            // SignLib paints the sign into a box centred on the origin of the rotated frame.
            SignLib.Draw(g, Code, new RectangleF(-ww / 2, -Size / 2, ww, Size), c);
            g.Restore(s);
        }

        public override RectangleF GetBounds() { return Geo.RotBounds(LocalRect, new PointF(X, Y), Rotation); }
        public override float Distance(PointF p)
        {
            // Same reverse-rotation test as TextShape, with a solid interior.
            return Geo.DistRect(Geo.Rot(p, new PointF(X, Y), -Rotation), LocalRect, true);
        }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        public override void RotateAround(PointF c, float deg)
        {
            var n = Geo.Rot(new PointF(X, Y), c, deg); X = n.X; Y = n.Y; Rotation = (Rotation + deg) % 360;
        }
        public override IEnumerable<PointF> SnapPoints() { return new[] { new PointF(X, Y) }; }

        public override void ExportDxf(DxfWriter w)
        {
            // The sign is written as a green outline of its unrotated box and its code text. The
            // text is 0.25*Size high and 0.3 in from the left edge, e.g. Size 7 gives X-3.2,
            // Y+1.05 and height 1.75. Rotation is not applied here.
            w.Rect(LocalRect, Layer, Color.Green);
            w.Text(new PointF(X - Size * Aspect / 2 + 0.3f, Y + Size * 0.15f), Size * 0.25f, Code, Layer, 0f, Color.Black);
        }
    }

    /// <summary>База проёмов: дверей, окон, лестничных маршей.</summary>
    public abstract class OpeningBase : Shape
    {
        /// <summary>Габарит, локальный: X — вдоль стены, Y — поперёк.</summary>
        protected abstract RectangleF LocalRect();

        /// <summary>
        /// Openings go on the openings layer with a 2.2 wall thickness unless a subclass changes
        /// these.
        /// </summary>
        protected OpeningBase() { Layer = LayerNames.Openings; WallThickness = 2.2f; }

        [Category("Геометрия"), DisplayName("X (центр)")] public float X { get; set; }
        [Category("Геометрия"), DisplayName("Y (центр)")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Угол, °")]   public float Angle { get; set; }
        [Category("Геометрия"), DisplayName("Толщина стены, мм")] public float WallThickness { get; set; }

        /// <summary>
        /// C is the centre that rotation, bounds and hit tests pivot on.
        /// </summary>
        protected PointF C { get { return new PointF(X, Y); } }
        public override int Z { get { return 25; } }

        public override RectangleF GetBounds()
        {
            // The local box is shifted to the centre and then rotated by Angle about it to get
            // axis-aligned bounds.
            RectangleF r = LocalRect();
            r.Offset(X, Y);
            return Geo.RotBounds(r, C, Angle);
        }
        public override float Distance(PointF p)
        {
            PointF l = Geo.Rot(p, C, -Angle);
            RectangleF r = LocalRect();
            r.Offset(X, Y);
            return Geo.DistRect(l, r, true);
        }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        public override void RotateAround(PointF c, float deg)
        {
            PointF n = Geo.Rot(C, c, deg);
            // The centre orbits c while Angle accumulates modulo 360.
            X = n.X; Y = n.Y; Angle = (Angle + deg) % 360;
        }
        public override IEnumerable<PointF> SnapPoints() { return new[] { C }; }
    }

    /// <summary>Дверь. Mirror — петли справа/слева, Flip — сторона открывания,
    /// Double — двупольная.</summary>
    public class DoorShape : OpeningBase
    {
        /// <summary>
        /// Defaults to a 9-unit single leaf drawn with a 0.25 pen.
        /// </summary>
        public DoorShape() { Width = 9; LineWidth = 0.25f; }

        [Category("Геометрия"), DisplayName("Ширина проёма, мм")] public float Width { get; set; }
        [Category("Геометрия"), DisplayName("Ширина, м"), XmlIgnore]
        public string WidthM { get { return Meters(Width); } }
        [Category("Дверь"), DisplayName("Петли справа")] public bool Mirror { get; set; }
        [Category("Дверь"), DisplayName("Открывание в другую сторону")] public bool Flip { get; set; }
        [Category("Дверь"), DisplayName("Двупольная")] public bool Double { get; set; }

        public override string Kind { get { return Double ? "Дверь двупольная" : "Дверь"; } }

        /// <summary>
        /// The box spans the wall plus a leaf length on both sides, so it covers the swing
        /// whichever way Flip points. E.g. Width 9 and wall 2.2 give (-4.5, -10.1, 9, 20.2), or
        /// (-4.5, -5.6, 9, 11.2) for a double door.
        /// </summary>
        protected override RectangleF LocalRect()
        {
            float hw = WallThickness / 2;
            float leaf = Double ? Width / 2 : Width;
            return new RectangleF(-Width / 2, -hw - leaf, Width, WallThickness + 2 * leaf);
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            GraphicsState s = g.Save();
            g.TranslateTransform(X, Y);
            g.RotateTransform(Angle);
            // The gap is 0.05 taller than the wall on each side so it covers the wall's edge
            // lines.
            float hw = WallThickness / 2, w = Width;
            // просвет в стене
            using (var gap = new SolidBrush(c.PageColor))
                g.FillRectangle(gap, -w / 2, -hw - 0.05f, w, WallThickness + 0.1f);
            // The mirror and flip scaling comes after the gap, so the leaf code below can assume
            // the hinge is on the left and the swing goes toward -Y.
            g.ScaleTransform(Mirror ? -1 : 1, Flip ? -1 : 1);
            using (var p = c.Pen(Color, LineWidth))
            {
                // These draw the two jamb lines across the wall thickness.
                g.DrawLine(p, -w / 2, -hw, -w / 2, hw);
                g.DrawLine(p, w / 2, -hw, w / 2, hw);
                if (!Double)
                {
                    // The leaf is drawn at twice the pen width, standing out from the hinge at the
                    // left jamb for the full width.
                    using (var pl = c.Pen(Color, LineWidth * 2))
                        g.DrawLine(pl, -w / 2, -hw, -w / 2, -hw - w);
                    // This quarter circle is centred on the hinge with radius w and sweeps from
                    // 270° to 360°. It runs from the leaf tip to the opposite jamb.
                    g.DrawArc(p, -w / 2 - w, -hw - w, 2 * w, 2 * w, 270, 90);
                }
                else
                {
                    // Each half leaf hinges on its own jamb, and the two arcs meet at the centre
                    // of the wall face.
                    float l = w / 2;
                    using (var pl = c.Pen(Color, LineWidth * 2))
                    {
                        g.DrawLine(pl, -w / 2, -hw, -w / 2, -hw - l);
                        g.DrawLine(pl, w / 2, -hw, w / 2, -hw - l);
                    }
                    // дуги по створкам
                    g.DrawArc(p, -w / 2 - l, -hw - l, 2 * l, 2 * l, 270, 90);
                    g.DrawArc(p, w / 2 - l, -hw - l, 2 * l, 2 * l, 180, 90);
                }
            }
            g.Restore(s);
        }

        public override void ExportDxf(DxfWriter w)
        {
            float hw = WallThickness / 2;
            float sy = Flip ? -1 : 1, sx = Mirror ? -1 : 1;
            // T applies the same mirror and flip signs and then the same rotation about C as Draw,
            // so the DXF geometry matches the screen.
            Func<float, float, PointF> T = (lx, ly) =>
                Geo.Rot(new PointF(X + lx * sx, Y + ly * sy), C, Angle);
            float l = Double ? Width / 2 : Width;   // двупольная — две створки по половине ширины
            // s is -1 for the left leaf; a double door adds s = +1 for the mirrored right leaf.
            foreach (float s in Double ? new[] { -1f, 1f } : new[] { -1f })
            {
                w.Line(T(s * Width / 2, -hw), T(s * Width / 2, -hw - l), Layer, Color);
                var arc = new List<PointF>();
                for (int i = 0; i <= 12; i++)
                {
                    // Samples 13 angles from 270° to 360° in 7.5° steps. For s = -1 the arc runs
                    // from the leaf tip to -W/2+l, and for s = +1 from W/2 to the centre. Jambs
                    // and the gap are not exported.
                    double a = Math.PI * 1.5 + i * Math.PI / 2 / 12;
                    arc.Add(T(s * (Width / 2 - (float)Math.Cos(a) * l), -hw + (float)Math.Sin(a) * l));
                }
                w.Poly(arc, false, Layer, 0, Color);
            }
        }
    }

    /// <summary>Окно.</summary>
    public class WindowShape : OpeningBase
    {
        /// <summary>
        /// Defaults to a 15-unit window drawn with a 0.2 pen.
        /// </summary>
        public WindowShape() { Length = 15; LineWidth = 0.2f; }

        [Category("Геометрия"), DisplayName("Длина, мм")] public float Length { get; set; }
        [Category("Геометрия"), DisplayName("Длина, м"), XmlIgnore]
        public string LengthM { get { return Meters(Length); } }

        public override string Kind { get { return "Окно"; } }

        protected override RectangleF LocalRect()
        {
            // The window box is exactly the wall strip: Length along the wall and WallThickness
            // across it.
            return new RectangleF(-Length / 2, -WallThickness / 2, Length, WallThickness);
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            GraphicsState s = g.Save();
            g.TranslateTransform(X, Y);
            g.RotateTransform(Angle);
            RectangleF r = LocalRect();
            // просвет в стене
            using (var gap = new SolidBrush(c.PageColor)) g.FillRectangle(gap, r);
            using (var p = c.Pen(Color, LineWidth))
            {
                g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                // The two glazing lines at ±height/6 split the wall thickness into thirds, e.g.
                // ±0.367 for a 2.2 wall.
                g.DrawLine(p, r.Left, -r.Height / 6, r.Right, -r.Height / 6);
                g.DrawLine(p, r.Left, r.Height / 6, r.Right, r.Height / 6);
            }
            g.Restore(s);
        }

        public override void ExportDxf(DxfWriter w)
        {
            RectangleF r = LocalRect();
            r.Offset(X, Y);
            // Only the rotated outline is exported, without the glazing lines.
            w.Poly(Geo.Corners(r).Select(p => Geo.Rot(p, C, Angle)).ToList(),
                true, Layer, 0, Color);
        }
    }

    /// <summary>Лестничный марш: габарит с рисками ступеней и стрелкой подъёма.</summary>
    public class StairsShape : OpeningBase
    {
        /// <summary>
        /// Stairs change the layer set by OpeningBase and default to a 30×12 flight with 12 steps
        /// and an arrow.
        /// </summary>
        public StairsShape() { Layer = LayerNames.Stairs; Length = 30; Width = 12; Steps = 12; ShowArrow = true; }

        [Category("Геометрия"), DisplayName("Длина марша, мм")] public float Length { get; set; }
        [Category("Геометрия"), DisplayName("Ширина марша, мм")] public float Width { get; set; }
        [Category("Лестница"), DisplayName("Число ступеней")] public int Steps { get; set; }
        [Category("Лестница"), DisplayName("Стрелка подъёма")] public bool ShowArrow { get; set; }

        public override string Kind { get { return "Лестничный марш"; } }
        public override int Z { get { return 30; } }

        /// <summary>
        /// The box uses Width across the flight, so WallThickness plays no part in stairs.
        /// </summary>
        protected override RectangleF LocalRect() { return new RectangleF(-Length / 2, -Width / 2, Length, Width); }

        public override void Draw(Graphics g, RenderCtx c)
        {
            GraphicsState s = g.Save();
            g.TranslateTransform(X, Y);
            g.RotateTransform(Angle);
            RectangleF r = LocalRect();
            using (var gap = new SolidBrush(c.PageColor)) g.FillRectangle(gap, r);
            using (var p = c.Pen(Color, LineWidth))
            {
                g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                // Clamping to 1 keeps zero or negative Steps from dividing by zero. n steps need
                // n-1 inner lines, e.g. Length 30 and 12 steps give lines every 2.5.
                int n = Math.Max(1, Steps);
                for (int i = 1; i < n; i++)
                {
                    float x = r.Left + r.Width * i / n;
                    g.DrawLine(p, x, r.Top, x, r.Bottom);
                }
                if (ShowArrow)
                {
                    // The climb line runs from 5% to 95% of the length on the centre line. The
                    // arrow head sits at 97%, with its last argument capped at min(0.35*Width,
                    // 2.5).
                    g.DrawLine(p, r.Left + r.Width * 0.05f, 0, r.Right - r.Width * 0.05f, 0);
                    using (var b = c.Brush(Color))
                        PathShape.DrawArrow(g, b, new PointF(r.Right - r.Width * 0.03f, 0), 0,
                            Math.Min(r.Height * 0.35f, 2.5f));
                    // стартовый круг
                    using (var b = c.Brush(Color))
                        g.FillEllipse(b, r.Left + r.Width * 0.05f - 0.6f, -0.6f, 1.2f, 1.2f);
                }
            }
            g.Restore(s);
        }

        public override void ExportDxf(DxfWriter w)
        {
            RectangleF r = LocalRect();
            r.Offset(X, Y);
            w.Poly(Geo.Corners(r).Select(p => Geo.Rot(p, C, Angle)).ToList(),
                true, Layer, 0, Color);
            // The same step lines as Draw are exported, each end rotated about C; the arrow is not
            // exported.
            int n = Math.Max(1, Steps);
            for (int i = 1; i < n; i++)
            {
                float x = r.Left + r.Width * i / n;
                w.Line(Geo.Rot(new PointF(x, r.Top), C, Angle),
                    Geo.Rot(new PointF(x, r.Bottom), C, Angle), Layer, Color);
            }
        }
    }

    /// <summary>Растровая подложка.</summary>
    public class ImageShape : Shape
    {
        /// <summary>
        /// The underlay goes on its own layer at 50% opacity with no outline.
        /// </summary>
        public ImageShape() { Layer = LayerNames.Underlay; Opacity = 50; LineWidth = 0; }

        /// <summary>
        /// Data holds the encoded image bytes and is what gets serialized; Img decodes it when
        /// needed.
        /// </summary>
        [Browsable(false)] public byte[] Data { get; set; }
        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Ширина")] public float W { get; set; }
        [Category("Геометрия"), DisplayName("Высота")] public float H { get; set; }
        [Category("Подложка"), DisplayName("Непрозрачность, %")] public int Opacity { get; set; }
        [Category("Подложка"), DisplayName("Заблокирована")] public bool Locked { get; set; }

        [XmlIgnore, Browsable(false)]
        public Image Img
        {
            get
            {
                // The image is decoded on first access and cached. A decode failure is swallowed
                // and leaves img null, so Img returns null and the decode is attempted again on
                // the next access.
                if (img == null && Data != null)
                    try { img = Image.FromStream(new System.IO.MemoryStream(Data)); } catch { }
                return img;
            }
        }
        Image img;

        public override string Kind { get { return "Растровая подложка"; } }
        public override int Z { get { return 0; } }
        RectangleF R { get { return new RectangleF(X, Y, W, H); } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            var im = Img;
            if (im == null)
            {
                using (var p = c.Pen(Color.Red, 0.3f)) g.DrawRectangle(p, X, Y, W, H);
                return;
            }
            // Opacity is clamped to 0..100 and becomes an alpha factor, e.g. 50 gives 0.5 and 150
            // gives 1.
            float a = Math.Max(0, Math.Min(100, Opacity)) / 100f;
            System.Drawing.Imaging.ColorMatrix cm;
            if (c.Mono)
            {
                // Monochrome output puts the 0.30/0.59/0.11 luminance sum into every colour
                // channel and scales alpha by a.
                cm = new System.Drawing.Imaging.ColorMatrix(new[] {
                new float[]{0.30f,0.30f,0.30f,0,0},
                new float[]{0.59f,0.59f,0.59f,0,0},
                new float[]{0.11f,0.11f,0.11f,0,0},
                new float[]{0,0,0,a,0},
                new float[]{0,0,0,0,1}});
            }
            else cm = new System.Drawing.Imaging.ColorMatrix { Matrix33 = a };
            using (var ia = new System.Drawing.Imaging.ImageAttributes())
            {
                ia.SetColorMatrix(cm);
                var st = g.Save();   // libgdiplus не учитывает преобразование для DrawImage по трём точкам
                g.TranslateTransform(X, Y);
                // The scale maps the image's pixel size onto W×H, so the image is then drawn at
                // its native pixel rectangle.
                g.ScaleTransform(W / im.Width, H / im.Height);
                g.DrawImage(im, new Rectangle(0, 0, im.Width, im.Height), 0, 0, im.Width, im.Height, GraphicsUnit.Pixel, ia);
                g.Restore(st);
            }
        }
        public override RectangleF GetBounds() { return R; }
        public override float Distance(PointF p)
        {
            // A locked underlay reports maximum distance so the hit test never chooses it; Move
            // also ignores it and Grips returns none.
            if (Locked) return float.MaxValue;
            return Geo.DistRect(p, R, true);
        }
        public override void Move(float dx, float dy) { if (!Locked) { X += dx; Y += dy; } }
        /// <summary>
        /// Underlays do not rotate.
        /// </summary>
        public override void RotateAround(PointF c, float deg) { }
        public override PointF[] Grips() { return Locked ? new PointF[0] : new[] { new PointF(X + W, Y + H) }; }
        public override void SetGrip(int i, PointF p)
        {
            // The single bottom-right grip resizes the image with at least 1 unit of width and
            // keeps the current aspect ratio. E.g. W 100 and H 50 dragged to X+200 give 200×100. A
            // zero width uses ratio 1.
            float nw = Math.Max(1, p.X - X);
            float ratio = W > 0 ? H / W : 1;
            W = nw; H = nw * ratio;
        }
        /// <summary>
        /// Underlays are left out of the DXF export.
        /// </summary>
        public override void ExportDxf(DxfWriter w) { /* не экспортируем */ }
    }
}
