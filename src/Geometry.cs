/*
 * Static 2D geometry helpers on PointF and RectangleF: distances, segment projection, bounding
 * boxes, rotation, polygon area and polyline length. DistSeg is built on Project, DistRect runs
 * DistSeg over the four edges from Corners, and RotBounds feeds rotated Corners into Bounds. The
 * only shared state is the read-only invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace EvacPlan
{
    /// <summary>Геометрия и вспомогательные функции. Все координаты в мм бумаги, Y вниз.</summary>
    public static class Geo
    {
        /// <summary>
        /// Used wherever numbers must format the same in every locale, for example the font cache
        /// key in Fonts.Get.
        /// </summary>
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static float Dist(PointF a, PointF b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        public static PointF Project(PointF p, PointF a, PointF b, out float t)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float len2 = dx * dx + dy * dy;
            // If a and b coincide, the segment is treated as the single point a with t = 0, which
            // avoids dividing by a near-zero squared length.
            if (len2 < 1e-9f) { t = 0; return a; }
            // t is the position of p's foot along ab, clamped to [0, 1] so the result stays on the
            // segment: p=(15,3), a=(0,0), b=(10,0) gives t=1.5, clamped to 1, so the result is
            // (10,0).
            t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            return new PointF(a.X + t * dx, a.Y + t * dy);
        }
        public static float DistSeg(PointF p, PointF a, PointF b)
        {
            float t; PointF q = Project(p, a, b, out t);
            return Dist(p, q);
        }
        public static RectangleF Bounds(IEnumerable<PointF> pts)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            bool any = false;
            foreach (PointF p in pts)
            {
                any = true;
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            // With no points the min/max values would stay inverted, so Empty is returned instead.
            if (!any) return RectangleF.Empty;
            return RectangleF.FromLTRB(minX, minY, maxX, maxY);
        }
        public static RectangleF Norm(PointF a, PointF b)
        {
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                       Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
        /// <summary>
        /// With Y pointing down, a positive angle turns clockwise on the page: p=(1,0) around (0,0)
        /// by 90° gives roughly (0,1).
        /// </summary>
        public static PointF Rot(PointF p, PointF c, float deg)
        {
            double r = deg * Math.PI / 180.0;
            float cs = (float)Math.Cos(r), sn = (float)Math.Sin(r);
            float dx = p.X - c.X, dy = p.Y - c.Y;
            return new PointF(c.X + dx * cs - dy * sn, c.Y + dx * sn + dy * cs);
        }
        /// <summary>
        /// Returns degrees in the range -180..180 from Atan2, in the same orientation as Rot.
        /// </summary>
        public static float Angle(PointF a, PointF b) { return (float)(Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI); }

        /// <summary>Площадь полигона (мм²) по шнурковой формуле.</summary>
        public static float Area(IList<PointF> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                // The modulo wraps the last vertex back to the first to close the polygon, and Abs
                // removes any dependence on winding. Lists with fewer than three points give 0.
                PointF a = p[i], b = p[(i + 1) % p.Count];
                s += (double)a.X * b.Y - (double)b.X * a.Y;
            }
            return (float)Math.Abs(s / 2);
        }
        public static float Length(IList<PointF> p)
        {
            float s = 0;
            // Open polyline: there is no closing segment, and fewer than two points give 0.
            for (int i = 1; i < p.Count; i++) s += Dist(p[i - 1], p[i]);
            return s;
        }

        public static float DistRect(PointF p, RectangleF r, bool filled)
        {
            // A point inside a filled rectangle is at distance 0. For an outline, inner points
            // measure to the nearest edge.
            if (filled && r.Contains(p)) return 0;
            PointF[] c = Corners(r);
            float d = float.MaxValue;
            for (int i = 0; i < 4; i++) d = Math.Min(d, DistSeg(p, c[i], c[(i + 1) % 4]));
            return d;
        }
        public static PointF[] Corners(RectangleF r)
        {
            return new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
                           new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
        }
        public static PointF Center(RectangleF r) { return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2); }
        public static RectangleF RotBounds(RectangleF r, PointF c, float deg)
        {
            // Whole turns, including negative ones such as -360, skip the corner rotation and
            // return r unchanged.
            if ((deg % 360f) == 0f) return r;
            return Bounds(Corners(r).Select(p => Rot(p, c, deg)));
        }
        public static RectangleF Union(RectangleF a, RectangleF b, ref bool has)
        {
            // The first call ignores a and sets has, so accumulation can start from any
            // placeholder rectangle.
            if (!has) { has = true; return b; }
            return RectangleF.Union(a, b);
        }
        public static PointF Add(PointF a, float dx, float dy) { return new PointF(a.X + dx, a.Y + dy); }

        /// <summary>
        /// Uses the current culture, unlike Inv, so the text follows the user's number format.
        /// </summary>
        public static string F(float v, string fmt) { return v.ToString(fmt, CultureInfo.CurrentCulture); }
    }
}
