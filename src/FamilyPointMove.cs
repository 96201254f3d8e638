/*
 * Moves a point that an earlier split-point history step inserted into a family source mesh, then
 * restages every linked flat piece to match. CreateSupport replays the history without that point
 * to learn where it was inserted: on a segment between two source vertices (one intersection) or
 * inside a triangle (one interior point). It then builds a support limited to that side of the
 * seam. Apply maps a picked target through the support, writes it into the history and rebuilds,
 * rejecting moves that change faces or other points. Build stages a new source and replacement
 * pieces, relinks traces and deletes the old objects; MapPosition turns the new 3D position into
 * flat coordinates for each piece.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Runtime;

namespace CynoVel;

internal static class FamilyPointMove
{
    internal static SplitPointMove.Support CreateSupport(RhinoDoc doc, Mesh source, Mesh pattern,
        LinkedPatternData data, int localVertex, SplitPointHistory.Definition history, bool sourceSpace)
    {
        // History points are the last vertices of the source, so the history index is the source
        // vertex minus the count of earlier vertices. Example: 20 source vertices and 3 history
        // points put source vertex 18 at index 1, while vertex 16 gives -1 and is rejected.
        int sourceVertex = data.VertexSources[localVertex];
        int index = sourceVertex - (source.Vertices.Count - history.Points.Length);
        if (index < 0 || index >= history.Points.Length) throw new ArgumentException("Select a point added by OPLSplitPoint.");
        PlaneSubdivision subdivision;
        // Rebuilding with only the points before this one replays this point's insertion against
        // the mesh as it was when the point was added.
        using (Mesh previousProfile = SplitPointHistory.Rebuild(doc,
            history with { Points = history.Points.Take(index).ToArray() }, null))
        {
            subdivision = PointSubdivision.Insert(previousProfile, source.Vertices.Point3dAt(sourceVertex),
                doc.ModelAbsoluteTolerance, true);
        }
        // pieceSource keeps the pattern's topology but takes the 3D source positions. It is
        // disposed if anything throws; on success it is handed to the returned Support.
        Mesh pieceSource = pattern.DuplicateMesh();
        try
        {
            // Double precision is switched on before SetVertex so the copied source coordinates
            // are not rounded.
            pieceSource.Vertices.UseDoublePrecisionVertices = true;
            for (int i = 0; i < data.VertexSources.Length; i++)
                pieceSource.Vertices.SetVertex(i, source.Vertices.Point3dAt(data.VertexSources[i]));
            double[,] flat = LinkedMarks.XY(doc, pattern);
            if (subdivision.Intersections.Count == 1)
            {
                Line line = new(source.Vertices.Point3dAt(subdivision.Intersections[0].A),
                    source.Vertices.Point3dAt(subdivision.Intersections[0].B));
                // A piece vertex counts as on the edge when its closest parameter on the segment
                // lies in [0, 1] and it lies within model tolerance of the segment.
                HashSet<int> edge = Enumerable.Range(0, data.VertexSources.Length)
                    .Where(i => { Point3d c = pieceSource.Vertices.Point3dAt(i);
                        double t = line.ClosestParameter(c); return t >= 0 && t <= 1d &&
                            line.PointAt(t).DistanceTo(c) <= doc.ModelAbsoluteTolerance; }).ToHashSet();
                // The flood fill starts at the selected vertex and crosses only triangle sides
                // whose two ends are both on the edge. It repeats until a pass adds nothing, so
                // only the chain connected to the selected vertex is kept.
                HashSet<int> selected = new() { localVertex }; bool changed;
                do { changed = false;
                    foreach (int[] face in data.Triangles)
                        for (int i = 0; i < 3; i++)
                        {
                            int a = face[i]; int b = face[(i + 1) % 3];
                            if (!edge.Contains(a) || !edge.Contains(b)) continue;
                            if (selected.Contains(a)) changed |= selected.Add(b);
                            if (selected.Contains(b)) changed |= selected.Add(a);
                        }
                } while (changed);
                // Sorting by segment parameter gives the support its chain in order along the
                // edge. With fewer than two vertices there is no segment to slide along.
                int[] ordered = selected.OrderBy(i => line.ClosestParameter(pieceSource.Vertices.Point3dAt(i))).ToArray();
                if (ordered.Length < 2) throw new ArgumentException("The selected side has no editable support edge.");
                return new SplitPointMove.Support(pieceSource, flat, ordered,
                    null, sourceSpace, doc.ModelAbsoluteTolerance, true);
            }
            // Single throws unless the insertion produced exactly one interior point.
            PlaneSubdivision.InteriorPoint split = subdivision.InteriorPoints.Single();
            using Mesh triangle = new();
            triangle.Vertices.UseDoublePrecisionVertices = true;
            foreach (int vertex in new[] { split.A, split.B, split.C }) triangle.Vertices.Add(source.Vertices.Point3dAt(vertex));
            triangle.Faces.AddFace(0, 1, 2);
            // A piece vertex is on the split triangle when its closest mesh point is within model
            // tolerance.
            bool OnTriangle(int i)
            {
                Point3d point = pieceSource.Vertices.Point3dAt(i);
                MeshPoint near = triangle.ClosestMeshPoint(point, doc.ModelAbsoluteTolerance);
                return near != null && near.Point.DistanceTo(point) <= doc.ModelAbsoluteTolerance;
            }
            // Face indices of pieceSource match data.Triangles because pieceSource duplicates the
            // pattern. A face is kept only if all three corners lie on the triangle.
            int[] faces = Enumerable.Range(0, pieceSource.Faces.Count).Where(
                i => { MeshFace f = pieceSource.Faces[i]; return OnTriangle(f.A) && OnTriangle(f.B) && OnTriangle(f.C); }).ToArray();
            // At least one kept face must touch the selected vertex, or the support would not
            // include the point being moved.
            if (!faces.Any(i => data.Triangles[i].Contains(localVertex)))
                throw new ArgumentException("The original support face is not available on this side.");
            return new SplitPointMove.Support(pieceSource, flat, null, faces, sourceSpace, doc.ModelAbsoluteTolerance, true);
        }
        catch { pieceSource.Dispose(); throw; }
    }

    internal static Result Apply(RhinoDoc doc, RhinoObject selected, Mesh source, LinkedPatternData data, int vertex,
        SplitPointHistory.Definition history, SplitPointMove.Support support, Point3d target)
    {
        // Only the first item of the mapped tuple, the 3D position, is used.
        Point3d desired = support.Map(target).Item1;
        if (desired.DistanceTo(source.Vertices.Point3dAt(vertex)) <= doc.ModelAbsoluteTolerance)
            throw new ArgumentException("Choose a different point on the original edge or face.");
        int index = vertex - (source.Vertices.Count - history.Points.Length);
        if (index < 0 || index >= history.Points.Length) throw new ArgumentException("Select a point added by OPLSplitPoint.");
        // Clone copies only the outer array, but the moved row gets a new array, so the rows of
        // the original history stay unchanged.
        double[][] points = (double[][])history.Points.Clone(); points[index] = [desired.X, desired.Y, desired.Z];
        SplitPointHistory.Definition changed = history with { Points = points };
        using Mesh rebuilt = SplitPointHistory.Rebuild(doc, changed, null);
        // Faces are compared index by index, so any re-triangulation caused by the new position
        // rejects the move.
        if (source.Faces.Count != rebuilt.Faces.Count || Enumerable.Range(0, source.Faces.Count).Any(i => source.Faces[i] != rebuilt.Faces[i]))
            throw new ArgumentException("This move changes the family triangulation. Keep the point between its current neighbours.");
        // Every other vertex must keep exactly the same position; there is no tolerance here.
        for (int i = 0; i < source.Vertices.Count; i++)
            if (i != vertex && source.Vertices.Point3dAt(i) != rebuilt.Vertices.Point3dAt(i))
                throw new ArgumentException("Another inserted point would move. The operation was cancelled.");
        // Old pieces and their derivatives are checked for editability before anything is staged.
        FamilyPointSubdivision.Entry[] old = FamilyPointSubdivision.Gather(doc, data);
        FamilyPointSubdivision.RequireEditable(doc,
            old.Select(p => p.Object).Concat(FamilyPointSubdivision.Derivatives(doc, old.Select(p => p.Object.Id))));
        using CalculationStage stage = new(doc);
        Build(stage.Document, selected.Id, rebuilt, vertex, changed);
        stage.Apply(true);
        doc.Views.Redraw(); return Result.Success;
    }

    private static void Build(RhinoDoc doc, Guid selectedId, Mesh rebuilt, int vertex,
        SplitPointHistory.Definition history)
    {
        LinkedPatternData selectedData = LinkedPattern.Read(doc, doc.Objects.FindId(selectedId));
        FamilyPointSubdivision.Entry[] entries = FamilyPointSubdivision.Gather(doc, selectedData);
        Guid[] oldIds = entries.Select(e => e.Object.Id).ToArray();
        LinkedTrace.RequireReplacementAllowed(doc, oldIds, null, null);
        using Mesh sourceBase = CutCommand.ReadSource(doc, selectedData, LinkedPattern.ParentPoints(selectedData, doc));
        RhinoObject sourceObject = doc.Objects.FindId(Guid.Parse(selectedData.SourceId));
        using ObjectAttributes attributes = new() { Name = "OPL edited family source", LayerIndex = sourceObject.Attributes.LayerIndex };
        attributes.SetUserString("CynoVel.PreparedFrom", selectedData.SourceId);
        attributes.SetUserString("CynoVel.SourceGeometryStamp", SourceFreshness.Stamp(doc, sourceObject));
        SubdivisionPoints.Write(doc, attributes, rebuilt, SubdivisionPoints.Read(doc, sourceObject, sourceBase).Order().ToArray());
        SplitPointHistory.Write(doc, attributes, rebuilt, history);
        Guid sourceId = doc.Objects.AddMesh(rebuilt, attributes);
        if (sourceId == Guid.Empty) throw new InvalidOperationException("Could not stage the edited family source.");
        // One new group id is shared by the new source link of every replacement piece.
        string groupId = Guid.NewGuid().ToString();
        double[][] sources = rebuilt.Vertices.ToPoint3dArray().Select(p => new[] { p.X, p.Y, p.Z }).ToArray();
        int[][] sourceFaces = LinkedPattern.GetFaces(rebuilt);
        List<Guid> replacements = [];
        foreach (FamilyPointSubdivision.Entry entry in entries)
        {
            LinkedPatternData data = entry.Data;
            double[,] flat = LinkedMarks.XY(doc, (Mesh)entry.Object.Geometry);
            // Only local vertices that come from the moved source vertex get new flat coordinates;
            // all others keep their current ones.
            for (int local = 0; local < data.VertexSources.Length; local++)
                if (data.VertexSources[local] == vertex)
                {
                    Point3d mapped = MapPosition(doc, sourceBase, (Mesh)entry.Object.Geometry, data, local,
                        rebuilt.Vertices.Point3dAt(vertex));
                    flat[local, 0] = mapped.X; flat[local, 1] = mapped.Y;
                }
            // The 2D cross product of (B-A) and (C-A) must be positive. For A(0,0), B(1,0), C(0,1)
            // it is 1 and the triangle passes; swapping B and C gives -1, a folded triangle, and
            // the move is rejected.
            foreach (int[] triangle in data.Triangles)
                if ((flat[triangle[1], 0] - flat[triangle[0], 0]) * (flat[triangle[2], 1] - flat[triangle[0], 1]) <=
                    (flat[triangle[1], 1] - flat[triangle[0], 1]) * (flat[triangle[2], 0] - flat[triangle[0], 0]))
                    throw new ArgumentException("Moving this point would fold a family piece. Choose a closer position.");
            // After remapping, a Piece mark must still land on one of the faces this piece was cut
            // from.
            var marks = SplitPointEdit.RemapMarks(doc, sourceBase, rebuilt, data.Marks, null, null, false);
            if (marks != null && marks.Any(m => m.Kind == "Piece" && !data.FaceSources.Contains(m.Face)))
                throw new ArgumentException("A tag would cross the edited seam. Move or delete it before editing this point.");
            // The piece is relinked to the staged source, and its marks are validated against the
            // new face list.
            data.SourceId = sourceId.ToString(); data.GroupId = groupId; data.SourceVertices = sources; data.SourceFaces = sourceFaces;
            data.Marks = marks; PatternMarks.Validate(data.Marks, sourceFaces, rebuilt.Vertices.Count);
            using ObjectAttributes piece = entry.Object.Attributes.Duplicate();
            piece.SetUserString("CynoVel.SourceId", sourceId.ToString());
            piece.DeleteUserString("CynoVel.BoundaryMaximumError");
            piece.DeleteUserString("CynoVel.QuadraticSteps");
            piece.DeleteUserString("CynoVel.QuadraticResidualImprovements");
            LinkedPattern.Write(piece, data);
            using Mesh geometry = LinkedPattern.MakeMesh(flat, data.Triangles);
            Guid id = doc.Objects.AddMesh(geometry, piece);
            if (id == Guid.Empty) throw new InvalidOperationException("Could not stage an edited family piece.");
            LinkedPattern.Read(doc, doc.Objects.FindId(id)); replacements.Add(id);
        }
        // Face parents are the identity because Apply has already required the rebuilt faces to
        // equal the old ones.
        LinkedTrace.SourceRemap remap = new()
        {
            OldSourceId = selectedData.SourceId, SourceId = sourceId.ToString(), GroupId = groupId,
            FaceParents = Enumerable.Range(0, sourceFaces.Length).ToArray()
        };
        using LinkedTrace.Changes trace = LinkedTrace.PrepareReplacement(doc, oldIds, replacements, remap);
        trace.Commit();
        // Old pieces and their derivatives are removed only after the trace replacement has been
        // committed.
        foreach (RhinoObject old in entries.Select(e => e.Object).Concat(FamilyPointSubdivision.Derivatives(doc, oldIds)))
            if (!doc.Objects.Delete(old, true, true))
                throw new InvalidOperationException("Could not stage removal of an old family object.");
    }

    /// <summary>
    /// Finds the barycentric weights of the target in each 3D source triangle around the local
    /// vertex and applies them to that triangle's flat corners. Example: target = a + 0.25u + 0.5v
    /// gives bv 0.25 and cv 0.5, so the result is 0.25 flatA + 0.25 flatB + 0.5 flatC.
    /// </summary>
    private static Point3d MapPosition(RhinoDoc doc, Mesh source, Mesh flat, LinkedPatternData data, int local, Point3d target)
    {
        double best = double.PositiveInfinity; Point3d result = Point3d.Unset;
        foreach (int face in Enumerable.Range(0, data.Triangles.Length).Where(i => data.Triangles[i].Contains(local)))
        {
            int[] t = data.Triangles[face];
            Point3d a = source.Vertices.Point3dAt(data.VertexSources[t[0]]), b = source.Vertices.Point3dAt(data.VertexSources[t[1]]), c = source.Vertices.Point3dAt(data.VertexSources[t[2]]);
            Vector3d u = b - a, v = c - a, p = target - a;
            double d00 = u * u, d01 = u * v, d11 = v * v, d20 = p * u, d21 = p * v;
            // A zero or negative Gram determinant marks a degenerate triangle, which is skipped.
            double denominator = d00 * d11 - d01 * d01; if (denominator <= 0) continue;
            double bv = (d20 * d11 - d21 * d01) / denominator, cv = (d21 * d00 - d20 * d01) / denominator;
            // Triangles whose plane misses the target by more than model tolerance are skipped.
            if ((a + u * bv + v * cv).DistanceTo(target) > doc.ModelAbsoluteTolerance) continue;
            // outside measures how far the weights fall outside the triangle, and is 0 when the
            // target lies inside it.
            double outside = Math.Max(0d, -bv) + Math.Max(0d, -cv) + Math.Max(0d, bv + cv - 1d);
            Point3d mapped = flat.Vertices.Point3dAt(t[0]) * (1 - bv - cv) + flat.Vertices.Point3dAt(t[1]) * bv + flat.Vertices.Point3dAt(t[2]) * cv;
            // The least-outside triangle wins. A tie within 1e-10 that gives a flat position
            // differing by more than tolerance is ambiguous and throws.
            if (outside < best - 1e-10) { best = outside; result = mapped; }
            else if (Math.Abs(outside - best) <= 1e-10 && mapped.DistanceTo(result) > doc.ModelAbsoluteTolerance)
                throw new ArgumentException("The selected seam side has ambiguous coordinates at this position.");
        }
        // The result stays Unset when no triangle passed the checks.
        if (!result.IsValid) throw new ArgumentException("The point cannot be mapped to one of the current seam sides.");
        return result;
    }
}
