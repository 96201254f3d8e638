/*
 * Builds a coarse region graph of a Rhino Brep shell. Capture cuts the shell with three planes
 * along its principal inertia axes and keeps only splits whose pieces are large enough and stay
 * within a cap. It joins the pieces into a GeometricSeamPlan draft and serialises each region's
 * area share and position bands, plus the seam lengths between adjacent regions, as JSON.
 * CreateLayout then turns a caller's grouping of region ids into a seam plan on a copy of the
 * draft surface. ControlPartitions yields baseline groupings that pass the same connectivity test.
 * The instance owns the draft and releases it in Dispose.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace CynoVel;

internal sealed class CadRegionGraph : IDisposable
{
    internal const string Strategy = "regions";
    /// <summary>
    /// Caps both the number of pieces SplitRegions may produce and the number of panels
    /// CreateLayout accepts.
    /// </summary>
    private const int RegionLimit = 12;
    private readonly GeometricSeamPlan draft;
    private readonly Region[] regions;
    private readonly Link[] links;

    private CadRegionGraph(GeometricSeamPlan draft, Region[] regions, Link[] links, bool closed, int openings)
    {
        this.draft = draft;
        this.regions = regions;
        this.links = links;
        // Web defaults give camelCase property names in the JSON.
        Description = System.Text.Json.JsonSerializer.Serialize(new
        {
            version = 1,
            closed,
            openings,
            regions,
            links
        }, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
    }

    internal string Description { get; }

    internal static CadRegionGraph Capture(Brep source, double tolerance, System.Threading.CancellationToken stop)
    {
        if (source == null || !source.IsValid || source.Faces.Count == 0 || tolerance <= 0)
        {
            throw new ArgumentException("A valid CAD shell is required.");
        }
        using AreaMassProperties? area = AreaMassProperties.Compute(source, true, true, true, true);
        var bounds = source.GetBoundingBox(true);
        if (area == null || !area.CentroidCoordinatesPrincipalMomentsOfInertia(out _, out Vector3d xAxis, out _, out Vector3d yAxis, out _, out Vector3d zAxis))
        {
            throw new ArgumentException("Could not establish section directions on the CAD shell.");
        }
        var scale = bounds.Diagonal.Length;
        // Sorted by span ascending, so axes[0] is the thinnest direction and axes[2] the longest;
        // region bands follow this order.
        var axes = new[] { xAxis, yAxis, zAxis }
            .Select(axis => CaptureAxis(axis, bounds.Center, source))
            .OrderBy(axis => axis.Span).ToArray();
        if (axes.Any(axis => axis.Span <= tolerance * 4)) throw new ArgumentException("The CAD shell is too thin for a section-region graph.");
        // The thinnest axis is cut at its midpoint without sampling; the two longer axes get a
        // sampled section each.
        var sections = new[]
        {
            PlaneAt(axes[0], .5),
            ChooseSection(source, axes[1], tolerance, stop),
            ChooseSection(source, axes[2], tolerance, stop)
        };
        var parts = new List<Brep> { source.DuplicateBrep() };
        try
        {
            // Each plane is tried against every current piece, so the count can grow per plane
            // until RegionLimit stops further splits.
            foreach (var section in sections) SplitRegions(parts, section, scale, area.Area, tolerance, stop);
            if (parts.Count < 2) throw new ArgumentException("The sampled sections did not divide the CAD shell.");
            var measured = parts.Select(part =>
            {
                using var patch = AreaMassProperties.Compute(part);
                // Each band is the centroid's position along an axis in fifths, clamped to 0–4; a
                // centroid at 0.73 of the span gives floor(3.65) = 3.
                var bands = axes.Select(axis => Math.Clamp((int)Math.Floor(5 * (((patch!.Centroid) - axis.Origin) * axis.Direction / axis.Span)), 0, 4)).ToArray();
                return (part, share: patch!.Area / area.Area, bands);
            }).OrderBy(p => p.bands[0]).ThenBy(p => p.bands[1]).ThenBy(p => p.bands[2]).ThenByDescending(p => p.share).ToArray();
            var draft = GeometricSeamPlan.JoinPanels(measured.Select(p => p.part).ToArray(), tolerance, Strategy, null);
            if (draft == null || draft.Surface.IsSolid != source.IsSolid)
            {
                draft?.Dispose();
                throw new ArgumentException("CAD sections could not be joined without changing the shell closure.");
            }
            try
            {
                using var captured = AreaMassProperties.Compute(draft.Surface);
                // The joined surface must match the source area within 0.1%.
                if (captured == null || Math.Abs(captured.Area / area.Area - 1) > .001) throw new ArgumentException("CAD section graph does not cover the source surface.");
                var regions = measured.Select((r, i) => new Region(i + 1, Math.Round(r.share, 4), r.bands)).ToArray();
                // Each edge's faces are mapped to 1-based region ids; an edge inside one region
                // collapses to a single id and is dropped, and the summed seam length per region
                // pair is divided by the bounding-box diagonal.
                var links = draft.Surface.Edges.Select(e => (faces: e.AdjacentFaces().Select(i => draft.PanelByFace[i] + 1).Distinct().OrderBy(i => i).ToArray(), edge: e))
                    .Where(x => x.faces.Length == 2)
                    .GroupBy(x => (from: x.faces[0], to: x.faces[1]))
                    .Select(x => new Link(x.Key.from, x.Key.to, Math.Round(x.Sum(y => y.edge.GetLength()) / scale, 3)))
                    .OrderBy(x => x.From).ThenBy(x => x.To).ToArray();
                if (links.Length == 0) throw new ArgumentException("CAD regions have no shared seam boundaries.");
                return new CadRegionGraph(draft, regions, links, source.IsSolid, OpeningCount(source, tolerance));
            }
            catch
            {
                draft.Dispose();
                throw;
            }
        }
        finally
        {
            // The split pieces are disposed on every exit, success included.
            foreach (var part in parts) part.Dispose();
        }
    }

    internal GeometricSeamPlan CreateLayout(int[][] panels)
    {
        // Sorting all ids and comparing with 1..n rejects duplicates, gaps and unknown ids in one
        // check; 2 to 12 panels are allowed.
        if (panels == null || panels.Length is < 2 or > RegionLimit || panels.Any(p => p == null || p.Length == 0) || !panels.SelectMany(p => p).OrderBy(id => id).SequenceEqual(regions.Select(r => r.Id)))
        {
            throw new ArgumentException("Every region must belong to exactly one panel.");
        }
        if (!panels.All(Connected)) throw new ArgumentException("Each proposed panel must have connected CAD regions.");
        // Maps region id to panel index; PanelByFace holds 0-based region indices per face, hence
        // the +1 below.
        var membership = panels.SelectMany((panel, i) => panel.Select(region => (region, i))).ToDictionary(p => p.region, p => p.i);
        return new GeometricSeamPlan(draft.Surface.DuplicateBrep(), draft.PanelByFace.Select(i => membership[i + 1]).ToArray(), Strategy, null, 0, null);
    }

    internal IEnumerable<int[][]> ControlPartitions()
    {
        // Two seed groupings: regions sharing a band on the thinnest axis, then regions sharing
        // bands on the two thinnest axes.
        var seeds = new IEnumerable<IGrouping<(int start, int end), Region>>[]
        {
            regions.GroupBy(r => (r.Bands[0], 0)), regions.GroupBy(r => (r.Bands[0], r.Bands[1]))
        };
        foreach (var seed in seeds)
        {
            var panels = seed.Select(g => g.Select(r => r.Id).ToArray()).ToArray();
            // A seed is offered only if it yields at least two panels and every panel is
            // connected.
            if (panels.Length >= 2 && panels.All(Connected)) yield return panels;
        }
        // The all-singletons grouping is yielded without any check.
        yield return regions.Select(r => new[] { r.Id }).ToArray();
    }

    /// <summary>
    /// Flood fill over the links restricted to panel members, repeated until a pass adds nothing;
    /// panel must be non-empty. For {1,3,4} with links 1–3 and 3–4, the fill reaches all three, so
    /// it returns true.
    /// </summary>
    private bool Connected(int[] panel)
    {
        var found = new HashSet<int> { panel[0] };
        var wanted = panel.ToHashSet();
        int count = 0;
        while (found.Count != count)
        {
            count = found.Count;
            foreach (var e in links) { if (found.Contains(e.From) && wanted.Contains(e.To)) found.Add(e.To); if (found.Contains(e.To) && wanted.Contains(e.From)) found.Add(e.From); }
        }
        return found.Count == panel.Length;
    }

    public void Dispose() => draft.Dispose();

    private sealed record Region(int Id, double AreaShare, int[] Bands);
    private sealed record Link(int From, int To, double RelativeLength);
    private sealed record Axis(Vector3d Direction, Point3d Origin, double Span);

    private static Axis CaptureAxis(Vector3d direction, Point3d center, Brep source)
    {
        // Flips the axis so its largest-magnitude component is positive, making band numbering
        // independent of the sign the mass properties return.
        if (new[] { direction.X, direction.Y, direction.Z }.OrderByDescending(Math.Abs).First() < 0) direction = -direction;
        var plane = new Plane(center, direction);
        // In the plane's frame Z runs along the axis, so Min.Z and Max.Z give the shell's extreme
        // extent; Origin is placed at the low end.
        var box = source.GetBoundingBox(Transform.ChangeBasis(Plane.WorldXY, plane));
        return new Axis(direction, center + direction * box.Min.Z, box.Max.Z - box.Min.Z);
    }

    /// <summary>
    /// Fraction 0 is the axis origin and 1 the far side of the shell.
    /// </summary>
    private static Plane PlaneAt(Axis axis, double fraction) => new(axis.Origin + axis.Direction * (axis.Span * fraction), axis.Direction);

    private static Plane ChooseSection(Brep source, Axis axis, double tolerance, System.Threading.CancellationToken stop)
    {
        var sampled = new List<(Plane plane, int loops, double fraction)>();
        // Prefers the sample whose section has the most curves longer than 8× tolerance, then the
        // one nearest the middle; between .42 and .58 with equal counts, the stable sort keeps
        // .42.
        foreach (var fraction in new[] { .34, .42, .5, .58, .66 })
        {
            stop.ThrowIfCancellationRequested();
            var plane = PlaneAt(axis, fraction);
            Intersection.BrepPlane(source, plane, tolerance, out var curves, out Point3d[] _);
            if (curves == null || curves.Length == 0) continue;
            var joined = Curve.JoinCurves(curves, tolerance);
            sampled.Add((plane, joined.Count(c => c.GetLength() > tolerance * 8), fraction));
            foreach (var curve in curves.Concat(joined)) curve.Dispose();
        }
        // Falls back to the midpoint when no sample intersected the shell.
        return sampled.Count == 0
            ? PlaneAt(axis, .5)
            : sampled.OrderByDescending(x => x.loops).ThenBy(x => Math.Abs(x.fraction - .5)).First().plane;
    }

    private static int OpeningCount(Brep source, double tolerance)
    {
        // Naked edges joined into closed loops are counted as openings.
        Curve[] edges = source.DuplicateNakedEdgeCurves(true, false);
        Curve[] joined = Curve.JoinCurves(edges, tolerance);
        int count = joined.Count(c => c.IsClosed);
        foreach (Curve curve in edges.Concat(joined)) curve.Dispose();
        return count;
    }

    private static void SplitRegions(List<Brep> parts, Plane plane, double extent, double area, double tolerance, System.Threading.CancellationToken stop)
    {
        // Walking backwards means appended pieces sit beyond i and are not split again by the same
        // plane.
        for (int i = parts.Count - 1; i >= 0; i--)
        {
            stop.ThrowIfCancellationRequested();
            var split = GeometricSeamPlan.SplitInPlane(parts[i], plane, extent, tolerance);
            // A split is kept only if it gives at least two valid pieces, each at least 0.6% of
            // the source area, without exceeding RegionLimit; otherwise the part stays whole and
            // the pieces are released.
            if (split.Length >= 2 && parts.Count + split.Length - 1 <= RegionLimit && split.All(p =>
            {
                if (!p.IsValid) return false;
                using var m = AreaMassProperties.Compute(p);
                return m != null && m.Area >= area * .006;
            }))
            {
                parts[i].Dispose();
                parts.RemoveAt(i);
                parts.AddRange(split);
            }
            else foreach (var piece in split) piece.Dispose();
        }
    }
}
