using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CynoVel;

[SuppressMessage("Globalization", "CA1303", Justification = "CynoVel is an English-only Rhino plug-in.")]
[SuppressMessage("Security", "CA5351", Justification = "SHA-1 fingerprints local Rhino geometry, not a security boundary.")]
[SuppressMessage("SonarQube", "S1066", Justification = "These guard branches check different validation failures.")]
[SuppressMessage("SonarQube", "S1075", Justification = "The association key is versioned by value, not URI path semantics.")]
[SuppressMessage("SonarQube", "S3358", Justification = "Deterministic association keys are clearer as named lazy matches.")]
[SuppressMessage("SonarQube", "S6602", Justification = "Rhino geometry is fixed three-dimensional values.")]
[SuppressMessage("Maintainability", "S107", Justification = "The association algorithm has necessarily broad inputs.")]
[SuppressMessage("Maintainability", "S3776", Justification = "Tracked replacement intentionally keeps validation and rollback together.")]
[SuppressMessage("Maintainability", "S4136", Justification = "Repeated Heavy accessors are clearer than temporary aliases.")]
[SuppressMessage("Maintainability", "S3267", Justification = "Rhino composite geometry uses imperative transaction handling.")]
[SuppressMessage("Critical Code Smell", "S3878", Justification = "Keep local method scope explicit for atomic plug-in behavior.")]
[SuppressMessage("Performance", "MA0140", Justification = "Synchronous Rhino UI workflow requires a synchronous call point.")]
internal static class LinkedTrace
{
    internal const string Key = "CynoVel.TraceData";

    internal static RhinoObject[] ForPatterns(RhinoDoc doc, IEnumerable<Guid> ids)
    {
        // Ids are compared in their default Guid string form, the same form used when they are
        // stored.
        HashSet<string> targets = ids.Select(id => id.ToString()).ToHashSet();
        return
        [
            .. Objects(doc)
                .Where(o =>
                {
                    TraceDefinition association = Raw(o);
                    return targets.Contains(association.TargetId)
                        || (association.TargetIds ?? []).Any(targets.Contains);
                })
        ];
    }

    internal static bool HasPatterns(RhinoDoc doc, IEnumerable<Guid> ids)
    {
        HashSet<string> targets = ids.Select(id => id.ToString()).ToHashSet();
        return Objects(doc).Any(o =>
        {
            TraceDefinition association = Raw(o);
            return targets.Contains(association.TargetId)
                || (association.TargetIds ?? []).Any(targets.Contains);
        });
    }

    // One representative per family is enough because Execute rebuilds the whole family.
    // Representatives are captured before any rebuild replaces or deletes members.
    internal static void RebuildForPatterns(RhinoDoc doc, IEnumerable<Guid> ids)
    {
        HashSet<string> targets = ids.Select(id => id.ToString()).ToHashSet();
        RhinoObject[] representatives = [
            .. Objects(doc)
                .Where(o =>
                {
                    TraceDefinition association = Raw(o);
                    return targets.Contains(association.TargetId)
                        || (association.TargetIds ?? []).Any(targets.Contains);
                })
                .GroupBy(Family)
                .Select(g => g.First())];
        foreach (RhinoObject trace in representatives)
        {
            Execute(doc, trace, "Rebuild", null);
        }
    }

    // Hidden and locked objects are included, so locked fragments are found and rejected by
    // Editable rather than skipped.
    private static List<RhinoObject> Objects(RhinoDoc doc)
    {
        ObjectEnumeratorSettings settings = new()
        {
            NormalObjects = true,
            HiddenObjects = true,
            LockedObjects = true,
        };
        return [.. doc.Objects.GetObjectList(settings)
            .Where(o => !string.IsNullOrEmpty(o.Attributes.GetUserString(Key)))];
    }

    // An unparseable definition throws, so one corrupt trace aborts any scan over the document.
    private static TraceDefinition Raw(RhinoObject obj) =>
        PatternJson.Read<TraceDefinition>(obj.Attributes.GetUserString(Key))
        ?? throw new ArgumentException("Invalid trace association.");

    private static void Editable(RhinoObject obj)
    {
        if (obj.IsLocked || obj.IsReference)
        {
            throw new ArgumentException("A related trace is locked or referenced.");
        }
    }

