/*
 * Runs an interactive Rhino command that adds, removes or moves split points on a linked pattern
 * mesh, with picking done either in the flat pattern or on the source mesh. RunCommand reads the
 * picked object's linked data and its source mesh, then builds a target mesh to pick on. It hands
 * the edit either to the Family* helpers (outline-only mode) or to SplitPointEdit, SplitPointMove
 * and RefinedPlaneCut. Added split points are the last vertices of the source mesh, counted by the
 * split point history. SplitPointEdit.Remove rebuilds the source without one added point and
 * carries the current flat XY over; Commit rejects folds, remaps marks and grain, and replaces the
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CynoVel
{
    [Guid("11cb5980-8a32-4c29-89de-fdf3a729517c")]
    public sealed class SplitPointCommand : Command
    {
        public override string EnglishName => "OPLSplitPoint";

        /// <summary>
        /// Operation 0 is Add, 1 is Remove and 2 is Move, following the Action list order;
        /// sourceSpace is true only when Source is chosen.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using var picker = new GetObject();
            picker.SetCommandPrompt("Select a linked pattern to edit");
            picker.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
            picker.SubObjectSelect = false;
            var spaceOption = picker.AddOptionList("Space", new[] {"Pattern", "Source"}, 0);
            var editOption = picker.AddOptionList("Action",
                new[] {"Add", "Remove", "Move"}, 0);
            var sourceSpace = false;
            var operation = 0;
            GetResult picked;
            // Loops while the user clicks options, so Space and Action can be changed any number
            // of times before a mesh is picked.
            do
            {
                picked = picker.Get();
                if (picked == GetResult.Option && picker.Option().Index == spaceOption)
                {
                    sourceSpace = picker.Option().CurrentListOptionIndex == 1;
                }
                if (picked == GetResult.Option && picker.Option().Index == editOption)
                {
                    operation = picker.Option().CurrentListOptionIndex;
                }
            }
            while (picked == GetResult.Option);
            // A cancel or any other non-object result ends the command with the picker's own
            // result.
            if (picked != GetResult.Object)
            {
                return picker.CommandResult();
            }
            // Every exception below, including the ArgumentExceptions used for rule violations, is
            // printed with a CynoVel prefix and becomes Result.Failure.
            try
            {
                var linkedObject = picker.Object(0).Object();
                var data = LinkedPattern.Read(doc, linkedObject);
                using var source = CutCommand.ReadSource(doc, data,
                    LinkedPattern.ParentPoints(data, doc));
                // Outline-only mode applies when the pattern has cut paths or its face source
                // count differs from the source face count. Pattern indices are then translated
                // through VertexSources, and RequireComplete is skipped.
                var outlineOnly = data.CutPaths.Length != 0 ||
                    data.FaceSources.Length != data.SourceFaces.Length;
                if (!outlineOnly)
                {
                    RefinedPlaneCut.RequireComplete(linkedObject, source, data);
                }
                // The snapshot is taken before the interactive picks, and each Validate below runs
                // just before the document is changed.
                var guard = new CalculationSnapshot(doc);
                // In outline-only mode the target keeps pattern vertex order. Otherwise it is the
                // source mesh or the pattern re-laid in source vertex order, so target indices
                // equal source indices.
                using var target = outlineOnly
                    ? PieceTarget((Mesh)linkedObject.Geometry, source, data, sourceSpace)
                    : sourceSpace
                        ? source.DuplicateMesh()
                        : AlignedPattern((Mesh)linkedObject.Geometry, data);
                using var pick = new GetPoint();
                int[] candidates = [];
                SplitPointHistory.Definition? history = null;
                // Remove and Move offer only added split points as snap targets.
                if (operation != 0)
                {
                    candidates = SplitPointEdit.Candidates(doc, doc.Objects.FindId(Guid.Parse(data.SourceId)), source, out history)
                        .ToArray();
                    // Turns source indices into every pattern vertex whose VertexSources entry is
                    // one of them, so one source point can give several pattern candidates.
                    if (outlineOnly)
                    {
                        candidates = Enumerable.Range(0, data.VertexSources.Length)
                            .Where(i => candidates.Contains(data.VertexSources[i])).ToArray();
                    }
                    if (candidates.Length == 0)
                    {
                        throw new ArgumentException("This source has no editable split points.");
                    }
                    pick.AddSnapPoints(candidates.Select(i => target.Vertices.Point3dAt(i)).ToArray());
                }
                pick.SetCommandPrompt(operation == 0
                    ? "Select an edge or face for the new split point"
                    : "Select the added split point to edit");
                // Keeps the picked point on the target mesh.
                pick.Constrain(target, false);
                if (pick.Get() != GetResult.Point)
                {
                    return pick.CommandResult();
                }
                PlaneSubdivision subdivision;
                if (operation != 0)
                {
                    // Takes the nearest candidate by squared distance, then demands it lie within
                    // absolute tolerance, so the user must snap rather than merely click nearby.
                    var candidate = candidates.MinBy(i => target.Vertices.Point3dAt(i)
                        .DistanceToSquared(pick.Point()));
                    // sourceVertex is always a source index. FamilyPointMove.CreateSupport still
                    // receives the pattern index candidate, while SplitPointMove gets
                    // sourceVertex.
                    var sourceVertex = outlineOnly ? data.VertexSources[candidate] : candidate;
                    if (target.Vertices.Point3dAt(candidate).DistanceTo(pick.Point()) >
                        doc.ModelAbsoluteTolerance)
                    {
                        throw new ArgumentException("Snap directly to an added split point.");
                    }
                    if (operation == 1)
                    {
                        guard.Validate(doc);
                        return outlineOnly
                            ? FamilyPointRemoval.Apply(doc, linkedObject, source, data, sourceVertex, history)
                            : SplitPointEdit.Remove(doc, linkedObject, source, data, sourceVertex, history);
                    }
                    using var support = outlineOnly
                        ? FamilyPointMove.CreateSupport(doc, source, (Mesh)linkedObject.Geometry,
                            data, candidate, history, sourceSpace)
                        : SplitPointMove.CreateSupport(doc, source, (Mesh)linkedObject.Geometry,
                            data, sourceVertex, history, sourceSpace);
                    using var move = new GetPoint();
                    move.SetCommandPrompt("Select a new position on the original edge or face");
                    // The base point at the point's current position draws a dynamic line during
                    // the move pick.
                    move.SetBasePoint(target.Vertices.Point3dAt(candidate), true);
                    // Constrain returning false means the support could not limit the pick, which
                    // aborts the move.
                    if (!support.Constrain(move))
                    {
                        throw new ArgumentException("The original edge or face could not constrain this move.");
                    }
                    if (move.Get() != GetResult.Point)
                    {
                        return move.CommandResult();
                    }
                    guard.Validate(doc);
                    return outlineOnly
                        ? FamilyPointMove.Apply(doc, linkedObject, source, data, sourceVertex,
                            history, support, move.Point())
                        : SplitPointMove.Apply(doc, linkedObject, source, data, sourceVertex,
                            history, support, move.Point());
                }
                // Add path. Inserts a new point at the picked location on the target's edge or
                // face within model tolerance.
                guard.Validate(doc);
                if (outlineOnly)
                {
                    return FamilyPointSubdivision.Apply(doc, linkedObject, data,
                        PointSubdivision.InsertOnPiece(
                        target, pick.Point(), doc.ModelAbsoluteTolerance, data));
                }
                subdivision = PointSubdivision.Insert(target, pick.Point(),
                    doc.ModelAbsoluteTolerance, true);
                return RefinedPlaneCut.ApplySubdivision(doc, linkedObject, source,
                    data, subdivision, true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("CynoVel: " + ex.Message);
                return Result.Failure;
            }
        }

        /// <summary>
        /// Copies the pattern mesh. In source space each pattern vertex i is moved onto source
        /// vertex VertexSources[i], keeping pattern faces; double precision keeps source
        /// coordinates unrounded.
        /// </summary>
        static Mesh PieceTarget(Mesh pattern, Mesh source, LinkedPatternData data, bool sourceSpace)
        {
            var result = pattern.DuplicateMesh();
            if (sourceSpace)
            {
                result.Vertices.UseDoublePrecisionVertices = true;
                for (int i = 0; i < data.VertexSources.Length; i++)
                {
                    result.Vertices.SetVertex(i,
                        source.Vertices.Point3dAt(data.VertexSources[i]));
                }
            }
            return result;
        }

        // Rebuilds the pattern's XY coordinates in source vertex order.
        static Mesh AlignedPattern(Mesh mesh, LinkedPatternData data)
        {
            // Each source vertex takes the XY of a pattern vertex mapped to it; when several map
            // to the same one, the highest pattern index is written last.
            var xy = new double[data.SourceVertices.Length, 2];
            for (int i = 0; i < data.VertexSources.Length; i++)
            {
                var point = mesh.Vertices.Point3dAt(i);
                xy[data.VertexSources[i], 0] = point.X;
                xy[data.VertexSources[i], 1] = point.Y;
            }
            return LinkedPattern.MakeMesh(xy, data.SourceFaces);
        }
    }

    /// <summary>
    /// Removal of added split points plus the shared commit and mark remapping used by split point
    /// edits.
    /// </summary>
    static class SplitPointEdit
    {
        /// <summary>
        /// Added points are taken to be the last history.Points.Length vertices; for example 20
        /// vertices with 3 history points gives 17, 18, 19.
        /// </summary>
        internal static int[] Candidates(RhinoDoc doc, Rhino.DocObjects.RhinoObject source,
            Mesh mesh, out SplitPointHistory.Definition history)
        {
            history = SplitPointHistory.Read(doc, source, mesh);
            return Enumerable.Range(mesh.Vertices.Count - history.Points.Length,
                history.Points.Length).ToArray();
        }

        internal static Result Remove(RhinoDoc doc, Rhino.DocObjects.RhinoObject pattern,
            Mesh source, LinkedPatternData old, int vertex, SplitPointHistory.Definition history)
        {
            RefinedPlaneCut.RequireComplete(pattern, source, old);
            AutoSeamRules.RequireTopologyEditable(old);
            LinkedTrace.RequireSubdivisionAllowed(doc, pattern.Id, old.SourceFaces.Length);
            // Only indices from baseCount up to the last vertex can be removed.
            var baseCount = source.Vertices.Count - history.Points.Length;
            if (vertex < baseCount || vertex >= source.Vertices.Count)
            {
                throw new ArgumentException("Select a removable point added by OPLSplitPoint.");
            }
            // History point i belongs to vertex baseCount + i, so dropping the entry at that
            // offset removes exactly the chosen point.
            var remaining = history with { Points = history.Points.Where(
                (point, i) => baseCount + i != vertex).ToArray() };
            using var rebuilt = SplitPointHistory.Rebuild(doc, remaining);
            var faces = LinkedPattern.GetFaces(rebuilt);
            PatternTopology.Rebuild(rebuilt.Vertices.Count, faces, []);
            // Flat XY per old source vertex, read from the current pattern through VertexSources.
            var sourceXY = new double[source.Vertices.Count, 2];
            var partMesh = (Mesh)pattern.Geometry;
            LinkedMarks.XY(doc, partMesh);
            for (int i = 0; i < old.VertexSources.Length; i++)
            {
                var point = partMesh.Vertices.Point3dAt(i);
                sourceXY[old.VertexSources[i], 0] = point.X;
                sourceXY[old.VertexSources[i], 1] = point.Y;
            }
            // Rebuilt vertex i is old vertex i below the removed one and i + 1 from it on. For
            // example, removing 17 of 20 makes rebuilt 17 take old 18.
            var rebuiltXY = new double[rebuilt.Vertices.Count, 2];
            for (int i = 0; i < rebuilt.Vertices.Count; i++)
            {
                int oldIndex = i < vertex ? i : i + 1;
                // Exact equality is required, so removal must leave every other source vertex
                // where it was.
                if (rebuilt.Vertices.Point3dAt(i) != source.Vertices.Point3dAt(oldIndex))
                {
                    throw new ArgumentException("The remaining points could not be restored without moving the source.");
                }
                rebuiltXY[i, 0] = sourceXY[oldIndex, 0];
                rebuiltXY[i, 1] = sourceXY[oldIndex, 1];
            }
            // Old-to-new index map with -1 for the removed vertex; removing 17 maps 16 to 16, 17
            // to -1 and 18 to 17.
            var map = Enumerable.Range(0, source.Vertices.Count)
                .Select(i => i == vertex ? -1 : i < vertex ? i : i - 1).ToArray();
            return Commit(doc, pattern, source, old, rebuilt, rebuiltXY, map,
                remaining);
        }

        /// <summary>
        /// Validates the flat layout, builds the replacement pattern data with marks and grain
        /// carried over, and passes everything to RefinedPlaneCut.ReplaceSource.
        /// </summary>
        internal static Result Commit(RhinoDoc doc,
            Rhino.DocObjects.RhinoObject pattern, Mesh source, LinkedPatternData old,
            Mesh rebuilt, double[,] xy, int[] vertexMap, SplitPointHistory.Definition history)
        {
            var faces = LinkedPattern.GetFaces(rebuilt);
            PatternOutline.Build(xy, faces, 0, doc.ModelAbsoluteTolerance);
            // The 2D cross product of (p1 - p0) and (p2 - p0) must be positive, meaning
            // counterclockwise with nonzero area. For (0,0),(1,0),(0,1) it is 1 and accepted;
            // swapping the last two gives -1 and throws.
            foreach (var face in faces)
            {
                if ((xy[face[1], 0] - xy[face[0], 0]) * (xy[face[2], 1] - xy[face[0], 1]) <=
                    (xy[face[1], 1] - xy[face[0], 1]) * (xy[face[2], 0] - xy[face[0], 0]))
                {
                    throw new ArgumentException(
                        "Editing this point would fold the current pattern. Recalculate or adjust it first.");
                }
            }
            using var unfolded = LinkedPattern.MakeMesh(xy, faces);
            // The replacement is built from the rebuilt 3D source points and faces, then takes
            // allowance, marks and grain review flag from the old data.
            var replacement = LinkedPattern.Create(
                rebuilt.Vertices.ToPoint3dArray().Select(p => new P3(p.X, p.Y, p.Z)).ToArray(),
                faces, Guid.Empty, doc.ModelUnitSystem);
            replacement.AllowanceWidthMm = old.AllowanceWidthMm;
            replacement.Marks = RemapMarks(doc, source, rebuilt, old.Marks);
            replacement.GrainNeedsReview = old.GrainNeedsReview;
            // Grain ends are pattern indices, translated to source indices and then through
            // vertexMap. They are kept only if both survive and still form an edge of the new
            // faces; otherwise grain is flagged for review.
            if (old.GrainStart >= 0)
            {
                var start = old.VertexSources[old.GrainStart];
                var end = old.VertexSources[old.GrainEnd];
                if (vertexMap[start] >= 0 && vertexMap[end] >= 0 &&
                    LinkedCuts.Counts(faces).ContainsKey(PatternCore.EdgeKey(
                    vertexMap[start], vertexMap[end])))
                {
                    replacement.GrainStart = vertexMap[start];
                    replacement.GrainEnd = vertexMap[end];
                }
                else
                {
                    replacement.GrainNeedsReview = true;
                }
            }
            PatternMarks.Validate(replacement.Marks, faces, rebuilt.Vertices.Count);
            // Subdivision points of the old source are remapped, with removed ones dropped and the
            // rest sorted ascending.
            var restoredPoints = SubdivisionPoints.Read(doc, doc.Objects.FindId(
                Guid.Parse(old.SourceId)), source).Where(i => vertexMap[i] >= 0)
                .Select(i => vertexMap[i]).OrderBy(i => i).ToArray();
            var sourceRemapping = new LinkedTrace.SourceRemap
            {
                OldSourceId = old.SourceId,
                GroupId = replacement.GroupId,
                PreviousFaceCount = old.SourceFaces.Length,
                RebuiltFaceCount = faces.Length
            };
            return RefinedPlaneCut.ReplaceSource(doc, pattern, old,
                replacement, rebuilt, unfolded, restoredPoints, sourceRemapping, true, history);
        }

        /// <summary>
        /// Returns null for null marks. Otherwise it copies every mark and re-anchors it on the
        /// after mesh, throwing if any mark cannot be placed unambiguously.
        /// </summary>
        internal static PatternMark[] RemapMarks(RhinoDoc doc, Mesh before, Mesh after,
            PatternMark[]? marks, int[]? faceParents = null,
            ILookup<int, int>? replacementFaces = null, bool mergeEdges = false)
        {
            if (marks is null)
            {
                return null;
            }
            // Edge keys pack two vertex indices as high and low 32 bits, as decoded in the notch
            // loop.
            var edges = LinkedCuts.Counts(LinkedPattern.GetFaces(after)).Keys.ToArray();
            var result = new List<PatternMark>();
            foreach (var mark in marks)
            {
                var copy = new PatternMark
                {
                    Id = mark.Id, Kind = mark.Kind, Text = mark.Text, Face = mark.Face,
                    U = mark.U, V = mark.V, A = mark.A, B = mark.B, T = mark.T,
                    LengthMm = mark.LengthMm, HeightMm = mark.HeightMm, VNotch = mark.VNotch
                };
                if (mark.Kind == "Piece")
                {
                    var face = before.Faces[mark.Face];
                    // U and V weight corners B and C, and A gets the rest; U = 0.2 and V = 0.3
                    // give 0.5A + 0.2B + 0.3C.
                    var point = before.Vertices.Point3dAt(face.A) * (1 - mark.U - mark.V) +
                        before.Vertices.Point3dAt(face.B) * mark.U +
                        before.Vertices.Point3dAt(face.C) * mark.V;
                    // With a replacementFaces lookup, the candidates are the faces replacing
                    // mark.Face. With faceParents, they are the faces whose parent is mark.Face;
                    // with neither, the whole after mesh is searched.
                    var candidates = replacementFaces is null
                        ? faceParents is null ? null : Enumerable.Range(0, faceParents.Length)
                            .Where(i => faceParents[i] == mark.Face).ToArray()
                        : replacementFaces[mark.Face].ToArray();
                    using var candidateMesh = candidates is null
                        ? null : after.DuplicateMesh();
                    // The candidate mesh holds only candidate faces in candidate order, so
                    // hit.FaceIndex indexes candidates.
                    if (candidateMesh is not null)
                    {
                        candidateMesh.Faces.Clear();
                        foreach (var newFace in candidates!)
                        {
                            candidateMesh.Faces.AddFace(after.Faces[newFace]);
                        }
                    }
                    var hit = (candidateMesh ?? after)
                        .ClosestMeshPoint(point, doc.ModelAbsoluteTolerance);
                    // Rejects a piece mark with no hit, one farther than tolerance, or one whose
                    // barycentric weight is at most 1e-8, which puts it on an edge or corner of
                    // the new face.
                    if (hit is null || hit.Point.DistanceTo(point) >
                        doc.ModelAbsoluteTolerance || hit.T.Take(3).Any(weight => weight <= 1e-8))
                    {
                        throw new ArgumentException(
                            $"Tag {mark.Text} lies on a restored edge. Move it before removing the point.");
                    }
                    copy.Face = candidates is null ? hit.FaceIndex : candidates[hit.FaceIndex];
                    // T[1] and T[2] are the weights of the face's B and C corners, matching the
                    // formula used to place the point.
                    copy.U = hit.T[1];
                    copy.V = hit.T[2];
                }
                else
                {
                    // A notch lies at parameter T along old edge A to B and is matched to new
                    // edges holding that point strictly inside.
                    var original = new Line(before.Vertices.Point3dAt(mark.A),
                        before.Vertices.Point3dAt(mark.B));
                    var notchPoint = original.PointAt(mark.T);
                    var matches = new List<(int A, int B, double T)>();
                    foreach (var edgeKey in edges)
                    {
                        int a = (int)(edgeKey >> 32);
                        int b = (int)(edgeKey & 0xffffffff);
                        var edge = new Line(after.Vertices.Point3dAt(a), after.Vertices.Point3dAt(b));
                        double t = edge.ClosestParameter(notchPoint);
                        // Collinear means both new edge ends lie on the original's infinite line.
                        // With mergeEdges, a new edge whose segment contains the whole original
                        // edge also matches.
                        bool collinear = original.ClosestPoint(edge.From, false).DistanceTo(edge.From) <=
                            doc.ModelAbsoluteTolerance && original.ClosestPoint(edge.To, false).DistanceTo(edge.To) <=
                            doc.ModelAbsoluteTolerance;
                        bool containsOriginal = mergeEdges &&
                            edge.ClosestPoint(original.From, true).DistanceTo(original.From) <=
                            doc.ModelAbsoluteTolerance && edge.ClosestPoint(original.To, true).DistanceTo(original.To) <=
                            doc.ModelAbsoluteTolerance;
                        if (t > 1e-8 && t < 1 - 1e-8 &&
                            edge.PointAt(t).DistanceTo(notchPoint) <= doc.ModelAbsoluteTolerance &&
                            (collinear || containsOriginal))
                        {
                            matches.Add((a, b, t));
                        }
                    }
                    // Zero matches means the edge is gone, and more than one is ambiguous; both
                    // throw.
                    if (matches.Count != 1)
                    {
                        throw new ArgumentException(
                            $"Notch {mark.Text} uses an edge removed by this point. Move or delete it first.");
                    }
                    copy.A = matches[0].A; copy.B = matches[0].B; copy.T = matches[0].T;
                }
                result.Add(copy);
            }
            return result.ToArray();
        }
    }
}
