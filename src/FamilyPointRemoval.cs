/*
 * Removes one point added by OPLSplitPoint from a linked pattern family and stages replacement
 * objects that keep every remaining 3D and 2D position. Apply rebuilds the source mesh from its
 * split history without that point, then checks in turn that every other vertex is unchanged, that
 * seams survive, that each new triangle is tiled by original triangles, and that piece boundaries
 * match the current pieces. Build then writes a new source mesh and one child per piece into a
 * calculation stage and swaps them for the old family and its derivatives. Any failed check throws
 * ArgumentException before the stage is applied.
 */
namespace CynoVel;

using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

internal static class FamilyPointRemoval
{
    /// <summary>
    /// Split points sit after the base vertices, so vertex minus the base count gives the point's
    /// position in history.Points. With 100 vertices, 3 history points and vertex 98, insertion is
    /// 98 - 97 = 1.
    /// </summary>
    internal static Result Apply(RhinoDoc doc, RhinoObject selected, Mesh source, LinkedPatternData data, int vertex, SplitPointHistory.Definition history)
    {
        var insertion = vertex - (source.Vertices.Count - history.Points.Length);
        if (insertion < 0 || insertion >= history.Points.Length)
        {
            throw new ArgumentException("Select a removable point added by OPLSplitPoint.");
        }

        var entries = FamilyPointSubdivision.Gather(doc, data);
        var oldIds = entries.Select(input => input.Object.Id).ToArray();
        // Every old piece and every object derived from them is checked up front, because Build
        // replaces or deletes all of them.
        FamilyPointSubdivision.RequireEditable(doc, entries.Select(input => input.Object).Concat(FamilyPointSubdivision.Derivatives(doc, oldIds)));
        var removedOld = new List<int>();
        // The full history is rebuilt as well, only to fill removedOld, which MatchFaces uses to
        // group the original faces.
        using var rebuilt = SplitPointHistory.Rebuild(doc, history, removedOld);
        var reducedHistory = history with { Points = history.Points.Where((p, i) => i != insertion).ToArray() };
        var removedAfterInsertions = new List<int>();
        // removedAfterInsertions is filled the same way for the reduced mesh, so new and old faces
        // can be compared within matching groups.
        using var restored = SplitPointHistory.Rebuild(doc, reducedHistory, removedAfterInsertions);
        // The reduced mesh must reproduce the source minus one vertex: restored index i maps to
        // source i below the removed vertex and to i + 1 from it onward. Any moved point rejects
        // the removal.
        for (var i = 0; i < restored.Vertices.Count; i++)
        {
            if (restored.Vertices.Point3dAt(i) != source.Vertices.Point3dAt(i < vertex ? i : i + 1))
            {
                throw new ArgumentException("The remaining points could not be restored without moving the source.");
            }
        }

        var xyz = source.Vertices.ToPoint3dArray();
        var faces = LinkedPattern.GetFaces(restored);
        var cuts = RemapCuts(LinkedCuts.Union(entries.Select(input => input.Data)), xyz, faces, vertex, doc.ModelAbsoluteTolerance);
        var pieces = PatternTopology.Rebuild(restored.Vertices.Count, faces, cuts);
        RequireBothSeamSides(faces, cuts, pieces);
        var overlaps = MatchFaces(xyz, data.SourceFaces, removedOld, faces, removedAfterInsertions, vertex);
        // Build works only in stage.Document, and Apply is reached only if Build returns without
        // throwing.
        using var stage = new CalculationStage(doc);
        Build(stage.Document, selected.Id, restored, reducedHistory, faces, cuts, pieces, overlaps, vertex);
        stage.Apply(true);
        doc.Views.Redraw();
        return Result.Success;
    }

