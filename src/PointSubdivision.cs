/*
 * Adds one vertex to a triangle mesh at a point on its surface. It returns the new faces, each
 * face's parent and where the vertex sits. Insert snaps the point onto the mesh and rejects points
 * near an existing vertex. It then chooses between splitting an edge and splitting the hit face.
 * InsertOnPiece makes that choice on a displayed piece and maps it onto the source mesh. Subdivide
 * builds the result and numbers the new vertex right after the existing ones.
 */
using Rhino.Geometry;

namespace CynoVel;

/// <summary>Inserts a mesh vertex at a picked point by splitting the faces it lies on.</summary>
internal static class PointSubdivision
{
    internal static PlaneSubdivision Insert(Mesh mesh, Point3d point, double tolerance, bool enforceVertexLimit = true)
    {
        if (!point.IsValid || !double.IsFinite(tolerance) || tolerance <= 0)
            throw new ArgumentException("Use a finite point and a positive document tolerance.");
        if (enforceVertexLimit && mesh.Vertices.Count >= 1500)
            throw new ArgumentException("Subdivision exceeds the 1500 vertex limit.");
        var hit = mesh.ClosestMeshPoint(point, tolerance);
        if (hit is null || hit.Point.DistanceTo(point) > tolerance)
            throw new ArgumentException("Select a point on the mesh surface.");
        point = hit.Point;
        if (mesh.Vertices.ToPoint3dArray().Any(p => p.DistanceTo(point) <= tolerance))
            throw new ArgumentException("A mesh vertex already exists at this point.");
        var faces = LinkedPattern.GetFaces(mesh);
        var triangle = faces[hit.FaceIndex];

        // Of the triangle's three edges, keep the closest one within tolerance. Ties keep the
        // earlier edge because of the strict comparison. If no edge is in range, edgeA stays -1
        // and the face itself is split.
        int edgeA = -1, edgeB = -1;
        var edgeT = 0.0;
        var edgeDistance = double.PositiveInfinity;
        for (var i = 0; i < 3; i++)
        {
            var a = triangle[i];
            var b = triangle[(i + 1) % 3];
            var edge = new Line(mesh.Vertices.Point3dAt(a), mesh.Vertices.Point3dAt(b));
            var t = Math.Clamp(edge.ClosestParameter(point), 0, 1);
            var distance = edge.PointAt(t).DistanceTo(point);
            if (distance > tolerance || distance >= edgeDistance) continue;
            edgeDistance = distance;
            edgeA = Math.Min(a, b);
            edgeB = Math.Max(a, b);
            // Edges are stored lower index first, so t is flipped to run from the lower vertex.
            // Edge 5→2 at t 0.3 becomes 2→5 at t 0.7.
            edgeT = a < b ? t : 1 - t;
        }
        // hit.T[1] and hit.T[2] are the barycentric weights of the second and third corners. They
        // are used only when no edge was chosen.
        return Subdivide(faces, mesh.Vertices.Count, hit.FaceIndex, edgeA, edgeB, edgeT, hit.T[1], hit.T[2]);
    }

    /// <summary>Maps a click on a piece onto the piece's source mesh.</summary>
    internal static PlaneSubdivision InsertOnPiece(Mesh target, Point3d point, double tolerance, LinkedPatternData data)
    {
        // The display mesh skips the vertex limit. The limit is checked against the source mesh,
        // whose count is what grows.
        var display = Insert(target, point, tolerance, false);
        if (data.SourceVertices.Length >= 1500)
            throw new ArgumentException("Subdivision exceeds the 1500 vertex limit.");
        var vertex = data.SourceVertices.Length;
        if (display.Intersections.Count is 1)
        {
            var cut = display.Intersections[0];
            var a = data.VertexSources[cut.A];
            var b = data.VertexSources[cut.B];
            // Display edge endpoints are mapped through VertexSources, then reordered and t
            // flipped the same way as in Insert.
            return Subdivide(data.SourceFaces, vertex, -1, Math.Min(a, b), Math.Max(a, b), a < b ? cut.T : 1 - cut.T, 0, 0);
        }
        var closest = target.ClosestMeshPoint(point, tolerance);
        var interior = display.InteriorPoints.Single();
        // In the interior case, the display face maps to its source face through FaceSources. The
        // display barycentric u and v are reused there.
        return Subdivide(data.SourceFaces, vertex, data.FaceSources[closest!.FaceIndex], -1, -1, 0, interior.U, interior.V);
    }

    /// <summary>Rebuilds only replaced facets; every unchanged existing triangle keeps the same tuple.</summary>
    private static PlaneSubdivision Subdivide(int[][] faces, int vertex, int selectedFace, int edgeA, int edgeB, double edgeT, double u, double v)
    {
        var result = new PlaneSubdivision { Paths = [] };
        if (edgeA >= 0) result.Intersections.Add(new(edgeA, edgeB, edgeT, vertex));
        else
        {
            var face = faces[selectedFace];
            result.InteriorPoints.Add(new(face[0], face[1], face[2], u, v, vertex));
        }

        for (var oldIndex = 0; oldIndex < faces.Length; oldIndex++)
        {
            var f = faces[oldIndex];
            var edge = -1;
            if (edgeA >= 0)
                for (var i = 0; i < 3; i++)
                    if (PatternCore.EdgeKey(f[i], f[(i + 1) % 3]) == PatternCore.EdgeKey(edgeA, edgeB)) edge = i;
            // Every face whose edge key matches the split edge is cut, so the faces on both sides
            // are cut. For face [3,7,9] split on 3–7 with new vertex v, the children are [3,v,9]
            // and [v,7,9].
            if (edge >= 0)
            {
                // Opposite vertex and split-edge order are retained for each new child.
                Add([f[edge], vertex, f[(edge + 2) % 3]], oldIndex);
                Add([vertex, f[(edge + 1) % 3], f[(edge + 2) % 3]], oldIndex);
            }
            else if (edgeA < 0 && oldIndex == selectedFace)
            {
                // An interior point fans the face into three triangles, each made of one original
                // edge closed by the new vertex.
                for (var i = 0; i < 3; i++) Add([f[i], f[(i + 1) % 3], vertex], oldIndex);
            }
            else Add(f, oldIndex);
        }
        return result;

        void Add(int[] triangle, int parent)
        {
            result.Faces.Add(triangle);
            // FaceParents runs parallel to Faces and gives each output face the index of the face
            // it came from.
            result.FaceParents.Add(parent);
        }
    }
}