    // Upgrades version-1 data in memory to the version-2 shape and does not write it back. The
    // upgraded form is stored only when a Changes commit rewrites the fragment. The family id
    // becomes the object's own id, which matches Family.
    private static TraceDefinition Normalize(RhinoDoc doc, RhinoObject obj)
    {
        TraceDefinition data = Raw(obj);
        data.Validate();
        if (data.Version >= 2) {return data;}
        RhinoObject target = doc.Objects.FindId(Guid.Parse(data.TargetId))
            ?? throw new ArgumentException("Trace target no longer exists.");
        LinkedPatternData link = LinkedPattern.Read(doc, target);
        if (link.SourceId != data.SourceId)
        {
            throw new ArgumentException("Trace target source has changed.");
        }
        data.Version = 2;
        data.FamilyId = obj.Id.ToString();
        data.GroupId = link.GroupId;
        data.TargetIds = [data.TargetId];
        data.Faces = [.. link.FaceSources.OrderBy(f => f)];
        return data;
    }

    // A version-1 trace is its own one-member family, keyed by its object id.
    private static string Family(RhinoObject obj)
    {
        TraceDefinition data = Raw(obj);
        data.Validate();
        return data.Version == 1 ? obj.Id.ToString() : data.FamilyId;
    }

    private static List<RhinoObject> Members(RhinoDoc doc, string family) =>
        [.. Objects(doc).Where(o => {
            TraceDefinition data = Raw(o);
            return (data.Version == 1 ? o.Id.ToString() : data.FamilyId) == family;
        })];

    // Serializes only the fields every fragment of a family must share. TargetIds and Faces are
    // sorted, so stored order does not matter. TargetId and Segments are left out because they
    // differ per fragment.
    private static string Scope(TraceDefinition d) =>
        PatternJson.Write<object[]>([
            d.FamilyId,
            d.GuideId,
            d.SourceId,
            d.GroupId,
            d.TargetIds.OrderBy(x => x).ToArray(),
            d.Faces.OrderBy(x => x).ToArray(),
            d.ApproximationMm,
        ]);

    internal static void Create(
        RhinoDoc doc,
        RhinoObject target,
        Guid guide,
        double toleranceMm = 0.05)
    {
        LinkedPatternData link = LinkedPattern.Read(doc, target);
        TraceDefinition definition = new()
        {
            TargetId = target.Id.ToString(),
            GuideId = guide.ToString(),
            SourceId = link.SourceId,
            GroupId = link.GroupId,
            FamilyId = Guid.NewGuid().ToString(),
            TargetIds = [target.Id.ToString()],
            Faces = [.. link.FaceSources.OrderBy(f => f)],
            ApproximationMm = toleranceMm,
        };
        using ObjectAttributes attributes = new()
        {
            Name = "OPL reference trace",
            LayerIndex = target.Attributes.LayerIndex,
        };
        using Changes changes = new(doc);
        changes.AddNew(definition, attributes);
        changes.Commit();
    }

    // Families are deduplicated, and each list holds every member, including fragments that do not
    // point at ids.
    private static List<List<RhinoObject>> Affected(RhinoDoc doc, IEnumerable<Guid> ids)
    {
        HashSet<string> targets = ids.Select(id => id.ToString()).ToHashSet();
        HashSet<string> families = [];
        foreach (RhinoObject obj in Objects(doc))
        {
            TraceDefinition data = Raw(obj);
            if (targets.Contains(data.TargetId)
                || (data.TargetIds ?? []).Any(targets.Contains))
            {
                families.Add(Family(obj));
            }
        }
        return [.. families.Select(f => Members(doc, f))];
    }

    // A positive wholeSourceFaces requires the scope to be exactly faces 0 to wholeSourceFaces -
    // 1. For example, 4 requires {0,1,2,3}.
    internal static void RequireSubdivisionAllowed(RhinoDoc doc, Guid id, int wholeSourceFaces = 0)
    {
        foreach (List<RhinoObject> family in Affected(doc, [id]))
        {
            TraceDefinition data = Normalize(doc, family[0]);
            if (data.TargetIds.Length != 1 || data.TargetIds[0] != id.ToString())
            {
                throw new ArgumentException(
                    "Subdivision requires the complete trace family scope on one pattern.");
            }
            if (wholeSourceFaces > 0
                && !data.Faces.Order().SequenceEqual(Enumerable.Range(0, wholeSourceFaces)))
            {
                throw new ArgumentException(
                    "Point removal requires traces covering the complete source. Rebuild the partial trace scope first.");
            }
        }
        RequireReplacementAllowed(doc, [id], null, null);
    }

