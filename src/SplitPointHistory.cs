/*
 * Stores, checks and replays an ordered list of points inserted into a mesh, kept as JSON in a
 * user string on the object's attributes. Write stamps the definition with the mesh's fingerprint.
 * Read trusts a stored definition only after rebuilding it from its base object and matching the
 * result exactly. With no stored history, Read tries to derive one from a "PreparedFrom" parent
 * that differs by one trailing vertex, recursing up that chain; otherwise it returns an empty
 * snapshot. Rebuild duplicates the base, prepares it and applies each insertion in order,
 * optionally tracking which prepared base face every face descends from.
 */
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CynoVel;

/// <summary>Durable, replayable point insertions attached to a split mesh.</summary>
internal static class SplitPointHistory
{
    private const string Key = "CynoVel.PointInsertionHistory";

    /// <summary>
    /// BaseSourceId and BaseStamp name the base object and its freshness stamp; Points are x, y, z
    /// triples in insertion order; Mesh is the fingerprint of the resulting mesh.
    /// </summary>
    internal sealed record Definition(string BaseSourceId, string BaseStamp, double[][] Points, string Mesh);

    /// <summary>
    /// Whatever Mesh value the caller passes is replaced with the fingerprint of the mesh given
    /// here.
    /// </summary>
    internal static void Write(RhinoDoc doc, ObjectAttributes attributes, Mesh mesh, Definition history) =>
        attributes.SetUserString(Key, PatternJson.Write(history with { Mesh = LinkedOutline.Fingerprint(doc, mesh) }));

    internal static Definition Read(RhinoDoc doc, RhinoObject source, Mesh mesh) =>
        Read(doc, source, mesh, new HashSet<Guid>());

    private static Definition Read(RhinoDoc doc, RhinoObject source, Mesh mesh, HashSet<Guid> visited)
    {
        // The visited set spans the whole PreparedFrom chain, so each object is read at most once
        // and a loop ends in an exception instead of endless recursion.
        if (source is null || !visited.Add(source.Id)) throw new ArgumentException("The split point source history is missing or cyclic.");
        string? stored = source.Attributes.GetUserString(Key);
        if (stored is not null)
        {
            Definition definition;
            try { definition = PatternJson.Read<Definition>(stored); }
            catch (JsonException) { throw new ArgumentException("The split point history is invalid."); }
            // These checks run before Rebuild indexes p[0], p[1] and p[2]: the fingerprint must
            // match, there may be at most 1500 points, and each needs exactly three finite
            // coordinates.
            if (definition is null || definition.Mesh != LinkedOutline.Fingerprint(doc, mesh) ||
                definition.Points is null || definition.Points.Length > 1500 ||
                definition.Points.Any(p => p is null || p.Length != 3 || p.Any(x => !double.IsFinite(x))))
                throw new ArgumentException("The split point history no longer matches the mesh.");
            using Mesh rebuilt = Rebuild(doc, definition)!;
            // Rebuild throws if the base object is gone or its stamp changed, and Same demands
            // exactly equal vertices and faces, so any later edit to the mesh invalidates the
            // history.
            if (!Same(mesh, rebuilt)) throw new ArgumentException("The split point topology no longer matches its saved history.");
            return definition;
        }
        // Growth must remain bounded while preserving unrelated source quality.  Only Check's own point
        // copy is eligible, and a single added vertex is strictly checked against the pure rebuild above.
        if (Guid.TryParse(source.Attributes.GetUserString("CynoVel.PreparedFrom"), out Guid preparedFrom) &&
            doc.Objects.FindId(preparedFrom) is RhinoObject original && original.Geometry is Mesh originalMesh &&
            source.Attributes.GetUserString("CynoVel.SourceGeometryStamp") == SourceFreshness.Stamp(doc, original))
        {
            using Mesh prepared = originalMesh.DuplicateMesh(); MeshCheckCommand.Prepare(prepared);
            // For example, a prepared parent with 120 vertices qualifies only if this mesh has
            // 121, its first 120 positions are identical, and vertex 120 is a recorded subdivision
            // point.
            if (mesh.Vertices.Count == prepared.Vertices.Count + 1 &&
                Enumerable.Range(0, prepared.Vertices.Count).All(i => mesh.Vertices.Point3dAt(i) == prepared.Vertices.Point3dAt(i)) &&
                SubdivisionPoints.Read(doc, source, mesh).Contains(mesh.Vertices.Count - 1))
            {
                Point3d point = mesh.Vertices.Point3dAt(mesh.Vertices.Count - 1);
                using Mesh rebuilt = Insert(prepared, point, doc.ModelAbsoluteTolerance);
                if (Same(mesh, rebuilt))
                {
                    // A parent without stored history comes back as an empty snapshot based on the
                    // parent itself, so replay becomes Prepare on the parent plus this one point.
                    Definition parent = Read(doc, original, prepared, visited);
                    return parent with
                    {
                        Points = [.. parent.Points, new[] { point.X, point.Y, point.Z }],
                        Mesh = LinkedOutline.Fingerprint(doc, mesh),
                    };
                }
                // A user may move a 3D Check point without violating its inherited 2D edge.  The
                // independent mathematical constructions then differ even though the copy remains valid.
                // Degrade to a non-replayable provenance snapshot rather than corrupt the saved history.
            }
        }
        // Snapshot fallback: the source itself is the base with no points, so Rebuild gives back
        // only its prepared copy.
        return new Definition(source.Id.ToString(), SourceFreshness.Stamp(doc, source), [], LinkedOutline.Fingerprint(doc, mesh));
    }

