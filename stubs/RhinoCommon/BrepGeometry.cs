// Stand-in for Rhino (the host program, a CAD system, not rebuilt): the Brep members RhinoCommon has
// and Rhino3dm lacks, for the automatic-seam planners. Rhino3dm has no modelling kernel, so these work
// on simple shells only: faces are handled in their own (u, v) domain, where the trim loops are
// sampled polygons. Area properties integrate over each face by Green's theorem along its trims; plane
// sections march a grid over each face; Split cuts each face's trim region along the section or the
// pulled-back cutter curves and rebuilds the pieces; JoinBreps rebuilds faces and merges naked edges
// that coincide within the tolerance (no edge is split to match another). Not handled: a plane through a
// pole of a face, and holes in CreatePlanarBreps; a split piece that wraps a closed face's seam becomes
// two faces joined along the seam.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    /// <summary>Area, centroid and second moments of a closed planar curve's region or of a Brep's faces.</summary>
    public class AreaMassProperties : IDisposable
    {
        // Integrals of 1, x, y, z, xx, yy, zz, xy, yz, zx over the area.
        readonly double[] s;
        AreaMassProperties(double[] sums) { s = sums; }

        public double Area => s[0];
        public Point3d Centroid => new(s[1] / s[0], s[2] / s[0], s[3] / s[0]);

        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out var plane, planarTolerance)) return null;
            var sums = new double[10];
            foreach (var (uv, dv) in BrepGeometry.Boundary(closedPlanarCurve, plane))
                BrepGeometry.AddGreen(sums, (x, y) => (plane.PointAt(x, y), 1), 0, [], uv, dv);
            return Result(sums);
        }

        public static AreaMassProperties Compute(Brep brep) => Compute(brep, true, true, true, true);

        public static AreaMassProperties Compute(Brep brep, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        {
            if (brep == null || brep.Faces.Count == 0) return null;
            var total = new double[10];
            foreach (var face in brep.Faces)
            {
                var sums = new double[10];
                var knots = face.GetSpanVector(0);
                foreach (var (uv, dv) in face.Loops.SelectMany(l => l.Trims).SelectMany(t => BrepGeometry.Boundary(t, Plane.WorldXY)))
                    BrepGeometry.AddGreen(sums, (u, v) =>
                    {
                        face.Evaluate(u, v, 1, out var p, out var d);
                        return (p, Vector3d.CrossProduct(d[0], d[1]).Length);
                    }, face.Domain(0).Min, knots, uv, dv);
                // Outer loops run counterclockwise in (u, v), so each face adds a positive area.
                for (int i = 0; i < 10; i++) total[i] += sums[0] < 0 ? -sums[i] : sums[i];
            }
            return Result(total);
        }

        static AreaMassProperties Result(double[] sums)
        {
            if (sums[0] < 0) for (int i = 0; i < 10; i++) sums[i] = -sums[i];
            return sums[0] > 0 && double.IsFinite(sums[0]) ? new AreaMassProperties(sums) : null;
        }

        /// <summary>Principal second moments about the centroid, ascending, with their unit axes.</summary>
        public bool CentroidCoordinatesPrincipalMomentsOfInertia(out double x, out Vector3d xaxis, out double y, out Vector3d yaxis, out double z, out Vector3d zaxis)
        {
            var c = Centroid; double a = s[0];
            double xx = s[4] - a * c.X * c.X, yy = s[5] - a * c.Y * c.Y, zz = s[6] - a * c.Z * c.Z;
            double xy = s[7] - a * c.X * c.Y, yz = s[8] - a * c.Y * c.Z, zx = s[9] - a * c.Z * c.X;
            var m = new[,] { { yy + zz, -xy, -zx }, { -xy, xx + zz, -yz }, { -zx, -yz, xx + yy } };
            var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            // Jacobi rotations diagonalise the symmetric inertia tensor.
            for (int sweep = 0; sweep < 50; sweep++)
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(m[p, q]) < 1e-15 * (Math.Abs(m[p, p]) + Math.Abs(m[q, q]))) continue;
                        double theta = 0.5 * Math.Atan2(2 * m[p, q], m[q, q] - m[p, p]), cs = Math.Cos(theta), sn = Math.Sin(theta);
                        for (int k = 0; k < 3; k++)
                        {
                            double mkp = m[k, p], mkq = m[k, q];
                            m[k, p] = cs * mkp - sn * mkq; m[k, q] = sn * mkp + cs * mkq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double mpk = m[p, k], mqk = m[q, k];
                            m[p, k] = cs * mpk - sn * mqk; m[q, k] = sn * mpk + cs * mqk;
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            var order = new[] { 0, 1, 2 }.OrderBy(i => m[i, i]).ToArray();
            Vector3d Axis(int i) => new(v[0, i], v[1, i], v[2, i]);
            x = m[order[0], order[0]]; xaxis = Axis(order[0]);
            y = m[order[1], order[1]]; yaxis = Axis(order[1]);
            z = m[order[2], order[2]]; zaxis = Axis(order[2]);
            return double.IsFinite(x + y + z);
        }

        public void Dispose() { }
    }
}

public static class BrepGeometry
{
    const int Grid = 96;
    static readonly double[] GaussX = [0, -0.5384693101056831, 0.5384693101056831, -0.9061798459386640, 0.9061798459386640];
    static readonly double[] GaussW = [0.5688888888888889, 0.4786286704993665, 0.4786286704993665, 0.2369268850561891, 0.2369268850561891];

