using CynoVel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace CynoVel.Tests;

public class PanelTests(ITestOutputHelper log)
{
    static readonly BuildRecipe Recipe = new("test", "Conformal", "Test", 3170, 0.196, 0, true, 10, "P1", 0, 20, 0.1, 0, 5, false);

    static RhinoDoc Document()
    {
        var doc = Host.NewDocument();
        doc.ModelUnitSystem = UnitSystem.Millimeters; doc.ModelAbsoluteTolerance = 0.01;
        return doc;
    }

    internal static Guid AddSource(RhinoDoc doc, string name, double x = 0, bool quads = false)
    {
        using var mesh = new Mesh();
        for (int i = 0; i <= 8; i++) for (int j = 0; j <= 8; j++) mesh.Vertices.Add(x + j * 50, i * 50, (Math.Pow(j * 50 - 200, 2) + Math.Pow(i * 50 - 200, 2)) / 2000);
        for (int i = 0; i < 8; i++) for (int j = 0; j < 8; j++) { int a = i * 9 + j; if (quads) mesh.Faces.AddFace(a, a + 1, a + 10, a + 9); else { mesh.Faces.AddFace(a, a + 1, a + 10); mesh.Faces.AddFace(a, a + 10, a + 9); } }
        mesh.Normals.ComputeNormals();
        return doc.Objects.AddMesh(mesh, new ObjectAttributes { Name = name });
    }

    Guid Flatten(RhinoDoc doc, Guid source)
    {
        log.WriteLine(Host.Run(doc, $"OPLFlatten Method=Conformal _SelID {source} _Enter"));
        return doc.Objects.GetObjectList(ObjectType.Mesh).Last(PanelContext.IsPattern).Id;
    }

    static PanelContext Context(RhinoDoc doc, Guid id) => new(doc, [doc.Objects.FindId(id)]);
    static ProToolSpec Spec(string id) => PanelCatalog.ProTools.Single(t => t.Id == id);