    internal static void RequireReplacementAllowed(
        RhinoDoc doc,
        IEnumerable<Guid> ids,
        string? sourceId,
        SourceRemap? remap = null)
    {
        foreach (List<RhinoObject> family in Affected(doc, ids))
        {
            TraceDefinition data = Normalize(doc, family[0]);
            // A change of source is allowed only when the remap maps exactly this family's source
            // to the new one.
            if (sourceId is not null && sourceId != data.SourceId
                && (remap is null || remap.OldSourceId != data.SourceId
                    || remap.SourceId != sourceId))
            {
                throw new ArgumentException(
                    "A trace source change requires an explicit face remap.");
            }
            foreach (RhinoObject obj in family) {Editable(obj);}
            // Built only to prove the family can still be rebuilt. The result is discarded.
            _ = Build(doc, data);
        }
    }

    // Returns uncommitted Changes that the caller owns and must Commit and Dispose. On any failure
    // here they are disposed before rethrowing.
    internal static Changes PrepareReplacement(
        RhinoDoc doc,
        IEnumerable<Guid> removed,
        IEnumerable<Guid> added,
        SourceRemap? remap = null)
    {
        HashSet<string> oldIds = removed.Select(id => id.ToString()).ToHashSet();
        Changes changes = new(doc);
        try
        {
            foreach (List<RhinoObject> family in Affected(doc, removed))
            {
                TraceDefinition first = Normalize(doc, family[0]);
                string oldScope = Scope(first);
                foreach (RhinoObject obj in family)
                {
                    if (Scope(Normalize(doc, obj)) != oldScope)
                    {
                        throw new ArgumentException("Inconsistent trace family scope.");
                    }
                }
                // With a remap, every target must be in the removed set, so the whole pattern is
                // replaced.
                List<string> targetIds = [.. first.TargetIds.Where(id => !oldIds.Contains(id))];
                if (remap != null)
                {
                    if (first.SourceId != remap.OldSourceId || targetIds.Count != 0)
                    {
                        throw new ArgumentException("Invalid trace subdivision scope remap.");
                    }
                    // Entry i lists the old faces overlapped by new face i. A new face is kept
                    // only when all of its overlaps lie in the old scope. Example: old scope
                    // {0,1}; [0,1] is kept, [2] is dropped, and [1,2] throws.
                    if (remap.OverlappingFaces != null)
                    {
                        HashSet<int> oldFaces = first.Faces.ToHashSet();
                        List<int> preserved = [];
                        for (int replacement = 0; replacement < remap.OverlappingFaces.Length; replacement++)
                        {
                            int[] overlaps = remap.OverlappingFaces[replacement];
                            if (overlaps.Any(oldFaces.Contains))
                            {
                                if (!overlaps.All(oldFaces.Contains))
                                {
                                    throw new ArgumentException(
                                        "Removing this point would change a partial trace scope.");
                                }
                                preserved.Add(replacement);
                            }
                        }
                        first.Faces = [.. preserved];
                    }
                    else if (remap.FaceParents != null)
                    {
                        HashSet<int> previous = first.Faces.ToHashSet();
                        first.Faces = [.. Enumerable.Range(0, remap.FaceParents.Length)
                            .Where(i => previous.Contains(remap.FaceParents[i]))];
                    }
                    else
                    {
                        // Without a face mapping, only a complete scope 0 to PreviousFaceCount - 1
                        // can be carried over, and it becomes 0 to RebuiltFaceCount - 1.
                        if (remap.PreviousFaceCount <= 0 || remap.RebuiltFaceCount <= 0
                            || !first.Faces.Order().SequenceEqual(Enumerable.Range(0, remap.PreviousFaceCount)))
                        {
                            throw new ArgumentException(
                                "Point removal cannot merge a partial trace scope.");
                        }
                        first.Faces = [.. Enumerable.Range(0, remap.RebuiltFaceCount)];
                    }
                    first.SourceId = remap.SourceId;
                    first.GroupId = remap.GroupId;
                }
                // An added pattern joins the family only when it has the same source and group and
                // shares at least one scoped face.
                foreach (Guid newId in added)
                {
                    LinkedPatternData link = LinkedPattern.Read(doc, doc.Objects.FindId(newId));
                    if (link.SourceId == first.SourceId && link.GroupId == first.GroupId
                        && link.FaceSources.Intersect(first.Faces).Any())
                    {
                        targetIds.Add(newId.ToString());
                    }
                }
                // Distinct and sorted, so Scope comparisons stay stable.
                first.TargetIds = [.. targetIds.Distinct().OrderBy(id => id)];
                // Builds immediately. A build failure throws into the catch below.
                changes.AddFamily(family, first);
            }
            return changes;
        }
        catch
        {
            changes.Dispose();
            throw;
        }
    }

