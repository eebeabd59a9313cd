/*
 * Holds the plan document: page size and paper format, drawing scale, the shape list and the layer
 * table, plus rendering and XML save and load. Layers are looked up by name and created on demand,
 * and visibility and lock checks go through that lookup. Rendering fills the page, then draws
 * visible top-level shapes in ascending Z. Loading collapses duplicate layer names and makes sure
 * each standard layer exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;

namespace EvacPlan
{
    /// <summary>Слой: имя, видимость и блокировка.</summary>
    public class LayerInfo
    {
        /// <summary>
        /// New layers start visible and unlocked.
        /// </summary>
        public LayerInfo() { Visible = true; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
    }

    public class PlanDocument
    {
        public PlanDocument()
        {
            Shapes = new List<Shape>();
            Layers = new List<LayerInfo>();
            // The default 420×297 page matches A3 landscape, so Format reports that.
            PageWidth = 420f; PageHeight = 297f; Scale = 100f; GridStep = 1f;
            Organization = "ООО «Организация»";
            Address = "";
            foreach (var n in LayerNames.All) Layers.Add(new LayerInfo { Name = n });
        }

        [Browsable(false)] public List<Shape> Shapes { get; set; }
        [Browsable(false)] public List<LayerInfo> Layers { get; set; }
        [Category("Лист"), DisplayName("Ширина листа, мм")] public float PageWidth { get; set; }
        [Category("Лист"), DisplayName("Высота листа, мм")] public float PageHeight { get; set; }
        [Category("Лист"), DisplayName("Формат")]
        [XmlIgnore]
        public PaperFormat Format
        {
            // Returns the first enum value whose size matches the page within 0.5. For example,
            // 297×210 gives A4 landscape, while 300×200 matches nothing and falls through.
            get {
                foreach (PaperFormat f in Enum.GetValues(typeof(PaperFormat)))
                { var sz = FormatSize(f); if (Math.Abs(sz.Width - PageWidth) < 0.5 && Math.Abs(sz.Height - PageHeight) < 0.5) return f; }
                return PaperFormat.Произвольный;
            }
            // A format without a size has FormatSize return Empty with width 0, which leaves the
            // page unchanged.
            set { var sz = FormatSize(value); if (sz.Width > 0) { PageWidth = sz.Width; PageHeight = sz.Height; } }
        }
        public static SizeF FormatSize(PaperFormat f)
        {
            switch (f)
            {
                case PaperFormat.A4_альбомный: return new SizeF(297, 210);
                case PaperFormat.A4_книжный: return new SizeF(210, 297);
                case PaperFormat.A3_альбомный: return new SizeF(420, 297);
                case PaperFormat.A3_книжный: return new SizeF(297, 420);
                case PaperFormat.A2_альбомный: return new SizeF(594, 420);
                case PaperFormat.A2_книжный: return new SizeF(420, 594);
                default: return SizeF.Empty;
            }
        }
        [Category("Чертёж"), DisplayName("Масштаб 1:")] public float Scale { get; set; }
        [Category("Чертёж"), DisplayName("Шаг сетки, мм")] public float GridStep { get; set; }
        [Category("Сведения"), DisplayName("Организация")] public string Organization { get; set; }
        [Category("Сведения"), DisplayName("Адрес объекта")] public string Address { get; set; }
        [Category("Сведения"), DisplayName("Объектов на плане"), XmlIgnore]
        public int ObjectCount { get { return Shapes.Count; } }

        public LayerInfo GetLayer(string name)
        {
            var l = Layers.FirstOrDefault(x => x.Name == name);
            // A missing named layer is appended, so a query can change Layers. A null or empty
            // name returns null. With duplicate names the first match wins.
            if (l == null && !string.IsNullOrEmpty(name)) { l = new LayerInfo { Name = name }; Layers.Add(l); }
            return l;
        }
        /// <summary>
        /// A shape whose layer name is empty counts as visible and unlocked.
        /// </summary>
        public bool IsVisible(Shape s) { var l = GetLayer(s.Layer); return l == null || l.Visible; }
        public bool IsLocked(Shape s) { var l = GetLayer(s.Layer); return l != null && l.Locked; }

        /// <summary>Обход всех объектов, включая вложенные в группы</summary>
        public IEnumerable<Shape> AllShapesDeep()
        {
            // Iterative flattening through a stack. Groups are expanded rather than yielded, and
            // items come out in reverse push order, not list order.
            var stack = new Stack<Shape>(Shapes);
            while (stack.Count > 0)
            {
                var s = stack.Pop();
                var g = s as GroupShape;
                if (g != null) { foreach (var c in g.Children) stack.Push(c); continue; }
                yield return s;
            }
        }

        /// <summary>Текущий документ</summary>
        public static PlanDocument Current;

        // ---------------- рендер ----------------
        public void RenderPage(Graphics g, RenderCtx c)
        {
            using (SolidBrush br = new SolidBrush(c.PageColor))
                g.FillRectangle(br, 0, 0, PageWidth, PageHeight);
        }
        public void RenderShapes(Graphics g, RenderCtx c)
        {
            // Only top-level shapes are filtered, so a group's children are drawn even if their
            // own layers are hidden.
            foreach (var s in Shapes.Where(IsVisible).OrderBy(s => s.Z))
            {
                // A shape that throws is skipped so the rest of the page still renders.
                try { s.Draw(g, c); } catch { }
            }
        }
        public void Render(Graphics g, RenderCtx c) { RenderPage(g, c); RenderShapes(g, c); }

        // ---------------- сохранение ----------------
        static XmlSerializer Ser { get { return ser ?? (ser = new XmlSerializer(typeof(PlanDocument))); } }
        /// <summary>
        /// Created on first use through Ser and reused afterwards.
        /// </summary>
        static XmlSerializer ser;

        public void Save(string path)
        {
            Demo.Guard(); using (FileStream fs = File.Create(path)) Ser.Serialize(fs, this);
        }
        public static PlanDocument Load(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (XmlReader xr = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                var doc = (PlanDocument)Ser.Deserialize(xr);
                // The constructor already filled Layers with defaults, and XmlSerializer appends
                // the saved entries after them. Keeping the last entry per name therefore keeps
                // the saved visibility and lock state.
                doc.Layers = doc.Layers.GroupBy(l => l.Name).Select(g => g.Last()).ToList();
                // Adds any standard layer that the file lacks.
                foreach (var n in LayerNames.All) doc.GetLayer(n);
                return doc;
            }
        }
    }
}