    void Dump(RhinoDoc doc)
    {
        foreach (var o in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { NormalObjects = true, HiddenObjects = true, LockedObjects = true }))
            log.WriteLine($"{o.Id} {o.Geometry.GetType().Name} '{o.Attributes.Name}' {string.Join(",", o.Attributes.GetUserStrings().AllKeys.Where(k => k.Contains("Role") || k.Contains("PreparedFrom")).Select(k => k + "=" + o.Attributes.GetUserString(k)))}");
    }

    [Fact]
    public void Explore()
    {
        using var doc = Document();
        var source = AddSource(doc, "A");
        var pattern = Flatten(doc, source);
        var ctx = Context(doc, pattern);
        foreach (var tool in new[] { "check", "strain", "layout", "meshCheck", "prepare", "closeHole", "reduce", "export" })
        {
            try
            {
                ctx = Context(doc, pattern);
                var o = ExpertToolOptions.Defaults(tool, Recipe);
                if (tool == "export") o.File = "/tmp/backend/x.dxf";
                o.Overwrite = true;
                var r = PanelOperations.RunPro(doc, ctx, Spec(tool), Recipe, new(), null, null, o);
                log.WriteLine($"{tool}: {r}");
            }
            catch (Exception e) { log.WriteLine($"{tool}: EX {e}"); }
        }
        foreach (var tool in new[] { "allowance", "tag", "notch", "grain", "trace", "marks" })
        {
            try
            {
                ctx = Context(doc, pattern);
                var o = ExpertMarkOptions.Default(tool);
                if (tool is "tag" or "notch") { o.HeightMm = 5; o.Caption = "T1"; }
                var r = PanelOperations.RunPro(doc, ctx, Spec(tool), Recipe, new(), o, null, null);
                log.WriteLine($"{tool}: {r}");
            }
            catch (Exception e) { log.WriteLine($"{tool}: EX {e}"); }
        }
        foreach (var (tool, action) in new[] { ("material", "Save"), ("materials", "Store"), ("materials", "Apply"), ("materials", "List") })
        {
            try
            {
                ctx = Context(doc, pattern);
                var o = ExpertMaterials.Defaults(doc, ctx, tool, Recipe);
                o.Action = action; o.Name = "Cotton 1";
                var r = PanelOperations.RunPro(doc, ctx, Spec(tool), Recipe, new(), null, o, null);
                log.WriteLine($"{tool} {action}: {r}");
            }
            catch (Exception e) { log.WriteLine($"{tool}: EX {e}"); }
        }
        Dump(doc);
    }

    [Fact]
    public void Explore2()
    {
        using var doc = Document();
        var source = AddSource(doc, "A", 0, true);
        var ctx = Context(doc, source);
        var job = PanelOperations.PrepareCalculationInput(doc, ctx, Recipe);
        log.WriteLine($"job rebuild={job.NeedRebuildFrom3D} pts={job.FlattenPoints.Length} tris={job.FlattenTriangles.Length} create={job.CreatePrepared} prep={job.PrepObjId} anchor={job.Anchor3dId}");
        try { PanelOperations.SolveCalculationJob(job); } catch (Exception e) { log.WriteLine("solve: " + e.GetType().Name + " " + e.Message); }
        var core = PatternCore.Flatten(job.FlattenPoints, job.FlattenTriangles, "Conformal");
        var solved = new SolvedCalculationJob(job, [new SolvedPiece(Guid.Empty, core.UV, core.EnergyPerYoung, core.BoundaryMaximumError, core.QuadraticSteps, core.QuadraticResidualImprovements, false)], 0.5);
        var outcome = PanelOperations.CommitCalculationJob(doc, job, solved, out var metrics);
        log.WriteLine($"commit: {outcome} {metrics}");
        Dump(doc);
        // update path
        var pattern = outcome.Selected[0];
        ctx = Context(doc, pattern);
        try {
        var job2 = PanelOperations.PrepareCalculationInput(doc, ctx, Recipe);
        log.WriteLine($"job2 rebuild={job2.NeedRebuildFrom3D} pieces={job2.Pieces.Length} match={job2.Pieces[0].AlreadyMatchesMaterial}");
        } catch (Exception e) { log.WriteLine("job2: " + e); }
        // second family
        var s2 = AddSource(doc, "B", 600);
        var p2 = Flatten(doc, s2);
        var pattern1 = doc.Objects.FindId(pattern);
        var set = WorkingFamilies.Capture(doc, [pattern1, doc.Objects.FindId(p2)]);
        log.WriteLine("set " + set.Length + " " + string.Join(";", set.Select(f => f.PieceIds.Length)));
        log.WriteLine("resolved " + WorkingFamilies.Resolve(doc, set).Length);
        var related = RelatedObjects.Resolve(doc, [pattern1], false);
        foreach (var e in related) log.WriteLine($"related {e.Kind} {e.Object.Attributes.Name}");
        var snap = TopologyOverlay.Collect(doc, Context(doc, pattern).Family, TopologyDisplay.Edges | TopologyDisplay.Seams | TopologyDisplay.SplitPoints);
        log.WriteLine($"topo {snap.Edges.Length} {snap.Seams.Length} {snap.SplitPoints.Length}");
        var session = new WorkSession { LockedSurfaceId = source };
        var sctx = PanelContext.ReadSession(doc, session);
        log.WriteLine($"session prepared={session.PreparedMeshId} patterns={session.PatternIds.Length} fam={sctx.Family.Patterns.Length}");
    }

    [Fact]
    public void Explore3()
    {
        using var doc = Document();
        var source = AddSource(doc, "A");
        var pattern = Flatten(doc, source);
        var mesh = (Mesh)doc.Objects.FindId(pattern).Geometry;
        var box = mesh.GetBoundingBox(true);
        using var guide = new PolylineCurve(Enumerable.Range(1, 6).Select(j => new Point3d(j * 50, 100, (Math.Pow(j * 50 - 200, 2) + 10000) / 2000)));
        var guideId = doc.Objects.AddCurve(guide);
        // boundary point: midpoint of a naked edge
        var naked = mesh.GetNakedEdges()[0];
        var mid = (naked[0] + naked[1]) / 2;
        var v0 = mesh.Vertices.Point3dAt(0); var v1 = mesh.Vertices.Point3dAt(1);
        log.WriteLine($"mid {mid} v0 {v0} v1 {v1}");
        PanelOperations.TestProInput = c => c switch { "OPLNotch" => $"{mid.X},{mid.Y},0", "OPLGrain" => $"{(v0.X+v1.X)/2},{(v0.Y+v1.Y)/2},0", "OPLTrace" => $"_SelID {guideId}", _ => null };
        try {
        foreach (var tool in new[] { "allowance", "tag", "notch", "grain", "trace", "marks" })
        {
            try
            {
                var ctx = Context(doc, pattern);
                var o = ExpertMarkOptions.Default(tool);
                if (tool is "tag" or "notch") { o.HeightMm = 5; o.Caption = "T1"; o.Center = true; }
                var r = PanelOperations.RunPro(doc, ctx, Spec(tool), Recipe, new(), o, null, null);
                log.WriteLine($"{tool}: {r}");
            }
            catch (Exception e) { log.WriteLine($"{tool}: EX {e}"); }
        }
        } finally { PanelOperations.TestProInput = null; }
        Dump(doc);
    }
}
