using Rhino.DocObjects;
using Rhino.Geometry;
using System.Text.Json;

namespace CynoVel;

/// <summary>Document-level subdivision identity, stored on the subdivided mesh's attributes.</summary>
internal static class SubdivisionPoints
{
    private const string Key = "CynoVel.SubdivisionPoints";
    internal static void Write(Rhino.RhinoDoc doc, ObjectAttributes attributes, Mesh mesh, int[] vertices)
        => attributes.SetUserString(Key, PatternJson.Write(new Definition(LinkedOutline.Fingerprint(doc, mesh), vertices)));

    /// <summary>The points this operation has already been asked to split, carried through rebuilds and re-applications.
    /// A chain of records that leads back to itself places none.</summary>
    internal static HashSet<int> Read(Rhino.RhinoDoc doc, RhinoObject source, Mesh mesh)
        => Read(doc, source, mesh, []);

    private static HashSet<int> Read(Rhino.RhinoDoc doc, RhinoObject source, Mesh mesh, HashSet<Guid> visited)
    {
        // Each source is visited once per read, so a chain of records that loops back returns an
        // empty set instead of recursing forever.
        if (!visited.Add(source.Id))
            return [];

        string? serialized = source.Attributes.GetUserString(Key);
        if (serialized != null)
        {
            try
            {
                var definition = PatternJson.Read<Definition>(serialized);
                // A record counts only if every index lies inside this mesh and its fingerprint
                // matches the mesh as it is now.
                if (definition?.Vertices != null
                    && definition.Vertices.All(i => i >= 0 && i < mesh.Vertices.Count)
                    && definition.Mesh == LinkedOutline.Fingerprint(doc, mesh))
                    return [.. definition.Vertices];
            }
            catch (JsonException)
            {
            }
            // A record that exists but fails to parse or match yields no points. Reconstruction
            // from geometry is tried only when there is no record at all.
            return [];
        }
        // Without a record, the points are found from the geometry itself: the parent mesh, prepared again, must match this
        // mesh point for point, and every point beyond it was added by the subdivision. The parent's own points are read the
        // same way, each link checked against its own parent.
        if (source.Name != "OPL subdivided source"
            || !Guid.TryParse(source.Attributes.GetUserString("CynoVel.PreparedFrom"), out var id)
            || doc.Objects.FindId(id) is not { Geometry: Mesh underlying } parent
            || source.Attributes.GetUserString("CynoVel.SourceGeometryStamp") != SourceFreshness.Stamp(doc, parent))
            return [];

        using var reconstructed = underlying.DuplicateMesh();
        MeshCheckCommand.Prepare(reconstructed);
        int inherited = reconstructed.Vertices.Count;
        // If the prepared parent has more points than this mesh, its points cannot be a prefix of
        // this mesh.
        if (inherited > mesh.Vertices.Count)
            return [];
        for (int i = 0; i < inherited; i++)
        {
            if (reconstructed.Vertices.Point3dAt(i) != mesh.Vertices.Point3dAt(i))
                return [];
        }
        // The parent's points are checked against the prepared copy rather than the stored parent,
        // and the same visited set guards the whole chain.
        var result = Read(doc, parent, reconstructed, visited);
        // For example, with 100 inherited points and 130 in this mesh, indices 100 to 129 are
        // added.
        result.UnionWith(Enumerable.Range(inherited, mesh.Vertices.Count - inherited));
        return result;
    }

    private sealed record Definition(string Mesh, int[] Vertices);
}
