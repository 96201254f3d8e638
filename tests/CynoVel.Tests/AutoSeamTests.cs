/*
 * Each test builds a millimetre document with a source, takes the dialog's run as far as Capture
 * allows, builds a seam plan locally (SurfaceSeamPartition for a mesh, GeometricSeamPlan for a
 * surface), turns it into one-candidate results with Flattened, and hands those to Apply. The
 * order matters: Capture gives the job whose Points, Faces, Rules and Counts the plan generators
 * read, and Flattened needs both that job and a plan built from it. The tests then read back the
 * user strings and the LinkedPatternData that Apply wrote on each piece.
 */
using CynoVel;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

/// <summary>
/// The automatic-seams dialog's run behind its authorisation: CapturePreparation, PrepareCaptured,
/// CaptureGeneral, Solve and Apply. With no licence the authorisation refuses, and Solve's panel
/// flattening needs the remote membrane solver, so Solve ends there too; Apply then gets the same
/// plan flattened locally (Conformal) in place of the solver's answer.
/// </summary>
public class AutoSeamTests
{
    /// <summary>
    /// The tenth argument, 3000, is the material width the tests expect back in the saved AutoSeams
    /// data; its MeshToleranceMm and MaxEdgeMm also drive the surface tessellation.
    /// </summary>
    static readonly BuildRecipe Recipe = new("test", "IsotropicSpring", "Test", 100000, 0.3, 0, true, 10, "", 3000, 20, 1, 100, 5, false);

    static RhinoDoc Document()
    {
        var doc = Host.NewDocument();
        doc.ModelUnitSystem = UnitSystem.Millimeters; doc.ModelAbsoluteTolerance = 0.01;
        return doc;
    }

    /// <summary>A gently curved 400 mm square of 8 x 8 cells, two triangles each.</summary>
    static Guid AddSourceMesh(RhinoDoc doc)
    {
        using var mesh = new Mesh();
        // Vertex (i, j) gets index i * 9 + j, and z rises with the squared distance from the
        // centre (200, 200): 0 there, and (40000 + 40000) / 2000 = 40 mm at each corner.
        for (int i = 0; i <= 8; i++) for (int j = 0; j <= 8; j++) mesh.Vertices.Add(j * 50, i * 50, (Math.Pow(j * 50 - 200, 2) + Math.Pow(i * 50 - 200, 2)) / 2000);
        // The cell's lower-left vertex is a, so a + 1 is right of it, a + 9 above it and a + 10
        // diagonally across; both triangles share the a to a + 10 diagonal.
        for (int i = 0; i < 8; i++) for (int j = 0; j < 8; j++) { int a = i * 9 + j; mesh.Faces.AddFace(a, a + 1, a + 10); mesh.Faces.AddFace(a, a + 10, a + 9); }
        mesh.Normals.ComputeNormals();
        return doc.Objects.AddMesh(mesh);
    }

    /// <summary>The dialog's Prepare and Generate up to the solver, which ends at the remote service.</summary>
    static AutoSeamJob Capture(RhinoDoc doc, Guid source, AutoSeamDefinition rules, int count)
    {
        // GetAwaiter().GetResult() rethrows the task's own exception instead of an
        // AggregateException, so ThrowsAny sees the RemoteSeamException or a subtype.
        Assert.ThrowsAny<RemoteSeamException>(() => RemoteConnection.Authorize(default).GetAwaiter().GetResult());
        AutoSeamInput input;
        // The preparation is disposed once PrepareCaptured has built the input from it.
        using (var preparation = AutoSeamService.CapturePreparation(doc, source)) input = AutoSeamService.PrepareCaptured(preparation, Recipe);
        var job = AutoSeamService.CaptureGeneral(doc, input with { RefineSeams = false }, rules, Recipe, [count]);
        // The job stays usable after Solve throws, so the caller can plan and flatten it locally.
        Assert.Throws<RemoteSeamException>(() => AutoSeamService.Solve(job));
        return job;
    }

    /// <summary>A plan's pieces flattened locally, as the one candidate of the results.</summary>
    static AutoSeamResults Flattened(AutoSeamJob job, SurfaceSeamPlan plan, GeometricSeamMesh? geometry = null)
    {
        // Piece vertex indices point into the tessellated points when a geometric mesh is given,
        // and into the job's captured points otherwise.
        var points = geometry?.Points ?? job.Points;
        var pieces = plan.Pieces.Select(piece =>
        {
            var uv = PatternCore.Flatten(piece.Vertices.Select(v => points[v]).ToArray(), piece.Triangles, "Conformal").UV;
            // An edge used by one triangle lies on the piece's boundary; its key packs two vertex
            // indices, the high 32 bits giving the first and the low 32 bits the second, as split
            // on the next line.
            var edge = LinkedCuts.Counts(piece.Triangles).First(e => e.Value == 1).Key;
            return new AutoSeamPiece(piece, uv, (int)(edge >> 32), (int)edge, 0, 0, 1, 0);
        }).ToArray();
        return new AutoSeamResults(job, [new AutoSeamCandidate(pieces.Length, plan.Paths, pieces, 0, 0, 0, 0) { Geometry = geometry }], [], 0);
    }

