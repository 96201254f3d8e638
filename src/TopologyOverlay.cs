/*
 * Draws blue mesh edges, orange cut seams and magenta split points over the active work's patterns
 * and their source meshes, only in standard modeling viewports and never when printing. Update
 * builds a snapshot through Collect and records the document's runtime serial, so PostDrawObjects
 * draws only for that document. Clear empties the snapshot and redraws the document that last
 * showed it. Collect walks each pattern, follows its link to a source, rebuilds that source's
 * vertices at most once per source and group, and maps split points and cut edges back through the
 * pattern's vertex sources.
 */
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace CynoVel;

/// <summary>What the topology display shows on the active source and its patterns.</summary>
internal sealed class TopologyOverlay : DisplayConduit
{
    /// <summary>
    /// A shared empty snapshot, so Current always holds arrays and the draw code never meets null.
    /// </summary>
    private static readonly Snapshot Empty = new([], [], []);
    internal Snapshot Current { get; private set; } = Empty;
    /// <summary>
    /// Runtime serial of the document the snapshot belongs to; zero means no document has been
    /// drawn.
    /// </summary>
    private uint serial;
    internal void Update(Rhino.RhinoDoc doc, PanelFamily? family, TopologyDisplay display)
    {
        // The `!= true` test also treats a null family as having no active work.
        if (display == TopologyDisplay.Off || family?.HasActiveWork != true || doc == null)
        {
            Clear();
            return;
        }
        Current = Collect(doc, family, display);
        serial = doc.RuntimeSerialNumber;
        // The conduit stays disabled when nothing is drawable, for example seams-only display with
        // no cut paths.
        Enabled = Current.Edges.Length + Current.Seams.Length + Current.SplitPoints.Length != 0;
        doc.Views.Redraw();
    }
    internal void Clear()
    {
        // Enabled and serial are captured before reset so the redraw reaches the document that
        // last showed the overlay; a zero serial means Update never ran, so no redraw is needed.
        bool wasEnabled = Enabled;
        Enabled = false;
        Current = Empty;
        uint clearedSerial = serial;
        serial = 0;
        if (wasEnabled && clearedSerial != 0)
            RhinoDoc.FromRuntimeSerialNumber(clearedSerial)?.Views.Redraw();
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // Skips snapshots from another open document, printing, and every viewport other than a
        // standard modeling one.
        if (e.RhinoDoc?.RuntimeSerialNumber != serial || e.Display.IsPrinting || e.Viewport.ViewportType != ViewportType.StandardModelingViewport)
            return;
        var previousZBias = e.Display.ZBiasMode;
        // Depth writing is off and z bias favours the camera so lines lying exactly on mesh faces
        // show above them.
        e.Display.PushDepthWriting(false);
        try
        {
            e.Display.ZBiasMode = ZBiasMode.TowardsCamera;
            if (Current.Edges.Length != 0)
                e.Display.DrawLines(Current.Edges, Color.FromArgb(0x35, 0x97, 0xD4), 1);
            if (Current.Seams.Length != 0)
                e.Display.DrawLines(Current.Seams, Color.FromArgb(0xFF, 0x80, 0x30), 3);
            if (Current.SplitPoints.Length != 0)
                e.Display.DrawPoints(Current.SplitPoints, PointStyle.RoundSimple, 6, Color.FromArgb(0xE0, 0x45, 0xAE));
        }
        finally { e.Display.ZBiasMode = previousZBias; e.Display.PopDepthWriting(); }
    }
    internal static Snapshot Collect(Rhino.RhinoDoc doc, PanelFamily family, TopologyDisplay display)
    {
        var edges = new List<Line>();
        var seams = new List<Line>();
        // A set, so a point found on both a pattern and its source, or on two patterns, is kept
        // once.
        var points = new HashSet<Point3d>();
        var sources = new Dictionary<Guid, (RhinoObject? Object, HashSet<int> Points)>();
        // Keyed by source and group; a null entry records a failed rebuild so it is not attempted
        // again.
        var copiedSourceVertices = new Dictionary<(Guid, string), Point3d[]?>();
        // A cut between two patterns reports the same source edge from both, and this set keeps it
        // drawn once.
        var seamedSourceEdges = new HashSet<(Guid, long)>();
        bool showEdges = display.HasFlag(TopologyDisplay.Edges);
        bool showSeams = display.HasFlag(TopologyDisplay.Seams);
        bool showPoints = display.HasFlag(TopologyDisplay.SplitPoints);

        foreach (var pattern in family.Patterns)
        {
            var obj = doc.Objects.FindId(pattern.Id);
            if (obj?.Geometry is not Mesh mesh || obj.IsDeleted)
                continue;
            bool visible = IsVisible(doc, obj);
            if (visible && showEdges)
                AddEdges(mesh, edges);
            LinkedPatternData link;
            // Unreadable link data skips only seams and points; the pattern's edges were already
            // added.
            try { link = LinkedPattern.Read(doc, obj); }
            catch (Exception ex) when (ex is ArgumentException or System.Text.Json.JsonException) { continue; }

            var source = Guid.Parse(link.SourceId);
            var (sourceObject, sourcePoints) = Parent(source);
            if (showSeams || showPoints)
            {
                bool sourceVisible = IsVisible(doc, sourceObject);
                Point3d[]? copiedVertices = null;
                // Source vertices are rebuilt only when a visible source seam or a split point on
                // a visible object needs them.
                if ((showSeams && sourceVisible && link.CutPaths.Length != 0 || sourcePoints.Count > 0 && (visible || sourceVisible))
                    && !copiedSourceVertices.TryGetValue((source, link.GroupId), out copiedVertices))
                {
                    try
                    {
                        using var rebuilt = CutCommand.ReadSource(doc, link, LinkedPattern.ParentPoints(link, doc));
                        copiedVertices = rebuilt.Vertices.ToPoint3dArray();
                    }
                    catch (ArgumentException) { }
                    copiedSourceVertices.Add((source, link.GroupId), copiedVertices);
                }
                if (visible && copiedVertices != null && sourcePoints.Count > 0)
                {
                    // VertexSources maps pattern vertex i to its source vertex; if that source
                    // vertex is a split point, the pattern's copy is marked.
                    for (int i = 0; i < link.VertexSources.Length; i++)
                    {
                        if (sourcePoints.Contains(link.VertexSources[i]))
                            points.Add(mesh.Vertices.Point3dAt(i));
                    }
                }

                if (showSeams && link.CutPaths.Length != 0 && (visible || copiedVertices != null))
                {
                    var cutEdges = new HashSet<long>();
                    foreach (var path in link.CutPaths)
                    {
                        for (int i = 1; i < path.Length; i++) cutEdges.Add(PatternCore.EdgeKey(path[i - 1], path[i]));
                    }
                    // A seam is a boundary edge of the pattern that lies on a cut and has two faces in the source.
                    var sourceFaceCounts = LinkedCuts.Counts(link.SourceFaces);
                    // Count 1 means the edge bounds only one pattern triangle. Its source edge
                    // must also lie on a cut path and touch two source faces: a source edge shared
                    // by two faces and cut through leaves each side with one face on it.
                    foreach (var (edgeKey, count) in LinkedCuts.Counts(link.Triangles))
                    {
                        if (count != 1)
                            continue;
                        // Start and End read the high and low 32 bits of an edge key.
                        int meshA = Start(edgeKey), meshB = End(edgeKey);
                        int a = link.VertexSources[meshA], b = link.VertexSources[meshB];
                        long key = PatternCore.EdgeKey(a, b);
                        if (!cutEdges.Contains(key) || sourceFaceCounts[key] != 2)
                            continue;
                        if (visible)
                            seams.Add(new Line(mesh.Vertices.Point3dAt(meshA), mesh.Vertices.Point3dAt(meshB)));
                        if (sourceVisible && copiedVertices != null && seamedSourceEdges.Add((source, key)))
                            seams.Add(new Line(copiedVertices[a], copiedVertices[b]));
                    }
                }
            }
        }
        // When no pattern named a source, the prepared mesh, or failing that the original, is
        // still drawn.
        var prepared = family.PreparedMesh ?? family.OriginalSource;
        if (sources.Count == 0 && prepared != null)
            Parent(prepared.Id);
        // Sources are drawn after all patterns, so each appears once however many patterns share
        // it.
        foreach (var (obj, splitPoints) in sources.Values)
        {
            // IsVisible rejects null, so obj is non-null past this check.
            if (!IsVisible(doc, obj) || obj!.Geometry is not Mesh mesh)
                continue;
            if (showEdges)
                AddEdges(mesh, edges);
            foreach (int v in splitPoints)
                points.Add(mesh.Vertices.Point3dAt(v));
        }
        return new Snapshot([.. edges], [.. seams], [.. points]);

        static int Start(long e) => (int)(e >> 32);
        static int End(long e) => (int)e;
        static bool IsVisible(Rhino.RhinoDoc doc, RhinoObject? obj)
        {
            // Only objects the user can see in model space.
            if (obj == null || obj.IsDeleted || !obj.Visible || obj.Attributes.Space == ActiveSpace.PageSpace || obj.Attributes.ViewportId != Guid.Empty)
                return false;
            // A layer is hidden if any of its ancestors is.
            for (var layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex); layer != null && !layer.IsDeleted && layer.IsVisible; layer = doc.Layers.FindId(layer.ParentLayerId))
            {
                // Reaching a root layer with every layer on the way visible means the object is
                // shown; a hidden, deleted or missing layer ends the loop and returns false.
                if (layer.ParentLayerId == Guid.Empty)
                    return true;
            }
            return false;
        }
        static void AddEdges(Mesh mesh, List<Line> result)
        {
            MeshTopologyEdgeList edges = mesh.TopologyEdges;
            for (int i = 0; i < edges.Count; i++)
            {
                var edge = edges.EdgeLine(i);
                // Degenerate edges, such as two coincident vertices, give invalid lines and are
                // skipped.
                if (edge.IsValid)
                    result.Add(edge);
            }
        }

        // Each source object once, with its split points when those are shown.
        (RhinoObject? Object, HashSet<int> Points) Parent(Guid id)
        {
            if (sources.TryGetValue(id, out var known))
                return known;
            var obj = doc.Objects.FindId(id);
            // Split points are read only when shown; otherwise the cached entry keeps an empty
            // set.
            var points = showPoints && obj is { IsDeleted: false } && obj.Geometry is Mesh mesh
                ? SubdivisionPoints.Read(doc, obj, mesh) : [];
            return sources[id] = (obj, points);
        }
    }
    internal sealed record Snapshot(Line[] Edges, Line[] Seams, Point3d[] SplitPoints);
}
