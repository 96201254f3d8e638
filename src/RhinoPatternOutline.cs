/*
 * Builds seam-allowance outlines for flattened patterns, converting millimetre settings into
 * document units before calling PatternOutline. Full-width allowances pass a rounded-offset
 * callback. This callback offsets each sewing loop with Rhino's curve offset, turns the result
 * back into points and keeps the original winding. Cutting outlines are rebuilt the same way and
 * then have V notches cut at the marks.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace CynoVel
{
    internal static class RhinoPatternOutline
    {
        internal static List<OutlineLoop> Build(RhinoDoc doc, double[,] xy, int[][] faces, double widthMm)
        {
            // mm is the length of one millimetre in model units, for example 0.001 in a metre
            // document.
            double mm = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            return Build(xy, faces, widthMm, doc.ModelAbsoluteTolerance, mm);
        }

        internal static List<OutlineLoop> Build(double[,] xy, int[][] faces, double widthMm, double tolerance, double mm)
        {
            // Both limits are capped by the document tolerance. In a metre document with tolerance
            // 0.001, the fitting tolerance is min(0.001, 0.000001) = 1e-6.
            double fittingTolerance = Math.Min(tolerance, 0.001 * mm);
            double minimumArea = Math.Min(tolerance, 0.0001 * mm);
            return PatternOutline.Build(xy, faces, widthMm * mm, tolerance,
                (sew, width) => RoundOffset(sew, width, mm, fittingTolerance),
                minimumArea, 0.005 * mm);
        }

        internal static List<OutlineLoop> Rebuild(RhinoDoc doc, double[,] xy, LinkedPatternData data)
        {
            // Only full-width allowances go through Build with the rounded-offset callback. Other
            // allowances call PatternOutline without it.
            if (data.FullWidthAllowance)
            {
                return Build(doc, xy, data.Triangles, data.AllowanceWidthMm.Value);
            }
            double mm = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            return PatternOutline.Build(xy, data.Triangles, data.AllowanceWidthMm.Value * mm, doc.ModelAbsoluteTolerance);
        }

        internal static List<OutlineLoop> ForCutting(RhinoDoc doc, double[,] xy, LinkedPatternData data)
        {
            List<OutlineLoop> loops = Rebuild(doc, xy, data);
            double mm = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            // V notches are cut in place into the rebuilt loops, so the list returned already
            // includes them.
            PatternMarks.CutVNotches(xy, data.Triangles, data.VertexSources, data.Marks, loops, mm,
                doc.ModelAbsoluteTolerance);
            return loops;
        }

        private static OutlinePoint[] RoundOffset(OutlinePoint[] sew, double width,
            double mm, double tolerance)
        {
            // Points are shifted so that the first sewing point sits at the origin. The offset is
            // computed near zero, and the shift is undone at the end.
            OutlinePoint origin = sew[0];
            Polyline line = new Polyline(sew.Length + 1);
            foreach (OutlinePoint p in sew)
            {
                line.Add(p.X - origin.X, p.Y - origin.Y, 0.0);
            }
            // Repeating the first point closes the polyline, so the offset works on a closed
            // curve.
            line.Add(line[0]);

            using (PolylineCurve curve = new PolylineCurve(line))
            {
                Curve[] offsets = curve.Offset(Plane.WorldXY, width, tolerance, CurveOffsetCornerStyle.Round);
                if (offsets == null) throw InvalidOutline();
                try
                {
                    // The offset must give exactly one closed, valid curve. Splits or open results
                    // raise InvalidOutline.
                    if (offsets.Length != 1 || !offsets[0].IsClosed || !offsets[0].IsValid)
                    {
                        throw InvalidOutline();
                    }
                    Polyline offset;
                    if (!offsets[0].TryGetPolyline(out offset))
                    {
                        // If the offset is not already a polyline, it is approximated with
                        // millimetre-scaled tolerances and segment lengths.
                        using (PolylineCurve approximated = offsets[0].ToPolyline(
                            0.001 * mm, 0.04, 0.005 * mm, 4.0 * mm))
                        {
                            if (approximated == null || !approximated.TryGetPolyline(out offset))
                            {
                                throw InvalidOutline();
                            }
                        }
                    }

                    // Collinear points within 0.00045 mm are merged. At least four points are then
                    // needed, because the closing point repeats the first.
                    offset.ReduceSegments(0.00045 * mm);
                    if (!offset.IsClosed || offset.Count < 4) throw InvalidOutline();
                    // The repeated closing point is dropped, and the origin shift is added back to
                    // every point.
                    OutlinePoint[] rounded = new OutlinePoint[offset.Count - 1];
                    for (int i = 0; i < rounded.Length; i++)
                    {
                        rounded[i] = new OutlinePoint(offset[i].X + origin.X,
                            offset[i].Y + origin.Y);
                    }
                    // If the signed areas differ in sign, the rounded loop is reversed so it winds
                    // the same way as the sewing loop.
                    if (PatternOutline.Area(rounded) < 0 != PatternOutline.Area(sew) < 0)
                        Array.Reverse(rounded);
                    sew = rounded;
                }
                finally
                {
                    // Every curve returned by Offset is disposed, including when an exception is
                    // thrown.
                    foreach (Curve offset in offsets) offset.Dispose();
                }
            }

            return sew;
        }

        private static ArgumentException InvalidOutline()
        {
            return new ArgumentException("Rounded allowance did not produce one closed boundary; " +
                "reduce WidthMm or repair pattern");
        }
    }
}