    // Any action other than "Delete" or "Check" rebuilds the family.
    internal static Result Execute(
        RhinoDoc doc,
        RhinoObject trace,
        string action,
        double? toleranceMm = null)
    {
        string data = trace.Attributes.GetUserString(Key);
        if (string.IsNullOrEmpty(data))
        {
            throw new ArgumentException("This is not an associative trace. Recreate old reference curves with OPLTrace.");
        }
        string family = Family(trace);
        List<RhinoObject> members = Members(doc, family);
        using Changes changes = new(doc);
        // Deletion runs before the scope check, so an inconsistent or unbuildable family can still
        // be deleted.
        if (action == "Delete")
        {
            changes.DeleteFamily(members);
            changes.Commit();
            return Result.Success;
        }
        TraceDefinition definition = Normalize(doc, trace);
        string scope = Scope(definition);
        foreach (RhinoObject obj in members)
        {
            if (Scope(Normalize(doc, obj)) != scope)
            {
                throw new ArgumentException("Inconsistent trace family scope.");
            }
        }
        // The new tolerance is applied after the consistency check because members still store the
        // old value.
        if (toleranceMm.HasValue)
        {
            if (action != "Rebuild")
            {
                throw new ArgumentException("ToleranceMm can be changed only with Create or Rebuild.");
            }
            definition.ApproximationMm = toleranceMm.Value;
        }
        // Each generated output must match a distinct existing fragment, and matched fragments are
        // removed so one cannot satisfy two outputs. Fragments older than version 3 skip the
        // segment comparison, and those older than version 4 skip the sampling comparison. Nothing
        // in the document changes.
        if (action == "Check")
        {
            List<RhinoObject> current = [.. members];
            foreach (Output output in Build(doc, definition))
            {
                RhinoObject? match = current.FirstOrDefault(o => Raw(o).TargetId
                    == output.Definition.TargetId
                    && (Raw(o).Version < 3
                        || PatternJson.Write(Raw(o).Segments)
                            == PatternJson.Write(output.Definition.Segments))
                    && (Raw(o).Version < 4
                        || SamplingMatches(Raw(o), output.Definition, GeometryTolerance(doc)))
                    && Matches(doc, o.Geometry as Curve, output.Points));
                if (match == null){
                    throw new ArgumentException("STALE trace family. Run OPLTrace Action=Rebuild.");
                }
                _ = current.Remove(match);
            }
            if (current.Count != 0)
            {
                throw new ArgumentException("STALE trace family fragments. Run OPLTrace Action=Rebuild.");
            }
            RhinoApp.WriteLine(
                "CynoVel trace family is Current ({0} fragments).",
                members.Count);
            return Result.Success;
        }
        changes.AddFamily(members, definition);
        changes.Commit();
        doc.Views.Redraw();
        RhinoApp.WriteLine("CynoVel rebuilt the trace family.");
        return Result.Success;
    }

