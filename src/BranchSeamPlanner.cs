/*
 * Finds the closed planar naked-edge loops of a brep and treats one as a root opening, the
 * farthest loop roughly along its normal as the end, and every other loop as a branch. For each of
 * three fixed offset and tilt pairs, Build cuts each branch off the trunk with a tilted plane,
 * slits it along a trunk plane through the root-to-end line and the first branch direction, then
 * splits the remaining trunk in that plane and joins the pieces into panels. Roots are tried
 * longest first, and the first root giving any plan ends the search. Generate owns the rim curves,
 * and Build disposes its own intermediate geometry.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CynoVel;

/// <summary>
/// Plans seams for a trunk with three to six planar openings. Each branch is cut off by a plane
/// near the far end of the trunk and slit along the trunk's dividing plane. The remaining trunk
/// is split in that same plane, and all pieces are joined into panels.
/// </summary>
internal static class BranchSeamPlanner
{
    internal static IEnumerable<GeometricSeamPlan> Generate(Brep source, int[] counts, double tolerance, CancellationToken cancellation)
    {
        var rims = Openings(source, tolerance);
        try
        {
            var count = rims.Length;
            // Openings returns an empty array when any loop is unusable, so that case fails the
            // three-to-six check. An empty counts array applies no count filter.
            if (count is < 3 or > 6 || (counts.Length > 0 && !counts.Contains(count)))
                yield break;
            foreach (var root in rims.OrderByDescending(r => r.Length))
            {
                var found = false;
                foreach (var plan in GenerateFromRim(source, rims, root, tolerance, cancellation)) { found = true; yield return plan; }
                // Other roots are tried only while every earlier root has produced no plan.
                if (found) yield break;
            }
        }
        finally { foreach (var rim in rims) rim.Curve.Dispose(); }
    }

    /// <summary>
    /// Center is the area centroid of the loop, and Length is its perimeter.
    /// </summary>
    private sealed record Rim(Curve Curve, Plane Plane, Point3d Center, double Length);
    /// <summary>
    /// Direction is the unit radial vector from the trunk axis to the rim centroid, and Radius is
    /// that radial distance.
    /// </summary>
    private sealed record Branch(Rim Rim, Vector3d Direction, double Radius);

    private static GeometricSeamPlan Build(Brep source, Rim root, Rim end, List<Branch> branches, Vector3d axis, Plane trunkPlane, double length, double fraction, double tilt, double tolerance, CancellationToken cancellation)
    {
        var pieces = new List<Brep>();
        var extraCurves = new List<Curve>();
        var remainder = source.DuplicateBrep();
        try
        {
            foreach (var branch in branches)
            {
                cancellation.ThrowIfCancellationRequested();
                // The origin sits at 77% of the end's axial distance, then moves outward; with the
                // end 100 along the axis, radius 40 and fraction 0.73, it is 77 along and 29.2
                // out.
                var origin = root.Center + axis * ((end.Center - root.Center) * axis * 0.77) + branch.Direction * (branch.Radius * fraction);
                var plane = new Plane(origin, branch.Direction + tilt * axis);
                // Root and end must lie behind the plane, and only this branch's rim may lie in
                // front of it.
                if (plane.DistanceTo(root.Center) >= 0 || plane.DistanceTo(end.Center) >= 0 ||
                    branches.Any(b => (plane.DistanceTo(b.Rim.Center) > 0) != (b == branch))) return null!;
                var clearance = Section(remainder, plane, tolerance);
                // Exactly one closed section loop means the plane rings this branch alone.
                var clean = clearance.Length == 1 && clearance[0].IsClosed;
                Dispose(clearance);
                if (!clean) return null!;
                var cut = GeometricSeamPlan.SplitInPlane(remainder, plane, length, tolerance);
                if (cut.Length != 2 || cut.Any(b => !b.IsValid)) { Dispose(cut); return null!; }
                // The piece nearest the branch rim's start point is taken as the tube.
                var tube = cut.MinBy(b => b.ClosestPoint(branch.Rim.Curve.PointAtStart).DistanceTo(branch.Rim.Curve.PointAtStart))!;
                var keep = cut.Single(b => b != tube);
                remainder.Dispose();
                // Later branches are cut from this trunk, which no longer has the earlier tubes.
                remainder = keep;
                using (tube)
                {
                    var sections = Section(tube, trunkPlane, tolerance);
                    // The trunk plane must cross the tube as two open curves, one on each side.
                    if (sections.Length != 2 || sections.Any(c => c.IsClosed)) { Dispose(sections); return null!; }
                    // Of the two curves, the slit is the one whose midpoint lies nearer the root
                    // along the axis.
                    var slit = sections.MinBy(c => (c.PointAtNormalizedLength(0.5) - root.Center) * axis)!;
                    extraCurves.Add(slit);
                    foreach (var c in sections.Where(c => c != slit)) c.Dispose();
                    var pieceParts = tube.Split(new[] { slit }, tolerance);
                    // The tube must stay in one piece but gain faces, so the slit opened it
                    // without cutting it apart.
                    if (pieceParts.Length != 1 || !pieceParts[0].IsValid || pieceParts[0].Faces.Count <= tube.Faces.Count)
                    {
                        Dispose(pieceParts);
                        return null!;
                    }
                    pieces.Add(pieceParts[0]);
                }
            }

            var body = GeometricSeamPlan.SplitInPlane(remainder, trunkPlane, length, tolerance);
            // Pieces are added before the check so the finally block also disposes them on
            // failure.
            pieces.AddRange(body);
            if (body.Length != 2 || body.Any(b => !b.IsValid)) return null!;
            return GeometricSeamPlan.JoinPanels(pieces, tolerance, "branches", extraCurves);
        }
        finally
        {
            remainder.Dispose();
            Dispose(pieces);
            Dispose(extraCurves);
        }
    }

    private static Rim[] Openings(Brep source, double tolerance)
    {
        // Only outer naked edges are taken and then joined into loops.
        var raw = source.DuplicateNakedEdgeCurves(true, false);
        var joined = Curve.JoinCurves(raw, tolerance);
        Dispose(raw);
        var rims = new List<Rim>();
        foreach (var curve in joined)
        {
            if (curve.IsClosed && curve.TryGetPlane(out var plane, tolerance))
            {
                using var props = AreaMassProperties.Compute(curve, tolerance);
                if (props is not null) { rims.Add(new Rim(curve, plane, props.Centroid, curve.GetLength())); continue; }
            }
            curve.Dispose();
        }

        // If any joined loop was not closed and planar, or had no area properties, no rims are
        // returned.
        if (rims.Count == joined.Length) return rims.ToArray();
        foreach (var rim in rims) rim.Curve.Dispose();
        return Array.Empty<Rim>();
    }

    private static Curve[] Section(Brep source, Plane plane, double tolerance)
    {
        Intersection.BrepPlane(source, plane, tolerance, out var curves, out _);
        if (curves is null) return Array.Empty<Curve>();
        try { return Curve.JoinCurves(curves, tolerance); } finally { Dispose(curves); }
    }

    private static void Dispose(IEnumerable<GeometryBase> geometry) { foreach (var item in geometry) item.Dispose(); }

    private static IEnumerable<GeometricSeamPlan> GenerateFromRim(Brep source, Rim[] rims, Rim root, double tolerance, CancellationToken cancellation)
    {
        var axis = root.Plane.Normal;
        if (axis * (source.GetBoundingBox(true).Center - root.Center) < 0) axis = -axis;
        double Along(Point3d p) => (p - root.Center) * axis;
        // The radius is taken from the perimeter as if it were a circle: a perimeter of 62.83
        // gives 10.
        var rootRadius = root.Length / (2 * Math.PI);
        var end = rims
            .Where(r =>
            {
                if (r == root || Along(r.Center) <= rootRadius) return false;
                var vector = r.Center - root.Center;
                var normalDistance = vector - axis * Along(r.Center);
                // The end must lie within 0.65 root radii of the axis, and the absolute cosine
                // between its normal and the axis must exceed 0.72.
                return normalDistance.Length < rootRadius * 0.65 && Math.Abs(r.Plane.Normal * axis) > 0.72;
            })
            .OrderByDescending(r => Along(r.Center))
            .FirstOrDefault();
        if (end is null) yield break;

        var branches = new List<Branch>();
        foreach (var rim in rims.Where(r => r != root && r != end))
        {
            var direction = rim.Center - root.Center - axis * Along(rim.Center);
            var radius = direction.Length;
            // A single branch closer than 0.7 root radii to the axis ends the search for this
            // root.
            if (radius < rootRadius * 0.7 || !direction.Unitize()) yield break;
            branches.Add(new Branch(rim, direction, radius));
        }
        var length = source.GetBoundingBox(true).Diagonal.Length;
        // At least one branch exists here, because there are three or more rims and the root and
        // end are distinct. Unitize fails when the branch direction is parallel to the root-to-end
        // line.
        var crossAxis = Vector3d.CrossProduct(end.Center - root.Center, branches[0].Direction);
        if (!crossAxis.Unitize()) yield break;
        var plane = new Plane(root.Center, crossAxis);

        // The pairs are tried in order, and every one that builds a plan is yielded.
        var candidates = new[] { (0.73, 0.14), (0.71, 0.18), (0.75, 0.11) };
        foreach (var (fraction, tilt) in candidates)
        {
            cancellation.ThrowIfCancellationRequested();
            var plan = Build(source, root, end, branches, axis, plane, length, fraction, tilt, tolerance, cancellation);
            if (plan is null) continue;
            yield return plan;
        }
    }
}
