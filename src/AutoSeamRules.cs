/*
 * Reads, checks and enforces automatic seam constraints stored with linked pattern data: pinned
 * vertex paths that must stay cut, and forbidden faces that no cut may touch. Legacy parses an
 * older JSON user string, and Validate checks the schema, width, index ranges, edge adjacency and
 * conflicts of a saved definition. Edits go through Replacement or Addition, which build the
 * proposed family-wide path set for RequirePaths to accept or reject. Signature gives an
 * order-independent text form, so Same can require that family pieces share constraints.
 */
using Rhino.DocObjects;
using System.Text.Json;

namespace CynoVel;

internal static class AutoSeamRules {
    internal const string LegacyKey = "CynoVel.AutoSeams.M2";
    /// <summary>
    /// Returns null when no legacy string is present. Any parse or missing-property failure is
    /// rethrown as ArgumentException, with the original exception as its inner exception. Material
    /// width is not read from this form.
    /// </summary>
    internal static AutoSeamDefinition? Legacy(ObjectAttributes attributes) {
        var text = attributes.GetUserString(LegacyKey);
        if (text == null) return null;
        try {
            var element = JsonDocument.Parse(text).RootElement;
            return new() {
            Schema = element.GetProperty("schema").GetInt32(),
            MandatoryPaths = JsonSerializer.Deserialize<int[][]>(element.GetProperty("mandatory_paths")),
            ForbiddenFaces = JsonSerializer.Deserialize<int[]>(
                element.GetProperty("forbidden_faces"))
            };
        } catch (Exception exception) {
            throw new ArgumentException("Invalid saved automatic seam constraints", exception);
        }
    }
    /// <summary>
    /// Turns each path into keys of its consecutive vertex pairs, e.g. [3,7,9] yields keys for
    /// (3,7) and (7,9). A one-vertex path yields none.
    /// </summary>
    private static HashSet<long> Edges(IEnumerable<int[]> paths) =>
        paths.SelectMany(p => p.Zip(p.Skip(1), (a, b) => PatternCore.EdgeKey(a, b))).ToHashSet();
    internal static void Validate(LinkedPatternData data) {
        var definition = data.AutoSeams;
        if (definition == null) return;
        if (definition.Schema != 1 || definition.MandatoryPaths == null ||
            definition.ForbiddenFaces == null)
            throw new ArgumentException("Unsupported automatic seam constraint schema");
        if (!double.IsFinite(definition.MaterialWidthMm) ||
            definition.MaterialWidthMm < 0)
            throw new ArgumentException("Invalid saved material width");
        // Only the keys are used below: each pinned step's EdgeKey must be among them to count as
        // a source edge.
        var source = LinkedCuts.Counts(data.SourceFaces);
        foreach (var i in definition.ForbiddenFaces)
            if (i < 0 || i >= data.SourceFaces.Length)
                throw new ArgumentException("Invalid forbidden face mapping");
        foreach (var path in definition.MandatoryPaths) {
            // Repeated vertices are refused, so a pinned path cannot close into a loop or revisit
            // a vertex.
            if (path == null || path.Length < 2 || path.Distinct().Count() != path.Length)
                throw new ArgumentException("Invalid pinned seam");
            foreach (var vertex in path) if (vertex < 0 || vertex >= data.SourceVertices.Length)
                    throw new ArgumentException("Invalid pinned vertex mapping");
            if (!Edges([path]).All(source.ContainsKey))
                throw new ArgumentException("Pinned seam must follow source edges");
        }
        // The forbidden zone is every vertex of a forbidden face, so a pinned path touching one,
        // even only at an endpoint, conflicts.
        var blocked = definition.ForbiddenFaces.SelectMany(i => data.SourceFaces[i]).ToHashSet();
        if (definition.MandatoryPaths.Any(path => path.Any(blocked.Contains)))
            throw new ArgumentException("Pinned seam conflicts with the forbidden zone");
        // The cuts already saved must also stay clear of the zone, not just the pinned paths.
        RequireZone(definition, data.SourceFaces, data.CutPaths);
    }
    private static void RequireZone(AutoSeamDefinition definition, int[][] faces,
        IEnumerable<int[]> paths) {
        var blocked = definition.ForbiddenFaces.SelectMany(i => faces[i]).ToHashSet();
        if (paths.Any(p => p.Any(blocked.Contains)))
            throw new ArgumentException(
                "The seam touches a forbidden zone. Change the seam or explicitly change its constraints.");
    }
    /// <summary>
    /// Sorting the path keys and the deduplicated faces makes definitions that differ only in order
    /// or repeats compare equal. Null gives an empty string.
    /// </summary>
    internal static string Signature(AutoSeamDefinition? definition) =>
        definition == null ? "" :
        PatternJson.Write(new {
        Schema = definition.Schema, MaterialWidthMm = definition.MaterialWidthMm,
        MandatoryPaths = definition.MandatoryPaths.Select(LinkedCuts.Key).OrderBy(s => s).ToArray(),
        ForbiddenFaces = definition.ForbiddenFaces.Distinct().OrderBy(i => i).ToArray()
        });
    internal static void Same(LinkedPatternData first, LinkedPatternData second) {
        if (Signature(first.AutoSeams) != Signature(second.AutoSeams))
            throw new ArgumentException(
                "Family pieces have different automatic seam constraints");
    }
    internal static LinkedPatternData[] Family(Rhino.RhinoDoc doc, LinkedPatternData first) =>
        CalculationSnapshot.Objects(doc)
        .Where(o => o.Geometry is Rhino.Geometry.Mesh && o.Attributes.GetUserString(
            "CynoVel.SourceId") == first.SourceId &&
        o.Attributes.GetUserString("CynoVel.PatternData") != null)
        .Select(o => LinkedPattern.Read(doc, o)).Where(d => d.GroupId == first.GroupId)
        .ToArray();
    internal static void RequirePaths(Rhino.RhinoDoc doc, LinkedPatternData data,
        Func<int[][], int[][]> modify) {
        if (data.AutoSeams == null) return;
        Validate(data);
        var family = Family(doc, data);
        foreach (var other in family) LinkedCuts.RequireSameSource(data, other);
        // modify gets the union of the cuts of every family piece and returns the path set after
        // the edit.
        var paths = modify(LinkedCuts.Union(family));
        // The check runs edge by edge, so an edit may split or merge paths as long as every pinned
        // edge still appears somewhere.
        if (!Edges(data.AutoSeams.MandatoryPaths).IsSubsetOf(Edges(paths)))
            throw new ArgumentException(
                "This seam is pinned. Explicitly release its constraints before changing or deleting it.");
        RequireZone(data.AutoSeams, data.SourceFaces, paths);
    }
    internal static void Replacement(Rhino.RhinoDoc doc, LinkedPatternData data,
        int[] removed, int[]? replacement) =>
        RequirePaths(doc, data, paths => paths.Where(p =>
            LinkedCuts.Key(p) != LinkedCuts.Key(removed))
            .Concat(replacement == null ? [] : new[] { replacement }).ToArray());
    internal static void Addition(Rhino.RhinoDoc doc, LinkedPatternData data, int[][] localPaths) =>
        RequirePaths(doc, data, paths => [.. paths, .. localPaths.Select(p =>
            p.Select(v => data.VertexSources[v]).ToArray())]);
    internal static void RequireTopologyEditable(LinkedPatternData data) {
        // Any definition, even one with empty lists, blocks point edits, since the pinned and
        // forbidden indices refer to fixed source vertices and faces.
        if (data.AutoSeams != null) throw new ArgumentException(
                    "Mesh topology is protected by automatic seam constraints. Explicitly release them before adding, moving or removing mesh points.");
    }
}