    // The first target's link supplies the parent points and source faces used for partitioning.
    // The loop below requires every other target to share its source and group.
    private static List<Output> Build(RhinoDoc doc, TraceDefinition scope)
    {
        Curve? guideCurve = doc.Objects.FindId(Guid.Parse(scope.GuideId))?.Geometry as Curve;
        if (guideCurve == null) {
            throw new ArgumentException("Trace source guide no longer exists.");
        }
        TraceGuide sampled = TraceGuide.Read(
            doc,
            guideCurve,
            scope.ApproximationMm,
            GeometryTolerance(doc));
        RhinoObject firstTarget = doc.Objects.FindId(Guid.Parse(scope.TargetIds.First()))
            ?? throw new ArgumentException("Trace target no longer exists.");
        LinkedPatternData firstLink = LinkedPattern.Read(doc, firstTarget);
        P3[] parent = LinkedPattern.ParentPoints(firstLink, doc);
        // Faces the guide does not allow keep their place in the scope and are still counted by
        // copiedFaces, but they receive no segments.
        int[] faces = [.. scope.Faces.Where(f => sampled.Allows(
            parent,
            firstLink.SourceFaces[f],
            GeometryTolerance(doc)))];
        if (faces.Length == 0)
        {
            throw new ArgumentException(
                "Smooth guide plane does not coincide with the source surface.");
        }
        HashSet<int> matched = faces.ToHashSet();
        List<TraceSpan> spans = TracePartition.Build(
            parent,
            firstLink.SourceFaces,
            faces,
            sampled.Points,
            doc.ModelAbsoluteTolerance,
            GeometryTolerance(doc));
        // Indexed by span.Index, so span indices must lie in 0 to spans.Count - 1.
        bool[] segmentCovered = new bool[spans.Count];
        List<Output> results = [];
        HashSet<int> scopeFaces = scope.Faces.ToHashSet();
        HashSet<int> copiedFaces = [];
        // Targets are ordered so that the fragment order, and therefore Check matching, is
        // deterministic.
        foreach (string targetText in scope.TargetIds.OrderBy(x => x))
        {
            RhinoObject target = doc.Objects.FindId(Guid.Parse(targetText))
                ?? throw new ArgumentException("Trace target no longer exists.");
            LinkedPatternData link = LinkedPattern.Read(doc, target);
            if (link.SourceId != scope.SourceId || link.GroupId != scope.GroupId)
            {
                throw new ArgumentException("Trace target source or group has changed.");
            }
            using Mesh source = CutCommand.ReadSource(
                doc,
                link,
                LinkedPattern.ParentPoints(link, doc));
            Point3d[] parentVertices = [.. link.VertexSources.Select(i => source.Vertices.Point3dAt(i))];
            Point3d[] copiedVertices = ((Mesh)target.Geometry).Vertices.ToPoint3dArray();
            // These are the triangle indexes of this target whose source face is in scope, ordered
            // by source face.
            int[] copiedCandidates = [.. Enumerable.Range(0, link.FaceSources.Length)
                .Where(i => scopeFaces.Contains(link.FaceSources[i]))
                .OrderBy(i => link.FaceSources[i])];
            // Across all targets, each scope face may be copied into only one pattern. copiedFaces
            // spans the whole family, not one target.
            foreach (int copiedIndex in copiedCandidates)
            {
                if (!copiedFaces.Add(link.FaceSources[copiedIndex]))
                {
                    throw new ArgumentException("Trace scope contains overlapping copied faces.");
                }
            }
            Output? current = null;
            foreach (TraceSpan span in spans)
            {
                int segmentIndex = span.Index;
                Point3d sourceStart = new(span.From.X, span.From.Y, span.From.Z);
                Point3d sourceEnd = new(span.To.X, span.To.Y, span.To.Z);
                TraceSegment? segment = null;
                Point3d start = Point3d.Unset;
                Point3d end = Point3d.Unset;
                // Each span endpoint is located in the parent triangle and the same (u, v) is
                // applied to the copied triangle, carrying the point from the source surface onto
                // the flat piece. An endpoint on a shared edge can fall in several triangles, and
                // all of them must map it to the same place.
                foreach (int copiedIndex in copiedCandidates)
                {
                    if (!matched.Contains(link.FaceSources[copiedIndex]))
                    {
                        continue;
                    }
                    int[] tri = link.Triangles[copiedIndex];
                    if (!Coordinates(sourceStart, tri, parentVertices, doc.ModelAbsoluteTolerance,
                            out double u0, out double v0)
                        || !Coordinates(sourceEnd, tri, parentVertices, doc.ModelAbsoluteTolerance,
                            out double u1, out double v1))
                    {
                        continue;
                    }
                    // With u0 = 0.25 and v0 = 0.5 this is a + 0.25(b - a) + 0.5(c - a), using the
                    // copied triangle's corners a, b, c.
                    Point3d candidateStart = copiedVertices[tri[0]]
                        + (copiedVertices[tri[1]] - copiedVertices[tri[0]]) * u0
                        + (copiedVertices[tri[2]] - copiedVertices[tri[0]]) * v0;
                    Point3d candidateEnd = copiedVertices[tri[0]]
                        + (copiedVertices[tri[1]] - copiedVertices[tri[0]]) * u1
                        + (copiedVertices[tri[2]] - copiedVertices[tri[0]]) * v1;
                    if (segment != null)
                    {
                        if (start.DistanceTo(candidateStart) > GeometryTolerance(doc)
                            || end.DistanceTo(candidateEnd) > GeometryTolerance(doc))
                        {
                            throw new ArgumentException("Trace is ambiguous across the cut.");
                        }
                    }
                    else
                    {
                        segment = new TraceSegment
                        {
                            Index = segmentIndex,
                            GuideIndex = span.GuideIndex,
                            T0 = span.T0,
                            T1 = span.T1,
                            Face = link.FaceSources[copiedIndex],
                            U0 = u0,
                            V0 = v0,
                            U1 = u1,
                            V1 = v1,
                        };
                        start = candidateStart;
                        end = candidateEnd;
                    }
                }
                // A span with no triangle in this target breaks the chain, so the next mapped span
                // opens a new fragment.
                if (segment == null) {
                    current = null;
                    continue;
                }
                if (start.DistanceTo(end) <= GeometryTolerance(doc)) {
                    throw new ArgumentException("A mapped trace segment collapsed.");
                }
                segmentCovered[segmentIndex] = true;
                // A new fragment starts whenever this start is farther than the tolerance from the
                // previous end. One target can therefore produce several fragments.
                if (current == null
                    || current.Points[current.Points.Count - 1].DistanceTo(start)
                        > GeometryTolerance(doc))
                {
                    TraceDefinition outputDefinition = new()
                    {
                        TargetId = targetText,
                        TargetIds = scope.TargetIds,
                        SourceId = scope.SourceId,
                        GuideId = scope.GuideId,
                        GroupId = scope.GroupId,
                        FamilyId = scope.FamilyId,
                        Faces = scope.Faces,
                        ApproximationMm = scope.ApproximationMm,
                        MaximumBoundMm = sampled.MaximumBoundMm,
                        GuideKind = sampled.Kind,
                        GuideClosed = sampled.Closed,
                        GuidePoints = [.. sampled.Points.Select(p => new[] { p.X, p.Y, p.Z })],
                        GuideParameters = sampled.Parameters,
                    };
                    current = new Output { Definition = outputDefinition, Points = new Polyline() };
                    current.Points.Add(start);
                    results.Add(current);
                }
                current.Points.Add(end);
                current.Definition.Segments = [.. current.Definition.Segments, segment];
            }
        }
        // Every span must be mapped in at least one target. Otherwise part of the guide would
        // silently vanish.
        if (segmentCovered.Any(ok => !ok))
        {
            throw new ArgumentException(
                "Each segment must lie in one triangle of the associated scope. Add a point where it crosses an edge.");
        }
        // Together with the overlap check, every scope face must appear in exactly one target.
        if (!copiedFaces.SetEquals(scopeFaces))
        {
            throw new ArgumentException("Trace scope has lost source faces.");
        }
        foreach (Output output in results) output.Definition.Validate();
        return results;
    }

