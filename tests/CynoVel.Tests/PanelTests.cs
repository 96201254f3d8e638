/*
 * Tests the panel's back ends against real Rhino documents set in millimetres. Each test builds a
 * document with Document and adds a curved grid through AddSource. Most tests then turn that grid
 * into a pattern by running the OPLFlatten command through Flatten. They then call
 * PanelOperations.RunPro or the calculation, work-set, related-object and session helpers
 * directly, as the panel's buttons would. Small helpers look tools up by id, build default option
 * records and reduce asserted exceptions to their codes. The class joins the LicenseServer
 * collection, so it shares that fixture with the remote tests, never runs alongside them, and can
 * point the plug-in's endpoint at the server.
 */
using CynoVel;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;
using static CynoVel.RelatedKind;

namespace CynoVel.Tests;

/// <summary>The panel's back ends as its buttons call them (the panel itself is WPF and does not run here).</summary>
[Collection("LicenseServer")]
public class PanelTests(LicenseServer server)
{
    /// <summary>
    /// One recipe shared by every call; its "P1" value is the text the committed piece tag carries,
    /// and tests derive variants with "with" copies that change one field, such as Method.
    /// </summary>
    static readonly BuildRecipe Recipe = new("test", "Conformal", "Test", 3170, 0.196, 0, true, 10, "P1", 0, 20, 0.1, 0, 5, false);

    static RhinoDoc Document()
    {
        var doc = Host.NewDocument();
        // The absolute tolerance is set alongside the unit system, so that every document the
        // tests build starts from the same model settings.
        doc.ModelUnitSystem = UnitSystem.Millimeters; doc.ModelAbsoluteTolerance = 0.01;
        return doc;
    }

    /// <summary>A curved 400 mm square at x: 8 x 8 quads, or two triangles each.</summary>
    internal static Guid AddSource(RhinoDoc doc, string name, double x = 0, bool quads = false)
    {
        using var mesh = new Mesh();
        // Vertex index is i * 9 + j, with rows of 9 along x and i stepping in y, so the grid has
        // 81 vertices spaced 50 mm apart.
        for (int i = 0; i <= 8; i++) for (int j = 0; j <= 8; j++) mesh.Vertices.Add(x + j * 50, i * 50, Height(j * 50, i * 50));
        // Cell a takes the vertices a, a + 1, a + 9 and a + 10; a % 9 < 8 skips the last column.
        // So a runs over 0 to 70, giving 8 x 8 = 64 cells: 64 quads or 128 triangles.
        foreach (int a in Enumerable.Range(0, 71).Where(a => a % 9 < 8))
            if (quads) mesh.Faces.AddFace(a, a + 1, a + 10, a + 9); else { mesh.Faces.AddFace(a, a + 1, a + 10); mesh.Faces.AddFace(a, a + 10, a + 9); }
        // Normals are computed before the mesh is added, so the object stored in the document
        // already carries them.
        mesh.Normals.ComputeNormals();
        return doc.Objects.AddMesh(mesh, new ObjectAttributes { Name = name });
    }

    /// <summary>
    /// A paraboloid that is flat at (200, 200) and rises to 40 mm at each corner; for (0, 0) the
    /// height is (40000 + 40000) / 2000 = 40.
    /// </summary>
    static double Height(double x, double y) => (Math.Pow(x - 200, 2) + Math.Pow(y - 200, 2)) / 2000;

    static Guid Flatten(RhinoDoc doc, Guid source)
    {
        doc.Objects.UnselectAll();
        // Clearing the selection first means _SelID leaves only the source selected when the
        // command runs.
        Host.Run(doc, $"OPLFlatten Method=Conformal _SelID {source} _Enter");
        // Takes the last mesh that PanelContext.IsPattern accepts. Tests that flatten twice in one
        // document rely on the newest pattern coming last.
        return doc.Objects.GetObjectList(ObjectType.Mesh).Last(PanelContext.IsPattern).Id;
    }