    /// <summary>Quadrature points along a closed boundary in plane coordinates: the point and its weight times dv/dt.</summary>
    internal static IEnumerable<(Point2d Uv, double Dv)> Boundary(Curve curve, Plane plane)
    {
        for (int span = 0; span < Math.Max(1, curve.SpanCount); span++)
        {
            var domain = curve.SpanCount < 1 ? curve.Domain : curve.SpanDomain(span);
            for (int piece = 0; piece < 4; piece++)
            {
                double a = domain.ParameterAt(piece / 4.0), b = domain.ParameterAt((piece + 1) / 4.0);
                for (int g = 0; g < 5; g++)
                {
                    var d = curve.DerivativeAt(0.5 * (a + b) + 0.5 * (b - a) * GaussX[g], 1);
                    plane.ClosestParameter(new Point3d(d[0]), out double u, out double v);
                    double dv = d[1] * plane.YAxis;
                    if (dv != 0) yield return (new Point2d(u, v), GaussW[g] * 0.5 * (b - a) * dv);
                }
            }
        }
    }

    /// <summary>
    /// Adds weight * F(u, v) to the sums, F being the integral of w * (1, x, y, z, xx, yy, zz, xy, yz, zx)
    /// from u0 to u; summed around the closed boundary this is the area integral (Green's theorem).
    /// </summary>
    internal static void AddGreen(double[] sums, Func<double, double, (Point3d P, double W)> at, double u0, double[] knots, Point2d uv, double weight)
    {
        var breaks = new List<double> { u0 };
        breaks.AddRange(knots.Where(k => k > Math.Min(u0, uv.X) && k < Math.Max(u0, uv.X)));
        breaks.Add(uv.X);
        if (uv.X < u0) breaks.Sort((a, b) => b.CompareTo(a)); else breaks.Sort();
        for (int i = 0; i + 1 < breaks.Count; i++)
            for (int piece = 0; piece < 2; piece++)
            {
                double a = breaks[i] + (breaks[i + 1] - breaks[i]) * piece / 2, b = breaks[i] + (breaks[i + 1] - breaks[i]) * (piece + 1) / 2;
                for (int g = 0; g < 5; g++)
                {
                    var (p, w) = at(0.5 * (a + b) + 0.5 * (b - a) * GaussX[g], uv.Y);
                    w *= GaussW[g] * 0.5 * (b - a) * weight;
                    sums[0] += w; sums[1] += w * p.X; sums[2] += w * p.Y; sums[3] += w * p.Z;
                    sums[4] += w * p.X * p.X; sums[5] += w * p.Y * p.Y; sums[6] += w * p.Z * p.Z;
                    sums[7] += w * p.X * p.Y; sums[8] += w * p.Y * p.Z; sums[9] += w * p.Z * p.X;
                }
            }
    }

    // ---- A face's trim region in (u, v) ----

    /// <summary>A vertex of a sampled trim loop: its (u, v), trim and trim parameter.</summary>
    record struct LoopPoint(Point2d Uv, BrepTrim Trim, double T);

    static List<LoopPoint>[] LoopPolygons(BrepFace face) => face.Loops.Select(loop => loop.Trims.SelectMany(trim =>
    {
        int n = trim.IsLinear(1e-12) ? 1 : Math.Max(16, 8 * trim.SpanCount);
        return Enumerable.Range(0, n).Select(k =>
        {
            double t = trim.Domain.ParameterAt((double)k / n);
            var p = trim.PointAt(t);
            return new LoopPoint(new Point2d(p.X, p.Y), trim, t);
        });
    }).ToList()).ToArray();