    // Finds barycentric coordinates (u, v) of p in triangle f, where u weights vertex f[1] and v
    // weights f[2]. It returns false for a zero-area triangle, for a point outside the triangle by
    // more than 1e-10, or for a point off its plane by more than tolerance. Example: triangle
    // (0,0,0), (1,0,0), (0,1,0) with p = (0.25,0.5,0) gives u = 0.25 and v = 0.5.
    private static bool Coordinates(Point3d p, int[] f, Point3d[] xyz, double tolerance, out double u, out double v)
    {
        Vector3d e1 = xyz[f[1]] - xyz[f[0]];
        Vector3d e2 = xyz[f[2]] - xyz[f[0]];
        Vector3d n = Vector3d.CrossProduct(e1, e2);
        Vector3d d = p - xyz[f[0]];
        u = v = 0;
        if (n.SquareLength <= 0) {
            return false;
        }
        u = Vector3d.CrossProduct(d, e2) * n / n.SquareLength;
        v = Vector3d.CrossProduct(e1, d) * n / n.SquareLength;
        return u >= -1e-10 && v >= -1e-10 && u + v <= 1 + 1e-10
            && p.DistanceTo(xyz[f[0]] + e1 * u + e2 * v) <= tolerance;
    }

    // Requires a polyline with the same vertex count, compared point by point. A reversed curve
    // does not match.
    private static bool Matches(RhinoDoc doc, Curve? curve, Polyline expected)
    {
        if (curve == null || !curve.TryGetPolyline(out Polyline actual)
            || actual.Count != expected.Count) {
            return false;
        }
        double tolerance = GeometryTolerance(doc);
        for (int i = 0; i < expected.Count; i++)
        {
            if (actual[i].DistanceTo(expected[i]) > tolerance) {
                return false;
            }
        }
        return true;
    }

