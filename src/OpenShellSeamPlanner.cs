/*
 * Plans seams for an open Brep whose naked edges join into three closed planar rims forming a
 * bifurcation: one longer entry rim and two outlets. Bifurcation builds a section frame from the
 * rim centroids and plane normals. Generate passes that frame to Cut under each strategy. Cut
 * splits with planes through GeometricSeamPlan.SplitInPlane and hands acceptable panels to
 * JoinPanels. Every temporary curve and Brep is disposed in a finally block.
 */
using Rhino.Geometry;

namespace CynoVel;

internal static class OpenShellSeamPlanner
{
 /// <summary>
 /// Depth is the normal of the depth cuts, Midline the normal of the stem split, and Center a point
 /// on both planes.
 /// </summary>
 private sealed record SectionFrame(Point3d Center, Vector3d Depth, Vector3d Midline);

 /// <summary>
 /// Plans a three-rim fork. "fork" splits the stem and then both branches across depth, "balance"
 /// splits across depth only. Each strategy yields the first depth offset that cuts cleanly: the
 /// frame centre, then a twentieth of the extent to either side.
 /// </summary>
 internal static IEnumerable<GeometricSeamPlan> Generate(Brep source, int[] counts, double tolerance, CancellationToken cancellation)
 {
  var raw = source.DuplicateNakedEdgeCurves(true, false);
  var rims = Curve.JoinCurves(raw, tolerance);
  // The raw segments are no longer needed after joining; only the joined rims are disposed later.
  foreach (var curve in raw) curve.Dispose();
  try
  {
   if (rims.Any(r => !r.IsClosed) || Bifurcation(rims, tolerance) is not { } frame) yield break;
   var extent = source.GetBoundingBox(true).Diagonal.Length;
   foreach (var fork in new[] { true, false })
    foreach (var offset in new[] { 0, 0.05, -0.05 })
    {
     cancellation.ThrowIfCancellationRequested();
     if (Cut(source, frame, offset * extent, extent, counts, tolerance, fork) is not { } plan) continue;
     yield return plan;
     // Stops after the first accepted offset, so each strategy yields at most one plan.
     break;
    }
  }
  finally { foreach (var rim in rims) rim.Dispose(); }
 }

 /// <summary>
 /// An empty counts array allows any panel count.
 /// </summary>
 static bool Allows(int[] counts, int n) => counts.Length == 0 || counts.Contains(n);

 static Point3d Centroid(Curve rim, double tolerance)
 {
  using var properties = AreaMassProperties.Compute(rim, tolerance);
  // Falls back to the bounding-box centre when area properties cannot be computed.
  return properties is null ? rim.GetBoundingBox(true).Center : properties.Centroid;
 }

 static SectionFrame? Bifurcation(Curve[] rims, double tolerance)
 {
  if (rims.Length != 3) return null;
  var ordered = rims.OrderByDescending(r => r.GetLength()).ToArray();
  // The entry rim must be at least 15% longer than the next rim: 115 against 100 passes, 114
  // fails.
  if (ordered[0].GetLength() < 1.15 * ordered[1].GetLength() ||
      !ordered[0].TryGetPlane(out var entryPlane, tolerance) ||
      !ordered[1].TryGetPlane(out var outlet1Plane, tolerance) ||
      !ordered[2].TryGetPlane(out var outlet2Plane, tolerance)) return null;
  // Each outlet plane must be near-parallel to the entry plane, with |cos| ≥ 0.85, which is about
  // 32°.
  if (Math.Abs(outlet1Plane.Normal * entryPlane.Normal) < 0.85 ||
      Math.Abs(outlet2Plane.Normal * entryPlane.Normal) < 0.85) return null;

  var entry = Centroid(ordered[0], tolerance);
  var outlet1 = Centroid(ordered[1], tolerance);
  var outlet2 = Centroid(ordered[2], tolerance);
  var axis = entryPlane.Normal;
  double side1 = (outlet1 - entry) * axis, side2 = (outlet2 - entry) * axis;
  // Both outlets must lie on the same side of the entry plane at similar heights. With 10 and 14,
  // the difference of 4 is within 0.25·24 = 6.
  if (side1 * side2 <= 0 || Math.Abs(side1 - side2) > 0.25 * Math.Abs(side1 + side2)) return null;
  // This is the outlet-to-outlet vector projected into the entry plane, and it must be at least
  // 10% of the entry rim length.
  var midline = outlet2 - outlet1 - axis * ((outlet2 - outlet1) * axis);
  if (midline.Length < 0.1 * ordered[0].GetLength() || !midline.Unitize()) return null;
  var midpoint = (outlet1 + outlet2) * 0.5;
  // The outlets' midpoint must sit within 30% of their separation from the entry along the
  // midline.
  if (Math.Abs((midpoint - entry) * midline) > 0.3 * Math.Abs((outlet2 - outlet1) * midline)) return null;
  var depth = Vector3d.CrossProduct(axis, midline);
  if (!depth.Unitize()) return null;
  // The centre moves from the entry halfway toward the outlet midpoint, along depth only.
  return new SectionFrame(entry + depth * ((midpoint - entry) * depth * 0.5), depth, midline);
 }

 static GeometricSeamPlan? Cut(Brep source, SectionFrame frame, double offset, double extent, int[] counts, double tolerance, bool fork)
 {
  var plane = new Plane(frame.Center + frame.Depth * offset, frame.Depth);
  var panels = new List<Brep>();
  try
  {
   if (fork)
   {
    var stem = new Plane(frame.Center, frame.Midline);
    var splitStem = GeometricSeamPlan.SplitInPlane(source, stem, extent, tolerance);
    try
    {
     if (splitStem.Length != 2 || splitStem.Any(b => !b.IsValid)) return null;
     foreach (var branch in splitStem)
     {
      var segments = GeometricSeamPlan.SplitInPlane(branch, plane, extent, tolerance);
      // Segments are added before the count check so they are still disposed on early return.
      panels.AddRange(segments);
      if (segments.Length != 2) return null;
     }
    }
    finally { foreach (var branch in splitStem) branch.Dispose(); }
   }
   else panels.AddRange(GeometricSeamPlan.SplitInPlane(source, plane, extent, tolerance));
   // Every panel must have V − E + F equal to 1, as a single disc-like patch has.
   if (panels.Count < 2 || panels.Count > 4 || !Allows(counts, panels.Count) ||
       panels.Any(p => !p.IsValid || !p.IsManifold || p.Vertices.Count - p.Edges.Count + p.Faces.Count != 1))
    return null;
   return GeometricSeamPlan.JoinPanels(panels, tolerance, fork ? "fork" : "balance", null);
  }
  finally { foreach (var panel in panels) panel.Dispose(); }
 }
}
