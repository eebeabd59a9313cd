/*
 * Reads a DXF drawing as text, collects its ENTITIES and BLOCKS sections, and turns the result
 * into one underlay group that fits a target rectangle. The parser walks code/value line pairs and
 * groups them into Ent records, so each entity keeps its group codes in file order. Flatten then
 * expands those records into Prim polylines and texts in drawing coordinates, applying a matrix
 * for each INSERT. Import computes their bounds and maps every point into the target with one
 * uniform scale, centring and flipping y before building the shapes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvacPlan
{
    /// <summary>Импорт DXF-подложки. INSERT/блоки раскрываются в примитивы
    /// с учётом трансформации, чтобы подложка отображалась всегда (и на экране, и в печати/PDF).</summary>
    public static class DxfImport
    {
        /// <summary>
        /// One raw entity: its type word from code 0 and every later group pair until the next code
        /// 0, with repeated codes kept in order.
        /// </summary>
        class Ent
        {
            public string Type;
            public List<KeyValuePair<int, string>> G = new List<KeyValuePair<int, string>>();
        }
        /// <summary>
        /// A flattened primitive. It is either a polyline (Pts set) or a text (Pts null); Import
        /// tells them apart by Pts.
        /// </summary>
        class Prim
        {
            public List<PointF> Pts;      // полилиния (в координатах листа, экран y вниз)
            public bool Closed;
            public PointF TextPos;        // текст
            public string Text;
            public float TextH;
            public float TextRot;
        }

        /// <summary>Декодировать байты DXF: UTF-8 (если файл в UTF-8), иначе CP1251.</summary>
        static string Decode(byte[] bytes)
        {
            // The strict UTF-8 decoder throws on any invalid byte sequence, and the catch then
            // falls back to code page 1251.
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch { return Encoding.GetEncoding(1251).GetString(bytes); }
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" works under any locale; a value that does
        /// not parse yields 0.
        /// </summary>
        static float F(string s)
        {
            float v; float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v;
        }

        /// <summary>
        /// Throws if the file yields no drawable primitive; otherwise returns a group whose
        /// children are already in target coordinates.
        /// </summary>
        public static GroupShape Import(string path, RectangleF target)
        {
            // Dropping CR makes CRLF and LF files split the same way, so even indexes hold codes
            // and odd indexes hold values.
            string[] lines = Decode(File.ReadAllBytes(path)).Replace("\r", "").Split('\n');
            // пары код/значение
            var ents = new List<Ent>();                       // плоский список (как в файле)
            // Block lists are keyed case-insensitively, so an INSERT naming "Door" finds a block
            // defined as "DOOR".
            var blocks = new Dictionary<string, List<Ent>>(StringComparer.OrdinalIgnoreCase);

            {
                // Parser state: the current section name, the entity receiving group pairs, and
                // the block being filled along with its pending BLOCK header.
                string section = null; Ent cur = null;
                List<Ent> curBlock = null; string curBlockName = null; bool inBlockDef = false;
                Ent blkHdr = null;
                for (int i = 0; i + 1 < lines.Length; i += 2)
                {
                    // A line that is not an integer code skips the whole pair, so the stride of
                    // two is kept.
                    int c; if (!int.TryParse(lines[i].Trim(), out c)) continue;
                    string v = lines[i + 1].Trim();

                    // Every code 0 closes the previous record. A pending BLOCK header is resolved
                    // first, because its name only becomes known after all of its pairs have been
                    // read.
                    if (c == 0)
                    {
                        // завершение BLOCK-определения: имя — глобальный код 2 внутри него
                        if (inBlockDef && blkHdr != null)
                        {
                            // The first code 2 of the header names the block. A duplicate name
                            // replaces the earlier list, and a missing name becomes the empty key.
                            curBlockName = blkHdr.G.Where(g => g.Key == 2).Select(g => g.Value).FirstOrDefault() ?? "";
                            blocks[curBlockName] = new List<Ent>();
                            curBlock = blocks[curBlockName];
                            inBlockDef = false;
                        }
                        cur = null;
                        // SECTION and ENDSEC both clear the section, so the next code 2 read while
                        // no entity is open names the new section.
                        if (v == "SECTION") section = null;
                        else if (v == "ENDSEC") section = null;
                        else if (section == "BLOCKS" && v == "BLOCK")
                        { inBlockDef = true; blkHdr = new Ent { Type = "BLOCK" }; cur = blkHdr; }
                        else if (section == "BLOCKS" && v == "ENDBLK") curBlock = null;
                        else if (section == "ENTITIES" || (section == "BLOCKS" && curBlock != null))
                        { cur = new Ent { Type = v }; (section == "ENTITIES" ? ents : curBlock).Add(cur); }
                        continue;
                    }
                    // Pairs inside HEADER, TABLES or other sections are dropped, because no entity
                    // is opened there and cur stays null.
                    if (c == 2 && section == null && cur == null) { section = v; continue; }
                    if (cur != null) cur.G.Add(new KeyValuePair<int, string>(c, v));
                }
            }

            // Раскрытие в примитивы (INSERT раскрывается при любой вложенности, до 8 уровней)
            var prims = new List<Prim>();
            // Top-level entities start from the identity matrix at depth 0, and the root matrix is
            // disposed after the walk.
            using (var root = new System.Drawing.Drawing2D.Matrix()) Flatten(ents, blocks, root, prims, 0);
            if (prims.Count == 0) throw new Exception("В файле не найдено поддерживаемых объектов (LINE, POLYLINE, CIRCLE, ARC, TEXT).");

            // габариты всех точек (с учётом дуги через сэмплирование — грубо берём точки)
            var all = prims.SelectMany(p => p.Pts ?? new List<PointF> { p.TextPos });
            RectangleF bb = Geo.Bounds(all);
            // Per-axis scales fall back to 1 for a zero-width or zero-height box, such as a
            // drawing that is a single horizontal line.
            float sx = bb.Width > 0 ? target.Width / bb.Width : 1, sy = bb.Height > 0 ? target.Height / bb.Height : 1;
            float k = Math.Min(sx, sy);                       // равномерный масштаб, центрируем
            // The smaller scale keeps the aspect ratio, and the leftover space is split equally.
            // Example: bounds 100×50 in a 200×200 target give k=2, ox=target.X and oy=target.Y+50.
            float ox = target.X + (target.Width - bb.Width * k) / 2f, oy = target.Y + (target.Height - bb.Height * k) / 2f;
            // Y is measured from bb.Bottom, so larger drawing y lands higher on screen. With the
            // numbers above, drawing point (0,0) maps to (0,150) and (0,50) maps to (0,50).
            Func<PointF, PointF> map = p => new PointF(ox + (p.X - bb.X) * k, oy + (bb.Bottom - p.Y) * k);

            var grp = new GroupShape { Name = Path.GetFileName(path), Layer = LayerNames.Underlay };
            foreach (var p in prims)
            {
                if (p.Pts != null)
                {
                    // An open two-point primitive becomes a simple line. A closed one, or one with
                    // more points, becomes a polyline.
                    if (p.Pts.Count == 2 && !p.Closed)
                        grp.Children.Add(new LineShape(map(p.Pts[0]), map(p.Pts[1])) { Layer = LayerNames.Underlay, LineWidth = 0.18f, Color = Color.DimGray });
                    else
                    {
                        var ps = new PolylineShape { Closed = p.Closed, Layer = LayerNames.Underlay, LineWidth = 0.18f, Color = Color.DimGray };
                        ps.Points.AddRange(p.Pts.Select(map));
                        grp.Children.Add(ps);
                    }
                }
                else if (!string.IsNullOrEmpty(p.Text))
                {
                    // Heights are clamped to at least 0.5 after scaling, so tiny drawing text
                    // stays visible.
                    float h = Math.Max(0.5f, p.TextH * k / 0.7f); // та же компенсация, что в TextShape.Draw
                    var m = map(p.TextPos);
                    // The shape's Y is raised by 0.9·h above the mapped insertion point. The angle
                    // is negated because the y flip reverses the direction of rotation.
                    grp.Children.Add(new TextShape { Text = p.Text, Height = h, X = m.X, Y = m.Y - h * 0.9f,
                        Rotation = -p.TextRot, Layer = LayerNames.Underlay, Color = Color.DimGray });
                }
            }
            return grp;
        }

        /// <summary>Применить матрицу к точкам.</summary>
        static List<PointF> Xf(System.Drawing.Drawing2D.Matrix m, List<PointF> pts)
        {
            // Transforms a copy and returns a new list, leaving the caller's list unchanged.
            var arr = pts.ToArray();
            m.TransformPoints(arr);
            return arr.ToList();
        }

        /// <summary>Раскрыть сущности секции ENTITIES в примитивы, рекурсивно разворачивая INSERT с матрицей.</summary>
        static void Flatten(List<Ent> ents, Dictionary<string, List<Ent>> blocks, System.Drawing.Drawing2D.Matrix m, List<Prim> outp, int depth)
        {
            // Depths 0 through 8 are expanded and anything deeper is dropped silently, which also
            // ends a block that inserts itself.
            if (depth > 8) return;
            for (int e0 = 0; e0 < ents.Count; e0++)
            {
                var e = ents[e0];
                // V and S return the first occurrence of a code. V yields 0 when the code is
                // missing or its value does not parse; S yields null when the code is missing.
                Func<int, float> V = code =>
                {
                    foreach (var g in e.G) if (g.Key == code) return F(g.Value);
                    return 0f;
                };
                Func<int, string> S = code => { foreach (var g in e.G) if (g.Key == code) return g.Value; return null; };

                switch (e.Type)
                {
                    case "LINE":
                        outp.Add(new Prim { Pts = Xf(m, new List<PointF>
                            { new PointF(V(10), V(20)), new PointF(V(11), V(21)) }) });
                        break;
                    case "LWPOLYLINE":
                        {
                            var pts = new List<PointF>();
                            float x = 0; bool has = false;
                            // Vertices come as 10/20 pairs. A code 20 without a preceding 10 is
                            // ignored, and the has flag stops one x from being reused.
                            foreach (var g in e.G)
                            {
                                if (g.Key == 10) { x = F(g.Value); has = true; }
                                else if (g.Key == 20) { if (has) pts.Add(new PointF(x, F(g.Value))); has = false; }
                            }
                            // Polylines with fewer than two vertices are skipped. Bit 1 of code 70
                            // marks the polyline as closed.
                            if (pts.Count > 1) outp.Add(new Prim { Pts = Xf(m, pts), Closed = ((int)V(70) & 1) == 1 });
                            break;
                        }
                    case "POLYLINE":
                        {
                            var pts = new List<PointF>();
                            bool closed = ((int)V(70) & 1) == 1;
                            // Following VERTEX records are consumed here by advancing e0, so the
                            // outer loop does not visit them again.
                            for (; e0 + 1 < ents.Count && ents[e0 + 1].Type == "VERTEX"; )
                            {
                                e0++;
                                var v = ents[e0];
                                float x = 0, y = 0;
                                foreach (var g in v.G) { if (g.Key == 10) x = F(g.Value); if (g.Key == 20) y = F(g.Value); }
                                pts.Add(new PointF(x, y));
                            }
                            // Skipping SEQEND keeps the terminator from being handled as a
                            // separate entity.
                            if (e0 + 1 < ents.Count && ents[e0 + 1].Type == "SEQEND") e0++;
                            if (pts.Count > 1) outp.Add(new Prim { Pts = Xf(m, pts), Closed = closed });
                            break;
                        }
                    case "CIRCLE":
                    case "ARC":
                        {
                            float cx = V(10), cy = V(20), r = V(40);
                            double a0 = 0, a1 = 360;
                            // Angles are in degrees. An arc that crosses zero is unwrapped, for
                            // example 350→20 becomes 350→380.
                            if (e.Type == "ARC") { a0 = V(50); a1 = V(51); if (a1 < a0) a1 += 360; }
                            // Arcs use about one segment per 10° and never fewer than 8. A 30° arc
                            // gets 8 segments and 9 points; a full circle gets 36 segments, with
                            // its first and last points coinciding.
                            int n = Math.Max(8, (int)((a1 - a0) / 10));
                            var pts = new List<PointF>();
                            for (int k = 0; k <= n; k++)
                            {
                                double a = (a0 + (a1 - a0) * k / n) * Math.PI / 180;
                                pts.Add(new PointF(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a)));
                            }
                            outp.Add(new Prim { Pts = Xf(m, pts), Closed = e.Type == "CIRCLE" });
                            break;
                        }
                    case "TEXT":
                    case "MTEXT":
                        {
                            string t = S(1) ?? "";
                            if (e.Type == "MTEXT")
                            {
                                string pre = "";
                                foreach (var g in e.G) if (g.Key == 3) pre += g.Value;   // доп. текст (формат 255-символьных кусков)
                                t = pre + t;
                                // Example: "{\fArial|b0;Hi}\PBye" becomes "Hi", a newline, then
                                // "Bye", because \P is turned into a newline and then the codes
                                // and braces are removed.
                                t = Regex.Replace(t.Replace("\\P", "\n"), @"\\[A-Za-z][^;]*;|[{}]", ""); // убрать форматирование
                            }
                            var pos = Xf(m, new List<PointF> { new PointF(V(10), V(20)) })[0];
                            // sf is the square root of the absolute determinant of the matrix's
                            // linear part, so a 2×2 block scale doubles the height. A degenerate
                            // matrix keeps the plain height.
                            float hPlan = V(40); float sf = (float)Math.Sqrt(Math.Abs(m.Elements[0] * m.Elements[3] - m.Elements[1] * m.Elements[2]));
                            // The rotation is the entity's own code 50 angle.
                            outp.Add(new Prim { TextPos = pos, Text = t, TextH = hPlan * (sf > 0 ? sf : 1), TextRot = V(50) });
                            break;
                        }
                    case "INSERT":
                        {
                            string name = S(2); List<Ent> blk;
                            if (name != null && blocks.TryGetValue(name, out blk))
                            {
                                // Scale factors default to 1 when codes 41 or 42 are absent, and a
                                // zero scale is also treated as 1.
                                float sx = e.G.Any(g => g.Key == 41) ? V(41) : 1;
                                float sy = e.G.Any(g => g.Key == 42) ? V(42) : 1;
                                // Cloning leaves the parent matrix intact for the sibling
                                // entities. The default prepend order scales block points first,
                                // then rotates them, then translates them, and finally applies the
                                // parent transform.
                                var nm = m.Clone();
                                nm.Translate(V(10), V(20));
                                nm.Rotate(V(50));
                                nm.Scale(sx == 0 ? 1 : sx, sy == 0 ? 1 : sy);
                                Flatten(blk, blocks, nm, outp, depth + 1);
                                // The clone is released once the nested walk has finished.
                                nm.Dispose();
                            }
                            break;
                        }
                }
            }
        }
    }
}
