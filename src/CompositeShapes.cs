/*
 * Defines three composite shapes: a linear dimension drawn offset from a measured segment, a
 * legend table built from what the plan contains, and a group that passes each operation on to its
 * children. Each one overrides the same Shape members for drawing, bounds, hit distance, moving,
 * rotating and DXF export, so the editor can handle them the same way. The legend rebuilds its
 * rows on every call by scanning the document's shapes, so its content and height follow the
 * plan's paths and signs. The group owns its child list, and a deep copy replaces that list with
 * cloned children.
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
    /// <summary>Линейный размер с текстом, авторазмещение вдоль отрезка</summary>
    public class DimensionShape : Shape
    {
        public DimensionShape() { Layer = LayerNames.Dims; Offset = 5f; TextHeight = 2.5f; LineWidth = 0.18f; }
        public DimensionShape(PointF a, PointF b) : this() { X1 = a.X; Y1 = a.Y; X2 = b.X; Y2 = b.Y; }
        [Category("Геометрия")] public float X1 { get; set; }
        [Category("Геометрия")] public float Y1 { get; set; }
        [Category("Геометрия")] public float X2 { get; set; }
        [Category("Геометрия")] public float Y2 { get; set; }
        [Category("Размер"), DisplayName("Отступ, мм")] public float Offset { get; set; }
        [Category("Размер"), DisplayName("Высота текста, мм")] public float TextHeight { get; set; }
        /// <summary>
        /// Null or empty means the label is computed from the measured length.
        /// </summary>
        [Category("Размер"), DisplayName("Текст (пусто = авто)")] public string Override { get; set; }

        public override string Kind { get { return "Размер"; } }
        public override int Z { get { return 75; } }

        /// <summary>
        /// Computes the unit normal (dy, -dx)/len and shifts both measured points along it by
        /// Offset. Example: (0,0)-(10,0) gives dx=10, dy=0, len=10 and nrm=(0,-1); with Offset 5,
        /// a=(0,-5) and b=(10,-5).
        /// </summary>
        void Calc(out PointF a, out PointF b, out PointF nrm)
        {
            float dx = X2 - X1, dy = Y2 - Y1;
            // For a zero-length segment len is forced to 1, which avoids division by zero and
            // yields nrm=(0,0), so a and b coincide with the measured points.
            float len = (float)Math.Sqrt(dx * dx + dy * dy); if (len < 1e-6f) len = 1f;
            nrm = new PointF(dy / len, -dx / len);
            a = new PointF(X1 + nrm.X * Offset, Y1 + nrm.Y * Offset);
            b = new PointF(X2 + nrm.X * Offset, Y2 + nrm.Y * Offset);
        }

        public string Label
        {
            get { return !string.IsNullOrEmpty(Override) ? Override : Meters(Geo.Dist(new PointF(X1, Y1), new PointF(X2, Y2))); }
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            PointF a, b, nrm; Calc(out a, out b, out nrm);
            // Extension lines overshoot the dimension line by 1.2 on the offset side, because the
            // sign of Offset picks the direction. With Offset 0 there is no overshoot.
            float dir = Math.Sign(Offset) * 1.2f;
            using (Pen pen = c.Pen(Color, LineWidth))
            {
                g.DrawLine(pen, X1, Y1, a.X + nrm.X * dir, a.Y + nrm.Y * dir);
                g.DrawLine(pen, X2, Y2, b.X + nrm.X * dir, b.Y + nrm.Y * dir);
                g.DrawLine(pen, a, b);
            }
            // засечки
            using (Pen tick = c.Pen(Color, LineWidth * 2.5f))
            {
                // Unit direction along the dimension line. The Max guard keeps the division finite
                // when a equals b.
                float ux = b.X - a.X, uy = b.Y - a.Y;
                float ln = Math.Max(1e-6f, (float)Math.Sqrt(ux * ux + uy * uy));
                ux /= ln; uy /= ln;
                float s = 0.9f;
                // Along and normal are perpendicular unit vectors, so their sum points at 45°.
                // Each tick spans 2·0.9·√2 ≈ 2.55 units through its end point.
                foreach (PointF p in new[] { a, b })
                    g.DrawLine(tick, p.X - (ux + nrm.X) * s, p.Y - (uy + nrm.Y) * s, p.X + (ux + nrm.X) * s, p.Y + (uy + nrm.Y) * s);
            }
            // текст
            float ang = Geo.Angle(a, b);
            // Angles beyond ±90 are turned by 180 so the label is not upside down. For example,
            // 135 becomes 315, which lies on the same line.
            if (ang > 90.01f || ang < -90.01f) ang += 180f;
            PointF mid = new PointF((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);
            // Saving the state keeps the translate and rotate from leaking into shapes drawn
            // later. Restore undoes both.
            var st = g.Save();
            g.TranslateTransform(mid.X, mid.Y); g.RotateTransform(ang);
            using (SolidBrush br = c.Brush(Color))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
                g.DrawString(Label, Fonts.Get("Arial", TextHeight, false), br, 0, -0.3f, sf);
            g.Restore(st);
        }

        /// <summary>
        /// Covers both measured points and both shifted points, then grows by TextHeight on every
        /// side to roughly include the label.
        /// </summary>
        public override RectangleF GetBounds()
        {
            PointF a, b, nrm; Calc(out a, out b, out nrm);
            RectangleF r = Geo.Bounds(new[] { new PointF(X1, Y1), new PointF(X2, Y2), a, b });
            r.Inflate(TextHeight, TextHeight);
            return r;
        }
        /// <summary>
        /// The hit distance is the nearest of the dimension line and the two extension lines. Ticks
        /// and text are not counted.
        /// </summary>
        public override float Distance(PointF p)
        {
            PointF a, b, nrm; Calc(out a, out b, out nrm);
            return Math.Min(Geo.DistSeg(p, a, b),
                   Math.Min(Geo.DistSeg(p, new PointF(X1, Y1), a), Geo.DistSeg(p, new PointF(X2, Y2), b)));
        }
        public override void Move(float dx, float dy) { X1 += dx; X2 += dx; Y1 += dy; Y2 += dy; }
        /// <summary>
        /// Rotating only the measured points is enough, because Calc derives the offset points from
        /// them.
        /// </summary>
        public override void RotateAround(PointF c, float deg)
        {
            PointF a = Geo.Rot(new PointF(X1, Y1), c, deg), b = Geo.Rot(new PointF(X2, Y2), c, deg);
            X1 = a.X; Y1 = a.Y; X2 = b.X; Y2 = b.Y;
        }
        public override PointF[] Grips() { return new[] { new PointF(X1, Y1), new PointF(X2, Y2) }; }
        /// <summary>
        /// Index 0 moves the first point; any other index moves the second.
        /// </summary>
        public override void SetGrip(int i, PointF p) { if (i == 0) { X1 = p.X; Y1 = p.Y; } else { X2 = p.X; Y2 = p.Y; } }
        /// <summary>
        /// Exports the three lines and the label at the midpoint with 0.7 of the on-screen text
        /// height. Ticks are not exported.
        /// </summary>
        public override void ExportDxf(DxfWriter w)
        {
            PointF a, b, nrm; Calc(out a, out b, out nrm);
            w.Line(new PointF(X1, Y1), a, Layer, Color);
            w.Line(new PointF(X2, Y2), b, Layer, Color);
            w.Line(a, b, Layer, Color);
            w.Text(new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2), TextHeight * 0.7f, Label, Layer, 0, Color);
        }
    }

    /// <summary>Авто-таблица условных обозначений по содержимому чертежа</summary>
    public class LegendShape : Shape
    {
        /// <summary>
        /// One legend row. Path is 1 for the main route, 2 for the reserve route and 0 for signs.
        /// Code is set only for sign rows. Icon draws the sample into the given rectangle.
        /// </summary>
        class Item { public string Name; public Action<Graphics, RectangleF, RenderCtx> Icon; public string Code; public int Path; }

        public LegendShape()
        {
            Layer = LayerNames.Design;
            Width = 150f; Columns = 2; RowHeight = 6.5f; Title = "УСЛОВНЫЕ ОБОЗНАЧЕНИЯ:"; LineWidth = 0;
        }

        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Ширина")] public float Width { get; set; }
        [Category("Легенда"), DisplayName("Колонок")] public int Columns { get; set; }
        [Category("Легенда"), DisplayName("Высота строки, мм")] public float RowHeight { get; set; }
        [Category("Легенда"), DisplayName("Заголовок")] public string Title { get; set; }

        public override string Kind { get { return "Условные обозначения (авто)"; } }
        public override int Z { get { return 80; } }

        /// <summary>
        /// Path rows come first, then one row per sign code in SignLib.All order, however many
        /// times that sign is placed. A null doc falls back to Current, and with neither the list
        /// is empty. AllShapesDeep also reaches shapes inside groups.
        /// </summary>
        List<Item> Items(PlanDocument doc)
        {
            var list = new List<Item>();
            if (doc == null) doc = PlanDocument.Current;
            if (doc == null) return list;
            var all = doc.AllShapesDeep().ToList();
            if (all.OfType<PathShape>().Any(p => !p.Reserve))
                list.Add(new Item { Name = "Основной путь эвакуации", Path = 1, Icon = (g, r, c) => PathIcon(g, r, c, false) });
            if (all.OfType<PathShape>().Any(p => p.Reserve))
                list.Add(new Item { Name = "Запасной путь эвакуации", Path = 2, Icon = (g, r, c) => PathIcon(g, r, c, true) });

            // Placed codes that are absent from SignLib.All never get a row.
            var seen = new HashSet<string>(all.OfType<SignShape>().Select(s => s.Code));
            foreach (var d in SignLib.All)
                if (seen.Contains(d.Code))
                {
                    // The icon lambda captures this code and looks the definition up again each
                    // time it draws.
                    string code = d.Code;
                    list.Add(new Item { Name = d.Name, Code = code, Icon = (g, r, c) =>
                    {
                        var def = SignLib.Get(code);
                        // Fits the sign into the rectangle while keeping Aspect (width/height):
                        // start at full height, then shrink if too wide, then centre. With
                        // RowHeight 6.5 the box is 11.05×5.46; aspect 3 gives w=16.38, clipped to
                        // 11.05 with h=3.68.
                        float h = r.Height, w = h * def.Aspect;
                        if (w > r.Width) { w = r.Width; h = w / def.Aspect; }
                        SignLib.Draw(g, code, new RectangleF(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h), c);
                    } });
                }
            return list;
        }

        /// <summary>
        /// Draws a temporary two-point PathShape horizontally through the rectangle's middle, so
        /// the sample looks like a real path. Arrow size is capped at 2.4 or half the height.
        /// </summary>
        static void PathIcon(Graphics g, RectangleF r, RenderCtx c, bool reserve)
        {
            var p = new PathShape { Reserve = reserve, LineWidth = 0.5f, ArrowSize = Math.Min(2.4f, r.Height * 0.5f) };
            p.Points.Add(new PointF(r.Left, r.Top + r.Height / 2));
            p.Points.Add(new PointF(r.Right, r.Top + r.Height / 2));
            p.Draw(g, c);
        }

        /// <summary>
        /// Ceiling division, with Columns below 1 treated as 1. Example: 5 items in 2 columns give
        /// 3 rows.
        /// </summary>
        int RowsFor(int n) { int cols = Math.Max(1, Columns); return (n + cols - 1) / cols; }

        /// <summary>
        /// Puts the title at (X,Y), then fills items column by column: item i goes to column
        /// i/rows, row i%rows. With 5 items in 2 columns, items 0–2 fill column 0 and items 3–4
        /// fill column 1. Rows start 1.1·RowHeight below Y.
        /// </summary>
        public override void Draw(Graphics g, RenderCtx c)
        {
            var items = Items(c.Doc);
            float th = RowHeight * 0.55f;
            using (SolidBrush br = c.Brush(Color))
            {
                g.DrawString(Title ?? "", Fonts.Get("Arial", th, true), br, X, Y);
                int cols = Math.Max(1, Columns);
                float colW = Width / cols;
                float iconW = RowHeight * 1.7f, nameH = RowHeight * 0.36f;
                int rows = RowsFor(items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    int col = i / Math.Max(1, rows);
                    int row = i % Math.Max(1, rows);
                    float ix = X + col * colW;
                    float iy = Y + RowHeight * 1.1f + row * RowHeight;
                    items[i].Icon(g, new RectangleF(ix, iy + RowHeight * 0.08f, iconW, RowHeight * 0.84f), c);
                    // The name box starts 1.2 right of the icon and leaves 1.0 free before the
                    // next column.
                    RectangleF tr = new RectangleF(ix + iconW + 1.2f, iy, colW - iconW - 2.2f, RowHeight);
                    using (var sf = new StringFormat { LineAlignment = StringAlignment.Center })
                        g.DrawString(items[i].Name, Fonts.Get("Arial", nameH, false), br, tr, sf);
                }
            }
        }

        /// <summary>
        /// Uses Items(null), so it reflects Current rather than the render context's document. At
        /// least one row is reserved when empty. Example: 5 items, 2 columns, RowHeight 6.5 gives
        /// height 7.15 + 3·6.5 = 26.65.
        /// </summary>
        public override RectangleF GetBounds()
        {
            var items = Items(null);
            return new RectangleF(X, Y, Width, RowHeight * 1.1f + RowsFor(Math.Max(1, items.Count)) * RowHeight);
        }
        /// <summary>
        /// Replaces the legend with plain shapes: the title text, path samples, sign shapes and
        /// name texts. They use the same layout arithmetic as Draw, so they land where the legend
        /// was drawn.
        /// </summary>
        public override List<Shape> Explode()
        {
            var items = Items(null);
            var list = new List<Shape>();
            list.Add(new TextShape { Text = Title ?? "", X = X, Y = Y, Height = RowHeight * 0.55f, Bold = true,
                                     Color = Color, Layer = Layer });
            int cols = Math.Max(1, Columns), rows = Math.Max(1, RowsFor(items.Count));
            float colW = Width / cols;
            float iconW = RowHeight * 1.7f, nameH = RowHeight * 0.36f;
            for (int i = 0; i < items.Count; i++)
            {
                int col = i / rows, row = i % rows;
                float ix = X + col * colW;
                float iy = Y + RowHeight * 1.1f + row * RowHeight;
                RectangleF icon = new RectangleF(ix, iy + RowHeight * 0.08f, iconW, RowHeight * 0.84f);
                if (items[i].Path > 0)
                {
                    PathShape ps = new PathShape { Reserve = items[i].Path == 2, LineWidth = 0.5f,
                                                   ArrowSize = Math.Min(2.4f, icon.Height * 0.5f) };
                    ps.Points.Add(new PointF(icon.Left, icon.Top + icon.Height / 2f));
                    ps.Points.Add(new PointF(icon.Right, icon.Top + icon.Height / 2f));
                    list.Add(ps);
                }
                else if (items[i].Code != null)
                {
                    SignDef def = SignLib.Get(items[i].Code);
                    float h = icon.Height, w = h * def.Aspect;
                    if (w > icon.Width) { w = icon.Width; h = w / def.Aspect; }
                    // The sign is centred in the icon box, with Size set to the fitted height.
                    list.Add(new SignShape { Code = items[i].Code,
                        X = icon.X + icon.Width / 2f, Y = icon.Y + icon.Height / 2f, Size = h });
                }
                // Centres the name vertically by measuring its height: Y = iy + (RowHeight -
                // th)/2.
                float th = Fonts.Measure(items[i].Name, "Arial", nameH, false, 0f).Height;
                list.Add(new TextShape { Text = items[i].Name, X = ix + iconW + 1.2f,
                                         Y = iy + (RowHeight - th) / 2f, Height = nameH, Color = Color, Layer = Layer });
            }
            return list;
        }
        public override float Distance(PointF p) { return Geo.DistRect(p, GetBounds(), true); }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        public override void RotateAround(PointF c, float deg) { /* таблица не поворачивается */ }
        /// <summary>
        /// Writes only the title and item names as text; icons are not exported. Names sit
        /// 2·RowHeight right of each column start.
        /// </summary>
        public override void ExportDxf(DxfWriter w)
        {
            var items = Items(null);
            w.Text(new PointF(X, Y + RowHeight * 0.6f), RowHeight * 0.4f, Title, Layer, 0, Color);
            int rows = RowsFor(items.Count);
            float colW = Width / Math.Max(1, Columns);
            for (int i = 0; i < items.Count; i++)
            {
                int col = i / Math.Max(1, rows), row = i % Math.Max(1, rows);
                w.Text(new PointF(X + col * colW + RowHeight * 2f, Y + RowHeight * 1.7f + row * RowHeight),
                       RowHeight * 0.28f, items[i].Name, Layer, 0, Color);
            }
        }
    }

    /// <summary>Группа объектов</summary>
    public class GroupShape : Shape
    {
        public GroupShape() { Children = new List<Shape>(); Name = "Группа"; Layer = LayerNames.Design; }

        [Browsable(false)] public List<Shape> Children { get; set; }
        [Category("Группа"), DisplayName("Имя")] public string Name { get; set; }
        [Category("Группа"), DisplayName("Объектов"), XmlIgnore] public int Count { get { return Children.Count; } }

        public override string Kind { get { return "Группа «" + Name + "»"; } }
        /// <summary>
        /// The group sorts where its lowest child would sort. An empty group uses 45.
        /// </summary>
        public override int Z { get { return Children.Count > 0 ? Children.Min(s => s.Z) : 45; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            // Children are drawn in their own Z order within the group's slot. RenderShapes checks
            // visibility only on the group's layer.
            foreach (var s in Children.OrderBy(s => s.Z)) s.Draw(g, c);
        }
        public override RectangleF GetBounds()
        {
            // With no children the result stays RectangleF.Empty.
            RectangleF r = RectangleF.Empty; bool has = false;
            foreach (var s in Children) r = Geo.Union(r, s.GetBounds(), ref has);
            return r;
        }
        public override float Distance(PointF p)
        {
            // An empty group reports MaxValue, so it is never the nearest shape.
            return Children.Count > 0 ? Children.Min(s => s.Distance(p)) : float.MaxValue;
        }
        public override void Move(float dx, float dy) { foreach (var s in Children) s.Move(dx, dy); }
        public override void RotateAround(PointF c, float deg) { foreach (var s in Children) s.RotateAround(c, deg); }
        public override IEnumerable<PointF> SnapPoints()
        {
            return Children.SelectMany(s => s.SnapPoints());
        }
        /// <summary>
        /// Returns the live child list itself, not copies.
        /// </summary>
        public override List<Shape> Explode() { return Children; }
        protected override void DeepCopy()
        {
            // Replaces the list with clones, so the copy shares no children with the original.
            Children = Children.Select(s => s.Clone()).ToList();
        }
        public override void ExportDxf(DxfWriter w)
        {
            foreach (var s in Children) s.ExportDxf(w);
        }
    }
}