    static PanelContext Context(RhinoDoc doc, Guid id) => new(doc, [doc.Objects.FindId(id)]);
    /// <summary>
    /// Single on the catalog makes an unknown or duplicated tool id fail the test before anything
    /// runs.
    /// </summary>
    static PanelOutcome Pro(RhinoDoc doc, Guid pattern, string tool, ExpertMarkOptions? mark = null, ExpertMaterialOptions? material = null, ExpertToolOptions? tools = null) =>
        PanelOperations.RunPro(doc, Context(doc, pattern), PanelCatalog.ProTools.Single(t => t.Id == tool), Recipe, new(), mark, material, tools);
    static ExpertToolOptions Tools(string id) => ExpertToolOptions.Defaults(id, Recipe);
    static ExpertMarkOptions Mark(string id) => ExpertMarkOptions.Default(id);
    /// <summary>
    /// Matches by name prefix and fails unless exactly one snapshot object matches. This is why
    /// "CynoVel Notch " can be looked up with its trailing space.
    /// </summary>
    static RhinoObject Single(RhinoDoc doc, string name) => Assert.Single(CalculationSnapshot.Objects(doc), o => o.Attributes.Name?.StartsWith(name) == true);
    static CalculationJob Prepare(RhinoDoc doc, Guid id, BuildRecipe? recipe = null) => PanelOperations.PrepareCalculationInput(doc, Context(doc, id), recipe ?? Recipe);
    /// <summary>
    /// Fails unless exactly a SourceCheckException is thrown, and returns its code for comparison.
    /// </summary>
    static string Code(Action run) => Assert.Throws<SourceCheckException>(run).Code;

    [Fact]
    public void CalculatePreparesEndsAtTheLicenceAndCommitsASolvedJob()
    {
        using var doc = Document();
        var source = AddSource(doc, "A", 0, true);
        var job = Prepare(doc, source);
        // The quad source is prepared as 81 points and 128 triangles, each of its 64 quads split
        // in two.
        Assert.Equal((true, true, source, 81, 128), (job.NeedRebuildFrom3D, job.CreatePrepared, job.Anchor3dId, job.FlattenPoints.Length, job.FlattenTriangles.Length));
        // The endpoint setting is reset as soon as this using ends, so only the solve call sees
        // the server, which refuses it with the licence reason.
        using (LicenseServer.Endpoint(server.Url))
            Assert.Equal("auto.remote.license", Assert.Throws<RemoteSeamException>(() => PanelOperations.SolveCalculationJob(job)).Reason);
        // Shaped as the solver's rebuild result: one new piece (Guid.Empty) and its UV.
        var core = PatternCore.Flatten(job.FlattenPoints, job.FlattenTriangles, "Conformal");
        // Guid.Empty marks the piece as new rather than replacing an existing object.
        var solved = new SolvedCalculationJob(job, [new SolvedPiece(Guid.Empty, core.UV, core.EnergyPerYoung, core.BoundaryMaximumError, core.QuadraticSteps, core.QuadraticResidualImprovements, false)], 1);
        var outcome = PanelOperations.CommitCalculationJob(doc, job, solved, out var metrics);
        // TotalFaces counts the 128 triangles, not the 64 source quads.
        Assert.Equal(("state.buildDone", 128), (outcome.Message, metrics!.TotalFaces));
        var pattern = doc.Objects.FindId(outcome.Selected![0]);
        var prepared = Single(doc, "A (OPL prepared)");
        string User(RhinoObject o, string key) => o.Attributes.GetUserString("CynoVel." + key);
        // Records the provenance chain: the prepared mesh names the source, and the pattern names
        // the prepared mesh and the method.
        Assert.Equal((source.ToString(), prepared.Id.ToString(), "Conformal"), (User(prepared, "PreparedFrom"), User(pattern, "SourceId"), User(pattern, "Method")));
        foreach (var role in new[] { "CynoVel Sew", "CynoVel Cut" }) Assert.Equal(pattern.Id.ToString(), User(Single(doc, role), "OutlinePatternId"));
        Assert.Equal("P1", ((TextEntity)Single(doc, "CynoVel PieceTag").Geometry).PlainText);
        // A job may be committed only once; a second commit of the same job is refused as stale.
        Assert.Equal("calculation.stale", Code(() => PanelOperations.CommitCalculationJob(doc, job, solved, out _))); // committed once
        // A piece that already has the recipe's material is not solved again.
        Assert.True(Assert.Single(Prepare(doc, pattern.Id).Pieces).AlreadyMatchesMaterial);
        // Changing only the recipe's method is enough for the piece to count as not matching.
        Assert.False(Prepare(doc, pattern.Id, Recipe with { Method = "IsotropicSpring" }).Pieces[0].AlreadyMatchesMaterial);
        using var octahedron = new Mesh();
        // Indices 0 to 2 are the +x, +y and +z tips, and 3 to 5 the matching negative tips.
        foreach (var p in new[] { 100, -100 }) { octahedron.Vertices.Add(p, 0, 0); octahedron.Vertices.Add(0, p, 0); octahedron.Vertices.Add(0, 0, p); }
        // Eight triangles, one per octant, close the octahedron with no boundary. Preparing it is
        // refused with the closed-surface message that the next assertion checks.
        foreach (var f in new[] { 0, 1, 2, 1, 3, 2, 3, 4, 2, 4, 0, 2, 1, 0, 5, 3, 1, 5, 4, 3, 5, 0, 4, 5 }.Chunk(3)) octahedron.Faces.AddFace(f[0], f[1], f[2]);
        var closed = doc.Objects.AddMesh(octahedron);
        var refused = Assert.Throws<InvalidOperationException>(() => Prepare(doc, closed));
        Assert.StartsWith("Замкнутая 3D-поверхность", refused.Message);
    }

