/*
 * Runs the mesh commands OPLMeshCheck, OPLMeshPrepare, OPLMeshCloseHole and OPLMeshReduce through
 * Host on meshes and NURBS surfaces built in code. It also calls MeshCheckCommand.Prepare and
 * InspectPrepared directly. Each fixture is shaped so that one known condition is present. The
 * tests then read counts from the command output or from the named copies, "(OPL prepared)" or
 * "(OPL reduced)", and their user strings. Each refusal is checked by its message and by no copy
 * appearing.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

public class MeshCommandTests
{
    /// <summary>Two strips of quads, each with its own vertices along the seam at x = 40.</summary>
    static Mesh Quads()
    {
        // Each 4 × 4 quad grid has 25 vertices. The second is shifted 40 mm, so its first column
        // lands on the first grid's last column, giving 50 vertices and 32 quads before welding
        // and 45 vertices after. Both grids use the height 0.01 x² with the real x, so the seam
        // heights match.
        var mesh = TestMeshes.Grid(4, 4, 10, (x, y) => new Point3d(x, y, .01 * x * x), true);
        mesh.Append(TestMeshes.Grid(4, 4, 10, (x, y) => new Point3d(x + 40, y, .01 * (x + 40) * (x + 40)), true));
        return mesh;
    }

    static Brep Surface(double bump)
    {
        // Order 3 with three control points each way and knots {0, 0, 1, 1} makes one quadratic
        // patch, 100 mm by 60 mm. Only the middle control point is lifted by bump.
        var surface = NurbsSurface.Create(3, false, 3, 3, 3, 3);
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) surface.Points.SetPoint(i, j, new Point3d(i * 50, j * 30, i == 1 && j == 1 ? bump : 0));
        for (int k = 0; k < 4; k++) { surface.KnotsU[k] = k < 2 ? 0 : 1; surface.KnotsV[k] = k < 2 ? 0 : 1; }
        return Brep.CreateFromSurface(surface);
    }

    static Guid Add(Rhino.RhinoDoc doc, Mesh mesh, string name) => doc.Objects.AddMesh(mesh, new ObjectAttributes { Name = name });

    [Fact]
    public void MeshCheckPassesWeldedQuadsAndBlocksClosedMesh()
    {
        var doc = Host.NewDocument();
        Add(doc, Quads(), "quads");
        Add(doc, TestMeshes.Box(), "box");
        var output = Host.Run(doc, "OPLMeshCheck _SelName quads _SelName box _Enter");
        // The 32 quads split into 64 triangles, and the five duplicated seam vertices merge,
        // leaving 45.
        Assert.Contains("Input: 50 vertices, 32 faces; prepared: 45 vertices, 64 triangles", output);
        Assert.Contains("No checked mesh issues.", output);
        Assert.Contains("BLOCKER: closed components; add a seam", output);
    }

    [Fact]
    public void InspectionFindsEachBlockerAndReview()
    {
        // Prepares first, then inspects, in the same order the commands use.
        MeshCheckCommand.Inspection Inspect(Mesh mesh) { MeshCheckCommand.Prepare(mesh); return MeshCheckCommand.InspectPrepared(mesh); }
        // The plate has vertices 0 to 8, row by row, and 8 triangles.
        Mesh Plate() => TestMeshes.Grid(2, 2, 10, (x, y) => new Point3d(x, y, 0));
        Assert.True(Inspect(Plate()).Passed);
        // Flipping face 0 reverses its winding against its neighbours.
        var flipped = Plate(); flipped.Faces.SetFace(0, flipped.Faces[0].Flip());
        Assert.NotEmpty(Inspect(flipped).Winding);
        // Vertex 9 and face (0, 4, 9) put a third face on edge 0 to 4, the diagonal of cell (0,
        // 0).
        var fin = Plate(); fin.Vertices.Add(0, 0, 10); fin.Faces.AddFace(0, 4, 9);
        Assert.NotEmpty(Inspect(fin).NonManifold);
        // Vertex 9 at (5, 0, 0) lies on edge 0 to 1, so the added triangle has no area.
        var sliver = Plate(); sliver.Vertices.Add(5, 0, 0); sliver.Faces.AddFace(0, 9, 1);
        Assert.NotEmpty(Inspect(sliver).Degenerate);
        // Two plates touching at one corner: that boundary vertex has four boundary edges.
        var bowtie = Plate(); bowtie.Append(TestMeshes.Grid(1, 1, 10, (x, y) => new Point3d(x + 20, y + 20, 0)));
        // The plates share only the corner (20, 20), which joins them into one component with a
        // single junction.
        var touching = Inspect(bowtie);
        Assert.Single(touching.Junctions);
        Assert.Equal(1, touching.Components);
        Assert.NotEmpty(Inspect(TestMeshes.Box()).Closed);
        // The 41 × 41 grid of 1681 vertices does not pass.
        Assert.False(Inspect(TestMeshes.Grid(40, 40, 1, (x, y) => new Point3d(x, y, 0))).Passed);
    }

    [Fact]
    public void MeshPrepareAddsPreparedCopiesOfMeshAndSurfaces()
    {
        var doc = Host.NewDocument();
        var quads = Add(doc, Quads(), "quads");
        var plane = doc.Objects.AddBrep(Surface(0), new ObjectAttributes { Name = "plane" });
        doc.Objects.AddBrep(Surface(30), new ObjectAttributes { Name = "curved" });
        // The three commands run as one newline-separated script; MaxEdgeMm is given only for the
        // plane.
        var output = Host.Run(doc, "OPLMeshPrepare _SelName quads\nOPLMeshPrepare MaxEdgeMm=10 _SelName plane\nOPLMeshPrepare _SelName curved");
        Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("CynoVel prepared copy")));
        var fromQuads = Assert.Single(TestMeshes.Named(doc, "quads (OPL prepared)"));
        Assert.Equal(quads.ToString(), fromQuads.Attributes.GetUserString("CynoVel.PreparedFrom"));
        Assert.False(string.IsNullOrEmpty(fromQuads.Attributes.GetUserString("CynoVel.SourceGeometryStamp")));
        var welded = (Mesh)fromQuads.Geometry;
        // No quads remain after preparation.
        Assert.Equal((45, 0), (welded.Vertices.Count, welded.Faces.QuadCount));
        var fromPlane = Assert.Single(TestMeshes.Named(doc, "plane (OPL prepared)"));
        Assert.Equal(plane.ToString(), fromPlane.Attributes.GetUserString("CynoVel.PreparedFrom"));
        var planar = (Mesh)fromPlane.Geometry;
        var border = planar.GetNakedEdges().SelectMany(p => p.GetSegments()).ToArray();
        // The plane's border is 2 × (100 + 60) = 320 mm, so edges of at most 10 mm need at least
        // 32 segments.
        Assert.True(border.Length >= 32 && border.All(s => s.Length <= 10 + 1e-9));
        // The top of the bump is 7.5 mm; the mesh follows it within the 0.1 mm tolerance.
        var curved = (Mesh)Assert.Single(TestMeshes.Named(doc, "curved (OPL prepared)")).Geometry;
        // At the patch centre each quadratic basis weight is 0.5, so the middle point contributes
        // 0.5 × 0.5 × 30 = 7.5 mm.
        Assert.InRange(curved.GetBoundingBox(true).Max.Z, 7.4, 7.5 + 1e-9);
    }

    [Fact]
    public void MeshCloseHoleFillsPickedSmallHoleAndRefusesLargeOne()
    {
        var doc = Host.NewDocument();
        // A 10 mm cell missing at (40, 40) and a 20 mm square missing at (10, 60).
        Add(doc, TestMeshes.Grid(10, 10, 10, (x, y) => new Point3d(x, y, 0), false, (i, j) => i == 4 && j == 4 || i is 1 or 2 && j is 6 or 7), "holed");
        // Point (10, 65) lies on the left edge of the 20 mm hole, which spans x 10 to 30 and y 60
        // to 80. Its 80 mm perimeter is over the limit.
        Assert.Contains("Selected boundary exceeds MaxPerimeterMm.", Host.Run(doc, "OPLMeshCloseHole _SelName holed 10,65,0"));
        // Point (45, 45) is the centre of the 10 mm hole and lies on no boundary edge.
        Assert.Contains("exactly one boundary loop", Host.Run(doc, "OPLMeshCloseHole _SelName holed 45,45,0"));
        // Neither refusal added a copy.
        Assert.Empty(TestMeshes.Named(doc, "holed (OPL prepared)"));
        // Point (45, 40) lies on the bottom edge of the 10 mm hole.
        Host.Run(doc, "OPLMeshCloseHole _SelName holed 45,40,0");
        var filled = (Mesh)Assert.Single(TestMeshes.Named(doc, "holed (OPL prepared)")).Geometry;
        // 100 cells less the 5 skipped leave 95 × 2 = 190 triangles, so the fill adds 2.
        Assert.Equal(192, filled.Faces.Count);
        // Only the 20 mm square and the outer border remain open.
        Assert.Equal(2, filled.GetNakedEdges().Length);
        // The outer border of 400 mm plus the 80 mm hole make 480.
        Assert.Equal(480, filled.GetNakedEdges().Sum(p => p.Length), 6);
    }

    [Fact]
    public void MeshReduceKeepsBoundaryWithinTargetAndRefusesClosedMesh()
    {
        var doc = Host.NewDocument();
        // 71 × 51 = 3621 vertices cover 140 × 100 mm. The sine product is zero all along the
        // border and peaks at 20 mm in the middle.
        var big = TestMeshes.Grid(70, 50, 2, (x, y) => new Point3d(x, y, 20 * Math.Sin(x / 140 * Math.PI) * Math.Sin(y / 100 * Math.PI)));
        Add(doc, big, "big");
        Add(doc, TestMeshes.Box(), "box");
        var output = Host.Run(doc, "OPLMeshReduce TargetVertices=1000 MaxDeviationMm=1 _SelName big");
        Assert.Matches(@"Reduced to \d+ vertices; sampled deviation [0-9.E-]+ mm; boundary preserved\.", output);
        var reduced = Assert.Single(TestMeshes.Named(doc, "big (OPL reduced)"));
        var mesh = (Mesh)reduced.Geometry;
        Assert.InRange(mesh.Vertices.Count, 3, 1000);
        // The reduced boundary must match the source boundary as a whole.
        Assert.Equal(MeshPrepareCommand.Boundary(big), MeshPrepareCommand.Boundary(mesh));
        // The deviation is stored as invariant-culture text and must not exceed MaxDeviationMm.
        Assert.InRange(double.Parse(reduced.Attributes.GetUserString("CynoVel.SampledDeviationMm"), System.Globalization.CultureInfo.InvariantCulture), 0, 1);
        // The closed box has no boundary, so it is refused and no copy is made.
        Assert.Contains("Select a single oriented open manifold with a preserved boundary. No copy was created.", Host.Run(doc, "OPLMeshReduce _SelName box"));
        Assert.Empty(TestMeshes.Named(doc, "box (OPL reduced)"));
    }
}
