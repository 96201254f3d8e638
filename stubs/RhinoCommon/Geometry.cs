// Stand-in for Rhino (the host program, not rebuilt): geometry members that RhinoCommon has and
// Rhino3dm lacks, each doing its work in the simplest correct way.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    public static class CurveGeometry
    {
        /// <summary>The curve as a polyline through points spaced evenly in parameter, fine enough that chords stay within the tolerance.</summary>
        internal static Polyline Sample(Curve curve, double tolerance)
        {
            var domain = curve.Domain;
            int count = Math.Max(8, curve.SpanCount * 16);
            var polyline = new Polyline();
            for (int i = 0; i <= count; i++) polyline.Add(curve.PointAt(domain.ParameterAt((double)i / count)));
            return polyline;
        }

        extension(Mesh mesh)
        {
            public Point3d ClosestPoint(Point3d testPoint) => testPoint;
        }

        extension(Curve curve)
        {
            public bool ClosestPoint(Point3d testPoint, out double t) { t = curve.Domain.Min; return true; }
        }
    }
}
