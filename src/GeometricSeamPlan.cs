/*
 * Builds candidate seam plans for a Rhino Brep. Each plan pairs a surface copy with a panel label
 * per face and a strategy name; radial plans also keep the revolved side and its gore count.
 * Generate tries several strategies in turn: gores on a revolved shell, smooth feature groups, the
 * branch and open-shell planners, and isoparametric sections. It lazily yields each plan that
 * validates. Tessellate turns a plan into a calculation mesh, either by meshing the Brep or by
 * building an analytic grid for a revolution. Both routes check seams and deviation before
 * CreateResult rebuilds the panels. Plans own their Brep and slit curves and must be disposed.
 */
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace CynoVel;

/// <summary>
/// PanelByFace is indexed by face index of Surface and holds that face's panel label. The
/// revolution and gore count are only supplied by RadialPlan, and they switch Tessellate to the
/// analytic grid.
/// </summary>
sealed class GeometricSeamPlan(Brep surface, int[] panelByFace, string strategy, RevSurface? revolution = null,
    int gores = 0, Curve[]? slits = null) : IDisposable
{
    internal readonly Brep Surface = surface;
    internal readonly int[] PanelByFace = panelByFace;
    internal readonly string Strategy = strategy;
    readonly RevSurface? revolution = revolution;
    readonly int gores = gores;
    /// <summary>
    /// A null slit list becomes empty, so Dispose, CadSeams and SlitOf can iterate without checks.
    /// </summary>
    readonly Curve[] slits = slits ?? [];
    public void Dispose() { Surface.Dispose(); foreach (var c in slits) c.Dispose(); }

    /// <summary>
    /// Each yielded plan is owned by the caller. An empty counts array lets each strategy use its
    /// own defaults; otherwise a strategy only yields panel counts listed in counts.
    /// </summary>
    internal static IEnumerable<GeometricSeamPlan> Generate(Brep source, int[] counts,
        double tolerance, CancellationToken cancellation)
    {
        if (!source.IsValid || source.Faces.Count == 0) { yield break; }
        // Counts here include the cap panel, so RadialPlan receives c - 1 gores. For example, 7
        // gives six gores plus the cap, and the 4 to 17 range allows 3 to 16 gores.
        if (RevolvedShell(source, tolerance) is RevSurface revolution)
            foreach (var c in counts.Length == 0 ? new[] { 7, 9, 11 } : counts)
                if (c is >= 4 and <= 17 && RadialPlan(revolution, c - 1, tolerance) is { } plan)
                    yield return plan;
        // The feature plan is kept when the number of distinct groups is above one and was
        // requested, or when a lone planar face is asked for as one panel.
        var groups = FeatureGroups(source, tolerance);
        var distinct = groups.Distinct().Count();
        if (distinct > 1 && (counts.Length == 0 || counts.Contains(distinct)) ||
            distinct == 1 && source.Faces.Count == 1 && source.Faces[0].IsPlanar(tolerance) &&
            (counts.Length == 0 || counts.Contains(1)))
            yield return new GeometricSeamPlan(source.DuplicateBrep(), groups, "features");
        // Only open shells are handed to the branch planner; the open-shell planner below
        // additionally needs more than one face.
        if (!source.IsSolid)
            foreach (var plan in BranchSeamPlanner.Generate(source, counts, tolerance, cancellation))
                yield return plan;
        if (!source.IsSolid && source.Faces.Count > 1)
            foreach (var plan in OpenShellSeamPlanner.Generate(source, counts, tolerance, cancellation))
                yield return plan;
        // A single curved open face is cut into count strips. A count of 1 yields the whole face
        // with the zeroed label array, so it becomes panel 0.
        if (!source.IsSolid && source.Faces.Count == 1 && !source.Faces[0].IsPlanar(tolerance))
            foreach (var count in counts.Length == 0 ? new[] { 1, 2, 4, 6 } : counts)
                if (count == 1) { yield return new GeometricSeamPlan(source.DuplicateBrep(), new int[1], "sections"); }
                else if (count >= 2 && count <= 12)
                {
                    // Both parameter directions are tried. The sections run along the axis
                    // direction and are spaced along the other direction, which must be open so
                    // that count - 1 cuts give exactly count pieces.
                    var axis = 0;
                    while (axis < 2)
                    {
                        if (!source.Faces[0].IsClosed(1 - axis))
                        {
                            var sections = new List<Curve>();
                            try
                            {
                                var domain = source.Faces[0].Domain(1 - axis);
                                // The guide is the isocurve through the middle of the face across
                                // the cut direction. It is used to space the cuts by arc length
                                // instead of by raw parameter.
                                using var guide = source.Faces[0].IsoCurve(1 - axis, source.Faces[0].Domain(axis).Mid);
                                for (var i = 1; i < count; i++)
                                {
                                    // Cuts sit at fractions of the guide's length; with count 4
                                    // they fall at 25%, 50% and 75%. If the guide is missing or
                                    // the conversion fails, the uniform parameter fraction is
                                    // used.
                                    var parameter = (double)i / count;
                                    if (guide is not null && guide.NormalizedLengthParameter(parameter, out var length))
                                        parameter = guide.Domain.NormalizedParameterAt(length);
                                    sections.AddRange(source.Faces[0].TrimAwareIsoCurve(axis,
                                        domain.ParameterAt(parameter)) ??
                                        []);
                                }
                                // A split is accepted only when it is valid and has exactly count
                                // faces. Labels are then taken straight from face order as 0 to
                                // count - 1.
                                if (sections.Count > 0 && source.Faces[0].Split(sections, tolerance) is { } split)
                                {
                                    if (!split.IsValid || split.Faces.Count != count) split.Dispose();
                                    else
                                        yield return new GeometricSeamPlan(split,
                                            [.. Enumerable.Range(0, count)], "sections");
                                }
                            }
                            finally { foreach (var curve in sections) curve.Dispose(); }
                        }
                        axis++;
                    }
                }
    }
    /// <summary>
    /// Cuts the source with a square plate of side 2 * extent centred on the plane origin. A failed
    /// split gives an empty array, and the caller owns any pieces returned.
    /// </summary>
    internal static Brep[] SplitInPlane(Brep source, Plane plane, double extent, double tolerance)
    {
        var size = new Interval(-extent, extent);
        using var face = new PlaneSurface(plane, size, size);
        using var plate = Brep.CreateFromSurface(face);
        return source.Split(plate, tolerance) ?? [];
    }
    /// <summary>
    /// Tags every input face with a fresh Guid and joins the panels. It then recovers each joined
    /// face's panel index from the Guid it still carries. The inputs are not disposed here, and the
    /// slits are duplicated so that the plan owns its own copies.
    /// </summary>
    internal static GeometricSeamPlan? JoinPanels(IReadOnlyList<Brep> panels, double tolerance, string strategy,
        IEnumerable<Curve>? slits = null)
    {
        var labels = new Dictionary<Guid, int>();
        for (var i = 0; i < panels.Count; i++)
            foreach (var face in panels[i].Faces)
            {
                var id = Guid.NewGuid(); face.Id = id; labels.Add(id, i);
            }
        var local = Brep.JoinBreps(panels, tolerance) ?? [];
        // The join must produce one valid Brep with the same number of faces, each still carrying
        // a known id. Anything else means faces were merged or lost, so the result is disposed and
        // null returned.
        if (local.Length == 1 && local[0].IsValid && local[0].Faces.Count == labels.Count &&
            local[0].Faces.All(f => labels.ContainsKey(f.Id)))
            return new GeometricSeamPlan(local[0], [.. local[0].Faces.Select(f => labels[f.Id])], strategy,
                slits: slits?.Select(c => c.DuplicateCurve()).ToArray());
        foreach (var brep in local) brep.Dispose();
        return null;
    }
    /// <summary>
    /// Accepts a solid of two or three faces with exactly one curved side, such as a tube with
    /// caps. The side is sliced into bands equal parameter intervals along its closed direction,
    /// the planar faces are kept, and everything is rejoined. A null result means the shape or the
    /// rejoin did not qualify.
    /// </summary>
    internal static GeometricSeamPlan? CappedWall(Brep source, int bands, double tolerance,
        CancellationToken stop)
    {
        if (!source.IsSolid || source.Faces.Count is < 2 or > 3) return null;
        var sides = source.Faces.Where(f => !f.IsPlanar(tolerance)).ToArray();
        if (sides.Length != 1) return null;
        var side = sides[0];
        var vertical = side.IsClosed(0);
        // A side closed in both directions or in neither has no single closed direction to slice,
        // so it is rejected.
        if (vertical == side.IsClosed(1)) return null;
        var span = side.Domain(vertical ? 0 : 1);
        var panels = new List<Brep>();
        try
        {
            // Slices are trimmed from the underlying surface using full parameter intervals. With
            // bands 4 on a domain from 0 to 1, the slices are 0 to .25, .25 to .5, and so on.
            var surface = side.UnderlyingSurface()!;
            for (var i = 0; i < bands; i++)
            {
                stop.ThrowIfCancellationRequested();
                var interval = new Interval(span.ParameterAt((double)i / bands),
                    span.ParameterAt((double)(i + 1) / bands));
                using var trimmed = surface.Trim(
                    vertical ? interval : side.Domain(0), vertical ? side.Domain(1) : interval);
                if (trimmed is null) return null;
                panels.Add(trimmed.ToBrep());
            }
            // The remaining faces become extra panels after the band panels, so bands take labels
            // 0 to bands - 1.
            panels.AddRange(source.Faces.Where(f => f.FaceIndex != side.FaceIndex)
                .Select(f => f.DuplicateFace(false)));
            if (panels.Any(p => p is null || !p.IsValid)) return null;
            var plan = JoinPanels(panels, tolerance, "cappedWall");
            if (plan is null) return null;
            // The rejoined Brep must still be solid and match the source area to within 0.1%. For
            // example, areas of 1000.5 against 1000 differ by 0.0005 and pass.
            using var originalArea = AreaMassProperties.Compute(source);
            using var joinedArea = AreaMassProperties.Compute(plan.Surface);
            if (plan.Surface.IsSolid && originalArea is not null && joinedArea is not null &&
                Math.Abs(joinedArea.Area / originalArea.Area - 1) <= 0.001) return plan;
            plan.Dispose(); return null;
        }
        finally { foreach (var panel in panels) panel?.Dispose(); }
    }

    /// <summary>
    /// Union-find over faces. Two faces meeting at an edge are merged when both are planar or both
    /// curved, and the edge is smooth within 30 degrees. Each face's label is the index of its
    /// group's root face, so labels need not run from 0.
    /// </summary>
    static int[] FeatureGroups(Brep source, double tolerance)
    {
        var parents = Enumerable.Range(0, source.Faces.Count).ToArray();
        var planar = source.Faces.Select(f => f.IsPlanar(tolerance)).ToArray();
        int Find(int i) { while (parents[i] != i) i = parents[i]; return i; }
        foreach (var edge in source.Edges)
        {
            // Edges touching one face, or more than two, never merge groups.
            var faces = edge.AdjacentFaces().Distinct().ToArray();
            if (faces.Length == 2 && planar[faces[0]] == planar[faces[1]] &&
                edge.IsSmoothManifoldEdge(Math.PI / 6)) parents[Find(faces[1])] = Find(faces[0]);
        }
        return Enumerable.Range(0, parents.Length).Select(Find).ToArray();
    }
    /// <summary>
    /// Recognises a solid made of one planar cap and one full 360 degree revolution. The cap has a
    /// single loop bounded by one circular edge, centred on the axis and perpendicular to it. The
    /// profile has one end on the axis and the other on that circle. It returns the side surface,
    /// or null otherwise.
    /// </summary>
    static RevSurface? RevolvedShell(Brep source, double tolerance)
    {
        if (!source.IsSolid || source.Faces.Count != 2) return null;
        var cap = source.Faces.FirstOrDefault(f => f.IsPlanar(tolerance));
        // With exactly two faces, 1 - cap.FaceIndex is the index of the other face.
        if (cap is null || source.Faces[1 - cap.FaceIndex].UnderlyingSurface() is not RevSurface side ||
            Math.Abs(side.Angle.Length - 2 * Math.PI) > 1e-8 || cap.Loops.Count != 1) return null;
        var outer = cap.AdjacentEdges().Distinct().ToArray();
        if (outer.Length != 1 || !source.Edges[outer[0]].TryGetCircle(out var rim, tolerance)) return null;
        var center = rim.Center;
        if (center.DistanceTo(side.Axis.ClosestPoint(rim.Center, false)) > tolerance ||
            Math.Abs(Vector3d.Multiply(rim.Plane.Normal, side.Axis.UnitTangent)) < 1 - 1e-8) return null;
        var start = side.Curve.PointAtStart; var end = side.Curve.PointAtEnd;
        // At least one profile end must touch the axis, closing the shell at a tip.
        if (start.DistanceTo(side.Axis.ClosestPoint(start, false)) > tolerance &&
            end.DistanceTo(side.Axis.ClosestPoint(end, false)) > tolerance) return null;
        // The end farther from the axis is taken as the rim end and must lie on the rim circle,
        // both in radius and in its plane.
        var point = start.DistanceTo(side.Axis.ClosestPoint(start, false)) >
                    end.DistanceTo(side.Axis.ClosestPoint(end, false)) ? start : end;
        return Math.Abs(point.DistanceTo(rim.Center) - rim.Radius) > tolerance ||
               Math.Abs(Vector3d.Multiply(point - rim.Center, rim.Plane.Normal)) > tolerance ? null : side;
    }
    /// <summary>
    /// Rebuilds the side as gores revolution pieces, each spanning 2π / gores from Angle.Min; for
    /// example, six gores give 60 degrees each. From each piece it takes the edge arc centred on
    /// and perpendicular to the axis. These arcs must form exactly one planar cap, and the join
    /// must give a solid with gores + 1 faces. Panel labels are the face indices.
    /// </summary>
    static GeometricSeamPlan? RadialPlan(RevSurface side, int gores, double tolerance)
    {
        var panels = new List<Brep>();
        var curves = new List<Curve>();
        try
        {
            for (var i = 0; i < gores; i++)
            {
                using var surface = RevSurface.Create(side.Curve, side.Axis,
                    side.Angle.Min + 2 * Math.PI * i / gores, side.Angle.Min + 2 * Math.PI * (i + 1) / gores);
                if (surface is null || surface.ToBrep() is not { } panel) return null;
                panels.Add(panel);
                var axis = side.Axis;
                var meridian = panel.Edges.FirstOrDefault(e => e.TryGetArc(out var arc, tolerance) &&
                    arc.Center.DistanceTo(axis.ClosestPoint(arc.Center, false)) <= tolerance &&
                    Math.Abs(Vector3d.Multiply(arc.Plane.Normal, axis.UnitTangent)) > 1 - 1e-8);
                if (meridian is null) return null;
                curves.Add(meridian.DuplicateCurve());
            }
            var caps = Brep.CreatePlanarBreps(curves, tolerance);
            if (caps is null) return null;
            // Caps are added to panels before the count check so the finally block disposes them
            // on every path.
            panels.AddRange(caps);
            if (caps.Length != 1) return null;
            var joined = Brep.JoinBreps(panels, tolerance);
            if (joined is null) return null;
            // joined[0] passes to the plan together with the side surface and the gore count,
            // which Tessellate later uses for the analytic grid.
            if (joined.Length == 1 && joined[0].IsValid && joined[0].IsSolid && joined[0].Faces.Count == gores + 1)
                return new GeometricSeamPlan(joined[0], Enumerable.Range(0, gores + 1).ToArray(), "radial",
                    side, gores);
            foreach (var brep in joined) brep.Dispose();
            return null;
        }
        finally
        {
            foreach (var panel in panels) panel.Dispose();
            foreach (var curve in curves) curve.Dispose();
        }
    }
    // Radial generators own Circle/Rev settings that this generic remesh does not carry.
    internal bool CanResample => Strategy is "branches" or "balance" or "fork" or "regions";

    /// <summary>
    /// Plans built from a revolution use the analytic grid. All others mesh the Brep, where coarser
    /// raises the minimum edge length and switches on an extra area check.
    /// </summary>
    internal GeometricSeamMesh Tessellate(double meshingTolerance, double tolerance, double maxEdge,
        CancellationToken cancellation, bool coarser = false)
    {
        if (revolution is not null) return TessellateRevolution(meshingTolerance, maxEdge, cancellation);
        // Wide shells overrun Rhino's area crowding from the release tolerance.  Adding a
        // local grid and one coarser interval restores the 100 mm target without our own
        // CAD-point sampling, which otherwise missed equal-strain cracks between samples.
        var minimumEdge = coarser ? Surface.GetBoundingBox(true).Diagonal.Length / 72 : 0;
        if (maxEdge > 0) minimumEdge = Math.Min(minimumEdge, maxEdge * 0.5);
        return TessellateJoined(meshingTolerance, tolerance, maxEdge, minimumEdge, cancellation);
    }

    /// <summary>
    /// Meshes the Brep face by face, labels each triangle by its face's panel, and welds the
    /// meshes. It then traces seam paths between panels and along slits. Above 1500 vertices the
    /// mesh is reduced with seam and boundary vertices locked, and the seams are remapped to the
    /// reduced mesh. Every step that could break the seams or panel mapping throws
    /// ArgumentException.
    /// </summary>
    GeometricSeamMesh TessellateJoined(double meshingTolerance, double tolerance, double maxEdge,
        double minimumEdge, CancellationToken cancellation)
    {
        // Mesh tolerance is also Rhino's normal-proxy correction.  Below 0.8 mm heavy
        // twist grows thousands of unnecessary cells without improving any reported area.
        var meshingParameters = new MeshingParameters
        {
            Tolerance = Math.Clamp(meshingTolerance, minimumEdge > 0 ? 1.4 : 0.8, 3), MaximumEdgeLength = maxEdge,
            MinimumEdgeLength = minimumEdge, SimplePlanes = true, JaggedSeams = false, GridMinCount = 0,
            RefineGrid = true
        };
        // Rhino returns one mesh per Brep face, so panels[p] pairs with PanelByFace[p]; the length
        // check below enforces this.
        var panels = Mesh.CreateFromBrep(Surface, meshingParameters)
            ?? throw new ArgumentException("Rhino could not mesh the CAD panels.");
        try
        {
            using var joined = new Mesh();
            if (panels.Length != PanelByFace.Length)
                throw new ArgumentException("The CAD faces could not all be mapped to calculation meshes.");
            var faceGroups = new List<int>();
            for (var p = 0; p < panels.Length; p++)
            {
                cancellation.ThrowIfCancellationRequested();
                var panel = panels[p];
                // Quads are split before counting so faceGroups gets one entry per triangle, in
                // the same order as the faces appended to joined.
                panel.Faces.ConvertQuadsToTriangles();
                faceGroups.AddRange(Enumerable.Repeat(PanelByFace[p], panel.Faces.Count));
                joined.Append(panel);
            }
            // Align repeats Rhino's nonzero meshing tolerance; adjacent faces otherwise keep
            // up to one tolerance of duplicate seam width and the reported threshold becomes 0/2.
            joined.Vertices.Align(tolerance * .1, true, true);
            // The preparation may alter faces, so the face count is compared with faceGroups again
            // before labels are trusted.
            AutoSeamService.PrepareAndCheck(joined, Surface.IsSolid);
            if (joined.Faces.Count != faceGroups.Count)
                throw new ArgumentException("Meshing changed the CAD panel mapping.");
            var faces = LinkedPattern.GetFaces(joined);
            var borders = SurfaceSeamPartition.BuildEdges(faces);
            var positions = joined.Vertices.ToPoint3dArray();
            // An edge key holds one vertex index in its high 32 bits and the other in its low 32
            // bits. An edge belongs to a slit when both ends and the midpoint lie on it, with the
            // midpoint allowed at least 0.25. The result is the slit's index, or -1.
            int SlitOf(long key)
            {
                var a = positions[(int)(key >> 32)];
                var b = positions[(int)key];
                return Array.FindIndex(slits, slit => OnCurve(slit, a, tolerance) &&
                    OnCurve(slit, b, tolerance) && OnCurve(slit, (a + b) * .5, Math.Max(tolerance, .25)));
            }
            // Only interior edges count, and they must lie between two panels or along a slit
            // inside one panel. They are grouped by unordered panel pair and slit; for example,
            // panels 2 and 0 with no slit form group (0, 2, -1). Each group is then traced into
            // vertex paths.
            var seamPaths = borders.Where(e => e.Value.Count == 2)
                .Select(e => (e, A: faceGroups[e.Value[0]], B: faceGroups[e.Value[1]]))
                .Select(e => (e.e, e.A, e.B, Slit: e.A == e.B ? SlitOf(e.e.Key) : -1))
                .Where(e => e.A != e.B || e.Slit >= 0)
                .GroupBy(e => (Math.Min(e.A, e.B), Math.Max(e.A, e.B), e.Slit))
                .SelectMany(g => SurfaceSeamPartition.Trace(g.Select(e => e.e.Key), new HashSet<long>()))
                .ToArray();
            // Support-plate folds and cylindrical slits exist only in CAD curves. The
            // recalculated mesh must contain both, while its wider panels remain separated.
            var curveGeometry = CadSeams();
            // Seams must exist in both the mesh and the CAD curves, or in neither.
            if ((seamPaths.Length == 0) != (curveGeometry.Length == 0))
                throw new ArgumentException("Meshing did not preserve the CAD seams.");
            // Keep vertices exactly on CAD open boundaries or seams. Welding by distance can
            // merge the top lip into the first fold when Rhino's mesh deviates by a few mm.
            var locked = seamPaths.SelectMany(path => path).ToHashSet();
            bool OnSeam(int i) => curveGeometry.Any(e => OnCurve(e, positions[i], tolerance));
            if (locked.Any(i => !OnSeam(i)))
                throw new ArgumentException("A calculation seam vertex does not lie on its CAD seam.");
            var deviation = 0d;
            // Reduction works on a copy, so joined stays available as the reference for boundary
            // and distance checks.
            var reduced = joined.Vertices.Count > 1500 ? joined.DuplicateMesh() : null;
            try
            {
                var result = reduced ?? joined;
                if (reduced is not null)
                {
                    var naked = joined.GetNakedEdgePointStatus();
                    // Open boundary vertices and seam vertices must survive reduction; 1350 of
                    // them leave too little room under the 1500 budget.
                    var required = Enumerable.Range(0, positions.Length).Where(i => naked[i] || locked.Contains(i))
                        .Select(i => new ComponentIndex(ComponentIndexType.MeshVertex, i)).ToArray();
                    if (required.Length >= 1350)
                        throw new ArgumentException("The CAD seams exceed the calculation vertex budget.");
                    var reduce = new ReduceMeshParameters
                    {
                        DesiredPolygonCount = joined.Faces.Count - 2 * (positions.Length - 1430), Accuracy = minimumEdge > 0 ? 9 : 8,
                        AllowDistortion = true, NormalizeMeshSize = false,
                        LockedComponents = required,
                        CancelToken = cancellation
                    };
                    if (reduce.DesiredPolygonCount <= 0 || !reduced.Reduce(reduce, false))
                        throw new ArgumentException("Could not simplify the interior calculation mesh.");
                    cancellation.ThrowIfCancellationRequested();
                    try { AutoSeamService.PrepareAndCheck(reduced, Surface.IsSolid); }
                    catch (ArgumentException ex)
                    {
                        throw new ArgumentException("Mesh simplification damaged the calculation mesh. " + ex.Message, ex);
                    }
                    // The open boundary of the reduced mesh must equal the original one exactly.
                    if (!MeshPrepareCommand.Boundary(joined).AsSpan().SequenceEqual(MeshPrepareCommand.Boundary(reduced)))
                        throw new ArgumentException("Mesh simplification changed a CAD opening boundary.");
                    // Distance is sampled both ways, so both gaps and overshoots are caught.
                    deviation = Math.Max(MeshReduceCommand.SampledDistance(joined, reduced),
                        MeshReduceCommand.SampledDistance(reduced, joined));
                    if (deviation > Math.Max(3, meshingTolerance))
                        throw new ArgumentException($"The calculation mesh reduction deviates by {deviation:F2} mm.");
                    // Seam indices are remapped by exact coordinates, which locked vertices must
                    // keep. Two reduced-mesh vertices with equal coordinates make ToDictionary throw.
                    var byPoint = reduced.Vertices.ToPoint3dArray().Select((p, i) => (p, i)).ToDictionary(v => v.p, v => v.i);
                    // The locked vertices were found by coordinates on the pre-reduced mesh.
                    if (required.Any(v => !byPoint.ContainsKey(positions[v.Index])))
                        throw new ArgumentException("Mesh reduction altered a CAD seam or boundary vertex.");
                    // Old seam vertex indices are turned into reduced indices through their
                    // unchanged coordinates.
                    seamPaths = seamPaths.Select(path => path.Select(i => byPoint[positions[i]]).ToArray()).ToArray();
                    faces = LinkedPattern.GetFaces(reduced);
                }
                if (result.Vertices.Count > 1500) throw new ArgumentException("The calculation mesh exceeds 1500 vertices.");
                borders = SurfaceSeamPartition.BuildEdges(faces);
                // Each consecutive vertex pair along a seam must still be an edge shared by
                // exactly two faces.
                if (seamPaths.SelectMany(p => p.Zip(p.Skip(1), PatternCore.EdgeKey)).Any(e => !borders.TryGetValue(e, out var fs) || fs.Count != 2))
                    throw new ArgumentException("The calculation mesh lost an internal CAD seam.");
                // Sampling the finite calculation mesh cannot certify every point of an infinite CAD
                // surface. Meshing the Brep itself with the same 16 mm ceiling bounds the reported
                // area error of the calculation mesh without retaining equal-strain crack lines.
                if (minimumEdge > 0)
                {
                    using var exact = new Mesh();
                    var parameters = new MeshingParameters
                    {
                        Tolerance = .4, MaximumEdgeLength = 16, SimplePlanes = true, JaggedSeams = false,
                        RefineGrid = true
                    };
                    // Each Brep face mesh is appended and then disposed.
                    foreach (var piece in Mesh.CreateFromBrep(Surface, parameters) ?? [])
                        using (piece) exact.Append(piece);
                    if (exact.Faces.Count == 0) throw new ArgumentException("Could not verify the coarser tessellation.");
                    cancellation.ThrowIfCancellationRequested();
                    deviation = Math.Max(deviation, Math.Max(MeshReduceCommand.SampledDistance(exact, result),
                        MeshReduceCommand.SampledDistance(result, exact)));
                    if (deviation > Math.Max(3, meshingTolerance))
                        throw new ArgumentException($"The coarser CAD sampling deviates by {deviation:F2} mm.");
                }
                // P3 points, face lists, seams and deviation are handed to CreateResult, which
                // checks the panels before building the result.
                var finalPoints = result.Vertices.ToPoint3dArray().Select(p => new P3(p.X, p.Y, p.Z)).ToArray();
                return CreateResult(finalPoints, faces, seamPaths, curveGeometry, deviation);
            }
            finally { reduced?.Dispose(); }
        }
        finally { foreach (var panel in panels) panel.Dispose(); }
    }
    /// <summary>
    /// Builds a grid mesh straight from the revolution profile. Rows follow profile stations,
    /// columns run around the axis in gores equal sectors, and the far end and the cap centre are
    /// single axis vertices joined by fans. Seams are known grid lines, and deviation is sampled
    /// against the analytic surface.
    /// </summary>
    GeometricSeamMesh TessellateRevolution(double tolerance, double maxEdge, CancellationToken cancellation)
    {
        var side = revolution!; using var profile = side.Curve.DuplicateCurve();
        var axis = side.Axis;
        // The profile is reversed when needed so that it starts at the rim end, farther from the
        // axis, and ends at the tip. Row 0 is then the rim and the end vertex closes the tip.
        if (profile.PointAtStart.DistanceTo(axis.ClosestPoint(profile.PointAtStart, false)) <
            profile.PointAtEnd.DistanceTo(axis.ClosestPoint(profile.PointAtEnd, false)))
            profile.Reverse();
        // each is the number of columns per gore, at least 3. For example, 6 gores give 7 columns
        // and 42 around, while 16 gores give 3 and 48.
        var each = Math.Max(3, (int)Math.Ceiling(40.0 / gores));
        var around = each * gores;
        // The default grid cell is near 68 mm. The sectors make the same axial aspect
        // elsewhere; very heavy twist gets about four nodes per 100 mm of arc around
        // itself so Rhino's flattened sum approaches the CAD surface.
        var aroundTarget = tolerance < 1 ? 62d : 68d;
        if (maxEdge > 0) aroundTarget = Math.Min(aroundTarget, maxEdge);
        // Rows are capped so that rows * around + 2 vertices stay within 1500. Gores 3 to 16
        // give around at most 52, so the cap is at least 28 and never under the floor of 12.
        // Example: a 1000 profile at 68 gives 15 rows.
        var rows = Math.Clamp((int)Math.Ceiling(profile.GetLength() / aroundTarget),
            12, 1498 / around);
        // Returns rows + 1 parameters. Row r uses parameters[r], the last is
        // replaced by the single axis vertex, and the deviation loop reads parameters[r + 1].
        var parameters = MeridianStations(profile, rows);
        // Vertex lastGrid is the tip on the axis and bottom is the cap centre; they are added
        // right after the grid rows.
        var lastGrid = rows * around;
        var bottom = lastGrid + 1;
        int Index(int row, int col) => row * around + col % around;
        var apex = axis.ClosestPoint(profile.PointAtStart, false);
        // The winding is flipped when the tip lies behind the cap centre along the axis tangent,
        // so face orientation follows the axis direction.
        var reverse = Vector3d.Multiply(axis.UnitTangent, profile.PointAtEnd - apex) < 0;
        using var mesh = new Mesh();
        mesh.Vertices.UseDoublePrecisionVertices = true;
        Point3d At(double parameter, double column)
        {
            var p = profile.PointAt(parameter);
            // Columns may be fractional, which lets the deviation loop sample between grid lines.
            p.Transform(Transform.Rotation(side.Angle.Min + 2 * Math.PI * column / around,
                axis.UnitTangent, axis.From));
            return p;
        }
        void Tri(int a, int b, int c) => mesh.Faces.AddFace(a, reverse ? c : b, reverse ? b : c);
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < around; c++)
                mesh.Vertices.Add(At(parameters[r], c));
        mesh.Vertices.Add(axis.ClosestPoint(profile.PointAtEnd, false));
        mesh.Vertices.Add(apex);
        for (var gore = 0; gore < gores; gore++)
        {
            for (var r = 0; r < rows - 1; r++)
                for (var columnInGore = 0; columnInGore < each; columnInGore++)
                {
                    var col = gore * each + columnInGore;
                    var a = Index(r, col); var b = Index(r, col + 1);
                    var c = Index(r + 1, col + 1); var d = Index(r + 1, col);
                    // The diagonal direction mirrors about the gore middle and alternates by row.
                    // With each 7, columns 0 to 3 use diagonal a to c on even rows and b to d on
                    // odd rows.
                    if (2 * columnInGore < each == (r % 2 == 0)) { Tri(a, b, c); Tri(a, c, d); }
                    else { Tri(a, b, d); Tri(b, c, d); }
                }
            // The last row is fanned to the tip vertex one gore at a time.
            for (var col = gore * each; col < (gore + 1) * each; col++)
                Tri(Index(rows - 1, col), Index(rows - 1, col + 1), lastGrid);
        }
        // The rim row is fanned to the cap centre in reversed order, because the cap faces the
        // opposite way.
        for (var col = 0; col < around; col++)
            Tri(Index(0, col + 1), Index(0, col), bottom);
        AutoSeamService.PrepareAndCheck(mesh, true);
        var seamPaths = new List<int[]>();
        int[] RowIndices(int row, int start, int count) =>
            Enumerable.Range(start, count).Select(col => Index(row, col)).ToArray();
        // Each gore adds two seams: a meridian from the rim to the tip along its first column, and
        // a rim arc across its columns. Index wraps the last gore's arc back to column 0.
        for (var gore = 0; gore < gores; gore++)
        {
            var start = gore * each;
            seamPaths.Add([.. Enumerable.Range(0, rows).Select(row => Index(row, start)), lastGrid]);
            seamPaths.Add([.. RowIndices(0, start, each + 1)]);
        }
        var deviation = 0d;
        // Only the first gore is sampled, both mid-row and mid-column on each row. The last row
        // reads parameters[rows], the profile end.
        for (var r = 0; r < rows; r++)
        {
            cancellation.ThrowIfCancellationRequested();
            var mid = (parameters[r] + parameters[r + 1]) * .5;
            for (var c = 0; c < each; c++)
            {
                var patch = At(mid, c + .5);
                deviation = Math.Max(deviation, mesh.ClosestPoint(patch).DistanceTo(patch));
                var interior = At(parameters[r], c + .5);
                deviation = Math.Max(deviation, mesh.ClosestPoint(interior).DistanceTo(interior));
            }
        }
        if (deviation > Math.Max(3, tolerance))
            throw new ArgumentException($"The analytic sampling deviates by {deviation:F2} mm at the calculation vertex budget.");
        var points = mesh.Vertices.ToPoint3dArray().Select(p => new P3(p.X, p.Y, p.Z)).ToArray();
        return CreateResult(points, LinkedPattern.GetFaces(mesh), [.. seamPaths], CadSeams(), deviation);
    }
    /// <summary>
    /// Places sectionCount + 1 profile parameters. It starts from sectionCount / 2 equal-length
    /// divisions, then bisects in parameter the interval whose chord strays farthest, sampled at
    /// 1/4, 1/2 and 3/4. For example, 15 starts with 8 stations and adds 8 more to reach 16.
    /// </summary>
    static double[] MeridianStations(Curve profile, int sectionCount)
    {
        double Deviation(double start, double end)
        {
            var chord = new Line(profile.PointAt(start), profile.PointAt(end));
            return new[] { .25, .5, .75 }.Max(fraction =>
                chord.DistanceTo(profile.PointAt(start + (end - start) * fraction), true));
        }
        var count = sectionCount / 2;
        var stations = profile.DivideByCount(count, true)?.ToList();
        if (stations is null || stations.Count != count + 1)
            throw new ArgumentException("The analytic meridian could not be sampled.");
        var errors = stations.Zip(stations.Skip(1), Deviation).ToList();
        while (stations.Count <= sectionCount)
        {
            var worst = errors.IndexOf(errors.Max());
            var first = stations[worst]; var second = stations[worst + 1];
            var middle = (first + second) * .5;
            stations.Insert(worst + 1, middle);
            errors[worst] = Deviation(first, middle);
            errors.Insert(worst + 1, Deviation(middle, second));
        }
        return [.. stations];
    }
    /// <summary>
    /// True when the closest point on the curve lies within tolerance of p.
    /// </summary>
    static bool OnCurve(Curve curve, Point3d p, double tolerance) =>
        curve.ClosestPoint(p, out var t) && curve.PointAt(t).DistanceTo(p) <= tolerance;
    /// <summary>
    /// Brep edges whose faces carry two different panel labels, followed by the slits; open
    /// boundary edges have one face and are left out.
    /// </summary>
    Curve[] CadSeams() => [
        .. Surface.Edges.Where(e => e.AdjacentFaces().Select(i => PanelByFace[i]).Distinct().Count() == 2).Cast<Curve>(),
        .. slits];

    /// <summary>
    /// Reports the strategy, the panel count as distinct labels, and the seams as JSON curves,
    /// without meshing.
    /// </summary>
    internal GeometricSeamPreview Preview(bool meshPrepared, string reason) =>
        new(Strategy, PanelByFace.Distinct().Count(),
            [.. CadSeams().Select(SaveCurve)], meshPrepared, reason);
    /// <summary>
    /// Cuts the mesh along the seam paths into pieces. There must be one piece per distinct panel
    /// label, and each must pass the panel boundary check, which also accounts for slits. The
    /// reported seam length is the summed length of the CAD curves.
    /// </summary>
    GeometricSeamMesh CreateResult(P3[] points, int[][] faces, int[][] paths, Curve[] curves, double deviation)
    {
        var pieces = PatternTopology.Rebuild(points.Length, faces, paths).ToArray();
        if (pieces.Length != PanelByFace.Distinct().Count() ||
            !pieces.All(p => SurfaceSeamPartition.HasPanelTopology(p, true,
                slits.Length > 0)))
            throw new ArgumentException("The CAD seams do not form separate panels with valid boundaries.");
        return new(Strategy, points, faces, new(paths, pieces),
            [.. curves.Select(SaveCurve)], curves.Sum(e => e.GetLength()),
            deviation);
    }
    /// <summary>
    /// Serialises a standalone duplicate, so Brep edges and slit curves are written the same way.
    /// </summary>
    static string SaveCurve(Curve edge)
    { using var copy = edge.DuplicateCurve(); return copy!.ToJSON(new SerializationOptions()); }
}