    /// <summary>
    /// The caller owns the returned mesh; when faceRoots is given, it ends up holding, for each
    /// result face, the index of the prepared base face it came from.
    /// </summary>
    internal static Mesh? Rebuild(RhinoDoc doc, Definition history, List<int>? faceRoots = null)
    {
        if (!Guid.TryParse(history.BaseSourceId, out Guid id) || doc.Objects.FindId(id) is not RhinoObject source ||
            source.Geometry is not Mesh original || history.BaseStamp != SourceFreshness.Stamp(doc, source))
            throw new ArgumentException("The base mesh needed to remove this point has changed or is missing.");
        Mesh mesh = original.DuplicateMesh();
        try
        {
            MeshCheckCommand.Prepare(mesh);
            // Start with an identity map, so face i is its own root before any insertion.
            faceRoots?.AddRange(Enumerable.Range(0, mesh.Faces.Count));
            foreach (double[] p in history.Points)
            {
                using Mesh changed = Insert(mesh, new Point3d(p[0], p[1], p[2]), doc.ModelAbsoluteTolerance, faceRoots);
                // The using block disposes changed at the end of each pass, so a copy is kept to
                // carry into the next insertion.
                mesh.Dispose(); mesh = changed.DuplicateMesh();
            }
            return mesh;
        }
        catch
        {
            mesh.Dispose();
            throw;
        }
    }

    private static Mesh Insert(Mesh mesh, Point3d point, double tolerance, List<int>? faceRoots = null)
    {
        PlaneSubdivision result = PointSubdivision.Insert(mesh, point, tolerance);
        if (faceRoots is not null)
        {
            // FaceParents index the input mesh's faces; going through the current roots chains the
            // map across insertions, so if new faces 7 and 8 have parent 3 and face 3 came from
            // base face 0, both get root 0.
            int[] roots = result.FaceParents.Select(parent => faceRoots[parent]).ToArray();
            faceRoots.Clear(); faceRoots.AddRange(roots);
        }
        Mesh changed = mesh.DuplicateMesh();
        // The point is appended, so its index equals the previous vertex count; inserted points
        // therefore fill the last indices, which Read and SplitPointMove depend on.
        changed.Vertices.UseDoublePrecisionVertices = true; changed.Vertices.Add(point);
        changed.Faces.Clear();
        foreach (int[] face in result.Faces) changed.Faces.AddFace(face[0], face[1], face[2]);
        changed.Normals.ComputeNormals();
        return changed;
    }

    /// <summary>
    /// Positions and face indices are compared exactly and in order, with no tolerance.
    /// </summary>
    private static bool Same(Mesh first, Mesh second) => first.Vertices.Count == second.Vertices.Count &&
        first.Faces.Count == second.Faces.Count &&
        Enumerable.Range(0, first.Vertices.Count).All(i => first.Vertices.Point3dAt(i) == second.Vertices.Point3dAt(i)) &&
        Enumerable.Range(0, first.Faces.Count).All(i => first.Faces[i] == second.Faces[i]);
}