    /// <summary>
    /// Rewrites each seam path into restored-mesh numbering. A path may pass through the removed
    /// vertex only in its interior, and only where that vertex lies strictly between its neighbours
    /// and within tolerance of the line joining them, so dropping it leaves the seam's shape
    /// unchanged.
    /// </summary>
    private static int[][] RemapCuts(int[][] paths, Point3d[] xyz, int[][] faces, int vertex, double tolerance)
    {
        var counts = LinkedCuts.Counts(faces);
        var result = new List<int[]>();
        foreach (var path in paths)
        {
            var index = Array.IndexOf(path, vertex);
            if (index >= 0)
            {
                if (index == 0 || index == path.Length - 1)
                {
                    throw new ArgumentException("This point ends a seam. Edit the seam before removing the point.");
                }
                var line = new Line(xyz[path[index - 1]], xyz[path[index + 1]]);
                var parameter = line.ClosestParameter(xyz[vertex]);
                // The negated comparisons also reject a NaN parameter, for example when both
                // neighbours coincide.
                if (!(parameter > 0d) || !(parameter < 1d) || line.PointAt(parameter).DistanceTo(xyz[vertex]) > tolerance)
                {
                    throw new ArgumentException("Removing this corner would change the seam. Edit the seam first.");
                }
            }
            // Indices above the removed vertex shift down by one: with vertex 7, the path [3, 7,
            // 9] becomes [3, 8].
            var updated = path.Where(i => i != vertex).Select(i => i < vertex ? i : i - 1).ToArray();
            // Each consecutive pair must still be an edge of the restored faces, since a removed
            // interior point could leave a seam step that no triangle edge follows.
            for (var i = 1; i < updated.Length; i++)
            {
                if (!counts.ContainsKey(PatternCore.EdgeKey(updated[i - 1], updated[i])))
                {
                    throw new ArgumentException("The restored mesh does not contain the existing seam. Edit the seam first.");
                }
            }
            result.Add(LinkedCuts.Canonical(updated));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Checks that the rebuilt pieces really split along every seam. Edges used twice in the full
    /// mesh must appear as boundary edges of pieces exactly twice, once per side.
    /// </summary>
    private static void RequireBothSeamSides(int[][] faces, int[][] paths, List<PatternPiece> pieces)
    {
        var original = LinkedCuts.Counts(faces);
        var counts = new Dictionary<long, int>();
        foreach (var piece in pieces)
        {
            // An edge counted once within a piece is on that piece's boundary. The key packs two
            // local indices into its high and low 32 bits, which are mapped back to restored
            // indices through piece.Vertices.
            foreach (var (edge, count) in LinkedCuts.Counts(piece.Triangles))
            {
                if (count != 1)
                {
                    continue;
                }
                var a = piece.Vertices[(int)(edge >> 32)];
                var b = piece.Vertices[(int)(edge & 0xffffffff)];
                var key = PatternCore.EdgeKey(a, b);
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }
        foreach (var path in paths)
        {
            for (var i = 1; i < path.Length; i++)
            {
                var key = PatternCore.EdgeKey(path[i - 1], path[i]);
                if (original[key] == 2 && counts.GetValueOrDefault(key) != 2)
                {
                    throw new ArgumentException("The restored mesh cannot preserve both sides of a seam. Edit the seam first.");
                }
            }
        }
    }

    /// <summary>
    /// Finds, for each restored face, the original faces it covers, indexed by original face. Faces
    /// are compared only against originals with the same root key.
    /// </summary>
    private static int[][] MatchFaces(Point3d[] xyz, int[][] before, List<int> beforeRoots, int[][] after, List<int> afterRoots, int removed)
    {
        var candidates = Enumerable.Range(0, before.Length).ToLookup(i => beforeRoots[i]);
        var result = new int[after.Length][];
        for (var i = 0; i < after.Length; i++)
        {
            // Restored indices are shifted back into source numbering so they can be compared with
            // the original faces and with xyz.
            var indices = after[i].Select(v => v < removed ? v : v + 1).ToArray();
            var candidate = candidates[afterRoots[i]];
            // Identical vertex sets, ignoring order, count as one exact match, and no area test is
            // needed.
            var exact = candidate.FirstOrDefault(f => before[f].OrderBy(v => v).SequenceEqual(indices.OrderBy(v => v)), -1);
            if (exact >= 0)
            {
                result[i] = [exact];
                continue;
            }
            // Otherwise each original face is expressed in the affine frame of the new triangle,
            // where the new triangle becomes the unit triangle (0,0), (1,0), (0,1).
            var origin = xyz[indices[0]];
            var u = xyz[indices[1]] - origin;
            var v = xyz[indices[2]] - origin;
            var uu = u * u;
            var uv = u * v;
            var vv = v * v;
            // The squared cross-product length equals uu * vv - uv * uv, the determinant of the
            // Gram matrix, and it is zero when the triangle has no area.
            var determinant = Vector3d.CrossProduct(u, v).SquareLength;
            if (!(determinant > 0d))
            {
                throw new ArgumentException("Point removal creates a degenerate triangle.");
            }
            Point2d Project(int index)
            {
                var p = xyz[index] - origin;
                var a = p * u;
                var b = p * v;
                // Solving the 2x2 Gram system for p = x u + y v, followed by dropping the part
                // normal to the plane, gives coordinates where the new triangle's own corners land
                // at (0,0), (1,0) and (0,1).
                return new Point2d((a * vv - b * uv) / determinant, (b * uu - a * uv) / determinant);
            }
            var overlaps = new List<int>();
            var total = 0d;
            foreach (var oldFace in candidate)
            {
                var polygon = before[oldFace].Select(Project).ToList();
                // The clipped area is measured relative to the unit triangle, so original faces
                // that tile the new triangle exactly sum to 1.
                var area = AreaInsideUnitTriangle(polygon);
                total += area;
                // Slivers at or below 1e-10 still count toward the total but are not recorded as
                // overlaps.
                if (area > 1e-10)
                {
                    overlaps.Add(oldFace);
                }
            }
            if (overlaps.Count == 0 || Math.Abs(total - 1d) > 1e-7)
            {
                throw new ArgumentException("Could not match the restored triangles to the original surface.");
            }
            result[i] = overlaps.ToArray();
        }
        return result;
    }

    /// <summary>
    /// Clips the polygon to the unit triangle and returns its shoelace sum without halving. Because
    /// the unit triangle's area is one half, that sum is the covered fraction of the triangle. If
    /// the clip leaves no points, the loop is skipped and the result is 0.
    /// </summary>
    private static double AreaInsideUnitTriangle(List<Point2d> polygon)
    {
        polygon = Clip(polygon, p => p.X);
        polygon = Clip(polygon, p => p.Y);
        polygon = Clip(polygon, p => 1d - p.X - p.Y);
        var twiceArea = 0d;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            twiceArea += a.X * b.Y - a.Y * b.X;
        }
        return Math.Abs(twiceArea);
    }

    /// <summary>
    /// Performs one clipping step against the half-plane where distance is zero or more, walking
    /// each edge from a to b in turn.
    /// </summary>
    private static List<Point2d> Clip(List<Point2d> polygon, Func<Point2d, double> distance)
    {
        var result = new List<Point2d>();
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            var da = distance(a);
            var db = distance(b);
            if (da >= 0d)
            {
                result.Add(a);
            }
            // A crossing edge adds the point where distance is zero. With da = 0.5 and db = -0.5,
            // t = 0.5 gives the midpoint.
            if (da < 0d != db < 0d)
            {
                var t = da / (da - db);
                result.Add(new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
            }
        }
        return result;
    }

    /// <summary>
    /// Builds the replacement objects inside the stage document. It rereads the family there, then
    /// adds a new source mesh and one child per piece, records a source remap, and deletes the old
    /// pieces and their derivatives.
    /// </summary>
    private static void Build(RhinoDoc doc, Guid selectedId, Mesh rebuilt, SplitPointHistory.Definition history, int[][] faces, int[][] paths, List<PatternPiece> pieces, int[][] overlaps, int removed)
    {
        var data = LinkedPattern.Read(doc, doc.Objects.FindId(selectedId)!);
        var entries = FamilyPointSubdivision.Gather(doc, data);
        var oldIds = entries.Select(input => input.Object.Id).ToArray();
        LinkedTrace.RequireReplacementAllowed(doc, oldIds, null, null);
        var liveParents = LinkedPattern.ParentPoints(data, doc);
        using var source = CutCommand.ReadSource(doc, data, liveParents);
        // Maps each original face to the entry that owns it. ToDictionary throws if two entries
        // claim the same face.
        var owners = entries.SelectMany(input => input.Data.FaceSources.Select(face => (face, input))).ToDictionary(pair => pair.face, pair => pair.input);
        var selected = pieces.Select(piece =>
        {
            // All original faces under a new piece must belong to one old piece, or the boundaries
            // would move.
            var pieceEntries = piece.Faces.SelectMany(face => overlaps[face]).Select(face => owners[face]).Distinct().ToArray();
            if (pieceEntries.Length != 1)
            {
                throw new ArgumentException("Point removal would change the current piece boundaries. Edit the seam first.");
            }
            return (piece, entry: pieceEntries[0]);
        }).ToArray();
        // Pieces and entries must correspond one to one, so no old piece is merged, split or left
        // without a successor.
        if (selected.Length != entries.Length || selected.Select(entry => entry.entry).Distinct().Count() != entries.Length)
        {
            throw new ArgumentException("Point removal would merge or split the current pieces.");
        }
        var original = doc.Objects.FindId(Guid.Parse(data.SourceId))!;
        using var attributes = new ObjectAttributes
        {
            Name = "OPL edited family source",
            LayerIndex = original.Attributes.LayerIndex
        };
        attributes.SetUserString("CynoVel.PreparedFrom", data.SourceId);
        attributes.SetUserString("CynoVel.SourceGeometryStamp", SourceFreshness.Stamp(doc, original));
        // Subdivision points are renumbered the same way as seam paths: the removed index is
        // dropped, and indices above it move down one.
        var keep = SubdivisionPoints.Read(doc, original, source).Select(i => i == removed ? -1 : i < removed ? i : i - 1).Where(i => i >= 0).Order().ToArray();
        SubdivisionPoints.Write(doc, attributes, rebuilt, keep);
        SplitPointHistory.Write(doc, attributes, rebuilt, history);
        var sourceId = doc.Objects.AddMesh(rebuilt, attributes);
        if (sourceId == Guid.Empty)
        {
            throw new InvalidOperationException("Could not stage the edited family source.");
        }
        var positions = rebuilt.Vertices.ToPoint3dArray().Select(point => new P3(point.X, point.Y, point.Z)).ToArray();
        // Inverts overlaps into a lookup from each original face to the restored faces that cover
        // it, which mark remapping uses.
        var facesByOldFace = overlaps.SelectMany((oldFaces, index) => oldFaces.Select(old => (old, index))).ToLookup(pair => pair.old, pair => pair.index);
        var sourceCounts = LinkedCuts.Counts(faces);
        // All children share one new group id.
        var groupId = System.Guid.NewGuid().ToString();
        var children = new List<Guid>();
        foreach (var (piece, entry) in selected)
        {
            var pieceData = entry.Data;
            var childData = LinkedPattern.Create(positions, faces, sourceId, doc.ModelUnitSystem);
            childData = childData with
            {
                GroupId = groupId,
                CutPaths = paths,
                AllowanceWidthMm = pieceData.AllowanceWidthMm,
                Marks = SplitPointEdit.RemapMarks(doc, source, rebuilt, pieceData.Marks, null, facesByOldFace, true),
                GrainNeedsReview = pieceData.GrainNeedsReview
            };
            // A negative GrainStart means no grain line is stored. Otherwise both ends are mapped
            // to restored numbering, and the grain line is kept only if neither end is the removed
            // point and the two ends still share an edge. Failing that, the piece is flagged for
            // review instead.
            if (pieceData.GrainStart >= 0)
            {
                var oldStart = pieceData.VertexSources[pieceData.GrainStart];
                var oldEnd = pieceData.VertexSources[pieceData.GrainEnd];
                var newStart = oldStart == removed ? -1 : oldStart < removed ? oldStart : oldStart - 1;
                var newEnd = oldEnd == removed ? -1 : oldEnd < removed ? oldEnd : oldEnd - 1;
                if (newStart >= 0 && newEnd >= 0 && sourceCounts.ContainsKey(PatternCore.EdgeKey(newStart, newEnd)))
                {
                    childData = childData with { GrainStart = newStart, GrainEnd = newEnd };
                }
                else
                {
                    childData = childData with { GrainNeedsReview = true };
                }
            }
            PatternMarks.Validate(childData.Marks, faces, rebuilt.Vertices.Count);
            // The old piece's attributes are copied and pointed at the new source. The three
            // removed keys are dropped and not carried over to the child.
            using var childAttributes = entry.Object.Attributes.Duplicate();
            childAttributes.SetUserString("CynoVel.SourceId", sourceId.ToString());
            childAttributes.DeleteUserString("CynoVel.BoundaryMaximumError");
            childAttributes.DeleteUserString("CynoVel.QuadraticSteps");
            childAttributes.DeleteUserString("CynoVel.QuadraticResidualImprovements");
            LinkedPattern.Write(childAttributes, LinkedPattern.Subset(childData, piece));
            // 2D positions come from the old piece, so each flattened vertex keeps its place.
            using var mesh = LinkedPattern.MakeMesh(Coordinates(doc, entry, piece, overlaps, removed), piece.Triangles);
            var childId = doc.Objects.AddMesh(mesh, childAttributes);
            if (childId == Guid.Empty)
            {
                throw new InvalidOperationException("Could not stage a restored family piece.");
            }
            // The read result is discarded, so the call matters only for any exception it raises
            // on the staged data.
            LinkedPattern.Read(doc, doc.Objects.FindId(childId)!);
            children.Add(childId);
        }

        var remap = new LinkedTrace.SourceRemap
        {
            OldSourceId = data.SourceId,
            SourceId = sourceId.ToString(),
            GroupId = groupId,
            OverlappingFaces = overlaps
        };
        // The replacement transaction is committed before the old objects are deleted.
        using var transaction = LinkedTrace.PrepareReplacement(doc, oldIds, children, remap);
        transaction.Commit();
        foreach (var input in entries.Select(input => input.Object).Concat(FamilyPointSubdivision.Derivatives(doc, oldIds)))
        {
            if (!doc.Objects.Delete(input, true, true))
            {
                throw new InvalidOperationException("Could not stage removal of an old family object.");
            }
        }
    }

    /// <summary>
    /// Collects each piece vertex's 2D position from the old flattened piece through every original
    /// face that contains the vertex. It requires that every contributing face agrees, that every
    /// vertex is found, and that no triangle ends up flipped or degenerate.
    /// </summary>
    private static double[,] Coordinates(RhinoDoc doc, FamilyPointSubdivision.Entry owner, PatternPiece piece, int[][] overlaps, int removed)
    {
        var sourceXy = LinkedMarks.XY(doc, (Mesh)owner.Object.Geometry!);
        var result = new double[piece.Vertices.Length, 2];
        var seen = new bool[piece.Vertices.Length];
        for (var i = 0; i < piece.Faces.Length; i++)
        {
            foreach (var sourceFace in overlaps[piece.Faces[i]])
            {
                foreach (var localVertex in piece.Triangles[i])
                {
                    var restoredIndex = piece.Vertices[localVertex];
                    var sourceIndex = restoredIndex < removed ? restoredIndex : restoredIndex + 1;
                    // A restored vertex may be absent from some overlapped original faces, and
                    // those faces are skipped for it.
                    var sourceCorner = Array.IndexOf(owner.Data.SourceFaces[sourceFace], sourceIndex);
                    if (sourceCorner < 0)
                    {
                        continue;
                    }
                    // LocalFaces turns the source face index into a triangle of the old piece, and
                    // the corner position picks its local vertex.
                    var vertex = owner.Data.Triangles[owner.LocalFaces[sourceFace]][sourceCorner];
                    // Two faces giving the vertex positions more than 1e-9 apart means the vertex
                    // lies on a seam with distinct sides.
                    if (seen[localVertex] && (Math.Abs(result[localVertex, 0] - sourceXy[vertex, 0]) > 1e-9 || Math.Abs(result[localVertex, 1] - sourceXy[vertex, 1]) > 1e-9))
                    {
                        throw new ArgumentException("Point removal would join two different positions on a seam.");
                    }
                    result[localVertex, 0] = sourceXy[vertex, 0];
                    result[localVertex, 1] = sourceXy[vertex, 1];
                    seen[localVertex] = true;
                }
            }
        }
        if (seen.Any(value => !value))
        {
            throw new ArgumentException("Could not restore all remaining 2D vertices without moving them.");
        }
        // The z component of the 2D cross product must be positive for each triangle, so a
        // clockwise or collapsed triangle rejects the removal.
        foreach (var tri in piece.Triangles)
        {
            if ((result[tri[1], 0] - result[tri[0], 0]) * (result[tri[2], 1] - result[tri[0], 1]) <= (result[tri[1], 1] - result[tri[0], 1]) * (result[tri[2], 0] - result[tri[0], 0]))
            {
                throw new ArgumentException("Removing this point would fold a family piece. Recalculate or adjust it first.");
            }
        }
        return result;
    }
}
