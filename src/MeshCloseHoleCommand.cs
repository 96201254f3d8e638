/*
 * Two Rhino commands that build a separate, checked mesh copy of a source object and add it to the
 * document without changing the source. MeshPrepareCommand meshes a surface, polysurface or
 * extrusion into one combined mesh, or duplicates a picked mesh. MeshCloseHoleCommand duplicates a
 * mesh and fills one planar hole loop that lies inside a coplanar outer boundary. Both commands
 * run MeshCheckCommand.Prepare and CheckPrepared on the copy, compare its vertices and boundaries
 * with coordinate-pair snapshots from Boundary, and pass the result to Add. Add records the source
 * id and a geometry stamp on the new object.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVel;

[System.Runtime.InteropServices.Guid("9d319e66-2845-4b44-87ac-6ce0b1f701e1")]
public sealed class MeshCloseHoleCommand : Command
{
    public override string EnglishName => "OPLMeshCloseHole";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        using var picker = new GetObject();
        picker.SetCommandPrompt("Select a source mesh, then pick a point on the boundary loop to fill");
        picker.GeometryFilter = ObjectType.Mesh;
        picker.SubObjectSelect = false;
        var maxPerimeter = new OptionDouble(50.0, 0.001, 1000000.0);
        picker.AddOptionDouble("MaxPerimeterMm", ref maxPerimeter);
        GetResult picked;
        // Choosing an option returns GetResult.Option and updates maxPerimeter, so the prompt
        // repeats until an object is picked or the user cancels.
        do { picked = picker.Get(); }
        while (picked == GetResult.Option);
        if (picked != GetResult.Object)
            return picker.CommandResult();

        try
        {
            var source = picker.Object(0).Object();
            // Objects carrying either pattern user string are rejected, so only plain source
            // meshes are repaired.
            if (source.Attributes.GetUserString("CynoVel.PatternData") is not null ||
                source.Attributes.GetUserString("CynoVel.StrainPatternId") is not null)
                throw new ArgumentException("Select an unlinked source mesh.");
            if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem))
                throw new ArgumentException("Use standard length units for hole repair.");
            var original = (Mesh)source.Geometry;
            if (!MeshCheckCommand.ValidInput(original)) throw new ArgumentException("Invalid source mesh.");
            using var mesh = original.DuplicateMesh();
            MeshCheckCommand.Prepare(mesh);
            if (!MeshCheckCommand.CheckPrepared(mesh, original.Vertices.Count, original.Faces.Count))
                return Result.Failure;
            var openEdges = mesh.GetNakedEdges();
            // At least two naked-edge polylines are needed: the hole being filled and the outer
            // boundary that must contain it.
            if (openEdges is null || openEdges.Length < 2)
                throw new ArgumentException("Repair requires a closed hole loop and a remaining boundary.");

            using var pointPicker = new GetPoint();
            pointPicker.SetCommandPrompt("Pick a point on the hole boundary");
            if (pointPicker.Get() != GetResult.Point)
                return pointPicker.CommandResult();
            var point = pointPicker.Point();
            var tolerance = doc.ModelAbsoluteTolerance;
            // A loop qualifies only if it is closed and passes within tolerance of the picked
            // point. Zero matches and several matches (for example two holes sharing a corner)
            // both fail below.
            var loops = openEdges.Where(loop =>
                loop.IsClosed && loop.ClosestPoint(point).DistanceTo(point) <= tolerance).ToArray();
            if (loops.Length != 1)
                throw new ArgumentException("Pick a point within document tolerance of exactly one boundary loop.");

            var loop = loops[0];
            // UnitScale converts model units to millimetres before the limit is applied. In a
            // centimetre model, a 3 cm loop becomes 30 mm and passes the default 50 mm limit.
            var loopLength = loop.Length * RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
            if (loopLength > maxPerimeter.CurrentValue)
                throw new ArgumentException("Selected boundary exceeds MaxPerimeterMm.");
            using var hole = new PolylineCurve(loop);
            if (!hole.TryGetPlane(out var plane, tolerance))
                throw new ArgumentException("Only planar hole loops can be filled.");
            var inside = false;
            foreach (var outer in openEdges)
            {
                // Skips the picked loop itself, any open polyline, and any loop with a vertex off
                // the hole's plane by more than tolerance.
                if (outer == loop || !outer.IsClosed || outer.Any(p => Math.Abs(plane.DistanceTo(p)) > tolerance))
                    continue;
                using var curve = new PolylineCurve(outer);
                if (Curve.PlanarClosedCurveRelationship(
                    hole, curve, plane, tolerance) == RegionContainment.AInsideB)
                {
                    inside = true;
                    break;
                }
            }
            if (!inside)
                throw new ArgumentException("The hole must be inside a coplanar outer boundary.");

            // Each loop segment is stored as an order-independent coordinate pair. A closed
            // polyline of n segments has n + 1 points, so this yields n edges.
            var selectedEdges = new HashSet<(Point3d A, Point3d B)>();
            for (int i = 1; i < loop.Count; i++)
                selectedEdges.Add(Edge(loop[i - 1], loop[i]));
            var targetEdge = -1;
            for (int i = 0; i < mesh.TopologyEdges.Count; i++)
            {
                // A topology edge with exactly one connected face is a naked edge. The first one
                // whose coordinates match a segment of the picked loop identifies the hole for
                // FillHole.
                if (mesh.TopologyEdges.GetConnectedFaces(i).Length != 1) continue;
                var ends = mesh.TopologyEdges.GetTopologyVertices(i);
                // Coincident mesh vertices share one topology vertex, so the first mesh vertex
                // index gives the edge's coordinates.
                var a = mesh.Vertices.Point3dAt(mesh.TopologyVertices.MeshVertexIndices(ends.I)[0]);
                var b = mesh.Vertices.Point3dAt(mesh.TopologyVertices.MeshVertexIndices(ends.J)[0]);
                if (selectedEdges.Contains(Edge(a, b)))
                {
                    targetEdge = i;
                    break;
                }
            }
            // Boundary edges outside the picked loop are captured before the fill, so the fill can
            // be shown to leave them untouched.
            var otherBoundaries = MeshPrepareCommand.Boundary(mesh).Where(edge =>
                !selectedEdges.Contains(edge)).ToArray();
            var previousVertices = mesh.Vertices.ToPoint3dArray();
            var previousFaces = mesh.Faces.Count;
            if (targetEdge < 0 || !mesh.FillHole(targetEdge))
                throw new ArgumentException("Rhino could not fill this boundary loop.");
            MeshCheckCommand.Prepare(mesh);
            // Filling an n-sided polygon with triangles adds n - 2 faces. A square hole with 4
            // edges must add exactly 2 faces, and the set of vertex coordinates and every other
            // boundary edge must stay the same.
            if (mesh.Faces.Count != previousFaces + selectedEdges.Count - 2 ||
                !mesh.Vertices.ToPoint3dArray().ToHashSet().SetEquals(previousVertices) ||
                !MeshPrepareCommand.Boundary(mesh).SequenceEqual(otherBoundaries))
                throw new ArgumentException("Hole fill would change the vertices or other boundaries.");
            mesh.Normals.ComputeNormals();
            // The repaired copy is checked again against the original's vertex and face counts
            // before it is added.
            if (!mesh.IsValid || !MeshCheckCommand.CheckPrepared(mesh, original.Vertices.Count, original.Faces.Count))
                return Result.Failure;
            return MeshPrepareCommand.Add(doc, source, mesh);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("CynoVel: " + ex.Message);
            return Result.Failure;
        }
    }

    /// <summary>
    /// Orders the two endpoints with Point3d.CompareTo (X, then Y, then Z), so a segment gives the
    /// same key in both directions.
    /// </summary>
    static (Point3d A, Point3d B) Edge(Point3d a, Point3d b)
    {
        return a.CompareTo(b) <= 0 ? (a, b) : (b, a);
    }
}

[System.Runtime.InteropServices.Guid("504d57bd-5739-4bf6-9129-dc79582d774d")]
public sealed class MeshPrepareCommand : Command
{
    public override string EnglishName => "OPLMeshPrepare";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        using var picker = new GetObject();
        picker.SetCommandPrompt("Select one mesh, surface or polysurface to prepare a separate mesh");
        // PolysrfFilter and Extrusion extend the filter beyond single surfaces. Any non-mesh
        // object goes through the meshing branch below.
        picker.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
        picker.SubObjectSelect = false;
        var tolerance = new OptionDouble(0.1, 1e-6, 1000.0);
        var edgeOption = new OptionDouble(0.0, 0.0, 1000000.0);
        picker.AddOptionDouble("ToleranceMm", ref tolerance);
        picker.AddOptionDouble("MaxEdgeMm", ref edgeOption);
        GetResult picked;
        // The loop repeats on option changes, so ToleranceMm and MaxEdgeMm can be set before
        // picking.
        do
        {
            picked = picker.Get();
        }
        while (picked == GetResult.Option);
        if (picked != GetResult.Object)
            return picker.CommandResult();
        var pickedRef = picker.Object(0);
        var mesh = pickedRef.Mesh();
        var source = pickedRef.Object();
        // PatternData is rejected only when it is non-empty, while any StrainPatternId value, even
        // an empty one, rejects the object.
        if (!string.IsNullOrEmpty(source.Attributes.GetUserString("CynoVel.PatternData")) ||
            source.Attributes.GetUserString("CynoVel.StrainPatternId") is not null)
        {
            RhinoApp.WriteLine("Select a source mesh; the selected object is a linked pattern.");
            return Result.Failure;
        }
        // A null Mesh() from the object reference means a surface-type object, which is meshed
        // here instead of duplicated.
        if (mesh is null)
        {
            try
            {
                if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem))
                    throw new ArgumentException("Surface meshing requires standard length units.");
                // The scale converts millimetres to model units. In a metre model it is 0.001, so
                // the default 0.1 mm tolerance becomes 0.0001.
                var scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
                Brep temporaryBrep = null;
                // Extrusions and single surfaces become a temporary Brep. The using declaration
                // disposes that Brep at the end of this block, and a null Brep is accepted by
                // using.
                if (source.Geometry is Extrusion extrusion) temporaryBrep = extrusion.ToBrep();
                else if (source.Geometry is Surface surface) temporaryBrep = surface.ToBrep();
                using var _ = temporaryBrep as IDisposable;
                // A picked Brep is used directly. Only converted geometry falls back to the
                // temporary Brep.
                if (source.Geometry is not Brep brep)
                    brep = temporaryBrep;
                if (brep is null || !brep.IsValid)
                    throw new ArgumentException("Invalid surface or polysurface.");
                // When MaxEdgeMm stays at its default of 0, no edge-length cap is set and
                // SimplePlanes is turned on.
                var parameters = new MeshingParameters
                {
                    Tolerance = tolerance.CurrentValue * scale,
                    MaximumEdgeLength = edgeOption.CurrentValue * scale,
                    JaggedSeams = false,
                    SimplePlanes = edgeOption.CurrentValue == 0
                };
                var pieces = Mesh.CreateFromBrep(brep, parameters);
                if (pieces is null || pieces.Length == 0)
                    throw new ArgumentException("Rhino could not mesh the surface.");
                using var combined = new Mesh();
                try
                {
                    // The pieces are appended into one mesh, and the finally block disposes every
                    // piece even if Append throws.
                    foreach (var piece in pieces) combined.Append(piece);
                }
                finally
                {
                    foreach (var piece in pieces) piece.Dispose();
                }
                MeshCheckCommand.Prepare(combined);
                combined.UnifyNormals();
                combined.Normals.ComputeNormals();
                // A meshed surface has no source mesh to compare with, so the combined mesh's own
                // counts serve as the reference.
                if (!MeshCheckCommand.ValidInput(combined) ||
                    !MeshCheckCommand.CheckPrepared(combined, combined.Vertices.Count, combined.Faces.Count))
                    return Result.Failure;
                return Add(doc, source, combined);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("CynoVel: " + ex.Message);
                return Result.Failure;
            }
        }
        if (!MeshCheckCommand.ValidInput(mesh))
        {
            RhinoApp.WriteLine("Invalid coordinates or face indices in source mesh.");
            return Result.Failure;
        }
        using var prepared = mesh.DuplicateMesh();
        MeshCheckCommand.Prepare(prepared);
        // Preparation may drop vertices but may not add vertices at new coordinates. Boundary
        // segments must match the source exactly, compared as sorted coordinate pairs.
        var sourcePoints = mesh.Vertices.ToPoint3dArray().ToHashSet();
        if (!prepared.Vertices.ToPoint3dArray().All(sourcePoints.Contains) ||
            !Boundary(mesh).SequenceEqual(Boundary(prepared)))
        {
            RhinoApp.WriteLine("Preparation would change vertex coordinates or boundary segments. No copy was created.");
            return Result.Failure;
        }
        if (!MeshCheckCommand.CheckPrepared(prepared, mesh.Vertices.Count, mesh.Faces.Count))
            return Result.Failure;
        return Add(doc, source, prepared);
    }

    internal static Result Add(RhinoDoc doc, RhinoObject source, Mesh mesh)
    {
        // The new object takes the source's layer and a derived name. A source with no name gives
        // "OPL prepared mesh".
        using var attributes = new ObjectAttributes
        {
            Name = string.IsNullOrEmpty(source.Name) ? "OPL prepared mesh" : source.Name + " (OPL prepared)",
            LayerIndex = source.Attributes.LayerIndex
        };
        // The user strings tie the copy to its source object and to the source geometry state at
        // the time of preparation.
        attributes.SetUserString("CynoVel.PreparedFrom", source.Id.ToString());
        attributes.SetUserString("CynoVel.SourceGeometryStamp", SourceFreshness.Stamp(doc, source));
        var id = doc.Objects.AddMesh(mesh, attributes);
        // AddMesh returns Guid.Empty when the document rejects the mesh, which is reported as a
        // failure.
        if (id == Guid.Empty) return Result.Failure;
        RhinoApp.WriteLine($"CynoVel prepared copy {id}.");
        doc.Views.Redraw();
        return Result.Success;
    }

    /// <summary>
    /// Boundary edges are those used by exactly one face. They are counted and returned as sorted
    /// coordinate pairs, so meshes with different vertex indexing, or duplicate vertices along a
    /// seam, compare with SequenceEqual.
    /// </summary>
    internal static (Point3d A, Point3d B)[] Boundary(Mesh mesh)
    {
        var points = mesh.Vertices.ToPoint3dArray();
        var edgeUse = new Dictionary<(Point3d, Point3d), int>();
        // Counts how many face sides use an edge.
        void Add(int a, int b)
        {
            // The coordinate pair is normalized so both winding directions count as one edge.
            var edge = points[a].CompareTo(points[b]) <= 0 ? (points[a], points[b]) : (points[b], points[a]);
            edgeUse.TryGetValue(edge, out var count);
            edgeUse[edge] = count + 1;
        }
        foreach (var face in mesh.Faces)
        {
            // A triangle contributes AB, BC and CA. A quad adds CD and closes with DA, so every
            // face side is counted once per face.
            Add(face.A, face.B);
            Add(face.B, face.C);
            if (face.IsQuad) Add(face.C, face.D);
            Add(face.IsQuad ? face.D : face.C, face.A);
        }
        // Only edges used once are kept, so shared interior edges and edges used by three or more
        // faces both drop out. Sorting makes the result independent of face order.
        return edgeUse.Where(e => e.Value == 1).Select(e => e.Key).OrderBy(e => e.Item1).ThenBy(e => e.Item2).ToArray();
    }
}