    [Fact]
    public void RunOnIdsReportsTheEndOfItsOwnCommand()
    {
        using var doc = Document();
        var source = AddSource(doc, "A");
        // Passes the source id with an empty third argument and true, and returns only the
        // command's Result.
        Result Run(string command, Func<bool>? active = null) => PanelOperations.RunOnIds(doc, [source], "", true, command, active).Result;
        // A known command succeeds, while an unknown name ends as a failure rather than an
        // exception.
        Assert.Equal((Result.Success, Result.Failure), (Run("OPLMeshCheck"), Run("OPLNoSuchCommand")));
        // When the active callback answers false, the prepare command ends as cancelled.
        Assert.Equal(Result.Cancel, Run("OPLMeshPrepare", () => false));
        // None of the three runs left a new object behind; the document still holds only the
        // source.
        Assert.Single(CalculationSnapshot.Objects(doc));
    }

    [Fact]
    public void ToolsCheckExportPrepareReduceAndLayOut()
    {
        using var doc = Document();
        var source = AddSource(doc, "A");
        var pattern = Flatten(doc, source);
        // Before any allowance exists, the check tool fails and the export tool asks for a file.
        Assert.Equal("pro.tools.checkFailed", Pro(doc, pattern, "check", tools: Tools("check")).Message);
        Assert.Equal("pro.tools.needFile", Pro(doc, pattern, "export", tools: Tools("export")).Message);
        // Adding the seam allowance is what turns the next check into a pass.
        Pro(doc, pattern, "allowance", Mark("allowance"));
        Assert.Equal("pro.tools.checkPassed", Pro(doc, pattern, "check", tools: Tools("check")).Message);
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxf");
        try
        {
            // With a file set, the DXF export writes the full output. Its text must contain "CUT",
            // and the finally block deletes the temporary file even if an assertion fails.
            Assert.Equal("dxf.savedFull", Pro(doc, pattern, "export", tools: Tools("export") with { File = file }).Message);
            Assert.Contains("CUT", File.ReadAllText(file));
        }
        finally { File.Delete(file); }
        var prepared = Pro(doc, pattern, "prepare", tools: Tools("prepare")).PreferredMesh;
        // The tool's preferred mesh is the one new object whose PreparedFrom names the source.
        Assert.Equal(prepared, Assert.Single(CalculationSnapshot.Objects(doc), o => o.Attributes.GetUserString("CynoVel.PreparedFrom") == source.ToString()).Id);
        // Asks for at most 40 vertices with a 10 mm deviation limit, starting from the 81-vertex
        // prepared grid.
        var reduced = Pro(doc, pattern, "reduce", tools: Tools("reduce") with { TargetVertices = 40, MaxDeviation = 10 }).PreferredMesh;
        Assert.True(((Mesh)doc.Objects.FindId(reduced).Geometry).Vertices.Count <= 40);
        Assert.Equal("pro.tools.layoutDone", Pro(doc, pattern, "layout", tools: Tools("layout")).Message);
    }