    static bool Inside(List<LoopPoint>[] loops, Point2d p)
    {
        bool inside = false;
        foreach (var loop in loops)
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                Point2d a = loop[i].Uv, b = loop[j].Uv;
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
            }
        return inside;
    }

    /// <summary>The trim and trim parameter at a position (vertex index plus fraction) along a loop polygon.</summary>
    static (BrepTrim Trim, double T) TrimAt(List<LoopPoint> loop, double position)
    {
        int k = (int)Math.Floor(position) % loop.Count;
        var a = loop[k]; var b = loop[(k + 1) % loop.Count];
        double end = b.Trim == a.Trim ? b.T : a.Trim.Domain.Max;
        return (a.Trim, a.T + (position - Math.Floor(position)) * (end - a.T));
    }

    static Point2d Uv(BrepTrim trim, double t) { var p = trim.PointAt(t); return new Point2d(p.X, p.Y); }

    /// <summary>A cut through a face region: (u, v) points from one loop position to another, or closed.</summary>
    sealed record Cut(List<Point2d> Uv, int StartLoop, double Start, int EndLoop, double End)
    {
        public bool Closed => StartLoop < 0;
    }

    /// <summary>
    /// Clips a (u, v) polyline to the face's trim region. Pieces that do not run from loop to loop
    /// (or round a closed polyline wholly inside) are dropped. field, if given, refines each end where it
    /// changes sign along the loop.
    /// </summary>
    static List<Cut> Clip(List<LoopPoint>[] loops, List<Point2d> chain, bool closed, Func<Point2d, double> field)
    {
        if (closed && chain[0].DistanceTo(chain[^1]) > 0) chain = [.. chain, chain[0]];
        var hits = new List<(double S, int Loop, double Position)>();
        for (int i = 0; i + 1 < chain.Count; i++)
        {
            Point2d a = chain[i], b = chain[i + 1];
            for (int l = 0; l < loops.Length; l++)
                for (int k = 0; k < loops[l].Count; k++)
                {
                    Point2d c = loops[l][k].Uv, d = loops[l][(k + 1) % loops[l].Count].Uv;
                    double den = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
                    if (den == 0) continue;
                    double s = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / den;
                    double r = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / den;
                    if (s >= 0 && s < 1 && r >= 0 && r < 1) hits.Add((i + s, l, k + r));
                }
        }
        hits.Sort((x, y) => x.S.CompareTo(y.S));
        Point2d At(double s) { int i = Math.Min((int)s, chain.Count - 2); var f = s - i; return new Point2d(chain[i].X + f * (chain[i + 1].X - chain[i].X), chain[i].Y + f * (chain[i + 1].Y - chain[i].Y)); }
        var cuts = new List<Cut>();
        if (hits.Count == 0)
        {
            if (closed && Inside(loops, At(0.5))) cuts.Add(new Cut(chain.Take(chain.Count - 1).ToList(), -1, 0, -1, 0));
            return cuts;
        }
        var ends = hits.Select(h => Refine(loops, h.Loop, h.Position, field)).ToList();
        for (int h = 0; h + 1 < hits.Count; h++)
        {
            if (!Inside(loops, At(0.5 * (hits[h].S + hits[h + 1].S)))) continue;
            var points = new List<Point2d> { Uv(ends[h].Trim, ends[h].T) };
            for (int i = (int)Math.Floor(hits[h].S) + 1; i <= hits[h + 1].S; i++) points.Add(chain[i]);
            points.Add(Uv(ends[h + 1].Trim, ends[h + 1].T));
            cuts.Add(new Cut(points, hits[h].Loop, ends[h].Position, hits[h + 1].Loop, ends[h + 1].Position));
        }
        if (closed && Inside(loops, At(0.5 * (hits[^1].S + hits[0].S + chain.Count - 1) % (chain.Count - 1))))
        {
            var points = new List<Point2d> { Uv(ends[^1].Trim, ends[^1].T) };
            for (int i = (int)Math.Floor(hits[^1].S) + 1; i < chain.Count; i++) points.Add(chain[i]);
            for (int i = 1; i <= hits[0].S; i++) points.Add(chain[i]);
            points.Add(Uv(ends[0].Trim, ends[0].T));
            cuts.Add(new Cut(points, hits[^1].Loop, ends[^1].Position, hits[0].Loop, ends[0].Position));
        }
        return cuts;
    }

    static (double Position, BrepTrim Trim, double T) Refine(List<LoopPoint>[] loops, int loop, double position, Func<Point2d, double> field)
    {
        double lo = Math.Floor(position), hi = lo + 1;
        if (field != null)
        {
            double at(double s) { var (trim, t) = TrimAt(loops[loop], s); return field(Uv(trim, t)); }
            double flo = at(lo);
            if (flo * at(hi - 1e-12) < 0)
                for (int i = 0; i < 50; i++)
                {
                    position = 0.5 * (lo + hi);
                    if ((at(position) < 0) == (flo < 0)) lo = position; else hi = position;
                }
        }
        var (tr, tt) = TrimAt(loops[loop], position);
        return (position, tr, tt);
    }

    /// <summary>Zero contours of field over the face domain by marching squares, as (u, v) polylines.</summary>
    static List<(List<Point2d> Points, bool Closed)> Contours(BrepFace face, Func<Point2d, double> field)
    {
        Interval du = face.Domain(0), dv = face.Domain(1);
        Point2d Node(double i, double j) => new(du.ParameterAt(i / Grid), dv.ParameterAt(j / Grid));
        var f = new double[Grid + 1, Grid + 1];
        for (int i = 0; i <= Grid; i++)
            for (int j = 0; j <= Grid; j++) { var x = field(Node(i, j)); f[i, j] = x == 0 ? 1e-300 : x; }
        var points = new Dictionary<(int, int, int), Point2d>();
        var links = new Dictionary<(int, int, int), List<(int, int, int)>>();
        // Edge (i, j, 0) runs from node (i, j) to (i + 1, j); edge (i, j, 1) to (i, j + 1).
        bool Crossing((int I, int J, int Dir) e)
        {
            double a = f[e.I, e.J], b = e.Dir == 0 ? f[e.I + 1, e.J] : f[e.I, e.J + 1];
            if (a * b > 0) return false;
            if (!points.ContainsKey(e))
            {
                double lo = 0, hi = 1;
                for (int k = 0; k < 40; k++)
                {
                    double mid = 0.5 * (lo + hi);
                    if ((field(Node(e.I + (e.Dir == 0 ? mid : 0), e.J + (e.Dir == 1 ? mid : 0))) < 0) == (a < 0)) lo = mid; else hi = mid;
                }
                double m = 0.5 * (lo + hi);
                points[e] = Node(e.I + (e.Dir == 0 ? m : 0), e.J + (e.Dir == 1 ? m : 0));
            }
            return true;
        }
        void Link((int, int, int) a, (int, int, int) b)
        {
            (links.TryGetValue(a, out var la) ? la : links[a] = []).Add(b);
            (links.TryGetValue(b, out var lb) ? lb : links[b] = []).Add(a);
        }
        for (int i = 0; i < Grid; i++)
            for (int j = 0; j < Grid; j++)
            {
                var sides = new[] { (i, j, 0), (i + 1, j, 1), (i, j + 1, 0), (i, j, 1) };
                var crossed = sides.Where(Crossing).ToArray();
                if (crossed.Length == 2) Link(crossed[0], crossed[1]);
                else if (crossed.Length == 4)
                {
                    // A saddle: the centre's sign says which corners the contour cuts off.
                    double centre = field(Node(i + 0.5, j + 0.5));
                    if ((centre < 0) == (f[i, j] < 0)) { Link(sides[0], sides[1]); Link(sides[2], sides[3]); }
                    else { Link(sides[0], sides[3]); Link(sides[1], sides[2]); }
                }
            }
        var result = new List<(List<Point2d>, bool)>();
        var seen = new HashSet<(int, int, int)>();
        // Border crossings (one link) start the open chains; what remains are closed loops.
        foreach (var start in links.Keys.OrderBy(k => links[k].Count).ToList())
        {
            if (seen.Contains(start)) continue;
            var chain = new List<Point2d>();
            var current = start;
            while (true)
            {
                seen.Add(current);
                chain.Add(points[current]);
                var next = links[current].Where(n => !seen.Contains(n)).ToList();
                if (next.Count == 0) break;
                current = next[0];
            }
            bool closed = links[start].Count == 2 && chain.Count > 2 && links[current].Contains(start);
            if (chain.Count < 2) continue;
            if (!closed) Extend(chain, du, dv);
            result.Add((chain, closed));
        }
        return result;
    }

    /// <summary>Lengthens both ends of an open chain a little so that clipping meets the loop it ends on.</summary>
    static void Extend(List<Point2d> chain, Interval du, Interval dv)
    {
        double step = 1e-7 * (du.Length + dv.Length);
        Point2d Out(Point2d end, Point2d before) { var d = end - before; return d.Length > 0 ? end + d * (step / d.Length) : end; }
        chain.Insert(0, Out(chain[0], chain[1]));
        chain.Add(Out(chain[^1], chain[^2]));
    }

    /// <summary>The face's parameters nearest a point: a coarse grid, then Gauss-Newton steps.</summary>
    static Point2d ClosestUv(BrepFace face, Point3d point, Point2d? seed = null)
    {
        Interval du = face.Domain(0), dv = face.Domain(1);
        Point2d best = seed ?? default;
        if (seed == null)
        {
            double bestDistance = double.MaxValue;
            for (int i = 0; i <= 24; i++)
                for (int j = 0; j <= 24; j++)
                {
                    double u = du.ParameterAt(i / 24.0), v = dv.ParameterAt(j / 24.0), d = face.PointAt(u, v).DistanceToSquared(point);
                    if (d < bestDistance) { bestDistance = d; best = new Point2d(u, v); }
                }
        }
        for (int k = 0; k < 30; k++)
        {
            face.Evaluate(best.X, best.Y, 1, out var p, out var d);
            var r = p - point;
            double a = d[0] * d[0], b = d[0] * d[1], c = d[1] * d[1], gu = r * d[0], gv = r * d[1], det = a * c - b * b;
            if (det <= 1e-300) break;
            var next = new Point2d(Math.Clamp(best.X - (c * gu - b * gv) / det, du.Min, du.Max), Math.Clamp(best.Y - (a * gv - b * gu) / det, dv.Min, dv.Max));
            bool done = next.DistanceTo(best) <= 1e-13 * (du.Length + dv.Length);
            best = next;
            if (done) break;
        }
        return best;
    }

    /// <summary>The (u, v) polylines of a cutter curve where it lies on the face, broken where it wraps a closed direction.</summary>
    static List<(List<Point2d> Points, bool Closed)> Pullback(BrepFace face, Curve curve, double tolerance)
    {
        Interval du = face.Domain(0), dv = face.Domain(1);
        var pieces = new List<List<Point2d>> { new() };
        int n = Math.Max(64, 16 * curve.SpanCount);
        Point2d? previous = null;
        for (int i = 0; i <= n; i++)
        {
            var point = curve.PointAt(curve.Domain.ParameterAt((double)i / n));
            var uv = ClosestUv(face, point, previous);
            if (previous != null && face.PointAt(uv.X, uv.Y).DistanceTo(point) > tolerance) uv = ClosestUv(face, point);
            if (face.PointAt(uv.X, uv.Y).DistanceTo(point) > 10 * tolerance) { pieces.Add([]); previous = null; continue; }
            if (previous is { } last)
            {
                double shiftU = face.IsClosed(0) && Math.Abs(uv.X - last.X) > du.Length / 2 ? Math.Sign(last.X - uv.X) * du.Length : 0;
                double shiftV = face.IsClosed(1) && Math.Abs(uv.Y - last.Y) > dv.Length / 2 ? Math.Sign(last.Y - uv.Y) * dv.Length : 0;
                if (shiftU != 0 || shiftV != 0)
                {
                    pieces[^1].Add(new Point2d(uv.X + shiftU, uv.Y + shiftV));
                    pieces.Add([new Point2d(last.X - shiftU, last.Y - shiftV)]);
                }
            }
            pieces[^1].Add(uv);
            previous = uv;
        }
        // A closed curve broken where it wraps continues from its last piece into its first.
        if (curve.IsClosed && pieces.Count > 1 && pieces[0].Count > 0 && pieces[^1].Count > 0)
        {
            pieces[0].InsertRange(0, pieces[^1].Take(pieces[^1].Count - 1));
            pieces.RemoveAt(pieces.Count - 1);
        }
        pieces.RemoveAll(p => p.Count < 2);
        if (curve.IsClosed && pieces.Count == 1 && pieces[0][0].DistanceTo(pieces[0][^1]) <= 1e-9 * (du.Length + dv.Length))
            return [(pieces[0].Take(pieces[0].Count - 1).ToList(), true)];
        foreach (var piece in pieces) Extend(piece, du, dv);
        return pieces.Select(p => (p, false)).ToList();
    }

    // ---- Rebuilding faces ----

    /// <summary>A trim to build: its 2d curve and its 3d edge curve in the trim's direction (null when singular).</summary>
    sealed record TrimSpec(Curve C2, Curve C3);
    sealed record LoopSpec(BrepLoopType Type, List<TrimSpec> Trims);
    sealed record FaceSpec(Surface Surface, bool Reversed, Guid Id, List<LoopSpec> Loops);

    static FaceSpec Describe(BrepFace face) => new(face.UnderlyingSurface(), face.OrientationIsReversed, face.Id,
        face.Loops.Select(loop => new LoopSpec(loop.LoopType, loop.Trims.Select(trim => new TrimSpec(trim.DuplicateCurve(), EdgeCurve(trim, null))).ToList())).ToList());

    /// <summary>The trim's edge curve (or the part between two trim parameters) running the trim's way.</summary>
    static Curve EdgeCurve(BrepTrim trim, Interval? part)
    {
        if (trim.Edge == null) return null;
        var curve = trim.Edge.DuplicateCurve();
        if (part is { } p)
        {
            var face = trim.Face;
            Point3d At(double t) { var uv = Uv(trim, t); return face.PointAt(uv.X, uv.Y); }
            // s and e run the edge's way; on a closed edge the part may pass its seam.
            Point3d ps = At(trim.IsReversed() ? p.T1 : p.T0), pe = At(trim.IsReversed() ? p.T0 : p.T1);
            curve.ClosestPoint(ps, out double s);
            curve.ClosestPoint(pe, out double e);
            if (curve.IsClosed && e <= s)
            {
                curve.ChangeClosedCurveSeam(s);
                s = curve.Domain.Min;
                curve.ClosestPoint(pe, out e);
                if (e <= s) e = curve.Domain.Max;
            }
            if (e - s <= 1e-12 * curve.Domain.Length) return null;
            curve = curve.Trim(s, e);
        }
        if (trim.IsReversed()) curve.Reverse();
        return curve;
    }

    /// <summary>
    /// Cuts one face along the given (u, v) polylines; returns the face pieces, or null when no cut
    /// crosses the face.
    /// </summary>
    static List<FaceSpec> SplitFace(BrepFace face, List<LoopPoint>[] loops, List<Cut> cuts, double tolerance)
    {
        if (cuts.Count == 0) return null;
        var surface = face.UnderlyingSurface();
        // Repeated points (a chain point on the loop, a pole) are dropped from the polylines.
        static PolylineCurve Polyline(IEnumerable<Point3d> points, double gap) =>
            new(points.Aggregate(new List<Point3d>(), (list, p) => { if (list.Count == 0 || list[^1].DistanceTo(p) > gap) list.Add(p); else list[^1] = p; return list; }));
        double gap = 1e-9 * (face.Domain(0).Length + face.Domain(1).Length);
        var c2 = cuts.Select(c => (Curve)Polyline(c.Uv.Select(p => new Point3d(p.X, p.Y, 0)), gap)).ToList();
        var c3 = cuts.Select(c => (Curve)Polyline(c.Uv.Select(p => face.PointAt(p.X, p.Y)), tolerance * 1e-3)).ToList();
        TrimSpec CutTrim(int k, bool reversed)
        {
            Curve a = c2[k].DuplicateCurve(), b = c3[k].DuplicateCurve();
            if (reversed) { a.Reverse(); b.Reverse(); }
            return new TrimSpec(a, b);
        }
        // Each cut end is an event on its loop; walking a loop piece to the next event and then along
        // that event's cut, keeping the region on the left, traces one new loop.
        var events = loops.Select((_, l) => cuts.SelectMany((c, k) => new[] { (Loop: c.StartLoop, Pos: c.Start, Cut: k, AtStart: true), (Loop: c.EndLoop, Pos: c.End, Cut: k, AtStart: false) })
            .Where(e => e.Loop == l).OrderBy(e => e.Pos).ToList()).ToArray();
        var traced = new List<(List<TrimSpec> Trims, List<Point2d> Polygon)>();
        var used = new HashSet<(int, int)>();
        for (int l = 0; l < loops.Length; l++)
        {
            if (events[l].Count == 0)
            {
                traced.Add((loops[l].Select(p => p.Trim).Distinct().Select(t => new TrimSpec(t.DuplicateCurve(), EdgeCurve(t, null))).ToList(), loops[l].Select(p => p.Uv).ToList()));
                continue;
            }
            for (int q0 = 0; q0 < events[l].Count; q0++)
            {
                var trims = new List<TrimSpec>(); var polygon = new List<Point2d>();
                int cl = l, cq = q0;
                while (used.Add((cl, cq)))
                {
                    var list = events[cl];
                    var a = list[cq]; var b = list[(cq + 1) % list.Count];
                    AddBoundary(loops[cl], a.Pos, b.Pos, list.Count == 1, trims, polygon);
                    trims.Add(CutTrim(b.Cut, !b.AtStart));
                    var points = b.AtStart ? cuts[b.Cut].Uv : Enumerable.Reverse(cuts[b.Cut].Uv);
                    polygon.AddRange(points);
                    cl = b.AtStart ? cuts[b.Cut].EndLoop : cuts[b.Cut].StartLoop;
                    cq = events[cl].FindIndex(e => e.Cut == b.Cut && e.AtStart != b.AtStart);
                }
                if (trims.Count > 0) traced.Add((trims, polygon));
            }
        }
        for (int k = 0; k < cuts.Count; k++)
            if (cuts[k].Closed)
            {
                traced.Add(([CutTrim(k, false)], cuts[k].Uv));
                traced.Add(([CutTrim(k, true)], Enumerable.Reverse(cuts[k].Uv).ToList()));
            }
        // Counterclockwise loops bound new faces; each clockwise loop is a hole of the smallest face around it.
        static double Area(List<Point2d> p) => 0.5 * p.Select((a, i) => a.X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * a.Y).Sum();
        var outers = traced.Where(t => Area(t.Polygon) > 0).OrderBy(t => Area(t.Polygon)).ToList();
        var faces = outers.Select(o => new FaceSpec(surface, face.OrientationIsReversed, Guid.Empty, [new LoopSpec(BrepLoopType.Outer, o.Trims)])).ToList();
        foreach (var hole in traced.Where(t => Area(t.Polygon) <= 0))
        {
            int owner = outers.FindIndex(o => Area(o.Polygon) > -Area(hole.Polygon) * (1 + 1e-9) &&
                Inside([o.Polygon.Select(p => new LoopPoint(p, null, 0)).ToList()], hole.Polygon[0]));
            if (owner >= 0) faces[owner].Loops.Add(new LoopSpec(BrepLoopType.Inner, hole.Trims));
        }
        return faces;
    }

    /// <summary>Adds the trims (whole or in part) along a loop from one position to the next.</summary>
    static void AddBoundary(List<LoopPoint> loop, double from, double to, bool whole, List<TrimSpec> trims, List<Point2d> polygon)
    {
        var (ta, a) = TrimAt(loop, from);
        var (tb, b) = TrimAt(loop, to);
        var order = loop.Select(p => p.Trim).Distinct().ToList();
        int i = order.IndexOf(ta);
        bool first = true;
        while (true)
        {
            var trim = order[i % order.Count];
            double start = first ? a : trim.Domain.Min;
            bool last = trim == tb && !(first && (whole || b < a));
            double end = last ? b : trim.Domain.Max;
            if (end - start > 1e-12 * trim.Domain.Length)
            {
                bool all = start <= trim.Domain.Min && end >= trim.Domain.Max;
                var curve = all ? trim.DuplicateCurve() : trim.DuplicateCurve().Trim(start, end);
                trims.Add(new TrimSpec(curve, EdgeCurve(trim, all ? null : new Interval(start, end))));
                if (trim.Edge != null && trims[^1].C3 == null) trims.RemoveAt(trims.Count - 1);
            }
            polygon.AddRange(loop.Where(p => p.Trim == trim && p.T >= start && p.T < end).Select(p => p.Uv));
            if (last) break;
            first = false; i++;
        }
    }

    /// <summary>
    /// Builds faces into Breps: vertices within the tolerance merge, a naked edge is shared with a
    /// coincident one, faces are flipped to agree across shared edges, and each connected part is returned.
    /// </summary>
    static Brep[] Build(IEnumerable<FaceSpec> faces, double tolerance)
    {
        var brep = new Brep();
        var vertices = new List<BrepVertex>();
        var open = new List<(BrepEdge Edge, Curve Curve)>();
        BrepVertex Vertex(Point3d p)
        {
            var v = vertices.FirstOrDefault(x => x.Location.DistanceTo(p) <= tolerance);
            if (v == null) { v = brep.Vertices.Add(p, tolerance); vertices.Add(v); }
            return v;
        }
        bool Near(Curve a, Curve b) => new[] { 0.25, 0.5, 0.75 }.All(s => b.ClosestPoint(a.PointAt(a.Domain.ParameterAt(s)), out double t) && b.PointAt(t).DistanceTo(a.PointAt(a.Domain.ParameterAt(s))) <= tolerance);
        foreach (var spec in faces)
        {
            var face = brep.Faces.Add(brep.AddSurface(spec.Surface));
            face.OrientationIsReversed = spec.Reversed;
            if (spec.Id != Guid.Empty) face.Id = spec.Id;
            foreach (var loopSpec in spec.Loops)
            {
                var loop = brep.Loops.Add(loopSpec.Type, face);
                foreach (var t in loopSpec.Trims)
                {
                    int c2 = brep.AddTrimCurve(t.C2);
                    BrepTrim trim;
                    if (t.C3 == null)
                    {
                        var p = t.C2.PointAtStart;
                        trim = brep.Trims.AddSingularTrim(Vertex(spec.Surface.PointAt(p.X, p.Y)), loop, spec.Surface.IsIsoparametric(t.C2), c2);
                    }
                    else
                    {
                        int match = open.FindIndex(e => (e.Curve.PointAtStart.DistanceTo(t.C3.PointAtStart) <= tolerance && e.Curve.PointAtEnd.DistanceTo(t.C3.PointAtEnd) <= tolerance ||
                            e.Curve.PointAtStart.DistanceTo(t.C3.PointAtEnd) <= tolerance && e.Curve.PointAtEnd.DistanceTo(t.C3.PointAtStart) <= tolerance) && Near(t.C3, e.Curve));
                        if (match >= 0)
                        {
                            var e = open[match]; open.RemoveAt(match);
                            var q = t.C3.PointAt(t.C3.Domain.ParameterAt(0.25));
                            bool reversed = q.DistanceTo(e.Curve.PointAt(e.Curve.Domain.ParameterAt(0.75))) < q.DistanceTo(e.Curve.PointAt(e.Curve.Domain.ParameterAt(0.25)));
                            trim = brep.Trims.Add(e.Edge, reversed, loop, c2);
                        }
                        else
                        {
                            var edge = brep.Edges.Add(Vertex(t.C3.PointAtStart), Vertex(t.C3.PointAtEnd), brep.AddEdgeCurve(t.C3), tolerance);
                            open.Add((edge, t.C3));
                            trim = brep.Trims.Add(edge, false, loop, c2);
                        }
                    }
                    trim.IsoStatus = spec.Surface.IsIsoparametric(t.C2);
                    trim.SetTolerances(tolerance, tolerance);
                }
            }
        }
        // Faces agree when the two trims of a shared edge run opposite ways once face flips count.
        var flip = new bool?[brep.Faces.Count];
        for (int seed = 0; seed < flip.Length; seed++)
        {
            if (flip[seed] != null) continue;
            flip[seed] = false;
            var stack = new Stack<int>([seed]);
            while (stack.Count > 0)
            {
                var f = brep.Faces[stack.Pop()];
                foreach (var edge in f.AdjacentEdges().Select(i => brep.Edges[i]).Where(e => e.TrimCount == 2))
                {
                    var pair = edge.TrimIndices().Select(i => brep.Trims[i]).ToArray();
                    if (pair[0].Face.FaceIndex == pair[1].Face.FaceIndex) continue;
                    var other = pair[0].Face.FaceIndex == f.FaceIndex ? pair[1] : pair[0];
                    var mine = other == pair[0] ? pair[1] : pair[0];
                    bool want = flip[f.FaceIndex].Value ^ (mine.IsReversed() == other.IsReversed()) ^ (mine.Face.OrientationIsReversed != other.Face.OrientationIsReversed);
                    if (flip[other.Face.FaceIndex] == null) { flip[other.Face.FaceIndex] = want; stack.Push(other.Face.FaceIndex); }
                }
            }
        }
        for (int i = 0; i < flip.Length; i++) if (flip[i] == true) brep.Faces[i].OrientationIsReversed = !brep.Faces[i].OrientationIsReversed;
        brep.SetTolerancesBoxesAndFlags(false, true, false, true, true, true, true, true);
        foreach (var edge in brep.Edges) edge.Tolerance = tolerance;
        var parts = brep.GetConnectedComponents();
        return parts == null || parts.Length <= 1 ? [brep] : parts;
    }

    static Func<Point2d, double> PlaneField(BrepFace face, Plane plane) => uv => plane.DistanceTo(face.PointAt(uv.X, uv.Y));

    /// <summary>The cuts of a plane through a face's trim region.</summary>
    static List<Cut> PlaneCuts(BrepFace face, List<LoopPoint>[] loops, Plane plane)
    {
        var field = PlaneField(face, plane);
        return Contours(face, field).SelectMany(c => Clip(loops, c.Points, c.Closed, field)).ToList();
    }

    /// <summary>Splits faces along their cuts and joins the pieces; side, if given, groups pieces before joining.</summary>
    static Brep[] SplitBy(Brep brep, Func<BrepFace, List<LoopPoint>[], List<Cut>> cutsOf, double tolerance, Func<BrepFace, FaceSpec, int> side)
    {
        var pieces = new List<(FaceSpec Spec, int Side)>();
        bool split = false;
        foreach (var face in brep.Faces)
        {
            var loops = LoopPolygons(face);
            var parts = SplitFace(face, loops, cutsOf(face, loops), tolerance);
            split |= parts != null && parts.Count > 1;
            foreach (var part in parts ?? [Describe(face)]) pieces.Add((part, side?.Invoke(face, part) ?? 0));
        }
        if (!split) return [];
        return pieces.GroupBy(p => p.Side).SelectMany(g => Build(g.Select(p => p.Spec), tolerance)).ToArray();
    }

    extension(Brep brep)
    {
        /// <summary>Splits with the plane of a planar cutter, which is taken to reach past the Brep.</summary>
        public Brep[] Split(Brep cutter, double intersectionTolerance)
        {
            if (cutter == null || cutter.Faces.Count != 1 || !cutter.Faces[0].TryGetPlane(out var plane, intersectionTolerance)) return [];
            return SplitBy(brep, (face, loops) => PlaneCuts(face, loops, plane), intersectionTolerance, (face, part) =>
            {
                // A piece's side is the sign of its loop point farthest from the plane.
                var field = PlaneField(face, plane);
                return Math.Sign(part.Loops[0].Trims.SelectMany(t => new[] { t.C2.PointAtStart, t.C2.PointAt(t.C2.Domain.Mid) })
                    .Select(p => field(new Point2d(p.X, p.Y))).MaxBy(Math.Abs));
            });
        }

        /// <summary>Splits faces along cutter curves that lie on them; the split edges stay joined.</summary>
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            var curves = cutters.ToList();
            return SplitBy(brep, (face, loops) => curves.SelectMany(c => Pullback(face, c, intersectionTolerance)).SelectMany(c => Clip(loops, c.Points, c.Closed, null)).ToList(), intersectionTolerance, null);
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            var candidates = new List<Point3d>();
            foreach (var face in brep.Faces)
            {
                var uv = ClosestUv(face, testPoint);
                if (Inside(LoopPolygons(face), uv)) candidates.Add(face.PointAt(uv.X, uv.Y));
            }
            foreach (var edge in brep.Edges)
                if (edge.ClosestPoint(testPoint, out double t)) candidates.Add(edge.PointAt(t));
            return candidates.Count == 0 ? Point3d.Unset : candidates.MinBy(p => p.DistanceTo(testPoint));
        }
    }

    extension(Brep)
    {
        /// <summary>Joins Breps along naked edges that coincide within the tolerance; one Brep per connected part.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var faces = brepsToJoin.Where(b => b != null).SelectMany(b => b.Faces).Select(Describe).ToList();
            return faces.Count == 0 ? null : Build(faces, tolerance);
        }

        /// <summary>Planar faces bounded by the closed planar loops the curves join into (loops do not become holes).</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var loop in Curve.JoinCurves(inputLoops, tolerance))
                if (loop.IsClosed && loop.TryGetPlane(out var plane, tolerance) && Brep.CreateTrimmedPlane(plane, loop) is { } brep) result.Add(brep);
            return result.Count == 0 ? null : result.ToArray();
        }
    }

    extension(BrepFace face)
    {
        /// <summary>The isocurve at a parameter, cut to the parts inside the face's trims.</summary>
        public Curve[] TrimAwareIsoCurve(int direction, double constantParameter)
        {
            var along = face.Domain(direction);
            double pad = 1e-7 * along.Length;
            Point2d At(double s) => direction == 0 ? new Point2d(s, constantParameter) : new Point2d(constantParameter, s);
            var iso = face.IsoCurve(direction, constantParameter);
            if (iso == null) return [];
            var cuts = Clip(LoopPolygons(face), [At(along.Min - pad), At(along.Max + pad)], false, null);
            return cuts.Select(c => iso.Trim(direction == 0 ? c.Uv[0].X : c.Uv[0].Y, direction == 0 ? c.Uv[^1].X : c.Uv[^1].Y))
                .Where(c => c != null).ToArray();
        }

        /// <summary>The Brep with this face split along curves lying on it, the split edges joined; null if it does not split.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            var list = curves.ToList();
            var loops = LoopPolygons(face);
            var parts = SplitFace(face, loops, list.SelectMany(c => Pullback(face, c, tolerance)).SelectMany(c => Clip(loops, c.Points, c.Closed, null)).ToList(), tolerance);
            if (parts == null) return null;
            var joined = Build(face.Brep.Faces.Where(f => f.FaceIndex != face.FaceIndex).Select(Describe).Concat(parts), tolerance);
            return joined.Length == 1 ? joined[0] : null;
        }
    }

    extension(BrepEdge edge)
    {
        /// <summary>True when the edge joins two faces whose normals along it differ by at most the angle.</summary>
        public bool IsSmoothManifoldEdge(double angleToleranceRadians)
        {
            if (edge.TrimCount != 2) return false;
            var trims = edge.TrimIndices().Select(i => edge.Brep.Trims[i]).ToArray();
            return new[] { 0.1, 0.3, 0.5, 0.7, 0.9 }.All(s =>
            {
                var point = edge.PointAt(edge.Domain.ParameterAt(s));
                var normals = trims.Select(t =>
                {
                    var seed = Uv(t, t.Domain.ParameterAt(t.IsReversed() ? 1 - s : s));
                    var uv = ClosestUv(t.Face, point, seed);
                    return t.Face.NormalAt(uv.X, uv.Y);
                }).ToArray();
                return Vector3d.VectorAngle(normals[0], normals[1]) <= angleToleranceRadians;
            });
        }
    }

    extension(Intersection)
    {
        /// <summary>The section curves of a Brep with a plane, joined; isolated touching points are not reported.</summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionPoints = [];
            var curves = new List<Curve>();
            foreach (var face in brep.Faces)
                foreach (var cut in PlaneCuts(face, LoopPolygons(face), plane))
                {
                    var points = cut.Uv.Select(p => face.PointAt(p.X, p.Y)).ToList();
                    if (cut.Closed) points.Add(points[0]);
                    curves.Add(new PolylineCurve(points));
                }
            intersectionCurves = curves.Count == 0 ? [] : Curve.JoinCurves(curves, tolerance);
            return true;
        }
    }
}
