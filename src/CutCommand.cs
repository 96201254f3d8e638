/*
 * Cuts a linked flat pattern mesh into pieces along a path of its vertices. RunCommand gets the
 * path ends either as Start/End option values or by clicks. Clicks can land on the pattern itself
 * or on the linked 3D source, and ReadSource first checks that the source still matches the stored
 * parent points and faces. It then runs a shortest-path search over the pattern triangles, using
 * each vertex's parent 3D position. ApplyMany splits the topology, adds one mesh per piece, hands
 * the trace links over to the new pieces and deletes the original. If a step fails, every document
 * change already made is undone.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CynoVel;

[System.Runtime.InteropServices.Guid("8db66fea-4a9c-421e-b18c-8331b3a9cd1f")]
public sealed class CutCommand : Command
{
    public override string EnglishName => "OPLCut";

    /// <summary>
    /// Start and End values of -1 mean "not given", so each missing endpoint is asked for by a
    /// click. In Space=Source, clicked source indices are turned into pattern-local indices before
    /// the path search.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var localText = PanelText.ForPlugin();
        using var pick = new GetObject();
        pick.SetCommandPrompt(localText.Get("cut.pickPattern"));
        pick.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
        pick.SubObjectSelect = false;
        // The lower bound is -1 rather than 0 so the sentinel stays a legal value for the option.
        var start = new OptionInteger(-1, -1, int.MaxValue);
        var end = new OptionInteger(-1, -1, int.MaxValue);
        pick.AddOptionInteger("Start", ref start);
        pick.AddOptionInteger("End", ref end);
        int spaceOption = pick.AddOptionList("Space", new[] { "Pattern", "Source" }, 0);
        var sourceSpace = false;
        GetResult result;
        // Choosing an option returns GetResult.Option and prompts again, so the loop only ends on
        // a picked object or on a cancel or failure.
        do
        {
            result = pick.Get();
            if (result == GetResult.Option && pick.Option().Index == spaceOption)
                sourceSpace = pick.Option().CurrentListOptionIndex == 1;
        }
        while (result == GetResult.Option);
        if (result != GetResult.Object) return pick.CommandResult();

        try
        {
            var obj = pick.Object(0).Object();
            var mesh = obj.Geometry as Mesh;
            var data = LinkedPattern.Read(doc, obj);
            int firstVertex = start.CurrentValue;
            int lastVertex = end.CurrentValue;
            // Parent points are indexed by source vertex, not by pattern vertex.
            var parent = LinkedPattern.ParentPoints(data, doc);
            if (sourceSpace)
            {
                // The duplicated source mesh belongs to this block and is disposed when the block
                // ends.
                using var sourceMesh = ReadSource(doc, data, parent);
                if (firstVertex < 0 && !PickVertex(sourceMesh, localText.Get("cut.startSource"), out firstVertex, true))
                    return Result.Cancel;
                if (lastVertex < 0 && !PickVertex(sourceMesh, localText.Get("cut.endSource"), out lastVertex, true))
                    return Result.Cancel;
                // Throws if the picked source vertex is not on this piece, or if it maps to two
                // pattern vertices.
                firstVertex = LocalVertex(data, firstVertex);
                lastVertex = LocalVertex(data, lastVertex);
            }
            else
            {
                if (firstVertex < 0 && !PickVertex(mesh!, localText.Get("cut.startPattern"), out firstVertex))
                    return Result.Cancel;
                if (lastVertex < 0 && !PickVertex(mesh!, localText.Get("cut.endPattern"), out lastVertex))
                    return Result.Cancel;
            }
            // Each pattern vertex gets the 3D position of its source vertex, so ShortestPath is
            // given 3D coordinates.
            var points = new P3[data.VertexSources.Length];
            for (int i = 0; i < points.Length; i++) points[i] = parent[data.VertexSources[i]];
            var path = PatternTopology.ShortestPath(points, data.Triangles, firstVertex, lastVertex);
            return Apply(doc, obj, data, path);
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine("CynoVel: " + e.Message);
            return Result.Failure;
        }
    }

    internal static Result Apply(RhinoDoc doc, Rhino.DocObjects.RhinoObject obj, LinkedPatternData data, int[] path)
    {
        return ApplyMany(doc, obj, data, new[] { path });
    }

    /// <summary>
    /// Order matters: trace replacement is checked before any document change, and pieces are added
    /// before the trace commit and before the original is deleted. The catch block can then undo
    /// exactly what happened. With refinedPattern, vertex count and positions come from that mesh
    /// instead of the object's geometry.
    /// </summary>
    internal static Result ApplyMany(
        RhinoDoc doc,
        Rhino.DocObjects.RhinoObject obj,
        LinkedPatternData data,
        int[][] paths,
        Mesh? refinedPattern = null,
        LinkedTrace.SourceRemap? traceRemap = null,
        bool splitOnly = false)
    {
        var sourceId = obj.Id;
        AutoSeamRules.Addition(doc, data, paths);
        // The serial number is captured before deletion because Undelete needs it to restore the
        // original.
        uint originalSerial = obj.RuntimeSerialNumber;
        LinkedTrace.RequireReplacementAllowed(doc, new[] { sourceId }, data.SourceId, traceRemap);
        var mesh = refinedPattern ?? (Mesh)obj.Geometry;
        // splitOnly calls Rebuild instead of CutMany.
        var pieces = splitOnly
            ? PatternTopology.Rebuild(mesh.Vertices.Count, data.Triangles, paths)
            : PatternTopology.CutMany(mesh.Vertices.Count, data.Triangles, paths);
        int splitEdges = 0;
        foreach (var path in paths)
        {
            data.CutPaths = LinkedCuts.Append(data, path);
            // A path of n vertices has n - 1 edges, e.g. a path 3→8→12 adds 2 to splitEdges.
            splitEdges += path.Length - 1;
        }
        var replacements = new List<Guid>();
        LinkedTrace.Changes? traceChanges = null;
        bool originalDeleted = false;
        try
        {
            foreach (var piece in pieces)
            {
                var pieceData = LinkedPattern.Subset(data, piece);
                // Only X and Y are kept for each piece; Z is dropped.
                var points = new double[piece.Vertices.Length, 2];
                for (int i = 0; i < piece.Vertices.Length; i++)
                {
                    var p = mesh.Vertices.Point3dAt(piece.Vertices[i]);
                    points[i, 0] = p.X; points[i, 1] = p.Y;
                }
                // The attributes are duplicated so the source object's own attributes stay
                // unchanged.
                var attrs = obj.Attributes.Duplicate();
                attrs.Name = splitOnly ? obj.Name : "CynoVel cut piece";
                attrs.SetUserString("CynoVel.SourceId", data.SourceId);
                // These three keys are the ones SpringCommand writes after a solve, and they are
                // removed from every cut piece.
                attrs.DeleteUserString("CynoVel.BoundaryMaximumError");
                attrs.DeleteUserString("CynoVel.QuadraticSteps");
                attrs.DeleteUserString("CynoVel.QuadraticResidualImprovements");
                LinkedPattern.Write(attrs, pieceData);
                using var cut = LinkedPattern.MakeMesh(points, piece.Triangles);
                var replacement = doc.Objects.AddMesh(cut, attrs);
                // An empty Guid means the add failed; throwing sends control to the catch block,
                // which deletes the pieces already added.
                if (replacement == Guid.Empty) throw new InvalidOperationException("Could not add cut piece");
                replacements.Add(replacement);
            }
            // Trace links move to the new pieces only after all pieces exist, and the original is
            // deleted only after that commit.
            traceChanges = LinkedTrace.PrepareReplacement(doc, new[] { sourceId }, replacements, traceRemap);
            traceChanges.Commit();
            if (!doc.Objects.Delete(sourceId, true)) throw new InvalidOperationException("Could not replace original pattern");
            originalDeleted = true;
        }
        catch
        {
            // Undo runs in reverse: restore the original, roll back the trace changes, then delete
            // any piece that was added.
            if (originalDeleted) doc.Objects.Undelete(originalSerial);
            traceChanges?.Rollback();
            foreach (var id in replacements) doc.Objects.Delete(id, true);
            throw;
        }
        finally
        {
            // The trace change object is disposed on both success and failure.
            traceChanges?.Dispose();
        }
        var text = PanelText.ForPlugin();
        RhinoApp.WriteLine(text.Get("cut.done", paths.Length, splitEdges, pieces.Count));
        LinkedOutline.Invalidate(doc, new[] { sourceId });
        LinkedMarks.Invalidate(doc, new[] { sourceId });
        // A GrainStart of 0 or more means the pattern had a grain reference, so the user is told
        // to assign grain again with OPLGrain.
        if (data.GrainStart >= 0)
            RhinoApp.WriteLine(text.Get("cut.grainMissing", "OPLGrain"));
        doc.Views.Redraw();
        return Result.Success;
    }

    /// <summary>
    /// Returns a prepared duplicate of the linked source mesh that the caller must dispose. Vertex
    /// count, face count, every vertex coordinate and every face's vertex order must match the
    /// stored data, else a SourceCheckException is thrown. The duplicate is disposed before any
    /// exception leaves this method.
    /// </summary>
    internal static Mesh ReadSource(RhinoDoc doc, LinkedPatternData data, P3[] parent)
    {
        SourceFreshness.RequireCurrent(doc, doc.Objects.FindId(Guid.Parse(data.SourceId)));
        var sourceObject = doc.Objects.FindId(Guid.Parse(data.SourceId));
        if (sourceObject?.Geometry is not Mesh sourceGeometry)
            throw new SourceCheckException("source.missing", "The linked 3D source mesh is missing.");
        var source = sourceGeometry.DuplicateMesh();
        try
        {
            if (!MeshCheckCommand.ValidInput(source))
                throw new SourceCheckException("source.invalid", "The linked 3D source mesh is invalid.");
            // The comparison below runs on the prepared copy, not on the raw document geometry.
            MeshCheckCommand.Prepare(source);
            if (source.Vertices.Count != parent.Length || source.Faces.Count != data.SourceFaces.Length)
                throw new SourceCheckException("source.changed", "The linked 3D source has changed. Flatten it again to use Space=Source.");
            for (int i = 0; i < parent.Length; i++)
            {
                var p = source.Vertices.Point3dAt(i);
                var q = parent[i];
                // Coordinates are compared exactly, with no tolerance.
                if (p.X != q.X || p.Y != q.Y || p.Z != q.Z)
                    throw new SourceCheckException("source.changed", "The linked 3D source has changed. Flatten it again to use Space=Source.");
            }
            for (int i = 0; i < data.SourceFaces.Length; i++)
            {
                var face = source.Faces[i];
                var expected = data.SourceFaces[i];
                // Each face must be a triangle with the same A, B, C order as stored; a quad or a
                // rotated index order counts as changed.
                if (!face.IsTriangle || face.A != expected[0] || face.B != expected[1] || face.C != expected[2])
                    throw new SourceCheckException("source.changed", "The linked 3D source topology has changed. Flatten it again to use Space=Source.");
            }
            return source;
        }
        catch
        {
            source.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps a source vertex index to the single pattern vertex built from it. With VertexSources
    /// [5, 7, 5, 9], source 7 gives 1. Source 5 sits at 0 and 2, so it throws; source 3 is absent,
    /// so it also throws.
    /// </summary>
    private static int LocalVertex(LinkedPatternData data, int sourceIndex)
    {
        int local = Array.IndexOf(data.VertexSources, sourceIndex);
        if (local < 0) throw new ArgumentException("Source vertex is not on the selected pattern piece.");
        if (Array.LastIndexOf(data.VertexSources, sourceIndex) != local)
            throw new ArgumentException("Source vertex occurs on both sides of a slit. Choose the side with Space=Pattern.");
        return local;
    }

    /// <summary>
    /// Snaps the click to the mesh vertices, then returns the index of the vertex nearest the
    /// picked point by squared distance. Returns false with index -1 when no point is picked. In
    /// source space the click is constrained to the mesh surface.
    /// </summary>
    private static bool PickVertex(Mesh mesh, string prompt, out int index, bool constrainToMesh = false)
    {
        using var pick = new GetPoint();
        pick.SetCommandPrompt(prompt);
        if (constrainToMesh && !pick.Constrain(mesh, false))
            throw new InvalidOperationException("Could not constrain the pick to the linked 3D source.");
        pick.AddSnapPoints(mesh.Vertices.ToPoint3dArray());
        if (pick.Get() != GetResult.Point) { index = -1; return false; }
        var point = pick.Point();
        // The search starts at vertex 0, so on an empty mesh the index stays 0.
        index = 0;
        double best = double.PositiveInfinity;
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            double d = mesh.Vertices.Point3dAt(i).DistanceToSquared(point);
            if (d < best) { best = d; index = i; }
        }
        return true;
    }
}
