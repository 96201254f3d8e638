// Stand-in for Rhino (the host program, a CAD system, not rebuilt): curve members that RhinoCommon
// has and Rhino3dm lacks, each doing its work in the simplest correct way. Curves are measured
// through a table of points sampled along each span; planar regions are offset and compared with
// the Clipper2 package.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Rhino.Geometry;

public static class CurveGeometry
{
    const int StepsPerSpan = 128;

    /// <summary>Parameters and cumulative lengths sampled along each span; exact for polylines.</summary>
    static (double[] T, double[] S) LengthTable(Curve curve)
    {
        var t = new List<double>();
        int spans = Math.Max(1, curve.SpanCount);
        bool polyline = curve.TryGetPolyline(out _);
        int steps = polyline ? 1 : StepsPerSpan;
        for (int i = 0; i < spans; i++)
        {
            var span = spans == 1 && curve.SpanCount < 1 ? curve.Domain : curve.SpanDomain(i);
            for (int k = 0; k < steps; k++) t.Add(span.ParameterAt((double)k / steps));
        }
        t.Add(curve.Domain.Max);
        var s = new double[t.Count];
        for (int i = 1; i < t.Count; i++) s[i] = s[i - 1] + curve.PointAt(t[i - 1]).DistanceTo(curve.PointAt(t[i]));
        return (t.ToArray(), s);
    }

    /// <summary>The parameter at arc length fraction s of the sampled length table.</summary>
    static double ParameterAtFraction((double[] T, double[] S) table, double s)
    {
        double target = Math.Clamp(s, 0, 1) * table.S[^1];
        int i = Array.BinarySearch(table.S, target);
        if (i >= 0) return table.T[i];
        i = ~i;
        if (i <= 0) return table.T[0];
        if (i >= table.T.Length) return table.T[^1];
        double span = table.S[i] - table.S[i - 1];
        double f = span <= 0 ? 0 : (target - table.S[i - 1]) / span;
        return table.T[i - 1] + f * (table.T[i] - table.T[i - 1]);
    }

    /// <summary>The curve as points in plane coordinates, one closed ring for Clipper.</summary>
    static PathD Ring(Curve curve, Plane plane)
    {
        var ring = new PathD();
        var table = LengthTable(curve);
        for (int i = 0; i + 1 < table.T.Length; i++)
        {
            plane.ClosestParameter(curve.PointAt(table.T[i]), out double u, out double v);
            ring.Add(new PointD(u, v));
        }
        return ring;
    }

    extension(Curve curve)
    {
        public double GetLength() => LengthTable(curve).S[^1];

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            var table = LengthTable(curve);
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < table.T.Length; i++)
            {
                double d = curve.PointAt(table.T[i]).DistanceTo(testPoint);
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            // Refines on the samples either side: exact on straight spans, a golden section search elsewhere.
            double lo = table.T[Math.Max(0, best - 1)], hi = table.T[Math.Min(table.T.Length - 1, best + 1)];
            const double g = 0.6180339887498949;
            for (int k = 0; k < 80 && hi - lo > 1e-14 * Math.Max(1, Math.Abs(hi)); k++)
            {
                double a = hi - g * (hi - lo), b = lo + g * (hi - lo);
                if (curve.PointAt(a).DistanceTo(testPoint) < curve.PointAt(b).DistanceTo(testPoint)) hi = b; else lo = a;
            }
            t = 0.5 * (lo + hi);
            if (curve.PointAt(t).DistanceTo(testPoint) > bestDistance) t = table.T[best];
            return true;
        }

        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = ParameterAtFraction(LengthTable(curve), s);
            return s >= 0 && s <= 1;
        }

        public Point3d PointAtNormalizedLength(double length) => curve.PointAt(ParameterAtFraction(LengthTable(curve), length));

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            var table = LengthTable(curve);
            var result = new List<double>();
            int last = curve.IsClosed ? segmentCount - 1 : segmentCount;
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? last : segmentCount - 1); i++)
                result.Add(ParameterAtFraction(table, (double)i / segmentCount));
            return result.ToArray();
        }

        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            var table = LengthTable(curve);
            double length = table.S[^1];
            int count = Math.Max(table.T.Length - 1, maximumLength > 0 ? (int)Math.Ceiling(length / maximumLength) : 0);
            var points = new Polyline(count + 1);
            for (int i = 0; i <= count; i++) points.Add(curve.PointAt(ParameterAtFraction(table, (double)i / count)));
            return new PolylineCurve(points);
        }

        /// <summary>
        /// Offsets a closed planar curve by distance to the right of its direction (outward on a
        /// counterclockwise loop), as one closed polyline; round corners are arcs within the tolerance.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (!curve.IsClosed || !curve.IsPlanar(tolerance)) return null;
            var ring = Ring(curve, plane);
            bool counterClockwise = Clipper.Area(ring) > 0;
            if (!counterClockwise) ring.Reverse();
            var join = cornerStyle == CurveOffsetCornerStyle.Round ? JoinType.Round : cornerStyle == CurveOffsetCornerStyle.Sharp ? JoinType.Miter : JoinType.Square;
            var result = Clipper.InflatePaths(new PathsD { ring }, counterClockwise ? distance : -distance, join, EndType.Polygon, 1000, 8, Math.Max(tolerance, 1e-8));
            var curves = new List<Curve>();
            foreach (var path in result)
            {
                if (!counterClockwise) path.Reverse();
                var polyline = new Polyline(path.Select(p => plane.PointAt(p.x, p.y)));
                polyline.Add(polyline[0]);
                curves.Add(new PolylineCurve(polyline));
            }
            return curves.ToArray();
        }
    }

    extension(Curve)
    {
        /// <summary>How two closed planar curves lie in a plane: apart, crossing, or one inside the other.</summary>
        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            var a = Ring(curveA, testPlane);
            var b = Ring(curveB, testPlane);
            double areaA = Math.Abs(Clipper.Area(a)), areaB = Math.Abs(Clipper.Area(b));
            double common = Math.Abs(Clipper.Area(Clipper.Intersect(new PathsD { a }, new PathsD { b }, FillRule.NonZero, 8)));
            double slack = tolerance * (curveA.GetLength() + curveB.GetLength());
            if (common <= slack) return RegionContainment.Disjoint;
            if (Math.Abs(common - areaA) <= slack) return RegionContainment.AInsideB;
            if (Math.Abs(common - areaB) <= slack) return RegionContainment.BInsideA;
            return RegionContainment.MutualIntersection;
        }
    }
}