    [Fact]
    public void MarkToolsAddTagNotchGrainAndTrace()
    {
        using var doc = Document();
        var pattern = Flatten(doc, AddSource(doc, "A"));
        // A caption containing quote characters is refused with a text error code.
        Assert.Equal("state.badText", Code(() => Pro(doc, pattern, "tag", Mark("tag") with { Caption = "a \"b\"" })));
        Assert.Equal(Result.Success, Pro(doc, pattern, "tag", Mark("tag") with { Caption = "Front", HeightMm = 5, Center = true }).Result);
        Assert.Equal("Front", ((TextEntity)Single(doc, "CynoVel PieceTag").Geometry).PlainText);
        var mesh = (Mesh)doc.Objects.FindId(pattern).Geometry;
        // Midpoint of the pattern's first two vertices; the notch and grain picks both use it as a
        // boundary edge.
        var mid = (mesh.Vertices.Point3dAt(0) + mesh.Vertices.Point3dAt(1)) / 2;
        // A polyline at y = 100 from x = 50 to 300, lifted onto the source surface by Height.
        var guide = doc.Objects.AddCurve(new PolylineCurve(Enumerable.Range(1, 6).Select(j => new Point3d(j * 50, 100, Height(j * 50, 100)))));
        // The picks the panel leaves to the user: a boundary edge, a grain edge, the guide curve.
        PanelOperations.TestProInput = command => command switch { "OPLNotch" or "OPLGrain" => $"{mid.X},{mid.Y},0", "OPLTrace" => $"_SelID {guide}", _ => null };
        try
        {
            // Each tool's name travels in the asserted tuple, so a failure shows which tool broke.
            foreach (var tool in new[] { "allowance", "notch", "grain", "trace", "marks" })
                Assert.Equal((tool, Result.Success), (tool, Pro(doc, pattern, tool, Mark(tool) with { HeightMm = 3 }).Result));
        }
        finally { PanelOperations.TestProInput = null; }
        // Exactly one notch and one reference trace were added.
        Single(doc, "CynoVel Notch ");
        Single(doc, "OPL reference trace");
        var data = LinkedPattern.Read(doc, doc.Objects.FindId(pattern));
        // The grain pick on the midpoint of vertices 0 and 1 is stored as that vertex pair.
        Assert.Equal((0, 1), (data.GrainStart, data.GrainEnd));
    }

    [Fact]
    public void MaterialToolsStoreAndApplyACatalogEntry()
    {
        using var doc = Document();
        var pattern = Flatten(doc, AddSource(doc, "A"));
        PanelOutcome Run(string tool, string action, string name, double young = 0)
        {
            var o = ExpertMaterials.Defaults(doc, Context(doc, pattern), tool, Recipe);
            // Starts from the defaults for this tool, then sets the action, both the option name
            // and the material label, and the Young value.
            o.Action = action; o.Name = o.Material!.Label = name; o.Material.YoungNPerM = young;
            return Pro(doc, pattern, tool, material: o);
        }
        // Saving assigns Canvas at 5000 to the pattern.
        Assert.Equal("pro.material.assigned", Run("material", "Save", "Canvas", 5000).Message);
        // Storing files the pattern's current material in the catalog under Canvas.
        Assert.Equal("pro.material.stored", Run("materials", "Store", "Canvas").Message);
        // Assigning Other at 100 overwrites the pattern's material, so the next step must restore
        // it from the catalog.
        Run("material", "Save", "Other", 100);
        // Apply passes a Young value of 0, so the 5000 checked below must come from the stored
        // entry.
        Assert.Equal("pro.material.assigned", Run("materials", "Apply", "Canvas").Message);
        var applied = MaterialSettings.Read(doc.Objects.FindId(pattern).Attributes);
        Assert.Equal(("Canvas", 5000.0), (applied.Label, applied.YoungNPerM));
        // Applying a name the catalog does not hold throws.
        Assert.Throws<ArgumentException>(() => Run("materials", "Apply", "Missing"));
    }

