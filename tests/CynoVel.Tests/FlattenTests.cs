/*
 * Builds small meshes in code and checks flattening in two ways: by calling PatternCore.Flatten
 * directly on a mesh prepared as the command prepares it, and by running the OPLFlatten command
 * through Host in a new document. TestMeshes supplies three shapes: a curved cap, a flat sheet
 * lying on a tilted plane, and a closed box. These give a distorted case, an exact case and a
 * refused case. The direct path turns the prepared mesh into node and triangle arrays and reads
 * the UV array and the counters in the result. The command path reads the command output and the
 * named pattern objects with their user strings.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

/// <summary>Meshes the flattening and mesh command tests are run on.</summary>
static class TestMeshes
{
    /// <summary>A grid of nx by ny cells of the given step, lifted by at(x, y); skip leaves cells out.</summary>
    internal static Mesh Grid(int nx, int ny, double step, Func<double, double, Point3d> at, bool quads = false, Func<int, int, bool>? skip = null)
    {
        var m = new Mesh();
        // Vertices are stored row by row with i changing fastest, so grid point (i, j) has index j
        // * (nx + 1) + i.
        for (int j = 0; j <= ny; j++) for (int i = 0; i <= nx; i++) m.Vertices.Add(at(i * step, j * step));
        for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
            {
                if (skip?.Invoke(i, j) == true) continue;
                // Corners run counterclockwise from the cell's lower left. For nx = 2, cell (0, 0)
                // gives a = 0, b = 1, c = 4 and d = 3, and the triangles (a, b, c) and (a, c, d)
                // share the diagonal from a to c.
                int a = j * (nx + 1) + i, b = a + 1, c = b + nx + 1, d = a + nx + 1;
                if (quads) m.Faces.AddFace(a, b, c, d); else { m.Faces.AddFace(a, b, c); m.Faces.AddFace(a, c, d); }
            }
        return m;
    }

    /// <summary>A spherical cap of radius 60 over a 60 mm square.</summary>
    internal static Mesh Cap() => Grid(12, 12, 5, (x, y) => new Point3d(x, y, Math.Sqrt(3600 - (x - 30) * (x - 30) - (y - 30) * (y - 30))));

    /// <summary>A flat grid of 10 mm cells on a tilted plane.</summary>
    internal static Mesh Flat() => Grid(8, 6, 10, (x, y) => new Point3d(x + 200, y * .8, 5 + y * .6));

    /// <summary>A closed cube of triangles.</summary>
    internal static Mesh Box()
    {
        var m = new Mesh();
        // Bits 0, 1 and 2 of k give x, y and z, so vertex 5 is (10, 0, 10). Each quad below is
        // split along its q[0] to q[2] diagonal, giving 12 triangles that close the cube.
        for (int k = 0; k < 8; k++) m.Vertices.Add(10 * (k & 1), 10 * (k >> 1 & 1), 10 * (k >> 2));
        foreach (var q in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 1, 3, 7, 5 }, new[] { 3, 2, 6, 7 }, new[] { 2, 0, 4, 6 } })
        { m.Faces.AddFace(q[0], q[1], q[2]); m.Faces.AddFace(q[0], q[2], q[3]); }
        return m;
    }

    /// <summary>
    /// Matches the attribute name exactly and returns every object that shares it.
    /// </summary>
    internal static RhinoObject[] Named(Rhino.RhinoDoc doc, string name) => doc.Objects.Where(o => o.Attributes.Name == name).ToArray();
}

public class FlattenTests
{
    /// <summary>Prepares the mesh and calls PatternCore as OPLFlatten does.</summary>
    static (P3[] Nodes, int[][] Faces, CoreResult Result) Core(Mesh mesh, string method)
    {
        // Prepare changes the mesh in place. The faces are read after it and only A, B and C are
        // taken, so each prepared face is treated as a triangle.
        MeshCheckCommand.Prepare(mesh);
        var nodes = mesh.Vertices.ToPoint3dArray().Select(p => new P3(p.X, p.Y, p.Z)).ToArray();
        var faces = mesh.Faces.Select(f => new[] { f.A, f.B, f.C }).ToArray();
        // Every method gets the same remaining arguments, so the theory's cases differ only in the
        // method name.
        return (nodes, faces, PatternCore.Flatten(nodes, faces, method, 0.196, 0, false));
    }

    [Theory]
    [InlineData("Conformal")]
    [InlineData("EdgeSpring")]
    [InlineData("Projection")]
    [InlineData("ReferenceConformal")]
    public void LocalMethodKeepsFlatEdgesBoundsCurvedOnesAndSeparatesComponents(string method)
    {
        var mesh = TestMeshes.Cap();
        // Append adds the flat grid's vertices after the cap's, so any index below capVertices is
        // read as a cap vertex.
        int capVertices = mesh.Vertices.Count;
        mesh.Append(TestMeshes.Flat());
        var (p, faces, r) = Core(mesh, method);
        Assert.Equal(2, r.Components);
        Assert.Equal(0, r.FlippedTriangles);
        double capMax = double.MinValue, flatMin = double.MaxValue;
        foreach (var f in faces)
            for (int k = 0; k < 3; k++)
            {
                int a = f[k], b = f[(k + 1) % 3];
                // ratio is the flattened edge length over the 3D edge length. A step of 10 in y on
                // the flat sheet moves 8 in y and 6 in z, so its cells keep a true 10 mm and must
                // keep each length to 1e-7. The cap's curvature lets its edges stray up to 30 %.
                double flat = Math.Sqrt(Math.Pow(r.UV[a, 0] - r.UV[b, 0], 2) + Math.Pow(r.UV[a, 1] - r.UV[b, 1], 2)), ratio = flat / (p[a] - p[b]).Length;
                // Only the start vertex of an edge decides which piece the edge belongs to and
                // which u value is tracked.
                if (a < capVertices) { Assert.InRange(ratio, .7, 1.3); capMax = Math.Max(capMax, r.UV[a, 0]); }
                else { Assert.InRange(ratio, 1 - 1e-7, 1 + 1e-7); flatMin = Math.Min(flatMin, r.UV[a, 0]); }
            }
        // The flat piece is laid beside the cap, not over it.
        Assert.True(flatMin > capMax);
        Assert.InRange(r.EdgeRmsPercent, 0, 10);
    }

    [Fact]
    public void FlattenRefusesWhatItCannotFlatten()
    {
        void Refused(Mesh mesh, string method, string message) =>
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => Core(mesh, method)).Message);
        Refused(TestMeshes.Box(), "Conformal", "Closed component");
        Refused(TestMeshes.Box(), "IsotropicSpring", "Closed component");
        // A third triangle on the edge of two.
        var fin = TestMeshes.Grid(1, 1, 10, (x, y) => new Point3d(x, y, 0));
        // Vertices 0 and 3 are the ends of the diagonal shared by the grid's two triangles, so
        // face (0, 3, 4) puts a third face on that edge.
        fin.Vertices.Add(0, 0, 10); fin.Faces.AddFace(0, 3, 4);
        Refused(fin, "Conformal", "Nonmanifold edge");
        var sliver = TestMeshes.Grid(2, 1, 10, (x, y) => new Point3d(x, y, 0));
        // Vertex 6 at (5, 0, 0) lies on the edge from vertex 0 at (0, 0) to vertex 1 at (10, 0),
        // so triangle (0, 6, 1) has zero area.
        sliver.Vertices.Add(5, 0, 0); sliver.Faces.AddFace(0, 6, 1);
        Refused(sliver, "Conformal", "Degenerate triangle");
        // The grid has 41 × 41 = 1681 vertices and 3200 triangles, both beyond the 1500 named in
        // the expected message.
        Refused(TestMeshes.Grid(40, 40, 1, (x, y) => new Point3d(x, y, 0)), "Conformal", "3 to 1500");
        Refused(TestMeshes.Flat(), "Unknown", "Unknown flattening method");
        Refused(TestMeshes.Flat(), "OrthotropicSpring", "requires an orthotropic material");
    }

    [Fact]
    public void FlattenCommandAddsOnePatternPerMeshAndRefusesClosedAndUnlicensed()
    {
        var doc = Host.NewDocument();
        var cap = doc.Objects.AddMesh(TestMeshes.Cap(), new ObjectAttributes { Name = "cap" });
        // The box is added now but only cap and flat are selected in the first run; the box is
        // kept for the refusal below.
        doc.Objects.AddMesh(TestMeshes.Flat(), new ObjectAttributes { Name = "flat" });
        doc.Objects.AddMesh(TestMeshes.Box(), new ObjectAttributes { Name = "box" });
        var output = Host.Run(doc, "OPLFlatten Method=EdgeSpring _SelName cap _SelName flat _Enter");
        // Each selected mesh gives one report line and has a single component.
        Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("CynoVel EdgeSpring: components=1; edge length RMS change=")));
        // The flat sheet keeps its edge lengths exactly, so its line shows no change to six
        // decimals.
        Assert.Contains("edge length RMS change=0.000000%", output);
        var patterns = TestMeshes.Named(doc, "CynoVel EdgeSpring (research)");
        Assert.Equal(2, patterns.Length);
        foreach (var pattern in patterns)
        {
            var mesh = (Mesh)pattern.Geometry;
            // Every pattern vertex lies in the XY plane.
            Assert.All(mesh.Vertices.ToPoint3dArray(), v => Assert.Equal(0, v.Z));
            Assert.False(string.IsNullOrEmpty(pattern.Attributes.GetUserString("CynoVel.PatternData")));
            Assert.Equal("EdgeSpring", pattern.Attributes.GetUserString("CynoVel.Method"));
        }
        Assert.Contains(patterns, p => p.Attributes.GetUserString("CynoVel.SourceId") == cap.ToString());
        // The object count is taken before the two refused runs and compared after them, so
        // neither run may add an object.
        int count = doc.Objects.Count();
        Assert.Contains("CynoVel: Closed component: add a seam before flattening", Host.Run(doc, "OPLFlatten _SelName box _Enter"));
        // The spring methods go to the remote solver, which is only reached after the licence check.
        Assert.Contains("CynoVel: auto.", Host.Run(doc, "OPLFlatten Method=IsotropicSpring _SelName cap _Enter"));
        Assert.Equal(count, doc.Objects.Count());
    }
}
