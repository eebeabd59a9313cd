/*
 * A Windows Forms control that edits and views an evacuation plan sheet. World coordinates are
 * millimetres on the sheet, mapped to pixels through Zoom and Pan, while real-world sizes in
 * metres go through M2P and P2M using the document scale. Mouse and key input is routed by the
 * current tool: select mode handles picking, box selection, moving and grip editing, and drawing
 * tools collect points in pts until Build and Finish turn them into a shape. Every document change
 * ends in Commit, which keeps deep-cloned snapshots on the undo and redo stacks. Painting draws
 * the page, grid, shapes, selection and preview under a world transform, then overlays guides and
 * tooltips in screen pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace EvacPlan
{
    /// <summary>Редактор/просмотрщик плана: zoom/pan, ввод примитивов, привязки, выделение, сдвиг, копия.</summary>
    public class PlanCanvas : Control
    {
        public PlanDocument Doc;
        public readonly List<Shape> Selection = new List<Shape>();
        public float Zoom = 3f;                 // пикселей экрана на 1 мм
        public PointF Pan = new PointF(30, 30); // экранная координата точки (0,0) страницы
        public bool ShowGrid = false;
        /// <summary>
        /// Drawing aids toggled by F3, F8, F11, F9 and F6 in OnKeyDown; each change raises
        /// TogglesChanged through Toggled. OSnap, Tracking, Ortho and GridSnap are read by Snap,
        /// and Mono and DarkBg are passed to the renderer through MakeCtx.
        /// </summary>
        public bool OSnap = true, GridSnap = false, Ortho = false, Tracking = true, Mono = false, DarkBg = false;
        /// <summary>
        /// Set by Commit and AfterHistory, and cleared only when SetDocument loads a new document.
        /// </summary>
        public bool Modified;
        /// <summary>
        /// The wall, door and window sizes are in real metres and pass through M2P when shapes are
        /// built; TextHeight and SignSize are assigned to shapes unchanged, in sheet units.
        /// </summary>
        public float WallThicknessM = 0.25f, DoorWidthM = 0.9f, WindowLenM = 1.5f, TextHeight = 3f, SignSize = 6f;
        public bool DoorDouble = false;
        public string SignCode = "E01-01";
        /// <summary>
        /// Template for the Paste tool; PlacePaste clones it for every preview frame and for the
        /// final placement, so the template itself is never moved or rotated.
        /// </summary>
        public List<Shape> PasteShapes;
        /// <summary>
        /// Image bytes consumed by the Image tool; Finish sets this to null once the image shape
        /// has been added.
        /// </summary>
        public byte[] PendingImage;
        public Size PendingImageSize;
        public ContextMenuStrip SelectionMenu;
        /// <summary>
        /// Extra rotation in degrees for placed doors, windows, signs and pastes; R adds 90 modulo
        /// 360, and SetTool resets it to 0.
        /// </summary>
        private float placeAngle = 0;
        private bool spaceDown;        // пробел зажат — левая кнопка панорамирует
        /// <summary>
        /// World points clicked so far for the current drawing tool; SnapCandidates also offers
        /// them as snap targets.
        /// </summary>
        private readonly List<PointF> pts = new List<PointF>();
        private ToolKind tool = ToolKind.Select;
        /// <summary>
        /// Latest cursor position in world units: raw in select mode and for door or window
        /// placement, snapped for the other drawing tools, and the dragged grip position during
        /// grip edits.
        /// </summary>
        private PointF cur;
        private bool curValid;
        /// <summary>
        /// Point that object snap locked onto, marked with an orange square in DrawOverlay; Snap
        /// clears it on every call.
        /// </summary>
        private PointF? snapMark;
        private PointF? guideX, guideY;       // точка пересечения пунктирных направляющих
        public bool SmartGuides = true;       // выравнивание при перемещении
        /// <summary>
        /// Selection bounds when a move starts; SmartAlign offsets this box by the trial delta
        /// instead of reading the moving shapes again.
        /// </summary>
        private RectangleF moveBox0;
        /// <summary>
        /// Bounds of unselected visible shapes near the view, with the page rectangle always
        /// appended last; EqualGap depends on that last position. Null outside a move drag.
        /// </summary>
        private List<RectangleF> alignTargets;
        /// <summary>
        /// Dotted alignment lines and equal-gap markers in world coordinates, rebuilt on each
        /// SmartAlign call and converted to screen pixels in DrawOverlay.
        /// </summary>
        private readonly List<PointF[]> alignLines = new List<PointF[]>();
        private readonly List<PointF[]> gapMarks = new List<PointF[]>();
        /// <summary>
        /// Result geometry of the last distance or area measurement; it stays on screen after
        /// Finish until the next click or tool change clears it.
        /// </summary>
        private List<PointF> measurePts;
        private string measureText;

        // состояние мыши
        private enum DragMode { None, Move, Box, Pan, Grip }
        /// <summary>
        /// Drag kind chosen on mouse down and read by OnMouseMove and OnMouseUp; OnMouseUp resets
        /// it to None before acting on it.
        /// </summary>
        private DragMode drag = DragMode.None;
        /// <summary>
        /// Drag anchors: the press point in screen pixels (for the start threshold) and in world
        /// units (for deltas and the box corner), plus the part of the move delta already applied
        /// to the shapes.
        /// </summary>
        private Point dragStartS;
        private Point lastPanS;
        private PointF dragStartW, appliedDelta;
        private int gripIndex;
        /// <summary>
        /// Becomes true once a move or grip drag really changes something, so a plain click on a
        /// shape does not create an undo step.
        /// </summary>
        private bool moved;

        // ввод длины с клавиатуры
        private string inputBuf = "";

        // история
        private Stack<List<Shape>> undo = new Stack<List<Shape>>();
        /// <summary>
        /// Each undo or redo entry is a complete deep-cloned shape list, not a diff.
        /// </summary>
        private Stack<List<Shape>> redo = new Stack<List<Shape>>();
        /// <summary>
        /// Deep copy of the shapes as of the last Commit, load or history step; Commit pushes it
        /// onto undo, so undo returns to the state before the latest change.
        /// </summary>
        private List<Shape> committed = new List<Shape>();

        /// <summary>
        /// SelectionChanged is raised through RaiseSel, ViewChanged on zoom or pan, DocChanged
        /// after commits and history steps, and ToolChanged from SetTool.
        /// </summary>
        public event EventHandler SelectionChanged, DocChanged, ToolChanged, ViewChanged;
        public event Action<PointF> CursorMoved;
        public event Action<string> Hint;

        /// <summary>
        /// Double buffering plus AllPaintingInWmPaint prevents flicker, Selectable lets the control
        /// take focus for keyboard input, and ResizeRedraw repaints on resize.
        /// </summary>
        public PlanCanvas()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
        }
        /// <summary>
        /// Cleared by ZoomAt, ZoomSelection and panning, and set again by FitAll; OnResize refits
        /// only while it is true.
        /// </summary>
        private bool autoFit = true;   // пока пользователь не менял масштаб/панораму — подгоняем под окно

        // ===== Координаты =====
        public float M2P(float m) { return m * 1000f / (Doc != null && Doc.Scale > 0 ? Doc.Scale : 100f); } // м -> мм на листе
        /// <summary>
        /// P2M is the inverse of M2P: sheet millimetres become real metres using the scale
        /// denominator. At a scale of 100, a 0.9 m door becomes 0.9 * 1000 / 100 = 9 mm, and 9 mm
        /// turns back into 0.9 m. M2P falls back to 100 when Scale is not positive, but P2M falls
        /// back only when there is no document.
        /// </summary>
        public float P2M(float mm) { return mm * (Doc != null ? Doc.Scale : 100f) / 1000f; }

        /// <summary>
        /// Loading a document resets the selection, pending points and both history stacks, then
        /// takes a fresh baseline snapshot, so the first undo cannot reach a previous document.
        /// </summary>
        public void SetDocument(PlanDocument d)
        {
            Doc = d; PlanDocument.Current = d;
            Selection.Clear(); pts.Clear();
            // Shapes are edited in place during drags, so the baseline has to be a deep clone to
            // stay unaffected.
            undo.Clear(); redo.Clear(); committed = CloneAll(d.Shapes); Modified = false;
            FitAll();
            RaiseSel();
        }

        /// <summary>
        /// Clones each shape through Shape.Clone, so the snapshot and the live list do not share
        /// shape objects.
        /// </summary>
        private static List<Shape> CloneAll(List<Shape> l) { return l.Select(delegate (Shape s) { return s.Clone(); }).ToList(); }

        // ===== История =====
        public void Commit()
        {
            // Pushes the pre-change snapshot, then records the current shapes as the new baseline;
            // a new change also discards the redo branch.
            undo.Push(committed);
            // A stack enumerates from the top, so Take(200) keeps the 200 newest entries; Reverse
            // feeds them oldest first, which leaves the newest back on top of the rebuilt stack.
            if (undo.Count > 200) undo = new Stack<List<Shape>>(undo.Take(200).Reverse());
            redo.Clear();
            committed = CloneAll(Doc.Shapes);
            Modified = true;
            Invalidate();
            if (DocChanged != null) DocChanged(this, EventArgs.Empty);
        }
        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }
        /// <summary>
        /// Saves the current shapes for redo, swaps in the popped list, and re-clones the baseline
        /// so later in-place edits cannot reach into the history.
        /// </summary>
        public void Undo()
        {
            if (undo.Count == 0) return;
            // The current list is cloned rather than pushed as is, because later edits would
            // otherwise modify the stored redo state.
            redo.Push(CloneAll(Doc.Shapes));
            Doc.Shapes = undo.Pop();
            committed = CloneAll(Doc.Shapes);
            AfterHistory();
        }
        public void Redo()
        {
            if (redo.Count == 0) return;
            undo.Push(CloneAll(Doc.Shapes));
            Doc.Shapes = redo.Pop();
            committed = CloneAll(Doc.Shapes);
            AfterHistory();
        }
        /// <summary>
        /// Clears the selection, because the restored list holds different shape objects than the
        /// ones that were selected.
        /// </summary>
        private void AfterHistory()
        {
            Selection.Clear(); Modified = true;
            RaiseSel(); Invalidate();
            if (DocChanged != null) DocChanged(this, EventArgs.Empty);
        }

        private void RaiseSel() { if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); }

        // ===== Добавление фигур =====
        public void AddShapes(IEnumerable<Shape> shapes, bool select = true)
        {
            // Materialises the sequence once, so it is enumerated a single time and the same
            // objects are added to the document and to the selection.
            var added = shapes.ToList();
            // Calls Doc.GetLayer for the layer name of each incoming shape before insertion; the
            // return value is discarded, so the call matters only for its effect on the document.
            foreach (var s in added) Doc.GetLayer(s.Layer);
            Doc.Shapes.AddRange(added);
            if (select) { Selection.Clear(); Selection.AddRange(added); RaiseSel(); }
            Commit();
        }

        // ===== Видимый вид =====
        public PointF S2W(PointF s) { return new PointF((s.X - Pan.X) / Zoom, (s.Y - Pan.Y) / Zoom); }
        /// <summary>
        /// W2S and S2W are inverse affine maps: screen = world * Zoom + Pan. With Zoom 3 and Pan
        /// (30, 30), world (10, 20) lands at screen (60, 90), and S2W(60, 90) gives back (10, 20).
        /// </summary>
        public PointF W2S(PointF w) { return new PointF(w.X * Zoom + Pan.X, w.Y * Zoom + Pan.Y); }
        private void Say(string s) { if (Hint != null) Hint(s); }

        /// <summary>
        /// Chooses the largest zoom at which the whole page fits inside a 20 px margin, then
        /// centres the page. Nothing happens before the control is at least 10 px in each
        /// direction, which avoids zero or negative zoom while the form is laid out.
        /// </summary>
        public void FitAll()
        {
            if (Doc == null || Width < 10 || Height < 10) return;
            float margin = 20f;
            // Example: a 420 x 297 mm sheet in an 880 x 640 control gives min(840 / 420, 600 /
            // 297) = min(2.0, 2.02) = 2.0 px per mm.
            Zoom = Math.Min((Width - 2 * margin) / Doc.PageWidth, (Height - 2 * margin) / Doc.PageHeight);
            Zoom = Math.Max(0.05f, Zoom);
            Pan = new PointF((Width - Doc.PageWidth * Zoom) / 2f, (Height - Doc.PageHeight * Zoom) / 2f);
            autoFit = true;
            Invalidate();
            RaiseView();
        }

        /// <summary>
        /// Zooms about a screen point, clamped to 0.1 to 200 px per mm; turns off auto-fit because
        /// the user now controls the view.
        /// </summary>
        public void ZoomAt(float factor, PointF screen)
        {
            PointF w0 = S2W(screen);
            Zoom = Math.Max(0.1f, Math.Min(200f, Zoom * factor));
            autoFit = false;
            // Pan is recomputed so that the world point under the cursor before the zoom stays
            // under the cursor afterwards.
            Pan = new PointF(screen.X - w0.X * Zoom, screen.Y - w0.Y * Zoom);
            Invalidate();
            RaiseView();
        }

        /// <summary>
        /// Frames the selection bounds, grown by 5 mm on each side, inside a 20 px margin and
        /// centres them; with nothing selected it falls back to FitAll.
        /// </summary>
        public void ZoomSelection()
        {
            if (Selection.Count == 0) { FitAll(); return; }
            RectangleF b = SelBounds();
            b.Inflate(5, 5);
            // The 0.1 floor guards against tiny or negative zoom values when the control is
            // smaller than the margins.
            Zoom = Math.Max(0.1f, Math.Min((Width - 40) / b.Width, (Height - 40) / b.Height));
            Pan = new PointF(Width / 2f - (b.X + b.Width / 2f) * Zoom, Height / 2f - (b.Y + b.Height / 2f) * Zoom);
            autoFit = false;
            Invalidate();
            RaiseView();
        }

        private void RaiseView() { if (ViewChanged != null) ViewChanged(this, EventArgs.Empty); }
        /// <summary>
        /// Refits on resize only while the user has not zoomed or panned.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (Doc != null && autoFit) FitAll(); }

        // ===== Инструменты =====
        public ToolKind Tool { get { return tool; } }
        /// <summary>
        /// Switching tools discards pending points, typed length, measurement results and placement
        /// rotation. Any tool other than Select also clears the selection.
        /// </summary>
        public void SetTool(ToolKind t)
        {
            tool = t;
            pts.Clear();
            inputBuf = "";
            measurePts = null; measureText = null;
            placeAngle = 0;
            if (t != ToolKind.Select) { Selection.Clear(); RaiseSel(); }
            Cursor = t == ToolKind.Select ? Cursors.Default : Cursors.Cross;
            Say(ToolHint(t));
            if (ToolChanged != null) ToolChanged(this, EventArgs.Empty);
            Invalidate();
            // Takes keyboard focus so that Enter, Esc, R and typed lengths reach OnKeyDown right
            // after a tool is picked from elsewhere.
            Focus();
        }

        /// <summary>
        /// Display names in the UI language; any value not listed falls into the default branch and
        /// is named as the select tool.
        /// </summary>
        public static string ToolName(ToolKind t)
        {
            switch (t)
            {
                case ToolKind.Line: return "Отрезок";
                case ToolKind.Polyline: return "Полилиния";
                case ToolKind.Wall: return "Стена";
                case ToolKind.Rect: return "Прямоугольник";
                case ToolKind.Ellipse: return "Эллипс";
                case ToolKind.Text: return "Текст";
                case ToolKind.Dimension: return "Размер";
                case ToolKind.PathMain: return "Основной путь эвакуации";
                case ToolKind.PathReserve: return "Запасной путь эвакуации";
                case ToolKind.Door: return "Дверь";
                case ToolKind.Window: return "Окно";
                case ToolKind.Stairs: return "Лестница";
                case ToolKind.Sign: return "Знак";
                case ToolKind.Image: return "Растровая подложка";
                case ToolKind.MeasureDist: return "Расстояние";
                case ToolKind.MeasureArea: return "Площадь";
                case ToolKind.Paste: return "Вставка";
                default: return "Выбор";
            }
        }

        private string ToolHint(ToolKind t)
        {
            switch (t)
            {
                case ToolKind.Polyline:
                case ToolKind.Wall:
                case ToolKind.PathMain:
                case ToolKind.PathReserve:
                    return ToolName(t) + ": укажите точки. Длину (м) можно ввести с клавиатуры + Enter. Двойной щелчок / Enter / ПКМ — завершить, Backspace — отменить точку.";
                case ToolKind.MeasureArea:
                    return "Площадь: укажите вершины контура, Enter или ПКМ — посчитать.";
                case ToolKind.MeasureDist:
                    return "Расстояние: укажите две точки.";
                case ToolKind.Door:
                    return "Дверь: щёлкните на стене. R — повернуть, Esc — выход.";
                case ToolKind.Window:
                    return "Окно: щёлкните на стене. R — повернуть, Esc — выход.";
                case ToolKind.Sign:
                    return "Знак «" + SignCode + "»: щёлкните, чтобы поставить. R — повернуть, Esc — выход.";
                case ToolKind.Text:
                    return "Текст: щёлкните в месте вставки.";
                case ToolKind.Paste:
                    return "Вставка: щёлкните в месте вставки. R — повернуть.";
                case ToolKind.Image:
                    return "Подложка: укажите два угла области (пропорции сохраняются).";
                case ToolKind.Select:
                    return "Выбор: щелчок — выделить, рамка слева направо — внутри, справа налево — пересечение. Колесо — масштаб, средняя кнопка — панорама.";
                default:
                    return ToolName(t) + ": укажите первую точку.";
            }
        }

        /// <summary>
        /// Multi-point tools collect points until Enter, right click or a double click; two-point
        /// tools finish automatically on the second point (see OnMouseDown and ApplyTypedLength).
        /// </summary>
        private bool IsMulti
        {
            get { return tool == ToolKind.Wall || tool == ToolKind.Polyline || tool == ToolKind.PathMain || tool == ToolKind.PathReserve || tool == ToolKind.MeasureArea; }
        }
        private bool IsTwoPoint
        {
            get { return tool == ToolKind.Line || tool == ToolKind.Rect || tool == ToolKind.Ellipse || tool == ToolKind.Dimension || tool == ToolKind.Stairs || tool == ToolKind.Image || tool == ToolKind.MeasureDist; }
        }

        /// <summary>
        /// Turns a point list into a shape for the current tool, using only the first and last
        /// points for two-point tools. DrawPreview calls it with the cursor appended, and Finish
        /// calls it with the final points; fewer than two points yields null.
        /// </summary>
        private Shape Build(List<PointF> p)
        {
            if (p.Count < 2) return null;
            PointF a = p[0], b = p[p.Count - 1];
            switch (tool)
            {
                case ToolKind.Line: return new LineShape(a, b);
                case ToolKind.Polyline:
                    {
                        PolylineShape pl = new PolylineShape();
                        pl.Points.AddRange(p);
                        return pl;
                    }
                case ToolKind.Wall:
                    {
                        // The wall thickness is entered in metres and stored in sheet millimetres;
                        // 0.25 m at a scale of 100 gives 2.5.
                        WallShape w = new WallShape { Thickness = M2P(WallThicknessM) };
                        w.Points.AddRange(p);
                        return w;
                    }
                case ToolKind.PathMain:
                case ToolKind.PathReserve:
                    {
                        PathShape path = new PathShape { Reserve = tool == ToolKind.PathReserve };
                        path.Points.AddRange(p);
                        return path;
                    }
                // Rectangle and ellipse take the rectangle spanned by the two corners, so the
                // corners can be dragged in any direction.
                case ToolKind.Rect: return new RectShape(Geo.Norm(a, b));
                case ToolKind.Ellipse: return new EllipseShape(Geo.Norm(a, b));
                case ToolKind.Dimension: return new DimensionShape(a, b);
                case ToolKind.MeasureDist:
                    {
                        LineShape ln = new LineShape(a, b);
                        ln.Color = Color.Red; ln.Dashed = true; ln.LineWidth = 0.3f;
                        return ln;
                    }
                case ToolKind.MeasureArea:
                    {
                        PolylineShape poly = new PolylineShape { Closed = true, Filled = true, FillColor = Color.FromArgb(70, 0, 120, 255), Color = Color.Blue, LineWidth = 0.3f };
                        poly.Points.AddRange(p);
                        return poly;
                    }
                case ToolKind.Stairs:
                    {
                        var r = Geo.Norm(a, b);
                        // Stairs run along the longer side of the rectangle, with angle 0 when
                        // horizontal and 90 when vertical. One step is counted per 0.3 m of real
                        // length, with at least 3: a 30 mm run at a scale of 100 is 3 m, which
                        // gives 10 steps.
                        bool horiz = r.Width >= r.Height;
                        float len = horiz ? r.Width : r.Height, wid = horiz ? r.Height : r.Width;
                        return new StairsShape { X = r.X + r.Width / 2f, Y = r.Y + r.Height / 2f, Length = len, Width = wid, Angle = horiz ? 0 : 90, Steps = Math.Max(3, (int)(P2M(len) / 0.3f)) };
                    }
                case ToolKind.Image:
                    {
                        var r = Geo.Norm(a, b);
                        // k is the height-to-width ratio of the pending image, and the height is
                        // derived from the dragged width, so the image keeps its proportions
                        // whatever the second corner's Y is. An 800 x 600 image dragged 100 mm
                        // wide becomes 75 mm tall; a zero width falls back to k = 1.
                        float k = PendingImageSize.Width > 0 ? (float)PendingImageSize.Height / PendingImageSize.Width : 1f;
                        return new ImageShape { Data = PendingImage, X = r.X, Y = r.Y, W = Math.Max(1, r.Width), H = Math.Max(1, r.Width) * k };
                    }
            }
            return null;
        }

        /// <summary>
        /// Completes the current input. Measuring tools only compute and display a result and add
        /// nothing to the document; drawing tools build a shape and add it if it is not degenerate.
        /// Pending points are cleared in every branch.
        /// </summary>
        private void Finish()
        {
            if (tool == ToolKind.MeasureArea)
            {
                if (pts.Count >= 3)
                {
                    // mPerMm is the real length of one sheet millimetre; area scales with its
                    // square. At a scale of 100 it is 0.1 m, so 100 mm² on the sheet is 1 m².
                    float mPerMm = P2M(1f);
                    float areaM2 = Geo.Area(pts) * mPerMm * mPerMm;
                    var closed = new List<PointF>(pts); closed.Add(pts[0]);
                    measurePts = new List<PointF>(pts);
                    // The first point is appended so that the perimeter includes the closing edge
                    // back to the start.
                    measureText = string.Format("Площадь: {0:0.00} м²   Периметр: {1:0.00} м", areaM2, Geo.Length(closed) * mPerMm);
                    Say(measureText);
                }
                pts.Clear();
                Invalidate();
                return;
            }
            if (tool == ToolKind.MeasureDist)
            {
                if (pts.Count >= 2)
                {
                    measurePts = new List<PointF>(pts);
                    // The deltas are reported as absolute values; the straight distance is the
                    // sheet distance times the metres per millimetre.
                    float dx = P2M(pts[1].X - pts[0].X), dy = P2M(pts[1].Y - pts[0].Y);
                    measureText = string.Format("Расстояние: {0:0.00} м   ΔX: {1:0.00} м   ΔY: {2:0.00} м",
                        Geo.Dist(pts[0], pts[1]) * P2M(1f), Math.Abs(dx), Math.Abs(dy));
                    Say(measureText);
                }
                pts.Clear();
                Invalidate();
                return;
            }
            // удалить дубликат последней точки
            while (pts.Count >= 2 && Geo.Dist(pts[pts.Count - 1], pts[pts.Count - 2]) < 0.01f)
                pts.RemoveAt(pts.Count - 1);
            // A double click leaves the last point in pts twice, because OnMouseDown adds it again
            // before OnMouseDoubleClick calls Finish; the loop above trims such near-identical
            // points so the shape gets no zero-length end segment.
            Shape s = Build(pts);
            pts.Clear();
            inputBuf = "";
            if (s != null)
            {
                var r = s.GetBounds();
                // A shape counts only if its bounds are more than 0.05 mm in at least one
                // direction, so a click without a drag adds nothing.
                if (r.Width > 0.05f || r.Height > 0.05f)
                {
                    AddShapes(new[] { s }, false);
                    // An image is a one-shot placement: the pending data is released, the tool
                    // returns to Select, and the new image becomes the selection.
                    if (tool == ToolKind.Image) { PendingImage = null; SetTool(ToolKind.Select); Selection.Add(s); RaiseSel(); }
                }
            }
            Say(ToolHint(tool));
            Invalidate();
        }

        // ===== Привязки =====
        private IEnumerable<PointF> SnapCandidates(ICollection<Shape> exclude)
        {
            // Yields the snap points of every visible shape except excluded ones and images,
            // followed by the points already clicked for the current tool. Being lazy, it is cut
            // off by the caller's Take.
            foreach (Shape s in Doc.Shapes)
            {
                if (exclude != null && exclude.Contains(s)) continue;
                if (!Doc.IsVisible(s) || s is ImageShape) continue;
                foreach (PointF p in s.SnapPoints()) yield return p;
            }
            foreach (PointF p in pts) yield return p;
        }

        /// <summary>
        /// Resolves a raw world point in priority order. An object snap within 8 px wins outright.
        /// Otherwise Ortho may lock one axis to the base point, tracking aligns the free axes with
        /// candidate points, and grid snap rounds only the axes still free. guideX, guideY and
        /// snapMark record what happened so it can be drawn.
        /// </summary>
        private PointF Snap(PointF raw, PointF? basePt, ICollection<Shape> exclude)
        {
            snapMark = null; guideX = null; guideY = null;
            if (Doc == null) return raw;
            // The snap radius is a constant 8 screen pixels; at Zoom 4 that is 2 mm of sheet.
            float snapR = 8f / Zoom;
            // Candidates are gathered once for both passes and capped at 20000, which bounds the
            // per-mouse-move cost on large plans.
            List<PointF> cands = (OSnap || Tracking) ? SnapCandidates(exclude).Take(20000).ToList() : new List<PointF>();

            if (OSnap)
            {
                float best = snapR; PointF? bp = null;
                foreach (PointF c in cands)
                {
                    float d = Geo.Dist(c, raw);
                    if (d < best) { best = d; bp = c; }
                }
                // The nearest candidate strictly inside the radius is returned unmodified, so
                // Ortho, tracking and the grid do not apply to it.
                if (bp != null) { snapMark = bp; return bp.Value; }
            }
            PointF r = raw;
            bool xd = false, yd = false;
            // The larger displacement decides the axis: moving 10 right and 3 down from the base
            // keeps Y equal to the base Y and marks Y as decided.
            if (Ortho && basePt != null)
            {
                var b0 = basePt.Value;
                if (Math.Abs(r.X - b0.X) >= Math.Abs(r.Y - b0.Y)) { r.Y = b0.Y; yd = true; } else { r.X = b0.X; xd = true; }
            }
            // Tracking aligns each free axis with the nearest candidate within 0.75 of the snap
            // radius on that axis. Candidates within the snap radius on the other axis are
            // skipped, so a guide comes only from points clearly to one side rather than from the
            // point under the cursor.
            if (Tracking)
            {
                float bx = snapR * 0.75f, by = snapR * 0.75f;
                PointF? gx = null, gy = null;
                foreach (PointF c in cands)
                {
                    if (!xd)
                    {
                        float dx = Math.Abs(c.X - r.X);
                        if (dx < bx && Math.Abs(c.Y - r.Y) > snapR) { bx = dx; gx = c; }
                    }
                    if (!yd)
                    {
                        float dy = Math.Abs(c.Y - r.Y);
                        if (dy < by && Math.Abs(c.X - r.X) > snapR) { by = dy; gy = c; }
                    }
                }
                if (gx != null) { r.X = gx.Value.X; guideX = gx; xd = true; }
                if (gy != null) { r.Y = gy.Value.Y; guideY = gy; yd = true; }
            }
            // Grid rounding touches only axes not fixed by Ortho or tracking. With a 5 mm grid,
            // 12.4 becomes 10 and 13 becomes 15.
            if (GridSnap && Doc.GridStep > 0)
            {
                float g = Doc.GridStep;
                if (!xd) r.X = (float)Math.Round(r.X / g) * g;
                if (!yd) r.Y = (float)Math.Round(r.Y / g) * g;
            }
            return r;
        }

        /// <summary>Ищет ближайшую стену рядом с указателем: точка проекции, её угол и толщина.</summary>
        private bool FindWall(PointF p, out PointF proj, out float ang, out float thick, out bool side)
        {
            // Scans every segment of each visible wall, including the closing segment of closed
            // walls, for the closest projection of p. It returns the projected point, the segment
            // angle, the wall thickness and which side of the segment p lies on. When nothing is
            // found, proj stays at p and thick at the default wall thickness.
            proj = p; ang = 0; thick = M2P(WallThicknessM); side = false;
            float best = float.MaxValue;
            bool found = false;
            foreach (WallShape ws in Doc.Shapes.OfType<WallShape>())
            {
                if (!Doc.IsVisible(ws)) continue;
                var pl = new List<PointF>(ws.Points);
                if (ws.Closed && pl.Count > 2) pl.Add(pl[0]);
                for (int i = 1; i < pl.Count; i++)
                {
                    float t;
                    PointF q = Geo.Project(p, pl[i - 1], pl[i], out t);
                    float d = Geo.Dist(p, q);
                    // A hit must lie within half the wall thickness plus 10 screen pixels, so
                    // walls stay easy to hit at any zoom; the nearest qualifying segment wins.
                    if (d < ws.Thickness / 2f + 10 / Zoom && d < best)
                    {
                        best = d; found = true; proj = q; thick = ws.Thickness;
                        ang = Geo.Angle(pl[i - 1], pl[i]);
                        // The sign of the 2D cross product of the segment direction and the vector
                        // to p tells which side of the segment the cursor is on; it later decides
                        // whether a door swings to one side or the other.
                        float cross = (pl[i].X - pl[i - 1].X) * (p.Y - pl[i - 1].Y) - (pl[i].Y - pl[i - 1].Y) * (p.X - pl[i - 1].X);
                        side = cross > 0;
                    }
                }
            }
            // Grid snapping slides the opening along the wall only for horizontal or vertical
            // walls, rounding the coordinate that runs along the wall; slanted walls are left as
            // found.
            if (found && GridSnap && Doc.GridStep > 0)
            {
                float g = Doc.GridStep;
                if (Math.Abs(Math.Sin(ang * Math.PI / 180)) < 0.01) proj.X = (float)Math.Round(proj.X / g) * g;
                else if (Math.Abs(Math.Cos(ang * Math.PI / 180)) < 0.01) proj.Y = (float)Math.Round(proj.Y / g) * g;
            }
            return found;
        }

        /// <summary>
        /// Builds a door or window at the nearest wall with that wall's angle. Off any wall it
        /// falls back to the ordinary snapped point with angle 0 and the default thickness. It is
        /// called both for the hover preview and for the final placement.
        /// </summary>
        private OpeningBase MakeOpening(PointF p)
        {
            PointF proj; float ang, thick; bool side;
            bool onWall = FindWall(p, out proj, out ang, out thick, out side);
            if (!onWall) { proj = Snap(p, null, null); ang = 0; }
            // The opening is made 0.3 mm thicker than the wall; the door swing side follows the
            // cursor side only when the door actually sits on a wall.
            if (tool == ToolKind.Door)
                return new DoorShape
                {
                    X = proj.X, Y = proj.Y, Angle = ang,
                    Width = M2P(DoorWidthM), WallThickness = thick + 0.3f, Double = DoorDouble, Flip = onWall ? side : false
                };
            return new WindowShape { X = proj.X, Y = proj.Y, Angle = ang, Length = M2P(WindowLenM), WallThickness = thick + 0.3f };
        }

        // ===== Выравнивание / распределение =====
        private void BeginAlign()
        {
            // Prepares smart guides at the start of a move: records the selection box and collects
            // the bounds of unselected visible shapes that touch an area three times the visible
            // view in each direction, plus the page.
            alignLines.Clear(); gapMarks.Clear();
            moveBox0 = SelBounds();
            alignTargets = new List<RectangleF>();
            // The view rectangle grows by its full size on every side, so shapes just outside the
            // window can still act as guides.
            RectangleF scr = new RectangleF(S2W(PointF.Empty), new SizeF(Width / Zoom, Height / Zoom));
            scr.Inflate(scr.Width, scr.Height);
            foreach (Shape s in Doc.Shapes)
            {
                if (Selection.Contains(s) || !Doc.IsVisible(s)) continue;
                RectangleF r;
                // A shape whose GetBounds throws, or whose bounds have no width and no height, is
                // skipped as an alignment target.
                try { r = s.GetBounds(); } catch { continue; }
                if (r.Width <= 0 && r.Height <= 0) continue;
                if (r.IntersectsWith(scr)) alignTargets.Add(r);
            }
            // The page must stay the last entry: EqualGap reads it from there and leaves it out of
            // its neighbour list.
            alignTargets.Add(new RectangleF(0, 0, Doc.PageWidth, Doc.PageHeight));
        }
        /// <summary>
        /// Xs and Ys give three reference coordinates per rectangle: low edge, centre and high
        /// edge.
        /// </summary>
        private static float[] Xs(RectangleF r) { return new float[] { r.Left, r.Left + r.Width / 2f, r.Right }; }
        private static float[] Ys(RectangleF r) { return new float[] { r.Top, r.Top + r.Height / 2f, r.Bottom }; }

        /// <summary>
        /// Adjusts the total move delta so that an edge or centre of the moved box lines up with an
        /// edge or centre of a target within 7 px, or so that the gaps to neighbours become equal.
        /// ax and ay report which axes were adjusted. Holding Alt or turning SmartGuides off
        /// disables it.
        /// </summary>
        private PointF SmartAlign(PointF d, out bool ax, out bool ay)
        {
            ax = false; ay = false;
            alignLines.Clear(); gapMarks.Clear();
            if (!SmartGuides || alignTargets == null || (ModifierKeys & Keys.Alt) != 0) return d;
            // Example: at Zoom 2 the tolerance is 3.5 mm, so the box snaps once any of its three X
            // references is within 3.5 mm of a target reference.
            float tol = 7f / Zoom;
            RectangleF b = moveBox0; b.Offset(d.X, d.Y);
            float[] bx = Xs(b), by = Ys(b);
            float bestX = tol, bestY = tol; float offX = 0, offY = 0;
            // Under Ortho a zero component means that axis is locked, so the axis is not allowed
            // to drift through alignment.
            bool noX = Ortho && d.X == 0, noY = Ortho && d.Y == 0;
            foreach (RectangleF r in alignTargets)
            {
                float[] rx = Xs(r), ry = Ys(r);
                // All nine pairings of box reference and target reference are compared, so left
                // edges can line up with centres or right edges; the smallest offset under the
                // tolerance wins per axis.
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
                {
                    float dxx = rx[j] - bx[i];
                    if (!noX && Math.Abs(dxx) < bestX) { bestX = Math.Abs(dxx); offX = dxx; ax = true; }
                    float dyy = ry[j] - by[i];
                    if (!noY && Math.Abs(dyy) < bestY) { bestY = Math.Abs(dyy); offY = dyy; ay = true; }
                }
            }
            // равные промежутки (ДО прилипания)
            if (!noX && EqualGap(b, true, tol, out float egx, false) && Math.Abs(egx) < bestX) { offX = egx; ax = true; }
            // An equal-gap offset replaces the edge alignment only when it is smaller, so the
            // closer of the two wins.
            if (!noY && EqualGap(b, false, tol, out float egy, false) && Math.Abs(egy) < bestY) { offY = egy; ay = true; }
            // Both adjustments are added to the caller's delta, so OnMouseMove applies the
            // adjusted position.
            if (ax) d.X += offX; if (ay) d.Y += offY;

            // пунктир выравнивания + значки равенства
            b = moveBox0; b.Offset(d.X, d.Y);
            bx = Xs(b); by = Ys(b);
            // The tolerance for drawing lines is tiny, so guides appear only for references that
            // really coincide after the adjustment; it grows slightly when zoomed out.
            float eps = 0.001f + 0.01f / Zoom;
            for (int i = 0; i < 3; i++)
            {
                if (ax)
                {
                    // Each alignment line spans from the moved box to the farthest matching target
                    // along the perpendicular axis, which ties the line to every object it lines
                    // up with.
                    float y0 = b.Top, y1 = b.Bottom; bool foundX = false;
                    foreach (RectangleF r in alignTargets)
                        foreach (float v in Xs(r))
                            if (Math.Abs(v - bx[i]) < eps) { y0 = Math.Min(y0, r.Top); y1 = Math.Max(y1, r.Bottom); foundX = true; }
                    if (foundX) alignLines.Add(new[] { new PointF(bx[i], y0), new PointF(bx[i], y1) });
                }
                if (ay)
                {
                    float x0 = b.Left, x1 = b.Right; bool foundY = false;
                    foreach (RectangleF r in alignTargets)
                        foreach (float v in Ys(r))
                            if (Math.Abs(v - by[i]) < eps) { x0 = Math.Min(x0, r.Left); x1 = Math.Max(x1, r.Right); foundY = true; }
                    if (foundY) alignLines.Add(new[] { new PointF(x0, by[i]), new PointF(x1, by[i]) });
                }
            }
            // The second pass only produces gap markers for the final position, and its offset is
            // discarded.
            if (ax) EqualGap(b, true, eps * 2, out _, true);
            if (ay) EqualGap(b, false, eps * 2, out _, true);
            return d;
        }

        /// <summary>Равные промежутки: между соседями по обе стороны. Возвращает смещение к выравниванию.</summary>
        private bool EqualGap(RectangleF b, bool horiz, float tol, out float off, bool mark)
        {
            // Works along one axis: it keeps objects whose span overlaps the box on the other
            // axis, then finds the nearest neighbour on each side. It tries three layouts,
            // centring between the two neighbours or repeating the gap of the pair to the left or
            // to the right, and returns the smallest offset under the tolerance. With mark set it
            // also records the marker segments.
            off = 0;
            Func<RectangleF, float> lo = r => horiz ? r.Left : r.Top;
            Func<RectangleF, float> hi = r => horiz ? r.Right : r.Bottom;
            // The page rectangle sits last in alignTargets (see BeginAlign) and is used only as a
            // size reference.
            RectangleF page = alignTargets[alignTargets.Count - 1];

            // Objects at least 60% of the page in width or in height are ignored, so large frames
            // and borders do not count as neighbours.
            var objs = alignTargets.Take(alignTargets.Count - 1)
                .Where(r => (horiz ? r.Bottom > b.Top && r.Top < b.Bottom : r.Right > b.Left && r.Left < b.Right)
                            && r.Width < page.Width * 0.6f && r.Height < page.Height * 0.6f).ToList();
            // Left candidates end before the box (with tolerance), nearest first; right candidates
            // start after it, nearest first.
            var left = objs.Where(r => hi(r) <= lo(b) + tol).OrderByDescending(hi).ToList();
            var right = objs.Where(r => lo(r) >= hi(b) - tol).OrderBy(lo).ToList();

            float best = float.MaxValue;
            if (left.Count > 0 && right.Count > 0)
            {
                // Centring offset, half the difference of the two gaps. With the left neighbour
                // ending at 10, the box at 20 to 30 and the right neighbour starting at 44, the
                // gaps are 10 and 14, so d = 2 and both gaps become 12.
                float d = ((lo(right[0]) - hi(b)) - (lo(b) - hi(left[0]))) / 2f;
                if (Math.Abs(d) < tol) { best = Math.Abs(d); off = d; if (mark) { GapMark(left[0], b, horiz); GapMark(b, right[0], horiz); } }
            }
            if (left.Count > 0)
            {
                // Second object to the left of the nearest left neighbour, for copying that pair's
                // spacing.
                var l2 = objs.Where(r => hi(r) <= lo(left[0]) + 1e-3f).OrderByDescending(hi).FirstOrDefault();
                // FirstOrDefault on a struct yields an empty rectangle when nothing matches, so
                // zero width and height mean that no second neighbour exists.
                if (l2.Width > 0f || l2.Height > 0f)
                {
                    // Repeats the left pair's gap: if l2 ends at 0 and left[0] spans 10 to 20, the
                    // gap is 10, so a box starting at 33 gets d = 20 + 10 - 33 = -3 and moves to
                    // 30.
                    float d = hi(left[0]) + (lo(left[0]) - hi(l2)) - lo(b);
                    if (Math.Abs(d) < tol && Math.Abs(d) < best) { best = Math.Abs(d); off = d; }
                    if (mark && Math.Abs(d) < tol) { GapMark(l2, left[0], horiz); GapMark(left[0], b, horiz); }
                }
            }
            if (right.Count > 0)
            {
                var r2 = objs.Where(r => lo(r) >= hi(right[0]) - 1e-3f).OrderBy(lo).FirstOrDefault();
                if (r2.Width > 0f || r2.Height > 0f)
                {
                    // Mirror case: the gap between the right neighbour and the one after it is
                    // repeated between the box and the right neighbour.
                    float d = lo(right[0]) - (lo(r2) - hi(right[0])) - hi(b);
                    if (Math.Abs(d) < tol && Math.Abs(d) < best) { best = Math.Abs(d); off = d; }
                    if (mark && Math.Abs(d) < tol) { GapMark(b, right[0], horiz); GapMark(right[0], r2, horiz); }
                }
            }
            // True when at least one layout came within tolerance; off then holds the best offset.
            return best < float.MaxValue;
        }

        /// <summary>
        /// Records a marker segment spanning the gap between two rectangles, drawn halfway across
        /// their overlap on the other axis.
        /// </summary>
        private void GapMark(RectangleF a, RectangleF c, bool horiz)
        {
            if (horiz)
            {
                float y = (Math.Max(a.Top, c.Top) + Math.Min(a.Bottom, c.Bottom)) / 2f;
                gapMarks.Add(new[] { new PointF(a.Right, y), new PointF(c.Left, y) });
            }
            else
            {
                float x = (Math.Max(a.Left, c.Left) + Math.Min(a.Right, c.Right)) / 2f;
                gapMarks.Add(new[] { new PointF(x, a.Bottom), new PointF(x, c.Top) });
            }
        }

        /// <summary>
        /// Aligns each selected shape to the selection bounds, or to the page when only one shape
        /// is selected, by moving it only along the chosen axis. The result is one commit.
        /// </summary>
        public void AlignSelection(AlignMode m)
        {
            if (Selection.Count == 0) { Say("Выделите объекты для выравнивания."); return; }
            RectangleF b = Selection.Count == 1 ? new RectangleF(0, 0, Doc.PageWidth, Doc.PageHeight) : SelBounds();
            foreach (Shape s in Selection)
            {
                var t = s.GetBounds(); float dx = 0, dy = 0;
                switch (m)
                {
                    case AlignMode.Left: dx = b.Left - t.Left; break;
                    case AlignMode.CenterH: dx = b.Left + b.Width / 2f - (t.Left + t.Width / 2f); break;
                    case AlignMode.Right: dx = b.Right - t.Right; break;
                    case AlignMode.Top: dy = b.Top - t.Top; break;
                    case AlignMode.Middle: dy = b.Top + b.Height / 2f - (t.Top + t.Height / 2f); break;
                    case AlignMode.Bottom: dy = b.Bottom - t.Bottom; break;
                }
                // Shapes already in place are not moved at all.
                if (dx != 0 || dy != 0) s.Move(dx, dy);
            }
            Commit(); RaiseSel();
            Say(Selection.Count == 1 ? "Объект выровнен по листу." : "Выровнено объектов: " + Selection.Count + ".");
        }

        /// <summary>
        /// Keeps the first and last shapes, ordered by centre, in place and respaces the ones
        /// between them so that all gaps are equal; it needs at least three shapes.
        /// </summary>
        public void DistributeSelection(bool horiz)
        {
            if (Selection.Count < 3) { Say("Для распределения выделите не менее трёх объектов."); return; }
            var items = Selection.Select(s => new KeyValuePair<Shape, RectangleF>(s, s.GetBounds()))
                                 .OrderBy(kv => horiz ? kv.Value.Left + kv.Value.Width / 2f : kv.Value.Top + kv.Value.Height / 2f).ToList();
            float start = horiz ? items[0].Value.Right : items[0].Value.Bottom;
            float end = horiz ? items[items.Count - 1].Value.Left : items[items.Count - 1].Value.Top;
            float total = items.Skip(1).Take(items.Count - 2).Sum(kv => horiz ? kv.Value.Width : kv.Value.Height);
            // Free space divided by the number of gaps. With the first shape ending at 10, the
            // last starting at 50 and a 10 mm wide middle shape, gap = (50 - 10 - 10) / 2 = 15, so
            // the middle shape starts at 25.
            float gap = (end - start - total) / (items.Count - 1);
            float cur = start + gap;
            for (int i = 1; i < items.Count - 1; i++)
            {
                var r = items[i].Value;
                if (horiz) { items[i].Key.Move(cur - r.Left, 0); cur += r.Width + gap; }
                else { items[i].Key.Move(0, cur - r.Top); cur += r.Height + gap; }
            }
            Commit(); RaiseSel();
            Say("Распределено с промежутком " + P2M(gap).ToString("0.00") + " м.");
        }

        // ===== Выбор под курсором =====
        private Shape HitTest(PointF w)
        {
            // Picks, within 5 screen pixels, the shape with the highest Z; among equal Z the
            // closest wins. Hidden or locked shapes, and shapes whose Distance throws, are
            // skipped. Scanning from the end with a strict distance test means that on a full tie
            // the later, topmost shape wins.
            float tol = 5f / Zoom;
            Shape best = null; float bestDist = float.MaxValue;
            int bestZ = int.MinValue;
            for (int i = Doc.Shapes.Count - 1; i >= 0; i--)
            {
                Shape s = Doc.Shapes[i];
                if (!Doc.IsVisible(s) || Doc.IsLocked(s)) continue;
                float d;
                try { d = s.Distance(w); } catch { continue; }
                if (d <= tol && (s.Z > bestZ || (s.Z == bestZ && d < bestDist))) { best = s; bestDist = d; bestZ = s.Z; }
            }
            return best;
        }

        /// <summary>
        /// Union of the bounds of the selected shapes; an empty selection gives RectangleF.Empty.
        /// </summary>
        private RectangleF SelBounds()
        {
            RectangleF u = RectangleF.Empty; bool has = false;
            foreach (Shape s in Selection) u = Geo.Union(u, s.GetBounds(), ref has);
            return u;
        }

        // ===== Действия над выделением/буфером =====
        public void DeleteSelection()
        {
            // The shapes leave the document first; Commit then snapshots the list without them.
            if (Selection.Count == 0) return;
            foreach (Shape s in Selection) Doc.Shapes.Remove(s);
            Selection.Clear(); RaiseSel();
            Commit();
        }

        public void SelectAll()
        {
            Selection.Clear();
            // Skips shapes that are hidden, on a locked layer, or locked images, matching what a
            // box selection can pick.
            Selection.AddRange(Doc.Shapes.Where(s => Doc.IsVisible(s) && !Doc.IsLocked(s) && !(s is ImageShape im && im.Locked)));
            RaiseSel(); Invalidate();
        }
        public void SelectWhere(Func<Shape, bool> f)
        {
            Selection.Clear();
            // Only visibility is checked here; locked shapes are included if the predicate accepts
            // them.
            Selection.AddRange(Doc.Shapes.Where(delegate (Shape s) { return Doc.IsVisible(s) && f(s); }));
            RaiseSel(); Invalidate();
        }

        /// <summary>
        /// Static, so every canvas in the process shares one clipboard; it holds clones, so later
        /// edits to the originals do not reach it.
        /// </summary>
        public static List<Shape> Clipboard = new List<Shape>();
        public void CopySelection()
        {
            if (Selection.Count == 0) return;
            Clipboard = Selection.Select(delegate (Shape s) { return s.Clone(); }).ToList();
            Say("Скопировано объектов: " + Clipboard.Count + ". Ctrl+V — вставить.");
        }
        public void CutSelection() { CopySelection(); DeleteSelection(); }
        public void PasteClipboard()
        {
            if (Clipboard.Count == 0) return;
            // Clones again, so repeated pastes never share objects with the clipboard or with each
            // other.
            StartPaste(Clipboard.Select(delegate (Shape s) { return s.Clone(); }).ToList());
        }
        /// <summary>
        /// SetTool resets the placement rotation and shows the paste hint; the shapes are then
        /// placed at the next left click.
        /// </summary>
        public void StartPaste(List<Shape> shapes)
        {
            SetTool(ToolKind.Paste);
            PasteShapes = shapes;
        }

        /// <summary>
        /// The copies are shifted by five grid steps, or 5 mm without a grid; with a 2 mm grid that
        /// is 10 mm right and down. They are added and selected in one commit.
        /// </summary>
        public void Duplicate()
        {
            if (Selection.Count == 0) return;
            var copies = Selection.Select(delegate (Shape s) { return s.Clone(); }).ToList();
            float g = Doc.GridStep > 0 ? Doc.GridStep * 5f : 5f;
            foreach (Shape s in copies) s.Move(g, g);
            AddShapes(copies, true);
        }

        /// <summary>
        /// All selected shapes rotate about the centre of their combined bounds, so a group of
        /// shapes turns as one block.
        /// </summary>
        public void RotateSelection(float deg)
        {
            if (Selection.Count == 0) return;
            RectangleF b = SelBounds();
            PointF c = Geo.Center(b);
            foreach (Shape s in Selection) s.RotateAround(c, deg);
            Commit();
        }

        /// <summary>
        /// Members are taken in document order and the group is inserted where the first member
        /// stood, so its draw order stays roughly where the shapes were.
        /// </summary>
        public void Group()
        {
            if (Selection.Count < 2) return;
            var members = Doc.Shapes.Where(Selection.Contains).ToList();
            int pos = Doc.Shapes.IndexOf(members[0]);
            var g = new GroupShape { Name = "Группа", Layer = members[0].Layer };
            g.Children.AddRange(members);
            foreach (Shape s in members) Doc.Shapes.Remove(s);
            // The index is clamped to the shortened list after the members are removed.
            Doc.Shapes.Insert(Math.Min(pos, Doc.Shapes.Count), g);
            Selection.Clear(); Selection.Add(g); RaiseSel();
            Commit();
        }

        /// <summary>
        /// Explode returns the children of group shapes; anything returning null or an empty list
        /// is left untouched. Each group's children replace it at the same index and become the new
        /// selection.
        /// </summary>
        public void Ungroup()
        {
            var newSel = new List<KeyValuePair<Shape, List<Shape>>>();
            foreach (Shape s in Doc.Shapes.Where(Selection.Contains).ToList())
            {
                List<Shape> children = s.Explode();
                if (children != null && children.Count > 0) newSel.Add(new KeyValuePair<Shape, List<Shape>>(s, children));
            }
            if (newSel.Count == 0)
            {
                Say(Selection.Count == 0 ? "Выделите группу, которую нужно разгруппировать." : "Выделенный объект не является группой — разгруппировывать нечего.");
                return;
            }
            Selection.Clear();
            foreach (var kv in newSel)
            {
                // The index is looked up per group at this point, because earlier replacements
                // change the positions.
                int pos = Doc.Shapes.IndexOf(kv.Key);
                Doc.Shapes.RemoveAt(pos);
                foreach (Shape s in kv.Value) Doc.GetLayer(s.Layer);
                Doc.Shapes.InsertRange(pos, kv.Value);
                Selection.AddRange(kv.Value);
            }
            RaiseSel();
            Commit();
            Say("Разгруппировано: " + newSel.Count + " → объектов: " + Selection.Count + ".");
        }

        /// <summary>
        /// Moves the selected shapes to the end of the list, which is drawn last, keeping their
        /// relative order.
        /// </summary>
        public void BringSelectionToFront()
        {
            if (Selection.Count == 0) return;
            foreach (Shape s in Doc.Shapes.Where(Selection.Contains).ToList()) { Doc.Shapes.Remove(s); Doc.Shapes.Add(s); }
            Commit();
        }
        /// <summary>
        /// Moves the selected shapes to the start of the list, keeping their relative order.
        /// </summary>
        public void SendSelectionToBack()
        {
            if (Selection.Count == 0) return;
            var sel = Doc.Shapes.Where(Selection.Contains).ToList();
            foreach (Shape s in sel) Doc.Shapes.Remove(s);
            Doc.Shapes.InsertRange(0, sel);
            Commit();
        }

        /// <summary>
        /// Every arrow key press becomes a separate undo step.
        /// </summary>
        public void NudgeSelection(float dx, float dy)
        {
            if (Selection.Count == 0) return;
            foreach (Shape s in Selection) s.Move(dx, dy);
            Commit();
        }

        // ===== Мышь =====
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Each wheel notch zooms by 20% about the cursor.
            ZoomAt(e.Delta > 0 ? 1.2f : 1f / 1.2f, e.Location);
        }

        /// <summary>
        /// Routes a press: middle button or Space plus left starts panning; right finishes, cancels
        /// or opens the selection menu; left either selects or feeds the active tool.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (Doc == null) return;
            PointF raw = S2W(e.Location);

            if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && spaceDown))
            {
                drag = DragMode.Pan; lastPanS = e.Location; Cursor = Cursors.SizeAll; return;
            }

            // In select mode a right click on an unselected shape selects it before the menu
            // opens. In drawing tools it finishes a multi-point shape, drops an unfinished input,
            // or leaves the tool if nothing is pending.
            if (e.Button == MouseButtons.Right)
            {
                if (tool == ToolKind.Select)
                {
                    Shape s = HitTest(raw);
                    if (s != null && !Selection.Contains(s)) { Selection.Clear(); Selection.Add(s); RaiseSel(); Invalidate(); }
                    if (Selection.Count > 0 && SelectionMenu != null) SelectionMenu.Show(this, e.Location);
                }
                else
                {
                    if (IsMulti && pts.Count >= 2) Finish();
                    else if (pts.Count > 0) { pts.Clear(); Invalidate(); }
                    else SetTool(ToolKind.Select);
                }
                return;
            }

            if (e.Button != MouseButtons.Left) return;

            if (tool == ToolKind.Select)
            {
                SelectDown(e, raw);
                return;
            }

            // The previous point is the base for Ortho, so each new segment is constrained
            // relative to the last click.
            PointF? last = pts.Count > 0 ? pts[pts.Count - 1] : (PointF?)null;
            PointF p = Snap(raw, last, null);
            // Any new click clears the previous measurement result.
            measurePts = null; measureText = null;

            switch (tool)
            {
                case ToolKind.Text:
                    {
                        string t = Dialogs.InputText("Текст", "Введите текст (Enter — новая строка):", "", true);
                        if (!string.IsNullOrEmpty(t)) AddShapes(new[] { new TextShape { X = p.X, Y = p.Y, Text = t, Height = TextHeight } }, false);
                        break;
                    }
                case ToolKind.Door:
                case ToolKind.Window:
                    {
                        // The raw point is passed on because MakeOpening does its own wall
                        // projection and calls Snap only when off a wall.
                        OpeningBase sh = MakeOpening(raw);
                        if (placeAngle != 0) sh.RotateAround(new PointF(sh.X, sh.Y), placeAngle);
                        AddShapes(new[] { sh }, false);
                        break;
                    }
                case ToolKind.Sign:
                    AddShapes(new[] { new SignShape { Code = SignCode, X = p.X, Y = p.Y, Size = SignSize, Rotation = placeAngle } }, false);
                    break;
                case ToolKind.Paste:
                    // With nothing to paste, the click simply returns to select mode.
                    if (PasteShapes == null || PasteShapes.Count == 0) SetTool(ToolKind.Select);
                    else
                    {
                        // PlacePaste clones the template again, so the placed shapes are
                        // independent; they become the selection.
                        List<Shape> sh = PlacePaste(p);
                        SetTool(ToolKind.Select);
                        AddShapes(sh, true);
                    }
                    break;
                default:
                    {
                        pts.Add(p);
                        inputBuf = "";
                        // A two-point tool completes on its second click; a multi-point tool only
                        // prompts for more points.
                        if (IsTwoPoint && pts.Count == 2) Finish();
                        else if (IsMulti && pts.Count == 1) Say(ToolName(tool) + ": укажите следующую точку (Enter / двойной щелчок — завершить).");
                        break;
                    }
            }
            Invalidate();
        }

        /// <summary>
        /// Clones the paste template, rotates it by the placement angle about the centre of its
        /// combined bounds, and moves that centre onto p. The same result serves the hover preview
        /// and the actual paste.
        /// </summary>
        private List<Shape> PlacePaste(PointF p)
        {
            var sh = PasteShapes.Select(delegate (Shape s) { return s.Clone(); }).ToList();
            RectangleF r = RectangleF.Empty; bool has = false;
            foreach (Shape x in sh) r = Geo.Union(r, x.GetBounds(), ref has);
            PointF c = Geo.Center(r);
            foreach (Shape x in sh)
            {
                if (placeAngle != 0) x.RotateAround(c, placeAngle);
                x.Move(p.X - c.X, p.Y - c.Y);
            }
            return sh;
        }

        /// <summary>
        /// In select mode, grips of a single selected shape take priority within 6 px; next comes a
        /// shape under the cursor (toggle with Ctrl or Shift, otherwise a move drag); empty space
        /// starts a box selection.
        /// </summary>
        private void SelectDown(MouseEventArgs e, PointF raw)
        {
            moved = false;
            dragStartS = e.Location; dragStartW = raw; appliedDelta = PointF.Empty;
            if (Selection.Count == 1)
            {
                PointF[] gr = Selection[0].Grips();
                for (int i = 0; i < gr.Length; i++)
                {
                    PointF gs = W2S(gr[i]);
                    if (Math.Abs(gs.X - e.X) <= 6 && Math.Abs(gs.Y - e.Y) <= 6)
                    {
                        drag = DragMode.Grip; gripIndex = i; return;
                    }
                }
            }
            Shape hit = HitTest(raw);
            bool ctrl = (ModifierKeys & Keys.Control) != 0, shift = (ModifierKeys & Keys.Shift) != 0;
            if (hit != null)
            {
                // Ctrl or Shift only toggles membership and starts no drag.
                if (ctrl || shift)
                {
                    if (Selection.Contains(hit)) Selection.Remove(hit); else Selection.Add(hit);
                    RaiseSel(); Invalidate();
                    drag = DragMode.None;
                    return;
                }
                // Clicking a shape that is already selected keeps a multiple selection, so the
                // whole set can be dragged.
                if (!Selection.Contains(hit)) { Selection.Clear(); Selection.Add(hit); RaiseSel(); }
                drag = DragMode.Move;
                BeginAlign();
            }
            else
            {
                // Without a modifier, a click on empty space clears the selection before the box
                // starts; with one, the box adds to it.
                if (!ctrl && !shift && Selection.Count > 0) { Selection.Clear(); RaiseSel(); }
                drag = DragMode.Box;
            }
            Invalidate();
        }

        /// <summary>
        /// While dragging, updates pan, move, grip or box; otherwise it only tracks the cursor for
        /// previews, snapping it for drawing tools. CursorMoved reports cur on every move with a
        /// document, including during panning only through the early return being skipped (panning
        /// returns before it).
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Doc == null) return;
            PointF raw = S2W(e.Location);
            curValid = true;

            switch (drag)
            {
                case DragMode.Pan:
                    Pan = new PointF(Pan.X + (e.X - lastPanS.X), Pan.Y + (e.Y - lastPanS.Y));
                    autoFit = false;
                    lastPanS = e.Location;
                    Invalidate(); RaiseView(); return;
                case DragMode.Move:
                    {
                        // A move starts only after 4 px of Manhattan distance, so a click on a
                        // selected shape does not shift it.
                        if (!moved && (Math.Abs(e.X - dragStartS.X) + Math.Abs(e.Y - dragStartS.Y)) < 4) return;
                        moved = true;
                        // The delta is the total from the press point, so snapping and alignment
                        // decisions do not accumulate rounding over many mouse events.
                        PointF delta = new PointF(raw.X - dragStartW.X, raw.Y - dragStartW.Y);
                        if (Ortho)
                        {
                            if (Math.Abs(delta.X) > Math.Abs(delta.Y)) delta.Y = 0; else delta.X = 0;
                        }
                        bool ax, ay;
                        // Alignment runs before grid rounding, and axes already aligned keep their
                        // exact value instead of being rounded to the grid.
                        delta = SmartAlign(delta, out ax, out ay);      // выравнивание по соседям
                        if (GridSnap && Doc.GridStep > 0)
                        {
                            float g = Doc.GridStep;
                            if (!ax) delta.X = (float)Math.Round(delta.X / g) * g;
                            if (!ay) delta.Y = (float)Math.Round(delta.Y / g) * g;
                        }
                        // Shapes are moved in place, so only the change since the previous event
                        // is applied; appliedDelta records the total already applied.
                        float incX = delta.X - appliedDelta.X, incY = delta.Y - appliedDelta.Y;
                        if (incX != 0 || incY != 0) foreach (Shape s in Selection) s.Move(incX, incY);
                        appliedDelta = delta;
                        cur = raw;
                        Invalidate();
                        break;
                    }
                case DragMode.Grip:
                    {
                        moved = true;
                        PointF[] gr = Selection[0].Grips();
                        // The base point for Ortho is the previous grip, or grip 1 when dragging
                        // grip 0, so an edited segment stays axis-aligned relative to its
                        // neighbour.
                        PointF? bp = gr.Length > 1 ? (gripIndex > 0 ? gr[gripIndex - 1] : gr[1]) : (PointF?)null;
                        // The selection is excluded from snap candidates, so the grip cannot snap
                        // onto its own shape.
                        PointF p = Snap(raw, bp, Selection);
                        Selection[0].SetGrip(gripIndex, p);
                        cur = p;
                        Invalidate();
                        break;
                    }
                case DragMode.Box:
                    cur = raw;
                    Invalidate();
                    break;
                default:
                    if (tool == ToolKind.Select)
                    {
                        cur = raw; snapMark = null; guideX = guideY = null;
                        Invalidate();
                    }
                    else if (tool == ToolKind.Door || tool == ToolKind.Window)
                    {
                        // The cursor stays unsnapped here because MakeOpening projects it onto a
                        // wall during painting.
                        cur = raw; snapMark = null; guideX = guideY = null;
                        Invalidate();
                    }
                    else
                    {
                        // Snapping on hover makes the preview and the rubber-band line match the
                        // point a click would add.
                        PointF? last = pts.Count > 0 ? pts[pts.Count - 1] : (PointF?)null;
                        cur = Snap(raw, last, null);
                        Invalidate();
                    }
                    break;
            }
            if (CursorMoved != null) CursorMoved(cur);
        }

        /// <summary>
        /// Ends the drag: panning restores the tool cursor, a move or grip edit commits only if
        /// something moved, and a box drag adds the matching shapes to the selection.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (Doc == null) return;
            DragMode finished = drag;
            drag = DragMode.None;
            if (finished == DragMode.Pan) { Cursor = tool == ToolKind.Select ? Cursors.Default : Cursors.Cross; return; }

            if (finished == DragMode.Move || finished == DragMode.Grip)
            {
                if (moved) { Commit(); RaiseSel(); }
                snapMark = null; guideX = guideY = null;
                // Dropping alignTargets disables SmartAlign until the next BeginAlign.
                alignLines.Clear(); gapMarks.Clear(); alignTargets = null;
                Invalidate();
            }
            else if (finished == DragMode.Box)
            {
                PointF a = dragStartW, b = S2W(e.Location);
                RectangleF box = Geo.Norm(a, b);
                // Boxes smaller than 3 screen pixels on both sides count as a click and select
                // nothing.
                if (box.Width * Zoom > 3 || box.Height * Zoom > 3)
                {
                    // Dragging left to right selects only shapes fully inside the box; dragging
                    // right to left also takes shapes the box only touches.
                    bool window = b.X >= a.X;   // окно: только целиком. справа налево: пересечение
                    foreach (Shape s in Doc.Shapes)
                    {
                        if (!Doc.IsVisible(s) || Doc.IsLocked(s)) continue;
                        if (s is ImageShape im && im.Locked) continue;
                        RectangleF r = s.GetBounds();
                        bool hit = window ? box.Contains(r) : (box.IntersectsWith(r) || box.Contains(r));
                        if (hit && !Selection.Contains(s)) Selection.Add(s);
                    }
                    RaiseSel();
                }
                Invalidate();
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (Doc == null || e.Button != MouseButtons.Left) return;
            // A double click finishes a multi-point shape; the extra point left by the second
            // press is trimmed in Finish.
            if (IsMulti && pts.Count >= 2) { Finish(); return; }
            if (tool == ToolKind.Select)
            {
                Shape s = HitTest(S2W(e.Location));
                if (s is TextShape t)
                {
                    string nt = Dialogs.InputText("Текст", "Редактирование текста:", t.Text, true);
                    // A null result leaves the text unchanged, and an identical text creates no
                    // undo step.
                    if (nt != null && nt != t.Text) { t.Text = nt; Commit(); RaiseSel(); }
                }
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            curValid = false;
            Invalidate();
        }

        /// <summary>
        /// Arrow keys, Enter, Esc and Tab are claimed as input keys so they reach OnKeyDown instead
        /// of moving focus between controls.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            switch (k & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right: case Keys.Return: case Keys.Escape: case Keys.Tab: return true;
            }
            return base.IsInputKey(k);
        }

        public event EventHandler TogglesChanged;
        /// <summary>
        /// Observers hear about the toggle and the canvas repaints with the new setting.
        /// </summary>
        private void Toggled() { if (TogglesChanged != null) TogglesChanged(this, EventArgs.Empty); Invalidate(); }

        /// <summary>
        /// Handles keys without Ctrl or Alt: Esc, Enter, Delete, Backspace, arrows, R, Space, the
        /// function-key toggles, and digits for typed lengths.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (Doc == null) return;
            if (e.Control || e.Alt) return; // глобальные горячие клавиши обрабатывает форма
            // Nudge step: one grid step, or 1 mm without a grid, times ten with Shift; with a 5 mm
            // grid, Shift plus an arrow moves 50 mm.
            float g = (Doc.GridStep > 0 ? Doc.GridStep : 1f) * (e.Shift ? 10 : 1);
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    // Esc undoes one level at a time: the typed length, then the pending points,
                    // then the tool, then the selection.
                    if (inputBuf.Length > 0) inputBuf = "";
                    else if (pts.Count > 0) pts.Clear();
                    else if (tool != ToolKind.Select) SetTool(ToolKind.Select);
                    else if (Selection.Count > 0) { Selection.Clear(); RaiseSel(); }
                    Invalidate(); e.Handled = true; break;
                case Keys.Enter:
                    // Typed text takes precedence: with a length typed, Enter adds a point;
                    // otherwise it finishes a multi-point shape.
                    if (inputBuf.Length > 0 && pts.Count > 0) ApplyTypedLength();
                    else if (IsMulti && pts.Count >= 2) Finish();
                    e.Handled = true; break;
                case Keys.Delete:
                    if (tool == ToolKind.Select) DeleteSelection();
                    e.Handled = true; break;
                case Keys.Back:
                    if (inputBuf.Length > 0) inputBuf = inputBuf.Substring(0, inputBuf.Length - 1);
                    else if (pts.Count > 0) pts.RemoveAt(pts.Count - 1);
                    Invalidate(); e.Handled = true; break;
                case Keys.Left: NudgeSelection(-g, 0); e.Handled = true; break;
                case Keys.Right: NudgeSelection(g, 0); e.Handled = true; break;
                case Keys.Up: NudgeSelection(0, -g); e.Handled = true; break;
                case Keys.Down: NudgeSelection(0, g); e.Handled = true; break;
                // In select mode R turns the selection 90 degrees and commits; in placement tools
                // it only changes the rotation of the next placement.
                case Keys.R:
                    if (tool == ToolKind.Select) RotateSelection(90f);
                    else { placeAngle = (placeAngle + 90f) % 360f; Invalidate(); }
                    e.Handled = true; break;
                // Space only sets a flag here; panning starts on the next left press, and OnKeyUp
                // clears the flag.
                case Keys.Space: spaceDown = true; e.Handled = true; break;
                case Keys.F3: OSnap = !OSnap; Toggled(); break;
                case Keys.F7: ShowGrid = !ShowGrid; Toggled(); break;
                case Keys.F8: Ortho = !Ortho; Toggled(); break;
                case Keys.F6: SmartGuides = !SmartGuides; Toggled(); break;
                case Keys.F9: GridSnap = !GridSnap; Toggled(); break;
                case Keys.F11: Tracking = !Tracking; Toggled(); break;
                default:
                    // Digits from both rows and the keypad, plus comma, period or keypad decimal
                    // as a dot, build the length buffer, and only after a first point exists.
                    // Shift with a top-row digit is ignored.
                    if (pts.Count > 0 && (IsMulti || IsTwoPoint))
                    {
                        char ch = '\0';
                        if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9 && !e.Shift) ch = (char)('0' + (e.KeyCode - Keys.D0));
                        else if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) ch = (char)('0' + (e.KeyCode - Keys.NumPad0));
                        else if (e.KeyCode == Keys.Oemcomma || e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Decimal) ch = '.';
                        if (ch != '\0') { inputBuf += ch; Invalidate(); e.Handled = true; }
                    }
                    break;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if (e.KeyCode == Keys.Space) spaceDown = false; }

        /// <summary>
        /// Places the next point at the typed real length in metres, in the direction from the last
        /// point towards the cursor.
        /// </summary>
        private void ApplyTypedLength()
        {
            float m;
            // Parsing uses the invariant culture because comma keys were already turned into '.';
            // invalid or non-positive input just clears the buffer.
            if (!float.TryParse(inputBuf, NumberStyles.Float, CultureInfo.InvariantCulture, out m) || m <= 0)
            {
                inputBuf = ""; Invalidate(); return;
            }
            PointF last = pts[pts.Count - 1];
            float dx = cur.X - last.X, dy = cur.Y - last.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // With the cursor on the last point there is no direction, so the new point goes along
            // +X.
            if (len < 0.0001f) { dx = 1; dy = 0; len = 1; }
            float mm = M2P(m);
            // Example: typing 2.5 at a scale of 100 gives 25 mm; with the cursor straight right of
            // the last point the new point lies 25 mm to the right.
            PointF np = new PointF(last.X + dx / len * mm, last.Y + dy / len * mm);
            pts.Add(np);
            inputBuf = "";
            if (IsTwoPoint && pts.Count == 2) Finish();
            Invalidate();
        }

        // ===== Отрисовка =====
        public RenderCtx MakeCtx()
        {
            return new RenderCtx { Zoom = Zoom, Doc = Doc, Mono = Mono, DarkBg = DarkBg };
        }

        /// <summary>
        /// Paints in two coordinate systems: page, grid, shapes, selection and preview under the
        /// world transform, then guides, snap marks, the selection box and tooltips in screen
        /// pixels after the transform is restored.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkBg ? Color.FromArgb(34, 36, 40) : Color.FromArgb(160, 166, 176));
            if (Doc == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Plain bilinear filtering is chosen when zoomed in beyond 6 px per mm.
            g.InterpolationMode = Zoom > 6 ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBilinear;

            RenderCtx ctx = MakeCtx();
            var st = g.Save();
            // Translate then scale makes later world-unit drawing match W2S; pen widths given as n
            // / Zoom stay n pixels wide.
            g.TranslateTransform(Pan.X, Pan.Y);
            g.ScaleTransform(Zoom, Zoom);

            // тень листа
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                g.FillRectangle(sh, 5f / Zoom, 5f / Zoom, Doc.PageWidth, Doc.PageHeight);

            // Draw order sets stacking: grid over the page background, shapes over the grid,
            // selection and preview on top.
            Doc.RenderPage(g, ctx);
            if (ShowGrid) DrawGrid(g);
            Doc.RenderShapes(g, ctx);
            DrawSelection(g);
            DrawPreview(g, ctx);
            g.Restore(st);

            // The overlay is drawn after Restore, so it uses screen pixels and does not scale with
            // zoom.
            DrawOverlay(g);
            Demo.Watermark(g, ClientRectangle);
        }

        private void DrawGrid(Graphics g)
        {
            // Grid lines are only drawn over the part of the page inside the view. The step is
            // multiplied by 5 until lines are at least 7 px apart: a 1 mm grid at 1.5 px per mm
            // becomes 5 mm (7.5 px).
            float step = Doc.GridStep > 0 ? Doc.GridStep : 1f;
            while (step * Zoom < 7) step *= 5;
            RectangleF page = new RectangleF(0, 0, Doc.PageWidth, Doc.PageHeight);
            RectangleF view = RectangleF.FromLTRB(S2W(PointF.Empty).X, S2W(PointF.Empty).Y,
                S2W(new PointF(Width, Height)).X, S2W(new PointF(Width, Height)).Y);
            // Nothing is drawn when the page is fully outside the view.
            RectangleF rr = RectangleF.Intersect(page, view);
            if (rr.Width <= 0 || rr.Height <= 0) return;
            Color minor = DarkBg ? Color.FromArgb(28, 255, 255, 255) : Color.FromArgb(22, 0, 60, 160);
            Color major = DarkBg ? Color.FromArgb(50, 255, 255, 255) : Color.FromArgb(45, 0, 60, 160);
            using (Pen pm = new Pen(minor, 1f / Zoom), pM = new Pen(major, 1f / Zoom))
            {
                int x0 = (int)Math.Floor(rr.Left / step), x1 = (int)Math.Ceiling(rr.Right / step);
                for (int i = x0; i <= x1; i++)
                {
                    float x = i * step;
                    if (x < 0 || x > Doc.PageWidth) continue;
                    // Every tenth line, counted from the page origin, uses the stronger colour.
                    g.DrawLine(i % 10 == 0 ? pM : pm, x, rr.Top, x, rr.Bottom);
                }
                int y0 = (int)Math.Floor(rr.Top / step), y1 = (int)Math.Ceiling(rr.Bottom / step);
                for (int j = y0; j <= y1; j++)
                {
                    float y = j * step;
                    if (y < 0 || y > Doc.PageHeight) continue;
                    g.DrawLine(j % 10 == 0 ? pM : pm, rr.Left, y, rr.Right, y);
                }
            }
        }

        /// <summary>
        /// Draws a shaded dashed frame 3 px outside each selected shape; grips appear only when
        /// exactly one shape is selected, matching the grip test in SelectDown.
        /// </summary>
        private void DrawSelection(Graphics g)
        {
            if (Selection.Count == 0) return;
            // One screen pixel in world units, used to keep frames and grips the same size on
            // screen at any zoom.
            float px = 1f / Zoom;
            using (Pen sel = new Pen(Color.FromArgb(0, 120, 215), 1.2f * px) { DashPattern = new[] { 4f, 3f } })
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(28, 0, 120, 215)))
            {
                foreach (Shape s in Selection)
                {
                    RectangleF b = s.GetBounds();
                    b.Inflate(3 * px, 3 * px);
                    g.FillRectangle(fill, b);
                    g.DrawRectangle(sel, b.X, b.Y, b.Width, b.Height);
                }
                if (Selection.Count == 1)
                {
                    using (SolidBrush gb = new SolidBrush(Color.FromArgb(0, 120, 215)))
                    using (Pen gp = new Pen(Color.White, px))
                        foreach (PointF p in Selection[0].Grips())
                        {
                            g.FillRectangle(gb, p.X - 4 * px, p.Y - 4 * px, 8 * px, 8 * px);
                            g.DrawRectangle(gp, p.X - 4 * px, p.Y - 4 * px, 8 * px, 8 * px);
                        }
                }
            }
        }

        private void DrawPreview(Graphics g, RenderCtx ctx)
        {
            // While the cursor is outside the control, drawing tools show no preview.
            if (!curValid && tool != ToolKind.Select) return;
            // результат длины/площади — показываем даже после завершения
            if (measurePts != null)
            {
                // Two points mean a distance result; more than two mean an area result drawn as a
                // filled polygon.
                if (measurePts.Count == 2)
                {
                    using (Pen mp = new Pen(Color.Red, 2f / Zoom) { DashPattern = new[] { 4f, 2f } })
                        g.DrawLine(mp, measurePts[0], measurePts[1]);
                }
                else if (measurePts.Count > 2)
                {
                    using (SolidBrush fb = new SolidBrush(Color.FromArgb(60, 0, 120, 255)))
                        g.FillPolygon(fb, measurePts.ToArray());
                    using (Pen pp = new Pen(Color.Blue, 2f / Zoom)) g.DrawPolygon(pp, measurePts.ToArray());
                }
            }
            switch (tool)
            {
                case ToolKind.Door:
                case ToolKind.Window:
                    {
                        // The hover preview uses the same construction and rotation as the click
                        // in OnMouseDown, so what is shown is what gets placed.
                        OpeningBase sh = MakeOpening(cur);
                        if (placeAngle != 0) sh.RotateAround(new PointF(sh.X, sh.Y), placeAngle);
                        sh.Color = Color.FromArgb(0, 120, 215);
                        sh.Draw(g, ctx);
                        break;
                    }
                case ToolKind.Sign:
                    {
                        SignShape sg = new SignShape { Code = SignCode, X = cur.X, Y = cur.Y, Size = SignSize, Rotation = placeAngle };
                        sg.Draw(g, ctx);
                        using (Pen box = new Pen(Color.FromArgb(0, 120, 215), 1f / Zoom))
                        {
                            var br = sg.GetBounds();
                            g.DrawRectangle(box, br.X, br.Y, br.Width, br.Height);
                        }
                        break;
                    }
                case ToolKind.Paste:
                    if (PasteShapes != null)
                    {
                        // A fresh placement of the paste template follows the cursor on every
                        // paint.
                        var sh = PlacePaste(cur);
                        foreach (Shape s in sh) s.Draw(g, ctx);
                    }
                    break;
                default:
                    {
                        if (pts.Count == 0) break;
                        // The preview treats the cursor as the next point, so Build shows the
                        // shape as it would look if clicked now.
                        List<PointF> temp = new List<PointF>(pts) { cur };
                        Shape s = Build(temp);
                        if (s != null)
                        {
                            // For the Image tool only the target rectangle is outlined, not the
                            // image itself.
                            if (tool == ToolKind.Image)
                            {
                                using (Pen pp = new Pen(Color.FromArgb(0, 120, 215), 1f / Zoom) { DashPattern = new[] { 4f, 3f } })
                                { var r = s.GetBounds(); g.DrawRectangle(pp, r.X, r.Y, r.Width, r.Height); }
                            }
                            else s.Draw(g, ctx);
                        }
                        using (Pen rp = new Pen(Color.FromArgb(0, 120, 215), 1f / Zoom) { DashPattern = new[] { 3f, 3f } })
                            g.DrawLine(rp, pts[pts.Count - 1], cur);
                        break;
                    }
            }
        }

        /// <summary>
        /// Draws everything in screen pixels: smart-guide lines and gap markers, tracking guides to
        /// the cursor, the snap square, the selection box, the floating tooltip and the measurement
        /// box.
        /// </summary>
        private void DrawOverlay(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (alignLines.Count > 0 || gapMarks.Count > 0)
            {
                using (Pen pm = new Pen(Color.FromArgb(230, 0, 140), 1.3f) { DashPattern = new[] { 4f, 3f } })
                {
                    // Alignment lines are dashed; gap markers use the same pen switched to solid.
                    foreach (PointF[] ln in alignLines) g.DrawLine(pm, W2S(ln[0]), W2S(ln[1]));
                    // связанные расстояния: короткий отрезок со штрихами
                    pm.DashStyle = DashStyle.Solid;
                    foreach (PointF[] gm in gapMarks)
                    {
                        PointF a = W2S(gm[0]), c = W2S(gm[1]);
                        g.DrawLine(pm, a, c);
                        // Marker ticks run across the segment: vertical ticks for a mostly
                        // horizontal gap, horizontal ticks otherwise.
                        if (Math.Abs(c.X - a.X) > Math.Abs(c.Y - a.Y))
                        { g.DrawLine(pm, a.X, a.Y - 4, a.X, a.Y + 4); g.DrawLine(pm, c.X, c.Y - 4, c.X, c.Y + 4); }
                        else
                        { g.DrawLine(pm, a.X - 4, a.Y, a.X + 4, a.Y); g.DrawLine(pm, c.X - 4, c.Y, c.X + 4, c.Y); }
                    }
                }
            }
            using (Pen gp = new Pen(Color.FromArgb(0, 170, 80), 1f) { DashPattern = new[] { 5f, 4f } })
            {
                // Each tracking guide runs from the candidate point it aligned to up to the
                // cursor, with a cross at the candidate.
                PointF cs = W2S(cur);
                if (guideX != null) { PointF gsx = W2S(guideX.Value); g.DrawLine(gp, gsx, cs); DrawX(g, gsx); }
                if (guideY != null) { PointF gsy = W2S(guideY.Value); g.DrawLine(gp, gsy, cs); DrawX(g, gsy); }
            }
            if (snapMark != null)
            {
                PointF sp = W2S(snapMark.Value);
                using (Pen p = new Pen(Color.FromArgb(240, 120, 0), 2f))
                    g.DrawRectangle(p, sp.X - 6, sp.Y - 6, 12, 12);
            }
            // The box colour and dashing follow the same direction rule as OnMouseUp: blue solid
            // for a window selection, green dashed for a crossing selection.
            if (drag == DragMode.Box)
            {
                PointF a = W2S(dragStartW), b = W2S(cur);
                RectangleF box = Geo.Norm(a, b);
                bool window = b.X >= a.X;
                using (SolidBrush fb = new SolidBrush(window ? Color.FromArgb(40, 0, 90, 255) : Color.FromArgb(40, 0, 180, 60)))
                    g.FillRectangle(fb, box);
                using (Pen bp = new Pen(window ? Color.FromArgb(0, 90, 255) : Color.FromArgb(0, 150, 60), 1f))
                {
                    if (!window) bp.DashPattern = new[] { 4f, 3f };
                    g.DrawRectangle(bp, box.X, box.Y, box.Width, box.Height);
                }
            }
            // плавающая подсказка (координаты/длина/угол/ввод длины)
            if (curValid && tool != ToolKind.Select && drag == DragMode.None)
            {
                // The tooltip shows the cursor position in metres, and while drawing also the
                // segment length, the angle and the typed-length state.
                PointF cs = W2S(cur);
                List<string> lines = new List<string>();
                lines.Add(string.Format("X {0:0.00}  Y {1:0.00} м", P2M(cur.X), P2M(cur.Y)));
                if (pts.Count > 0 && (IsMulti || IsTwoPoint))
                {
                    PointF last = pts[pts.Count - 1];
                    lines.Add(string.Format("Длина: {0:0.00} м", P2M(Geo.Dist(last, cur))));
                    // Screen Y grows downward, so the angle is negated to count counter-clockwise,
                    // then moved into 0 to 360.
                    float ang = -Geo.Angle(last, cur);
                    if (ang < 0) ang += 360;
                    lines.Add(string.Format("Угол: {0:0.0}°", ang));
                    lines.Add(inputBuf.Length > 0 ? "Ввод длины: " + inputBuf + "▌ м" : "Введите длину и Enter");
                }
                if (placeAngle != 0) lines.Add("Поворот: " + placeAngle + "°");
                Font f = SystemFonts.MessageBoxFont;
                float w = lines.Max(x => g.MeasureString(x, f).Width) + 10;
                float h = lines.Count * (f.Height + 1) + 6;
                RectangleF box = new RectangleF(cs.X + 18, cs.Y + 18, w, h);
                // The tooltip box flips to the other side of the cursor when it would extend past
                // the right or bottom edge.
                if (box.Right > Width) box.X = cs.X - 18 - w;
                if (box.Bottom > Height) box.Y = cs.Y - 18 - h;
                using (SolidBrush bb = new SolidBrush(Color.FromArgb(235, 255, 255, 240)))
                    g.FillRectangle(bb, box);
                using (Pen bp = new Pen(Color.FromArgb(150, 150, 150))) g.DrawRectangle(bp, box.X, box.Y, box.Width, box.Height);
                for (int i = 0; i < lines.Count; i++)
                    g.DrawString(lines[i], f, i == lines.Count - 1 && inputBuf.Length > 0 ? Brushes.DarkBlue : Brushes.Black,
                        box.X + 5, box.Y + 3 + i * (f.Height + 1));
                f.Dispose();
            }
            if (measureText != null)
            {
                // The measurement result box sits in the bottom-left corner and stays until the
                // measurement state is cleared.
                Font sys = SystemFonts.MessageBoxFont;
                Font f = new Font(sys.FontFamily, 10, FontStyle.Bold);
                sys.Dispose();
                SizeF sz = g.MeasureString(measureText, f);
                RectangleF box = new RectangleF(10, Height - sz.Height - 14, sz.Width + 12, sz.Height + 6);
                using (SolidBrush bb = new SolidBrush(Color.FromArgb(235, 255, 250, 210))) g.FillRectangle(bb, box);
                g.DrawRectangle(Pens.DarkGoldenrod, box.X, box.Y, box.Width, box.Height);
                g.DrawString(measureText, f, Brushes.Black, box.X + 6, box.Y + 3);
                f.Dispose();
            }
        }

        /// <summary>
        /// Small green cross, in screen pixels, marking the point a tracking guide comes from.
        /// </summary>
        private static void DrawX(Graphics g, PointF a)
        {
            using (Pen p = new Pen(Color.FromArgb(0, 170, 80), 1.5f))
            {
                g.DrawLine(p, a.X - 4, a.Y - 4, a.X + 4, a.Y + 4);
                g.DrawLine(p, a.X - 4, a.Y + 4, a.X + 4, a.Y - 4);
            }
        }
    }
}