    [Fact]
    public void WorkSetCapturesTwoFamiliesAndRefusesAChangedOne()
    {
        using var doc = Document();
        Guid a = AddSource(doc, "A"), b = AddSource(doc, "B", 600);
        Guid first = Flatten(doc, a), second = Flatten(doc, b);
        // A source alone does not capture a work set; only patterns do.
        Assert.Equal("batch.noSelection", Code(() => WorkingFamilies.Capture(doc, [doc.Objects.FindId(a)])));
        // Captures one family per pattern, keyed by their sources a and b, compared in sorted
        // order.
        var set = WorkingFamilies.Capture(doc, PanelOperations.FreshObjects(doc, [first, second]));
        Assert.Equal(new[] { a, b }.Order(), set.Select(f => f.SourceId).Order());
        Assert.Equal(new[] { first, second }.Order(), WorkingFamilies.Resolve(doc, set).Select(p => p.Id).Order());
        // Checked as one work set, both families lack their allowance.
        Assert.Equal(2, Pro(doc, first, "check", tools: Tools("check") with { WorkSet = set }).Detail!.Split('\n').Length);
        // Deleting one captured pattern makes the saved set resolve as changed.
        doc.Objects.Delete(second, true);
        Assert.Equal("batch.changed", Code(() => WorkingFamilies.Resolve(doc, set)));
    }

    [Fact]
    public void RelatedObjectsFindTheOutlinesAndMarksOfAPattern()
    {
        using var doc = Document();
        var pattern = Flatten(doc, AddSource(doc, "A"));
        // A second family is present so that the resolve below can show it stays out.
        Flatten(doc, AddSource(doc, "B", 600));
        Pro(doc, pattern, "allowance", Mark("allowance"));
        Pro(doc, pattern, "tag", Mark("tag") with { HeightMm = 3, Center = true });
        var seed = PanelOperations.FreshObjects(doc, [pattern]);
        // Only A's family is listed, in this fixed order. The flattened family has no prepared
        // mesh, so that kind is absent.
        Assert.Equal([Source, RelatedKind.Pattern, CutOutline, SewingOutline, PieceTag], RelatedObjects.Resolve(doc, seed, false).Select(e => e.Kind).ToArray());
        // Hiding the cut-outline kind reports a hidden result, and the cut outline object ends up
        // hidden.
        Assert.Equal("related.hidden", RelatedObjects.Run(doc, seed, false, RelatedKind.CutOutline, RelatedAction.Hide, new PanelText("en")).Message);
        Assert.True(Single(doc, "CynoVel Cut").IsHidden);
    }

    [Fact]
    public void SessionReadsTheLockedFamilyAndTheOverlayDrawsItsEdges()
    {
        using var doc = Document();
        var source = AddSource(doc, "A");
        var pattern = Flatten(doc, source);
        var session = new WorkSession { LockedSurfaceId = source };
        var family = PanelContext.ReadSession(doc, session).Family;
        // Reading the session fills PreparedMeshId with the source itself, since no separate
        // prepared mesh exists, and lists the single pattern.
        Assert.Equal((source, pattern), (session.PreparedMeshId, Assert.Single(session.PatternIds)));
        // 81 vertices and 128 faces make 208 edges, on the pattern and on its source.
        Assert.Equal(416, TopologyOverlay.Collect(doc, family, TopologyDisplay.Edges).Edges.Length);
        doc.Objects.Hide(source, true);
        // With the source hidden, only the pattern's 208 edges are collected.
        Assert.Equal(208, TopologyOverlay.Collect(doc, family, TopologyDisplay.Edges).Edges.Length);
    }

    [Fact]
    public void PanelCommandOpensThePanel()
    {
        using var doc = Document();
        // Requests is cleared first, so only a request made by this command can satisfy the check.
        Panels.Requests.Clear();
        Host.Run(doc, "OPLPanel");
        // The panel is identified by the GUID of the PatternPanel type, and the request must ask
        // to open it.
        Assert.Contains(Panels.Requests, r => r.PanelId == typeof(PatternPanel).GUID && r.Open);
    }
}
