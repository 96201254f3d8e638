/*
 * Turns a flattened triangle mesh into closed sewing boundaries and offsets each outward by a seam
 * allowance to get its cutting contour. Build orients every triangle counterclockwise, keeps the
 * edges used by one triangle, chains them into loops, simplifies them and marks clockwise loops as
 * holes. Offset then derives each Cut from its Sew. Shared helpers for touching segments, even-odd
 * containment and signed area check each stage, and any failure throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVel
{
    public struct OutlinePoint
    {
        public double X, Y;
        public OutlinePoint(double x, double y) { X = x; Y = y; }
    }
    /// <summary>
    /// Sew is the sewing boundary, Cut its allowance contour, and Hole marks a clockwise loop.
    /// </summary>
    public sealed class OutlineLoop { public OutlinePoint[] Sew; public OutlinePoint[] Cut; public bool Hole; }

    public static class PatternOutline
    {
        public static List<OutlineLoop> Build(double[,] xy, int[][] faces, double width, double tolerance)
        {
            return Build(xy, faces, width, tolerance, null);
        }
        /// <summary>
        /// roundOffset replaces the mitred offset only when width is positive and that offset
        /// fails; the public overload passes null.
        /// </summary>
        internal static List<OutlineLoop> Build(double[,] xy, int[][] faces, double width, double tolerance, Func<OutlinePoint[], double, OutlinePoint[]> roundOffset, double roundTolerance = 0, double widthTolerance = 0)
        {
            if (double.IsNaN(width) || double.IsInfinity(width) || width < 0 || !(tolerance > 0) || double.IsInfinity(tolerance)) throw new ArgumentException("Invalid allowance width or tolerance");
            if (xy == null || xy.GetLength(1) != 2 || faces == null || faces.Length == 0) throw new ArgumentException("Empty pattern");
            foreach (var v in xy) if (double.IsNaN(v) || double.IsInfinity(v)) throw new ArgumentException("Nonfinite pattern point");
            var edges = new Dictionary<long, List<int[]>>();
            foreach (var face in faces)
            {
                if (face == null || face.Length != 3) throw new ArgumentException("Triangle faces required");
                foreach (var v in face) if (v < 0 || v >= xy.GetLength(0)) throw new ArgumentException("Invalid face vertex");
                double area = Cross(Point(xy, face[0]), Point(xy, face[1]), Point(xy, face[2]));
                // Cross is twice the signed area, so a face whose doubled area is within tolerance
                // squared is rejected.
                if (Math.Abs(area) <= tolerance * tolerance) throw new ArgumentException("Degenerate pattern triangle");
                for (int e = 0; e < 3; e++)
                {
                    int a = face[e], b = face[(e + 1) % 3];
                    // Reversing clockwise faces makes all faces counterclockwise, so a shared edge
                    // must appear once in each direction.
                    if (area < 0) { int swap = a; a = b; b = swap; }
                    long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                    if (!edges.ContainsKey(key)) edges[key] = new List<int[]>();
                    edges[key].Add(new[] { a, b });
                }
            }
            var next = new SortedDictionary<int, int>(); var used = new HashSet<int>();
            foreach (var edge in edges.Values)
            {
                if (edge.Count > 2 || (edge.Count == 2 && edge[0][0] != edge[1][1])) throw new ArgumentException("Nonmanifold, folded or overlapping pattern faces");
                // Boundary edges form a successor map; two outgoing or two incoming edges at one
                // vertex would branch the walk.
                if (edge.Count == 1) { if (next.ContainsKey(edge[0][0]) || !used.Add(edge[0][1])) throw new ArgumentException("Branching pattern boundary"); next.Add(edge[0][0], edge[0][1]); }
            }
            if (next.Count == 0) throw new ArgumentException("Pattern has no open boundary");
            var visited = new HashSet<int>(); var loops = new List<OutlineLoop>();
            foreach (int start in next.Keys) if (!visited.Contains(start))
            {
                var raw = new List<OutlinePoint>(); int v = start;
                do
                {
                    // Reaching a visited vertex other than start, or one with no successor, means
                    // the chain does not close.
                    if (!visited.Add(v) || !next.ContainsKey(v)) throw new ArgumentException("Unclosed pattern boundary"); raw.Add(Point(xy, v)); v = next[v];
                } while (v != start);
                var loop = Simplify(raw, tolerance); ValidateSimple(loop, tolerance);
                // Counterclockwise faces make an outer boundary counterclockwise (positive Area)
                // and an opening clockwise.
                loops.Add(new OutlineLoop { Sew = loop, Hole = Area(loop) < 0 });
            }
            ValidateLoops(loops, false, tolerance);
            foreach (var loop in loops)
            {
                // With roundOffset, any ArgumentException from the mitred offset or its checks
                // sends the loop to the fallback, whose own failure propagates.
                try { loop.Cut = Offset(loop.Sew, width, tolerance); ValidateOffset(loop, width, tolerance, roundOffset == null ? tolerance : widthTolerance); if (width > 0 && roundOffset != null) ValidateClearance(loop.Sew, loop.Cut, width, widthTolerance); }
                catch (ArgumentException) when (width > 0 && roundOffset != null)
                {
                loop.Cut = roundOffset(loop.Sew, width); ValidateOffset(loop, width, roundTolerance, widthTolerance); ValidateClearance(loop.Sew, loop.Cut, width, widthTolerance);
                }
            }
            ValidateLoops(loops, true, tolerance);
            return loops;
        }
        /// <summary>
        /// Positive width must raise the signed area, which means a larger outline or a smaller
        /// hole.
        /// </summary>
        static void ValidateOffset(OutlineLoop loop, double width, double tolerance, double widthTolerance)
        {
            ValidateSimple(loop.Cut, tolerance);
            double sewArea = Area(loop.Sew);
            double cutArea = Area(loop.Cut);
            if ((cutArea < 0) != loop.Hole || (width > 0 && cutArea <= sewArea)) throw new ArgumentException("Allowance collapses or reverses a boundary; reduce WidthMm");
            if (width == 0) return;
            // outer holds the loop expected inside the other: Sew for an outline, Cut for a hole.
            // It must not touch inner, and every vertex must lie inside it.
            var outer = loop.Hole ? loop.Cut : loop.Sew; var inner = loop.Hole ? loop.Sew : loop.Cut;
            if (Intersect(outer, inner, tolerance)) throw new ArgumentException("Allowance crosses the sewing boundary");
            foreach (var p in outer) if (!Inside(p, inner)) throw new ArgumentException("Allowance does not cover the pattern material");
            ValidateClearance(loop.Cut, loop.Sew, width, widthTolerance);
        }
        static void ValidateClearance(OutlinePoint[] points, OutlinePoint[] other, double width, double tolerance)
        {
            foreach (var p in points) if (DistanceToLoop(p, other) + tolerance < width) throw new ArgumentException("Allowance width exceeds local boundary clearance");
        }
        internal static void ValidateNotchedCuts(List<OutlineLoop> loops, double tolerance)
        {
            foreach (var loop in loops)
            {
                ValidateSimple(loop.Cut, tolerance);
                var outer = loop.Hole ? loop.Cut : loop.Sew; var inner = loop.Hole ? loop.Sew : loop.Cut;
                // After the touch test rules out crossings, one vertex suffices for containment.
                if (Area(loop.Cut) < 0 != loop.Hole || Intersect(outer, inner, tolerance) || !Inside(outer[0], inner)) throw new ArgumentException("A V-notch crosses the sewing boundary");
            }
            ValidateLoops(loops, true, tolerance);
        }

        static OutlinePoint Point(double[,] xy, int i) { return new OutlinePoint(xy[i, 0], xy[i, 1]); }
        static double Cross(OutlinePoint a, OutlinePoint b, OutlinePoint c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }
        static double Distance(OutlinePoint a, OutlinePoint b) { double x = a.X - b.X, y = a.Y - b.Y; return Math.Sqrt(x * x + y * y); }
        /// <summary>
        /// Shoelace fan from points[0]; a unit square listed counterclockwise gives 1.
        /// </summary>
        public static double Area(OutlinePoint[] points) { double total = 0; for (int i = 1; i + 1 < points.Length; i++) total += Cross(points[0], points[i], points[i + 1]); return total / 2; }
        static OutlinePoint[] Simplify(List<OutlinePoint> points, double tolerance)
        {
            bool changed = true;
            while (changed && points.Count > 3)
            {
                changed = false;
                // Backward order keeps unvisited indices valid after RemoveAt; passes repeat until
                // nothing changes or three points remain.
                for (int i = points.Count - 1; i >= 0; i--)
                {
                    var previous = points[(i + points.Count - 1) % points.Count]; var current = points[i]; var next = points[(i + 1) % points.Count];
                    // Removes a vertex near its predecessor, or one near the chord from previous
                    // to next when the path does not turn back. A spike with a negative dot
                    // product is kept for later checks to reject. Modifies the list passed in.
                    if (Distance(previous, current) <= tolerance || (SegmentDistance(current, previous, next) <= tolerance && (current.X - previous.X) * (next.X - current.X) + (current.Y - previous.Y) * (next.Y - current.Y) >= 0)) { points.RemoveAt(i); changed = true; }
                }
            }
            return points.ToArray();
        }
        static OutlinePoint[] Offset(OutlinePoint[] p, double width, double tolerance)
        {
            if (width == 0) return (OutlinePoint[])p.Clone();
            var result = new List<OutlinePoint>();
            for (int i = 0; i < p.Length; i++)
            {
                var a = p[(i + p.Length - 1) % p.Length]; var b = p[i]; var c = p[(i + 1) % p.Length];
                double lab = Distance(a, b), lbc = Distance(b, c);
                double u1x = (b.X - a.X) / lab, u1y = (b.Y - a.Y) / lab, u2x = (c.X - b.X) / lbc, u2y = (c.Y - b.Y) / lbc;
                // Offsets right of travel, which is outward for a counterclockwise outline and
                // into the opening for a clockwise hole.
                var p1 = new OutlinePoint(b.X + width * u1y, b.Y - width * u1x);
                var p2 = new OutlinePoint(b.X + width * u2y, b.Y - width * u2x);
                double denom = u1x * u2y - u1y * u2x;
                if (Math.Abs(denom) < 1e-12) throw new ArgumentException("Unstable boundary corner");
                // scale solves (p2 - p1) × u2 = scale · (u1 × u2), the meeting point of both
                // offset lines.
                double scale = ((p2.X - p1.X) * u2y - (p2.Y - p1.Y) * u2x) / denom;
                var miter = new OutlinePoint(p1.X + scale * u1x, p1.Y + scale * u1y);
                // Corners turning toward the offset side (denom < 0) and miters within 2·width
                // keep the miter. Sharper corners are bevelled. The miter lies width / cos(θ/2)
                // from b for turn θ: about 1.41·width at a right angle. The bevel starts past a
                // 120° turn.
                if (Distance(miter, b) <= 2 * width + tolerance || denom < 0) result.Add(miter); else { result.Add(p1); result.Add(p2); }
            }
            return Simplify(result, tolerance);
        }
        static double SegmentDistance(OutlinePoint p, OutlinePoint a, OutlinePoint b)
        {
            // A zero-length segment measures to a.
            double vx = b.X - a.X, vy = b.Y - a.Y, lengthSquared = vx * vx + vy * vy; double u = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lengthSquared)); return Distance(p, new OutlinePoint(a.X + u * vx, a.Y + u * vy));
        }
        static double DistanceToLoop(OutlinePoint p, OutlinePoint[] loop)
        {
            double best = double.PositiveInfinity;
            for (int i = 0; i < loop.Length; i++) best = Math.Min(best, SegmentDistance(p, loop[i], loop[(i + 1) % loop.Length]));
            return best;
        }
        static bool SegmentsTouch(OutlinePoint a, OutlinePoint b, OutlinePoint c, OutlinePoint d, double tolerance)
        {
            if (Math.Max(a.X, b.X) + tolerance < Math.Min(c.X, d.X) || Math.Max(c.X, d.X) + tolerance < Math.Min(a.X, b.X) || Math.Max(a.Y, b.Y) + tolerance < Math.Min(c.Y, d.Y) || Math.Max(c.Y, d.Y) + tolerance < Math.Min(a.Y, b.Y)) return false;
            double o1 = Cross(a, b, c), o2 = Cross(a, b, d), o3 = Cross(c, d, a), o4 = Cross(c, d, b);
            // Strictly opposite orientations mean a proper crossing; shared endpoints, near misses
            // and collinear overlaps fall to the endpoint distances.
            if (((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) && ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0))) return true;
            return Math.Min(Math.Min(SegmentDistance(a, c, d), SegmentDistance(b, c, d)), Math.Min(SegmentDistance(c, a, b), SegmentDistance(d, a, b))) <= tolerance;
        }
        static void ValidateSimple(OutlinePoint[] p, double tolerance)
        {
            if (p.Length < 3 || Math.Abs(Area(p)) <= tolerance * tolerance) throw new ArgumentException("Collapsed boundary");
            for (int i = 0; i < p.Length; i++)
            {
                if (Distance(p[i], p[(i + 1) % p.Length]) <= tolerance) throw new ArgumentException("Short boundary segment");
                // Adjacent pairs, including last with first, share a vertex and are skipped.
                for (int j = i + 1; j < p.Length; j++) if (j != i + 1 && !(i == 0 && j == p.Length - 1) && SegmentsTouch(p[i], p[(i + 1) % p.Length], p[j], p[(j + 1) % p.Length], tolerance)) throw new ArgumentException("Self-intersecting or touching boundary; reduce WidthMm or repair pattern");
            }
        }
        static bool Intersect(OutlinePoint[] first, OutlinePoint[] last, double tolerance)
        {
            for (int a = 0; a < first.Length; a++) for (int b = 0; b < last.Length; b++) if (SegmentsTouch(first[a], first[(a + 1) % first.Length], last[b], last[(b + 1) % last.Length], tolerance)) return true;
            return false;
        }
        static bool Inside(OutlinePoint p, OutlinePoint[] loop)
        {
            bool inside = false;
            for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
                if ((loop[i].Y > p.Y) != (loop[j].Y > p.Y) && p.X < (loop[j].X - loop[i].X) * (p.Y - loop[i].Y) / (loop[j].Y - loop[i].Y) + loop[i].X) inside = !inside;
            return inside;
        }
        static void ValidateLoops(List<OutlineLoop> loops, bool cut, double tolerance)
        {
            for (int i = 0; i < loops.Count; i++)
            {
                var a = cut ? loops[i].Cut : loops[i].Sew; int parent = 0;
                for (int j = 0; j < loops.Count; j++) if (i != j)
                    {
                        var b = cut ? loops[j].Cut : loops[j].Sew;
                        if (Intersect(a, b, tolerance)) throw new ArgumentException("Boundaries touch or overlap; reduce WidthMm or separate pieces");
                        // parent counts the loops containing this loop's first vertex; odd must
                        // mean Hole, so a hole inside one outline has parent 1.
                        if (Inside(a[0], b)) parent++;
                        // Each Cut must sit on the same side of every other Sew as its own Sew, so
                        // an allowance cannot swallow or leave another boundary.
                        if (cut && Inside(a[0], loops[j].Sew) != Inside(loops[i].Sew[0], loops[j].Sew)) throw new ArgumentException("Allowance changes boundary nesting");
                    }
                if ((parent % 2 == 1) != loops[i].Hole) throw new ArgumentException("Invalid or changed boundary nesting");
            }
        }
    }
}
