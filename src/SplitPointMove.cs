/*
 * Lets a point added by OPLSplitPoint be moved within the edge or face it originally split,
 * keeping the 3D source mesh and the flat drawing coordinates in step. CreateSupport rebuilds the
 * mesh from the history entries before that point and inserts the point again. From the result it
 * sees whether an edge or a face was split, then collects the current vertices along that edge or
 * the faces inside that triangle. Support limits a GetPoint pick to that geometry and turns a
 * picked point into matching source and drawing positions. Apply writes the new coordinates into
 * the history, rebuilds, refuses the move if any other vertex shifts, and commits the result.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace CynoVel;

internal static class SplitPointMove
{
    /// <summary>
    /// Exactly one of vertices or faces is non-null; xy holds drawing coordinates indexed by source
    /// vertex, and the source mesh is disposed only when ownsSource is set.
    /// </summary>
    internal sealed class Support : IDisposable
    {
        private readonly Mesh source; private readonly double[,] xy;
        private readonly int[]? vertices; private readonly int[]? faces;
        private readonly PolylineCurve? curve; private readonly Mesh? region;
        private readonly Point3d[]? edge;
        private readonly double tolerance;
        private readonly bool ownsSource;

        internal Support(Mesh source, double[,] xy, int[]? vertices, int[]? faces, bool sourceSpace, double tolerance, bool ownsSource = false)
        {
            this.source = source; this.xy = xy; this.vertices = vertices; this.faces = faces;
            this.tolerance = tolerance;
            this.ownsSource = ownsSource;
            if (vertices is not null)
            {
                // sourceSpace decides whether the constraint geometry lies on the 3D source or
                // flat on the drawing plane at z = 0.
                edge = vertices.Select(i => sourceSpace ? source.Vertices.Point3dAt(i) : new Point3d(xy[i, 0], xy[i, 1], 0)).ToArray();
                curve = new PolylineCurve(edge);
            }
            else
            {
                // Every vertex is copied so that source face indices work unchanged in region;
                // only the selected faces are added, in the order of the faces array.
                region = new Mesh(); region.Vertices.UseDoublePrecisionVertices = true;
                for (int i = 0; i < source.Vertices.Count; i++)
                    region.Vertices.Add(sourceSpace ? source.Vertices.Point3dAt(i) : new Point3d(xy[i, 0], xy[i, 1], 0));
                foreach (int face in faces!) region.Faces.AddFace(source.Faces[face]);
                region.Normals.ComputeNormals();
            }
        }

        /// <summary>
        /// Passing false keeps the pick on the constraint geometry.
        /// </summary>
        internal bool Constrain(GetPoint pick) => curve is not null ? pick.Constrain(curve, false) : pick.Constrain(region!, false);

        /// <summary>
        /// The picked point must lie in the same space as the constraint geometry; the weights
        /// found there are applied to both the source and the drawing coordinates.
        /// </summary>
        internal (Point3d Source, Point3d Drawing) Map(Point3d point)
        {
            if (!point.IsValid) throw new ArgumentException("Choose a finite target point.");
            if (edge is not null)
            {
                double bestDistance = double.PositiveInfinity; double best = 0; int bestEdge = -1;
                for (int i = 0; i + 1 < edge.Length; i++)
                {
                    // u is clamped to [0, 1], so each segment is measured from its nearest point;
                    // when distances tie, the earlier segment wins.
                    Line segment = new Line(edge[i], edge[i + 1]); double u = Math.Clamp(segment.ClosestParameter(point), 0, 1);
                    double distance = segment.PointAt(u).DistanceTo(point);
                    if (distance < bestDistance) { bestDistance = distance; best = u; bestEdge = i; }
                }
                // bestEdge stays -1 when the chain has fewer than two vertices.
                if (bestEdge < 0 || bestDistance > tolerance) throw new ArgumentException("Keep the point on its original edge.");
                // For example, u = 0.25 on segment i gives weights 0.75 for vertex i and 0.25 for
                // vertex i + 1.
                return Interpolate([vertices![bestEdge], vertices[bestEdge + 1]], [1 - best, best]);
            }
            MeshPoint? hit = region!.ClosestMeshPoint(point, tolerance);
            if (hit is null || hit.Point.DistanceTo(point) > tolerance) throw new ArgumentException("Keep the point inside its original face.");
            // hit.FaceIndex indexes region's faces, which follow the faces array, so it maps back
            // to the source face; hit.T holds that face's barycentric weights for A, B and C.
            MeshFace face = source.Faces[faces![hit.FaceIndex]];
            return Interpolate([face.A, face.B, face.C], hit.T);
        }

        private (Point3d, Point3d) Interpolate(int[] indices, double[] weights)
        {
            Point3d sourcePoint = Point3d.Origin, drawingPoint = Point3d.Origin;
            for (int i = 0; i < indices.Length; i++)
            {
                sourcePoint += source.Vertices.Point3dAt(indices[i]) * weights[i];
                drawingPoint += new Point3d(xy[indices[i], 0], xy[indices[i], 1], 0) * weights[i];
            }
            return (sourcePoint, drawingPoint);
        }

        public void Dispose() { curve?.Dispose(); region?.Dispose(); if (ownsSource) source.Dispose(); }
    }

    internal static Support CreateSupport(RhinoDoc doc, Mesh source, Mesh pattern, LinkedPatternData data, int vertex,
        SplitPointHistory.Definition history, bool sourceSpace)
    {
        // Inserted points take the last indices; with 130 vertices and 4 points, first is 126, so
        // vertex 128 has local index 2.
        int first = source.Vertices.Count - history.Points.Length;
        int local = vertex - first;
        if (local < 0 || local >= history.Points.Length) throw new ArgumentException("Select a point added by OPLSplitPoint.");
        var xy = AlignedXY(doc, pattern, data);
        // Keeping only the earlier points recreates the mesh just as it was before this point went
        // in.
        var parentHistory = history with { Points = history.Points.Take(local).ToArray() };
        using Mesh parent = SplitPointHistory.Rebuild(doc, parentHistory)!;
        PlaneSubdivision edit = PointSubdivision.Insert(parent, source.Vertices.Point3dAt(vertex),
            doc.ModelAbsoluteTolerance);
        // A single intersection means the point split an edge; its endpoint indices match in
        // source because insertions only append vertices.
        if (edit.Intersections.Count == 1)
        {
            var crossing = edit.Intersections[0];
            Line line = new(source.Vertices.Point3dAt(crossing.A), source.Vertices.Point3dAt(crossing.B));
            // The chain includes every current vertex within tolerance of that edge, including
            // points inserted on it later, sorted along it, so the move may cross their
            // sub-segments.
            int[] chain = Enumerable.Range(0, source.Vertices.Count)
                .Select(i => (i, u: line.ClosestParameter(source.Vertices.Point3dAt(i))))
                .Where(entry => entry.u is >= 0 and <= 1 &&
                    line.PointAt(entry.u).DistanceTo(source.Vertices.Point3dAt(entry.i)) <= doc.ModelAbsoluteTolerance)
                .OrderBy(entry => entry.u).Select(entry => entry.i).ToArray();
            return new Support(source, xy, chain, null, sourceSpace, doc.ModelAbsoluteTolerance);
        }
        // Otherwise the point lay inside a face; Single throws unless exactly one interior point
        // was reported.
        var interior = edit.InteriorPoints.Single();
        using Mesh triangle = new(); triangle.Vertices.UseDoublePrecisionVertices = true;
        foreach (int index in new[] { interior.A, interior.B, interior.C })
            triangle.Vertices.Add(source.Vertices.Point3dAt(index));
        triangle.Faces.AddFace(0, 1, 2);
        var contained = Enumerable.Range(0, source.Vertices.Count).Where(i =>
        {
            Point3d point = source.Vertices.Point3dAt(i);
            MeshPoint? hit = triangle.ClosestMeshPoint(point, doc.ModelAbsoluteTolerance);
            return hit is not null && point.DistanceTo(hit.Point) <= doc.ModelAbsoluteTolerance;
        }).ToHashSet();
        // Only faces whose three corners all lie on the original triangle are kept, which gives
        // the pieces that face was split into.
        int[] faces = Enumerable.Range(0, source.Faces.Count).Where(i => contained.Contains(source.Faces[i].A) &&
            contained.Contains(source.Faces[i].B) && contained.Contains(source.Faces[i].C)).ToArray();
        if (faces.Length == 0) throw new ArgumentException("The original face could not be reconstructed.");
        return new Support(source, xy, null, faces, sourceSpace, doc.ModelAbsoluteTolerance);
    }

    internal static Result Apply(RhinoDoc doc, RhinoObject pattern, Mesh source, LinkedPatternData old, int vertex,
        SplitPointHistory.Definition history, Support support, Point3d target)
    {
        // These checks must pass before anything is mapped or rebuilt.
        RefinedPlaneCut.RequireComplete(pattern, source, old);
        AutoSeamRules.RequireTopologyEditable(old);
        LinkedTrace.RequireSubdivisionAllowed(doc, pattern.Id, old.SourceFaces.Length);
        var mapped = support.Map(target);
        // A target that maps back onto the point's current position is rejected.
        if (mapped.Source.DistanceTo(source.Vertices.Point3dAt(vertex)) <= doc.ModelAbsoluteTolerance)
            throw new ArgumentException("Choose a different point on the original edge or face.");
        int local = vertex - (source.Vertices.Count - history.Points.Length);
        // Clone copies only the outer array; the entry is replaced rather than edited, so the
        // arrays in history are left unchanged.
        double[][] points = (double[][])history.Points.Clone();
        points[local] = new[] { mapped.Source.X, mapped.Source.Y, mapped.Source.Z };
        SplitPointHistory.Definition changed = history with { Points = points };
        using Mesh next = SplitPointHistory.Rebuild(doc, changed)!;
        // Every other vertex must keep its exact position; otherwise the whole move is cancelled.
        for (int i = 0; i < source.Vertices.Count; i++) if (i != vertex && source.Vertices.Point3dAt(i) != next.Vertices.Point3dAt(i))
            throw new ArgumentException("Another inserted point would move. The operation was cancelled.");
        double[,] xy = AlignedXY(doc, (Mesh)pattern.Geometry!, old);
        xy[vertex, 0] = mapped.Drawing.X; xy[vertex, 1] = mapped.Drawing.Y;
        // The vertex count and order are unchanged, so each vertex corresponds to itself.
        int[] correspondence = Enumerable.Range(0, source.Vertices.Count).ToArray();
        return SplitPointEdit.Commit(doc, pattern, source, old, next, xy, correspondence, changed);
    }

    private static double[,] AlignedXY(RhinoDoc doc, Mesh mesh, LinkedPatternData data)
    {
        // Pattern vertex coordinates are scattered into source-vertex order through VertexSources;
        // a source vertex with no pattern vertex stays at (0, 0), and when several pattern
        // vertices share a source vertex, the last one wins.
        double[,] all = LinkedMarks.XY(doc, mesh); double[,] result = new double[data.SourceVertices.Length, 2];
        for (int i = 0; i < data.VertexSources.Length; i++) { result[data.VertexSources[i], 0] = all[i, 0]; result[data.VertexSources[i], 1] = all[i, 1]; }
        return result;
    }
}