    // Equals 1e-9 mm in model units when the unit system is standard, otherwise 1e-9 model units.
    // Example: in meters, UnitScale gives 0.001, so the tolerance is 1e-12.
    private static double GeometryTolerance(RhinoDoc doc)
    {
        return 1e-9 * (LinkedPattern.StandardUnits(doc.ModelUnitSystem)
            ? RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem)
            : 1);
    }

    // MaximumBoundMm is compared to 1e-9 absolutely. Parameters are compared relatively with a
    // floor of 1: below magnitude 1 the limit is 1e-12, and at t = 1000 it is 1e-9.
    private static bool SamplingMatches(
        TraceDefinition stored,
        TraceDefinition generated,
        double tolerance)
    {
        if (stored.GuideKind != generated.GuideKind
            || stored.GuideClosed != generated.GuideClosed
            || stored.GuidePoints.Length != generated.GuidePoints.Length
            || stored.GuideParameters.Length != generated.GuideParameters.Length
            || Math.Abs(stored.MaximumBoundMm - generated.MaximumBoundMm) > 1e-9)
        {
            return false;
        }
        for (int i = 0; i < stored.GuidePoints.Length; i++)
        {
            P3 a = new(
                stored.GuidePoints[i][0],
                stored.GuidePoints[i][1],
                stored.GuidePoints[i][2]);
            P3 b = new(
                generated.GuidePoints[i][0],
                generated.GuidePoints[i][1],
                generated.GuidePoints[i][2]);
            if ((a - b).Length > tolerance)
            {
                return false;
            }
        }
        for (int i = 0; i < stored.GuideParameters.Length; i++)
        {
            if (Math.Abs(stored.GuideParameters[i] - generated.GuideParameters[i])
                > 1e-12 * Math.Max(1, Math.Abs(stored.GuideParameters[i])))
            {
                return false;
            }
        }
        return true;
    }

    // Attributes are set by Include or AddNew and are disposed by Changes.
    private sealed class Output
    {
        internal Polyline Points = null!;
        internal TraceDefinition Definition = null!;
        internal ObjectAttributes? Attributes;
    }

    // Copies of the old geometry and attributes used by Rollback. Serial is kept because deleted
    // objects are undeleted by runtime serial number.
    private sealed class Before : IDisposable
    {
        internal Guid Id;
        internal uint Serial;
        internal Curve Curve = null!;
        internal ObjectAttributes Attributes = null!;

        public void Dispose()
        {
            Curve.Dispose();
            Attributes.Dispose();
        }
    }

    // Stages trace edits for one command. Include snapshots the old fragments before the document
    // is touched, Commit applies the edits and rolls back on failure, and Dispose frees the copies
    // without rolling back.
    internal sealed class Changes(RhinoDoc document) : IDisposable
    {
        private readonly RhinoDoc doc = document;
        private readonly List<Before> before = [];
        private readonly List<Output> outputs = [];
        private readonly List<Guid> added = [];
        private readonly List<Guid> changed = [];
        private readonly List<uint> deleted = [];

        private void Include(List<RhinoObject> old, List<Output> next)
        {
            foreach (RhinoObject obj in old)
            {
                // Every old member is checked before any document change, so a locked fragment
                // aborts the whole family.
                Editable(obj);
                if (obj.Geometry is not Curve curve)
                {
                    throw new ArgumentException("A trace is not a curve.");
                }
                before.Add(new Before
                {
                    Id = obj.Id,
                    Serial = obj.RuntimeSerialNumber,
                    Curve = curve.DuplicateCurve(),
                    Attributes = obj.Attributes.Duplicate(),
                });
            }
            foreach (Output output in next)
            {
                // Outputs for an existing family inherit the first old fragment's attributes. When
                // old is empty, Attributes must already be set, as AddNew does.
                if (old.Count > 0)
                {
                    output.Attributes = old[0].Attributes.Duplicate();
                }
                output.Attributes!.SetUserString(Key, PatternJson.Write(output.Definition));
                outputs.Add(output);
            }
        }

        private static bool SameFamily(Before b, Output output)
        {
            TraceDefinition data = PatternJson.Read<TraceDefinition>(b.Attributes.GetUserString(Key))!;
            return (data.Version == 1 ? b.Id.ToString() : data.FamilyId) == output.Definition.FamilyId;
        }

        internal void Commit()
        {
            try
            {
                List<Before> remaining = [.. before];
                foreach (Output output in outputs)
                {
                    // Reuses the remaining fragment with the same target first, then any remaining
                    // fragment of the family, so object ids survive rebuilds where possible.
                    Before? reused = remaining.FirstOrDefault(b
                        => SameFamily(b, output)
                        && PatternJson.Read<TraceDefinition>(b.Attributes.GetUserString(Key))!.TargetId
                            == output.Definition.TargetId)
                        ?? remaining.FirstOrDefault(b => SameFamily(b, output));
                    using PolylineCurve curve = new(output.Points);
                    if (reused != null)
                    {
                        changed.Add(reused.Id);
                        if (!doc.Objects.Replace(reused.Id, curve))
                        {
                            throw new InvalidOperationException(
                                "Could not replace a trace fragment.");
                        }
                        using ObjectAttributes attributes = doc.Objects.FindId(reused.Id)!.Attributes.Duplicate();
                        string expected = PatternJson.Write(output.Definition);
                        attributes.SetUserString(Key, expected);
                        // The user string is read back to confirm the association actually stuck.
                        if (!doc.Objects.ModifyAttributes(reused.Id, attributes, true)
                            || doc.Objects.FindId(reused.Id)!.Attributes.GetUserString(Key) != expected)
                        {
                            throw new InvalidOperationException(
                                "Could not update a trace association.");
                        }
                        _ = remaining.Remove(reused);
                    } else
                    {
                        Guid id = doc.Objects.AddCurve(curve, output.Attributes!);
                        if (id == Guid.Empty)
                        {
                            throw new InvalidOperationException("Could not add a trace fragment.");
                        }
                        added.Add(id);
                    }
                }
                // Fragments not reused are deleted, and their runtime serials are kept so Rollback
                // can undelete them.
                foreach (Before leftover in remaining)
                {
                    if (!doc.Objects.Delete(leftover.Id, true))
                    {
                        throw new InvalidOperationException(
                            "Could not remove a trace fragment.");
                    }
                    deleted.Add(leftover.Serial);
                }
            }
            catch
            {
                Rollback();
                throw;
            }
        }

        /// <summary>
        /// Reverses Commit's effects in this order: undelete, restore the replaced fragments, then
        /// remove the added ones. The lists are cleared only when every step succeeds.
        /// </summary>
        internal void Rollback()
        {
            foreach (uint serial in deleted)
            {
                if (!doc.Objects.Undelete(serial))
                {
                    throw new InvalidOperationException(
                        "Trace rollback could not restore a fragment; use Undo.");
                }
            }
            foreach (Guid id in changed)
            {
                // Relies on each changed id having exactly one snapshot in before.
                Before restored = before.Single(b => b.Id == id);
                if (!doc.Objects.Replace(id, restored.Curve)
                    || !doc.Objects.ModifyAttributes(id, restored.Attributes, true))
                {
                    throw new InvalidOperationException("Trace rollback failed; use Undo.");
                }
            }
            foreach (Guid id in added)
            {
                if (!doc.Objects.Delete(id, true))
                {
                    throw new InvalidOperationException(
                        "Trace rollback could not remove a fragment; use Undo.");
                }
            }
            changed.Clear();
            deleted.Clear();
            added.Clear();
        }

        public void Dispose()
        {
            foreach (Before item in before) {item.Dispose();}
            foreach (Output item in outputs) {item.Attributes?.Dispose();}
        }

        internal void AddFamily(List<RhinoObject> old, TraceDefinition definition)
        {
            Include(old, Build(doc, definition));
        }

        internal void AddNew(
            TraceDefinition definition,
            ObjectAttributes attributes)
        {
            List<Output> created = Build(doc, definition);
            foreach (Output output in created)
            {
                output.Attributes = attributes.Duplicate();
            }
            Include([], created);
        }

        /// <summary>
        /// With no outputs, every old member is left over and deleted in Commit.
        /// </summary>
        internal void DeleteFamily(List<RhinoObject> old) => Include(old, []);
    }

    // Commit checks OverlappingFaces first, then FaceParents, then falls back to the two face
    // counts.
    internal sealed class SourceRemap
    {
        internal string OldSourceId = null!;
        internal string SourceId = null!;
        internal string GroupId = null!;
        internal int[]? FaceParents;
        internal int[][]? OverlappingFaces;
        internal int PreviousFaceCount;
        internal int RebuiltFaceCount;
    }
}
