/*
 * Subdivides an uncut linked pattern's source mesh using a split computed by PlaneSubdivision from
 * per-vertex distances, then swaps in the refined mesh. Apply reorders the distances from
 * pattern-vertex order into source-vertex order and passes the split to ApplySubdivision.
 * ApplySubdivision checks the vertex limit and the topology, places each new vertex both in 3D and
 * in the flat layout, and rebuilds the pattern data, marks and grain line. ReplaceSource adds the
 * new source object, deletes the outlines and marks tied to the pattern and reapplies the cut,
 * undoing those document changes if any later step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CynoVel;

/// <summary>Subdivides a complete, uncut pattern and replaces its source mesh
/// together with the derived outlines and marks.</summary>
internal static class RefinedPlaneCut
{
    internal static Result Apply(
        RhinoDoc doc,
        RhinoObject pattern,
        Mesh source,
        LinkedPatternData old,
        double[] distance)
    {
        // The check makes VertexSources a permutation of the source vertices, so every slot of sourceDistance
        // is filled below and none is left at its default zero.
        RequireComplete(pattern, source, old);
        var sourceDistance = new double[source.Vertices.Count];
        for (var i = 0; i < old.VertexSources.Length; i++)
        {
            // Example: with VertexSources [2, 0, 1], distance[0] lands in sourceDistance[2].
            sourceDistance[old.VertexSources[i]] = distance[i];
        }

        // Split works on the source faces in source-vertex numbering, so the A, B, C indices and
        // faces it returns index source.Vertices directly in ApplySubdivision.
        return ApplySubdivision(doc, pattern, source, old, PlaneSubdivision.Split(old.SourceFaces, sourceDistance,
            doc.ModelAbsoluteTolerance));
    }

    /// <summary>
    /// Sorting each source map and comparing it with 0..n-1 rejects gaps, duplicates and
    /// out-of-range entries with a single test. Any existing cut path also fails the check.
    /// </summary>
    internal static void RequireComplete(RhinoObject pattern, Mesh source, LinkedPatternData old)
    {
        if (old.CutPaths.Length > 0
            || !old.VertexSources.OrderBy(static i => i).SequenceEqual(Enumerable.Range(0, source.Vertices.Count))
            || !old.FaceSources.OrderBy(static i => i).SequenceEqual(Enumerable.Range(0, source.Faces.Count)))
        {
            throw new ArgumentException("Subdivision requires a complete uncut pattern.");
        }

        if (pattern.IsLocked || pattern.IsReference)
        {
            throw new ArgumentException("The selected pattern cannot be replaced.");
        }
    }

    internal static Result ApplySubdivision(RhinoDoc doc, RhinoObject pattern, Mesh source,
        LinkedPatternData old, PlaneSubdivision split, bool splitOnly = false)
    {
        LinkedTrace.RequireSubdivisionAllowed(doc, pattern.Id);
        // The completeness check is repeated here, so it also holds for callers that pass a
        // prebuilt split instead of going through Apply.
        RequireComplete(pattern, source, old);
        var started = source.Vertices.Count;
        // Old vertices keep indices 0..started-1, and each intersection and interior point adds
        // one vertex; for example, 400 source vertices with 30 intersections and 5 interior points
        // give 435.
        var finalCount = started + split.Intersections.Count + split.InteriorPoints.Count;
        if (finalCount > 1500)
        {
            throw new ArgumentException(
                "Subdivision exceeds the 1500 vertex limit.");
        }

        // The cut topology is validated before any object is replaced.
        var cutFaces = split.Faces.ToArray();
        // The same splitOnly flag is passed on to CutCommand.ApplyMany later, so the check matches
        // the operation that is actually applied.
        if (splitOnly)
        {
            PatternTopology.Rebuild(finalCount, cutFaces, split.Paths);
        }
        else
        {
            PatternTopology.CutMany(finalCount, cutFaces, split.Paths);
        }

        // Flat coordinates arrive per pattern vertex and are reordered into source-vertex order in
        // flatBefore.
        var patternXY = LinkedMarks.XY(doc, (Mesh)pattern.Geometry);
        var flatBefore = new double[started, 2];
        for (var i = 0; i < old.VertexSources.Length; i++)
        {
            for (var axis = 0; axis < 2; axis++)
            {
                flatBefore[old.VertexSources[i], axis] = patternXY[i, axis];
            }
        }

        var flatAfter = new double[finalCount, 2];
        // Array.Copy walks a rectangular array in row-major order, so the first started rows of
        // flatAfter receive the old coordinates and the new rows stay zero until they are filled
        // below.
        Array.Copy(flatBefore, flatAfter, flatBefore.Length);
        var points = source.Vertices.ToPoint3dArray().Select(static p => new P3(p.X, p.Y, p.Z)).ToList();
        // Points are appended in list order while flatAfter is written at o.Vertex, so this relies on
        // new vertices being numbered from started in this order. Intersections come before
        // interior points.
        foreach (var o in split.Intersections)
        {
            // Linear interpolation from A to B at parameter T; for example, T = 0.25 places the
            // point a quarter of the way from A. The flat position uses the same T, so the 3D and
            // flat layouts stay consistent.
            points.Add(points[o.A] + (points[o.B] - points[o.A]) * o.T);
            for (var axis = 0; axis < 2; axis++)
            {
                flatAfter[o.Vertex, axis] =
                    flatAfter[o.A, axis] + (flatAfter[o.B, axis] - flatAfter[o.A, axis]) * o.T;
            }
        }

        foreach (var point in split.InteriorPoints)
        {
            // Weights (1-U-V, U, V) over A, B, C; with U = V = 0.25, A weighs 0.5 and B and C 0.25
            // each. Intersections are appended first, so a corner index that names an intersection
            // vertex is already present in points and flatAfter.
            points.Add(points[point.A] * (1.0 - point.U - point.V)
                       + points[point.B] * point.U + points[point.C] * point.V);
            for (var axis = 0; axis < 2; axis++)
            {
                flatAfter[point.Vertex, axis] = flatAfter[point.A, axis] * (1.0 - point.U - point.V)
                                                  + flatAfter[point.B, axis] * point.U
                                                  + flatAfter[point.C, axis] * point.V;
            }
        }

        // mesh holds the flat layout and replacement holds the 3D source; the nested try blocks
        // dispose both whether ReplaceSource returns or throws.
        var mesh = LinkedPattern.MakeMesh(flatAfter, cutFaces);
        try
        {
        var replacement = new Mesh();
        try
        {
        // Double-precision vertices keep the interpolated positions without rounding them to
        // float.
        replacement.Vertices.UseDoublePrecisionVertices = true;
        foreach (var point in points)
        {
            replacement.Vertices.Add(point.X, point.Y, point.Z);
        }
        foreach (var face in cutFaces)
        {
            replacement.Faces.AddFace(face[0], face[1], face[2]);
        }
        replacement.Normals.ComputeNormals();
        // An invalid mesh is rejected here, before anything is added to or deleted from the
        // document.
        if (!replacement.IsValid)
        {
            throw new ArgumentException("Subdivision produced an invalid source mesh.");
        }

        // SourceId is filled in by ReplaceSource once the new mesh has been added to the document.
        var data = LinkedPattern.Create(points.ToArray(), cutFaces, Guid.Empty, doc.ModelUnitSystem);
        data.AllowanceWidthMm = old.AllowanceWidthMm;
        data.Marks = RemapMarks(old, split, flatBefore, flatAfter);
        PatternMarks.Validate(data.Marks, cutFaces, finalCount);
        data.GrainNeedsReview = old.GrainNeedsReview;
        // Grain endpoints are pattern vertex indices mapped to source indices. Old vertices keep
        // their numbers, so the grain is kept only while its edge still exists in the cut faces; a
        // split edge sets GrainNeedsReview instead.
        if (old.GrainStart >= 0 && old.GrainEnd >= 0)
        {
            var start = old.VertexSources[old.GrainStart];
            var end = old.VertexSources[old.GrainEnd];
            if (LinkedCuts.Counts(cutFaces).ContainsKey(PatternMarks.Key(start, end)))
            {
                data.GrainStart = start;
                data.GrainEnd = end;
            }
            else
            {
                data.GrainNeedsReview = true;
            }
        }
        // Split vertices recorded on the original source stay valid because old vertices keep
        // their indices. They are merged with the new vertices and written onto the new source in
        // sorted order.
        var history = SubdivisionPoints.Read(
            doc, doc.Objects.FindId(Guid.Parse(old.SourceId)), source);
        history.UnionWith(split.Intersections.Select(static edge => edge.Vertex));
        history.UnionWith(split.InteriorPoints.Select(static point => point.Vertex));
        var remap = new LinkedTrace.SourceRemap
        {
            OldSourceId = old.SourceId,
            GroupId = data.GroupId,
            FaceParents = split.FaceParents.ToArray()
        };
        return ReplaceSource(doc, pattern, old, data, replacement, mesh,
            history.Order().ToArray(), remap, splitOnly, null, split.Paths);
        }
        finally { replacement.Dispose(); }
        }
        finally { mesh.Dispose(); }
    }

    internal static Result ReplaceSource(RhinoDoc doc, RhinoObject pattern,
        LinkedPatternData old, LinkedPatternData data, Mesh source, Mesh flat,
        int[] splitPoints, LinkedTrace.SourceRemap remap, bool splitOnly,
        SplitPointHistory.Definition? history = null, int[][]? paths = null)
    {
        var owner = pattern.Id.ToString();
        AutoSeamRules.RequireTopologyEditable(old);
        // Outlines and marks belong to the pattern when the pattern id is stored in their user
        // strings, and all of them must be editable before anything is added.
        var related = LinkedOutline.Objects(doc)
            .Where(o => o.Attributes.GetUserString("CynoVel.OutlinePatternId") == owner)
            .Concat(LinkedMarks.Objects(doc).Where(o =>
                o.Attributes.GetUserString("CynoVel.MarkPatternId") == owner))
            .ToArray();
        if (related.Any(static o => o.IsLocked || o.IsReference))
        {
            throw new ArgumentException("Unlock the existing outlines and marks before subdivision.");
        }

        var original = doc.Objects.FindId(Guid.Parse(old.SourceId))
            ?? throw new ArgumentException("Pattern source mesh is missing.");
        var attributes = new ObjectAttributes
        {
            Name = "OPL subdivided source",
            LayerIndex = original.Attributes.LayerIndex
        };
        attributes.SetUserString("CynoVel.PreparedFrom", old.SourceId);
        // The stamp is taken from the original source object, not from the new mesh.
        attributes.SetUserString("CynoVel.SourceGeometryStamp",
            SourceFreshness.Stamp(doc, original));
        SubdivisionPoints.Write(doc, attributes, source, splitPoints);
        if (history is not null)
        {
            SplitPointHistory.Write(doc, attributes, source, history);
        }

        // The new source is added before any deletion, so from here on the catch block has to
        // remove it again.
        var sourceId = doc.Objects.AddMesh(source, attributes);
        if (sourceId == Guid.Empty)
        {
            throw new InvalidOperationException("Could not add the subdivided source.");
        }

        var removed = new List<uint>();
        try
        {
            foreach (var item in related)
            {
                // The serial number is kept because Undelete restores objects by runtime serial
                // number rather than by id.
                var serial = item.RuntimeSerialNumber;
                if (!doc.Objects.Delete(item.Id, true))
                {
                    throw new InvalidOperationException("Could not remove an outdated derived object.");
                }

                removed.Add(serial);
            }

            data.SourceId = sourceId.ToString();
            remap.SourceId = data.SourceId;
            // ApplyMany receives data pointing at the new source; when there are no paths, an
            // empty array is passed.
            var result = CutCommand.ApplyMany(doc, pattern, data,
                paths ?? Array.Empty<int[]>(), flat, remap, splitOnly);
            RhinoApp.WriteLine("Created a subdivided source copy. Rebuild outlines and marks on the new pieces.");
            return result;
        }
        catch
        {
            // Rollback restores every derived object deleted so far and removes the new source,
            // then rethrows the original exception.
            foreach (var serial in removed)
            {
                doc.Objects.Undelete(serial);
            }

            doc.Objects.Delete(sourceId, true);
            throw;
        }
    }

    /// <summary>
    /// Carries each mark over to the subdivided numbering: piece tags move into the child face that
    /// contains them, and notches on a split edge move onto the half that holds them. A null mark
    /// list stays null.
    /// </summary>
    private static PatternMark[]? RemapMarks(LinkedPatternData old, PlaneSubdivision split,
        double[,] before, double[,] after)
    {
        if (old.Marks == null)
        {
            return null;
        }

        var marks = new List<PatternMark>();
        foreach (var mark in old.Marks)
        {
            var remapped = new PatternMark
            {
                Id = mark.Id,
                Kind = mark.Kind,
                Text = mark.Text,
                Face = mark.Face,
                U = mark.U,
                V = mark.V,
                A = mark.A,
                B = mark.B,
                T = mark.T,
                LengthMm = mark.LengthMm,
                HeightMm = mark.HeightMm,
                VNotch = mark.VNotch
            };
            if (mark.Kind == "Piece")
            {
                // The tag position is evaluated in the old flat layout, then located by a
                // barycentric test in a child of the same parent face in the new layout. Old
                // vertices keep their flat positions, so the point denotes the same place in both
                // layouts.
                var point = PatternMarks.Interior(before, old.SourceFaces[mark.Face], mark.U, mark.V);
                var found = -1;
                for (var face = 0; face < split.Faces.Count; face++)
                {
                    if (split.FaceParents[face] == mark.Face
                        && PatternMarks.Barycentric(after, split.Faces[face], point, out var u, out var v))
                    {
                        found = face;
                        remapped.U = u;
                        remapped.V = v;
                        break;
                    }
                }

                if (found < 0)
                {
                    throw new ArgumentException(
                        $"Tag {mark.Text} lies on a new edge. Move it before subdivision.");
                }

                remapped.Face = found;
            }
            else
            {
                // An intersection matches only when it is recorded with the same A and B order;
                // notches on edges that were not split keep A, B and T unchanged.
                var edge = split.Intersections.Find(e => e.A == mark.A && e.B == mark.B);
                if (edge is not null)
                {
                    if (Math.Abs(mark.T - edge.T) <= 1.0e-10)
                    {
                        throw new ArgumentException(
                            $"Notch {mark.Text} lies on the new vertex. Move it before subdivision.");
                    }

                    // The near half keeps A and rescales T to the shorter edge; for example, edge
                    // T 0.4 and mark T 0.2 give T = 0.5 toward the new vertex.
                    if (mark.T < edge.T)
                    {
                        remapped.B = edge.Vertex;
                        remapped.T = mark.T / edge.T;
                    }
                    else
                    {
                        // The far half runs from the old B toward the new vertex; for example,
                        // edge T 0.4 and mark T 0.7 give (1 - 0.7) / (1 - 0.4) = 0.5.
                        remapped.A = mark.B;
                        remapped.B = edge.Vertex;
                        remapped.T = (1.0 - mark.T) / (1.0 - edge.T);
                    }
                }
            }

            marks.Add(remapped);
        }

        return marks.ToArray();
    }
}