    static AutoSeamResults MeshResults(RhinoDoc doc, Guid source, AutoSeamDefinition rules)
    {
        var job = Capture(doc, source, rules, 2);
        // Generate may offer several plans; First takes the first with two pieces and throws if
        // none has two.
        return Flattened(job, SurfaceSeamPartition.Generate(job.Points, job.Faces, job.Rules, job.Counts, default).First(p => p.Pieces.Length == 2));
    }

    static Guid[] ApplyMesh(RhinoDoc doc, Guid source, AutoSeamDefinition rules)
    {
        var results = MeshResults(doc, source, rules);
        return AutoSeamService.Apply(doc, results, results.Candidates[0]);
    }

    static LinkedPatternData Data(RhinoDoc doc, Guid id) => LinkedPattern.Read(doc, doc.Objects.FindId(id));

    [Fact]
    public void AutoSeamMeshSourceSavesPinsMarksAndRulesUntilReleased()
    {
        using var doc = Document();
        var source = AddSourceMesh(doc);
        // The pin runs up the middle column of vertices.
        var pin = Enumerable.Range(0, 9).Select(i => i * 9 + 4).ToArray();
        // A short pin near the rim is kept through the merges as well.
        int[] shortPin = [65, 66, 67, 68];
        // Paths are matched by LinkedCuts.Key, not by their index sequence.
        Assert.Contains(MeshResults(doc, source, new AutoSeamDefinition { MandatoryPaths = [shortPin] }).Candidates[0].Paths, p => LinkedCuts.Key(p) == LinkedCuts.Key(shortPin));
        var ids = ApplyMesh(doc, source, new AutoSeamDefinition { MandatoryPaths = [pin] });
        Assert.Equal(2, ids.Length);
        foreach (var id in ids)
        {
            var piece = doc.Objects.FindId(id);
            Assert.NotNull(piece.Attributes.GetUserString("CynoVel.PatternData"));
            Assert.Equal(source.ToString(), piece.Attributes.GetUserString("CynoVel.SourceId"));
            var data = Data(doc, id);
            Assert.Equal(LinkedCuts.Key(pin), LinkedCuts.Key(Assert.Single(data.AutoSeams!.MandatoryPaths)));
            Assert.Equal(3000, data.AutoSeams.MaterialWidthMm);
            Assert.NotNull(data.AutoSeams.GeneratedPaths);
            // Each piece carries exactly three V-notch marks.
            Assert.Equal(3, data.Marks.Count(m => m.Kind == "Notch" && m.VNotch));
            Assert.True(data.GrainStart >= 0 && data.GrainEnd >= 0);
            Assert.Contains(LinkedOutline.Objects(doc), o => o.Attributes.GetUserString("CynoVel.OutlinePatternId") == id.ToString());
            Assert.NotNull(piece.Attributes.GetUserString("CynoVel.AutoSeams.PlacementStamp"));
        }
        // After Release, the pieces are still found, but their saved data no longer holds
        // AutoSeams.
        AutoSeamService.Release(doc, source);
        Assert.All(ids, id => Assert.Null(Data(doc, id).AutoSeams));
    }

    [Fact]
    public void AutoSeamSecondApplyReplacesUnchangedFamilyAndRefusesEditedOne()
    {
        using var doc = Document();
        var source = AddSourceMesh(doc);
        var first = ApplyMesh(doc, source, new AutoSeamDefinition());
        var second = ApplyMesh(doc, source, new AutoSeamDefinition());
        // Applying again deletes the first family's pieces.
        Assert.All(first, id => Assert.Null(doc.Objects.FindId(id)));
        // The pattern count equals the second family's size, so none of the first family's pieces
        // remain.
        Assert.Equal(second.Length, CalculationSnapshot.Objects(doc).Count(PanelContext.IsPattern));
        // A piece moved by hand no longer matches its placement stamp: Apply refuses the results
        // captured before the move, and a new capture refuses the family.
        var results = MeshResults(doc, source, new AutoSeamDefinition());
        // Moving a duplicate 5 mm in x and replacing the piece changes its geometry, which no
        // longer matches its placement stamp.
        using var moved = (Mesh)doc.Objects.FindId(second[0]).Geometry.Duplicate();
        moved.Translate(5, 0, 0);
        Assert.True(doc.Objects.Replace(second[0], moved));
        Assert.Throws<SourceCheckException>(() => AutoSeamService.Apply(doc, results, results.Candidates[0]));
        // A fresh capture of the same source throws an ArgumentException whose message names the
        // moved or edited family.
        Assert.Contains("moved or edited", Assert.Throws<ArgumentException>(() => MeshResults(doc, source, new AutoSeamDefinition())).Message);
    }

