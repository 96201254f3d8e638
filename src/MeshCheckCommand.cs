/*
 * Diagnoses selected meshes before flattening and prints the problems it finds to the command
 * line. Each selected mesh is copied, checked for invalid coordinates or face indices, then
 * triangulated and welded. InspectPrepared then makes one pass over the triangles, building a
 * union-find of connected vertices and a table of undirected edges with use counts and a direction
 * tally. The resulting Inspection record drives both the printed report and the pass/fail result.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
namespace CynoVel;
[Guid("e8a8c3f9-d578-460f-b95a-9a6d5b8cbeb1")]
public sealed class MeshCheckCommand : Command {
    public override string EnglishName => "OPLMeshCheck";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        using var go = new GetObject();
        go.SetCommandPrompt("Select input meshes to diagnose before flattening");
        go.GeometryFilter = ObjectType.Mesh;
        go.SubObjectSelect = false;
        if (go.GetMultiple(1, 0) != GetResult.Object) return go.CommandResult();
        for (int i = 0; i < go.ObjectCount; i++) {
            var objectReference = go.Object(i);
            RhinoApp.WriteLine($"CynoVel mesh {objectReference.ObjectId}");
            // Prepare mutates this copy, so the document's mesh stays unchanged; the copy is
            // disposed at the end of each iteration.
            using var prepared = objectReference.Mesh().DuplicateMesh();
            Check(prepared);
        }
        return Result.Success;
    }
    /// <summary>
    /// Welds coincident vertices into one index and leaves only triangles; InspectPrepared depends
    /// on this, since it reads only corners A, B and C and matches edges by vertex index.
    /// </summary>
    internal static void Prepare(Mesh mesh) {
        mesh.Faces.ConvertQuadsToTriangles();
        mesh.Vertices.CombineIdentical(true, true);
        mesh.Vertices.CullUnused();
        mesh.Compact();
    }
    private static void Check(Mesh mesh) {
        // Counts are taken before Prepare so the report can show both input and prepared sizes.
        var vertices = mesh.Vertices.Count;
        var faces = mesh.Faces.Count;
        // Validation comes first because Prepare and InspectPrepared index corners through the
        // face indices.
        if (!ValidInput(mesh)) { RhinoApp.WriteLine("BLOCKER: invalid coordinates or face indices in source mesh"); return; }
        Prepare(mesh);
        CheckPrepared(mesh, vertices, faces);
    }
    internal static bool ValidInput(Mesh mesh) =>
        mesh.Vertices.ToPoint3dArray().All(p => p.IsValid) &&
        mesh.Faces.All(f => f.IsValid(mesh.Vertices.Count));

    internal static Inspection InspectPrepared(Mesh mesh) {
        var corners = mesh.Vertices.ToPoint3dArray();
        var root = Enumerable.Range(0, corners.Length).ToArray();
        // Union-find lookup with path halving: each step points a vertex at its grandparent, which
        // shortens later lookups.
        int find(int vertex) { while (root[vertex] != vertex) { root[vertex] = root[root[vertex]]; vertex = root[vertex]; } return vertex; }
        static (int, int) key(int a, int b) => a < b ? (a, b) : (b, a);
        var edges = new Dictionary<(int, int), (int Count, int Orientation)>();
        // Orientation adds +1 when a face walks the edge from the lower to the higher index and -1
        // otherwise, so two consistently wound faces sharing an edge cancel to 0.
        void add(int a, int b) { var k = key(a, b); edges.TryGetValue(k, out var s); edges[k] = (s.Count + 1, s.Orientation + (a < b ? 1 : -1)); }
        var degenerate = new List<int>();
        int componentOf(KeyValuePair<(int, int), (int Count, int Orientation)> e) => find(e.Key.Item1);
        for (int f = 0; f < mesh.Faces.Count; f++) {
            var t = mesh.Faces[f]; var a = corners[t.A]; var b = corners[t.B]; var c = corners[t.C];
            var scale = Math.Max((b - a).Length, (c - a).Length);
            // Degenerate means both edges from A are near zero, or the cross product is tiny
            // relative to the squared longer edge; with scale 2, a cross length below 4e-12 is
            // flagged.
            if (scale < 1e-12 || Vector3d.CrossProduct(b - a, c - a).Length < 1e-12 * scale * scale) degenerate.Add(f);
            // Joins the three corners into one set and tallies each directed edge.
            root[find(t.A)] = find(t.B); root[find(t.B)] = find(t.C); add(t.A, t.B); add(t.B, t.C); add(t.C, t.A);
        }
        var nonmanifold = edges.Where(static e => e.Value.Count > 2).Select(static e => e.Key).ToArray();
        var components = root.Select(find).Distinct().ToArray();
        // A component is open if it owns any edge used by just one face; components with no such
        // edge are reported as closed and need a seam.
        var open = edges.Where(static e => e.Value.Count == 1).Select(componentOf).ToHashSet();
        var closed = components.Where(c => !open.Contains(c)).ToArray();
        // Flags edges where both faces walk in the same direction, for example both going 2 to 5
        // for a tally of +2.
        var winding = edges.Where(static e => e.Value.Count == 2 && e.Value.Orientation != 0)
            .Select(static e => e.Key).ToArray();
        // A simple boundary loop touches each of its vertices exactly twice, so other counts, such
        // as 4, mark vertices where boundaries meet.
        var junctions = edges.Where(static e => e.Value.Count == 1).SelectMany(e => new[] { e.Key.Item1, e.Key.Item2 })
            .GroupBy(static v => v).Where(static g => g.Count() != 2).Select(static g => g.Key).ToArray();
        return new(corners.Length, mesh.Faces.Count, components.Length, edges.Count(static e => e.Value.Count == 1), degenerate.ToArray(), nonmanifold, closed, winding, junctions);
    }

    internal sealed record Inspection(int Vertices, int Faces, int Components, int Boundary,
        int[] Degenerate, (int, int)[] NonManifold, int[] Closed, (int, int)[] Winding, int[] Junctions) {
        /// <summary>
        /// Passes only with 3 to 1500 vertices, at least one face and every issue list empty.
        /// </summary>
        internal bool Passed => Vertices is >= 3 and <= 1500 && Faces != 0
            && Degenerate.Length == 0
            && NonManifold.Length == 0 && Closed.Length == 0 && Winding.Length == 0 && Junctions.Length == 0;
    }

    /// <summary>
    /// Prints each issue list and returns Inspection.Passed, so REVIEW items also make the check
    /// fail.
    /// </summary>
    internal static bool CheckPrepared(Mesh mesh, int originalVertices, int originalFaces) {
        var issues = InspectPrepared(mesh);
        RhinoApp.WriteLine($"Input: {originalVertices} vertices, {originalFaces} faces; prepared: {issues.Vertices} vertices, {issues.Faces} triangles");
        if (issues.Vertices is < 3 or > 1500 || issues.Faces == 0) RhinoApp.WriteLine("BLOCKER: flattening requires faces and 3 to 1500 prepared vertices");
        RhinoApp.WriteLine($"Topology: {issues.Components} components, {issues.Boundary} boundary edges. Indices below refer to the prepared mesh (zero-based).");
        Report("BLOCKER: degenerate triangles", issues.Degenerate);
        Report("BLOCKER: nonmanifold edges", issues.NonManifold);
        Report("BLOCKER: closed components; add a seam (representative vertex)", issues.Closed);
        Report("REVIEW: inconsistent face winding at edges", issues.Winding);
        Report("REVIEW: branching boundary vertices", issues.Junctions);
        if (issues.Passed) RhinoApp.WriteLine("No checked mesh issues. Solver convergence and pattern geometry are checked during flattening.");
        return issues.Passed;
    }
    private static void Report<T>(string label, IReadOnlyCollection<T> items) {
        if (items.Count == 0) return;
        // Prints the total count and at most the first 12 entries.
        RhinoApp.WriteLine($"{label}: {items.Count}. First {Math.Min(12, items.Count)}: {string.Join(", ", items.Take(12))}");
    }
}
