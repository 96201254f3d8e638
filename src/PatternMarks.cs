/*
 * Checks notch and piece-tag marks against the source mesh, then places notches on a flattened
 * pattern. Boundaries maps a source edge, through the sources array, to the boundary edges of the
 * flattened triangles. Notch casts a ray outward from a point on such an edge to the nearest Cut
 * contour in the loop list. CutVNotches splices V shapes into those contours in place and rechecks
 * them with PatternOutline.ValidateNotchedCuts, so the loops must already have Cut contours.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVel
{
    public static class PatternMarks
    {
        public static void Validate(PatternMark[] marks, int[][] sourceFaces, int vertexCount)
        {
            if (marks == null) return;
            var ids = new HashSet<string>();
            var edges = new HashSet<long>();
            // Undirected keys of every source triangle edge, so a notch can only sit on an edge
            // that some triangle has.
            foreach (var face in sourceFaces) for (int i = 0; i < 3; i++) edges.Add(Key(face[i], face[(i + 1) % 3]));
            foreach (var m in marks)
            {
                // Ids must parse as a GUID and be unique; a repeat makes HashSet.Add return false.
                if (m == null || !Guid.TryParse(m.Id, out _) || !ids.Add(m.Id)) throw new ArgumentException("Invalid or duplicate annotation definition");
                if (string.IsNullOrWhiteSpace(m.Text) || m.Text.Length > 200 || m.Text.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new ArgumentException("Invalid or duplicate annotation definition");
                // LengthMm may be zero, which Notch reads as reaching all the way to the cutting
                // contour.
                if (!Finite(m.HeightMm) || m.HeightMm <= 0 || !Finite(m.LengthMm) || m.LengthMm < 0) throw new ArgumentException("Invalid or duplicate annotation definition");
                if (m.Kind == "Piece")
                {
                    // U and V weight face vertices 1 and 2; all three weights strictly positive
                    // keeps the tag off the triangle's edges.
                    if (m.Face < 0 || m.Face >= sourceFaces.Length || !Finite(m.U) || !Finite(m.V) || m.U <= 0 || m.V <= 0 || m.U + m.V >= 1) throw new ArgumentException("Piece tags must be strictly inside a source triangle");
                }
                else if (m.Kind == "Notch")
                {
                    // A must be the smaller index, so each source edge has one spelling; T is the
                    // fraction along the edge from A to B.
                    if (m.A < 0 || m.B >= vertexCount || m.A >= m.B || !edges.Contains(Key(m.A, m.B)) || !Finite(m.T) || m.T <= 0 || m.T >= 1) throw new ArgumentException("Notch needs a source edge and Position strictly between 0 and 1");
                }
                else throw new ArgumentException("Unsupported annotation kind");
            }
        }
        /// <summary>
        /// Order-independent key with the smaller index in the high 32 bits: Key(5, 2) and Key(2,
        /// 5) both give (2 &lt;&lt; 32) | 5.
        /// </summary>
        public static long Key(int a, int b) { return ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b); }
        static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        /// <summary>
        /// Weight 1 - u - v goes on face[0], u on face[1] and v on face[2]; u = v = 1/3 gives the
        /// centroid.
        /// </summary>
        public static OutlinePoint Interior(double[,] xy, int[] face, double u, double v) { return new OutlinePoint((1 - u - v) * xy[face[0], 0] + u * xy[face[1], 0] + v * xy[face[2], 0], (1 - u - v) * xy[face[0], 1] + u * xy[face[1], 1] + v * xy[face[2], 1]); }
        public static bool Barycentric(double[,] xy, int[] f, OutlinePoint p, out double u, out double v)
        {
            double ax = xy[f[1], 0] - xy[f[0], 0], ay = xy[f[1], 1] - xy[f[0], 1], bx = xy[f[2], 0] - xy[f[0], 0], by = xy[f[2], 1] - xy[f[0], 1], px = p.X - xy[f[0], 0], py = p.Y - xy[f[0], 1];
            // Cramer's rule for p - f0 = u(f1 - f0) + v(f2 - f0); a degenerate triangle makes d
            // zero, so u and v are infinite or NaN and the result is false.
            double d = ax * by - ay * bx; u = (px * by - py * bx) / d; v = (ax * py - ay * px) / d;
            return Finite(u) && Finite(v) && u > 1e-8 && v > 1e-8 && u + v < 1 - 1e-8;
        }
        public static bool Boundary(int[][] faces, int[] sources, int a, int b, out int first, out int last, out int inner)
        {
            first = last = inner = -1;
            var sides = Boundaries(faces, sources, a, b);
            if (sides.Count != 1) return false;
            first = sides[0][0]; last = sides[0][1]; inner = sides[0][2]; return true;
        }

        /// <summary>
        /// Each result is {vertex mapping to a, vertex mapping to b, opposite vertex}. An edge met
        /// by two triangles is interior and dropped, so a source edge split by a seam yields one
        /// entry per side, in ascending key order.
        /// </summary>
        public static List<int[]> Boundaries(int[][] faces, int[] sources, int a, int b)
        {
            var pairs = new SortedDictionary<long, List<int[]>>(); for (int t = 0; t < faces.Length; t++) for (int e = 0; e < 3; e++)
            {
                int p = faces[t][e], q = faces[t][(e + 1) % 3]; if (Key(sources[p], sources[q]) != Key(a, b)) continue; long k = Key(p, q); if (!pairs.ContainsKey(k)) pairs[k] = new List<int[]>(); pairs[k].Add(new[] { sources[p] == a ? p : q, sources[p] == a ? q : p, faces[t][(e + 2) % 3] });
            }
            var result = new List<int[]>(); foreach (var seen in pairs.Values) if (seen.Count == 1) result.Add(seen[0]); return result;
        }
        public static OutlinePoint[] Notch(double[,] xy, int first, int last, int inner, double t, List<OutlineLoop> loops, double length, double tolerance, bool fromCutEdge = false)
        { return Notch(xy, first, last, inner, t, loops, length, tolerance, fromCutEdge, out _, out _, out _); }
        static OutlinePoint[] Notch(double[,] xy, int first, int last, int inner, double t, List<OutlineLoop> loops, double length, double tolerance, bool fromCutEdge, out int loopIndex, out int segmentIndex, out double position)
        {
            double dx = xy[last, 0] - xy[first, 0], dy = xy[last, 1] - xy[first, 1], len = Math.Sqrt(dx * dx + dy * dy); if (!(len > tolerance)) throw new ArgumentException("Notch edge is too short");
            // The unit normal is flipped so it points away from the inner vertex, out of the
            // triangle.
            var p0 = new OutlinePoint(xy[first, 0] + t * dx, xy[first, 1] + t * dy); double ux = dy / len, uy = -dx / len; if (ux * (xy[inner, 0] - p0.X) + uy * (xy[inner, 1] - p0.Y) > 0) { ux = -ux; uy = -uy; }
            double best = double.PositiveInfinity; loopIndex = segmentIndex = -1; position = 0;
            for (int loopIndex0 = 0; loopIndex0 < loops.Count; loopIndex0++)
            {
                var loop = loops[loopIndex0].Cut; for (int i = 0; i < loop.Length; i++)
                {
                    // Solves p0 + l·n = a + s·(b - a) with cross products; den is zero for a
                    // segment parallel to the ray, which is skipped.
                    var a = loop[i]; var b = loop[(i + 1) % loop.Length]; double sx = b.X - a.X, sy = b.Y - a.Y, den = ux * sy - uy * sx; if (Math.Abs(den) < 1e-14) continue;
                    double l = ((a.X - p0.X) * sy - (a.Y - p0.Y) * sx) / den, s = ((a.X - p0.X) * uy - (a.Y - p0.Y) * ux) / den;
                    // n is a unit vector, so l is a distance. The nearest hit beyond tolerance
                    // wins, and s gets slack so a hit at a contour vertex is not lost.
                    if (l > tolerance && l < best && s >= -1e-10 && s <= 1 + 1e-10) { best = l; loopIndex = loopIndex0; segmentIndex = i; position = Math.Clamp(s, 0d, 1d); }
                }
            }
            if (double.IsInfinity(best)) throw new ArgumentException("Notch does not reach a cutting contour"); if (length > best + tolerance) throw new ArgumentException("Notch LengthMm exceeds the allowance; shorten it or increase WidthMm");
            double notch = length == 0 ? best : Math.Min(length, best); if (!(notch > tolerance)) throw new ArgumentException("Notch is shorter than document tolerance");
            // With best 10 and LengthMm giving 4, the notch spans 0 to 4 along the normal, or 6 to
            // 10 when fromCutEdge; length 0 spans 0 to 10.
            double start = fromCutEdge ? best - notch : 0;
            return new[] { new OutlinePoint(p0.X + ux * start, p0.Y + uy * start), new OutlinePoint(p0.X + ux * (start + notch), p0.Y + uy * (start + notch)) };
        }
        internal static void CutVNotches(double[,] xy, int[][] triangles, int[] sources, PatternMark[] marks, List<OutlineLoop> loops, double mm, double tolerance)
        {
            if (marks == null || !marks.Any(m => m.Kind == "Notch" && m.VNotch)) return;
            var pending = loops.Select(_ => new List<(int Span, double T, OutlinePoint Point, double R)>()).ToArray();
            foreach (var m in marks.Where(m => m.Kind == "Notch" && m.VNotch)) foreach (var h in Boundaries(triangles, sources, m.A, m.B))
            {
                // Each boundary side of the edge gets its own notch ending on the contour: ends[0]
                // is the tip, and ends[1] is the hit.
                var ends = Notch(xy, h[0], h[1], h[2], m.T, loops, m.LengthMm * mm, tolerance, true, out int spanLoop, out int span, out double at);
                // Depth / √3 is the half-width of an equilateral V: depth 3 gives a half-width of
                // about 1.73.
                double dx = ends[1].X - ends[0].X, dy = ends[1].Y - ends[0].Y, radius = Math.Sqrt((dx * dx + dy * dy) / 3);
                pending[spanLoop].Add((span, at, ends[0], radius));
            }
            double outlineTolerance = Math.Min(tolerance, 1e-4 * mm);
            for (int o = 0; o < loops.Count; o++)
            {
                if (pending[o].Count == 0) continue;
                var cut = loops[o].Cut;
                // arclengths[i] is the contour distance to vertex i; the last entry is the whole
                // perimeter, closing segment included.
                double[] arclengths = new double[cut.Length + 1]; for (int i = 0; i < cut.Length; i++) { double dx = cut[(i + 1) % cut.Length].X - cut[i].X, dy = cut[(i + 1) % cut.Length].Y - cut[i].Y; arclengths[i + 1] = arclengths[i] + Math.Sqrt(dx * dx + dy * dy); }
                double length = arclengths[arclengths.Length - 1]; double Wrap(double x) => ((x % length) + length) % length;
                // An exact vertex distance returns that vertex, and the perimeter maps to vertex
                // 0. Otherwise ~exact - 1 is the segment holding x, and the point is interpolated.
                OutlinePoint At(double x) { int exact = Array.BinarySearch(arclengths, x); if (exact >= 0) return cut[exact % cut.Length]; int i = ~exact - 1; double u = (x - arclengths[i]) / (arclengths[i + 1] - arclengths[i]); OutlinePoint q = cut[i]; OutlinePoint r = cut[(i + 1) % cut.Length]; return new OutlinePoint(q.X + u * (r.X - q.X), q.Y + u * (r.Y - q.Y)); }
                var hits = pending[o].Select(s => { double x = Wrap(arclengths[s.Span] + s.T * (arclengths[s.Span + 1] - arclengths[s.Span])); return (x, s.R, s.Point); }).OrderBy(s => s.x).ToArray();
                // Neighbours, including the last and first across the wrap, must be further apart
                // than their summed radii: hits at 10 and 14 with radius 1.5 pass because 4 > 3
                // plus tolerance. A lone notch is checked against the full perimeter.
                for (int i = 0; i < hits.Length; i++) { var a = hits[i]; var b = hits[(i + 1) % hits.Length]; if (b.x - a.x + (i + 1 == hits.Length ? length : 0) <= a.R + b.R + outlineTolerance) throw new ArgumentException("V-notches overlap along the cutting contour"); }
                var replacement = new List<(double At, OutlinePoint Point)>();
                for (int i = 0; i < cut.Length; i++)
                {
                    double at = arclengths[i];
                    // Drops original vertices that fall within a notch's radius, measured as
                    // cyclic contour distance.
                    if (!hits.Any(s => Math.Min(Math.Abs(at - s.x), length - Math.Abs(at - s.x)) <= s.R + outlineTolerance)) replacement.Add((at, cut[i]));
                }
                // Each V adds the contour points one radius either side and the tip between them;
                // sorting by contour distance rebuilds the loop.
                foreach (var hit in hits) { double before = Wrap(hit.x - hit.R), after = Wrap(hit.x + hit.R); replacement.Add((before, At(before))); replacement.Add((hit.x, hit.Point)); replacement.Add((after, At(after))); }
                loops[o].Cut = replacement.OrderBy(v => v.At).Select(v => v.Point).ToArray();
            }
            PatternOutline.ValidateNotchedCuts(loops, outlineTolerance);
        }
    }
}