    [Fact]
    public void AutoSeamOpenSurfaceAppliesGeometricLayout()
    {
        using var doc = Document();
        // A ruled surface between two skew lines, so its corners sit at 0 or 60 mm high.
        using var surface = NurbsSurface.CreateRuledSurface(new LineCurve(new Point3d(0, 0, 0), new Point3d(400, 0, 60)), new LineCurve(new Point3d(0, 400, 60), new Point3d(400, 400, 0)));
        var source = doc.Objects.AddSurface(surface);
        // One section panel: the stand-in meshes a face over its whole domain, so split faces do not tessellate.
        var job = Capture(doc, source, new AutoSeamDefinition(), 1);
        using var brep = (Brep)Rhino.Runtime.CommonObject.FromJSON(job.General!.BrepJson);
        // First throws if Generate offers no "sections" plan.
        using var plan = GeometricSeamPlan.Generate(brep, job.Counts, job.Snapshot.Tolerance, default).First(p => p.Strategy == "sections");
        // The tessellated mesh supplies both the plan and the points passed to Flattened.
        var geometry = plan.Tessellate(Recipe.MeshToleranceMm, job.Snapshot.Tolerance, Recipe.MaxEdgeMm, default, false);
        var results = Flattened(job, geometry.Plan, geometry);
        var data = Data(doc, Assert.Single(AutoSeamService.Apply(doc, results, results.Candidates[0])));
        Assert.Equal(3000, data.AutoSeams!.MaterialWidthMm);
        // The piece's SourceId names the generated family object, whose PreparedFrom names the
        // surface.
        var family = doc.Objects.FindId(Guid.Parse(data.SourceId));
        Assert.Equal("sections", family.Attributes.GetUserString(AutoSeamService.GeometryStrategyKey));
        Assert.Equal(source.ToString(), family.Attributes.GetUserString("CynoVel.PreparedFrom"));
        // The next preparation reuses the generated family.
        using var again = AutoSeamService.CapturePreparation(doc, source);
        Assert.Equal(family.Id, again.PreparedId);
    }

    /// <summary>A pair of trousers in 17 planar quads: a 400 x 200 entry and two 150 x 200 outlets.</summary>
    [Fact]
    public void AutoSeamOpenShellPlansForkAndBalance()
    {
        using var mesh = new Mesh();
        // V reuses a vertex at exactly the same point, so neighbouring quads share their corners.
        int V(Point3d p) { for (int i = 0; i < mesh.Vertices.Count; i++) if (mesh.Vertices.Point3dAt(i) == p) return i; return mesh.Vertices.Add(p); }
        void Q(double[] xs, double[] ys, double[] zs) => mesh.Faces.AddFace(V(new(xs[0], ys[0], zs[0])), V(new(xs[1], ys[1], zs[1])), V(new(xs[2], ys[2], zs[2])), V(new(xs[3], ys[3], zs[3])));
        foreach (var y in new[] { -100.0, 100 })
        {
            // Front and back walls at y = ±100: three quads span x -200 to 200 up to z 150, then
            // two legs reach z 300.
            foreach (var (a, b) in new[] { (-200.0, -50.0), (-50, 50), (50, 200) }) Q([a, b, b, a], [y, y, y, y], [0, 0, 150, 150]);
            foreach (var (a, b) in new[] { (-200.0, -50.0), (50, 200) }) Q([a, b, b, a], [y, y, y, y], [150, 150, 300, 300]);
        }
        // The side walls at x = ±200 stack two quads each; with the inner leg walls and the crotch
        // below, 10 + 4 + 2 + 1 gives 17 quads.
        foreach (var x in new[] { -200.0, 200 }) foreach (var z in new[] { 0.0, 150 }) Q([x, x, x, x], [-100, 100, 100, -100], [z, z, z + 150, z + 150]);
        foreach (var x in new[] { -50.0, 50 }) Q([x, x, x, x], [-100, 100, 100, -100], [150, 150, 300, 300]);
        Q([-50, 50, 50, -50], [-100, -100, 100, 100], [150, 150, 150, 150]);
        using var faces = Brep.CreateFromMesh(mesh, false);
        using var shell = Brep.JoinBreps([faces], 0.01)[0];
        var plans = GeometricSeamPlan.Generate(shell, [], 0.01, default).ToList();
        try
        {
            // Fork splits the shell into four panels, balance into two.
            Assert.Contains(plans, p => p.Strategy == "fork" && p.PanelByFace.Distinct().Count() == 4);
            Assert.Contains(plans, p => p.Strategy == "balance" && p.PanelByFace.Distinct().Count() == 2);
        }
        finally { foreach (var plan in plans) plan.Dispose(); }
    }
}
