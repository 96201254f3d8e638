using CynoVel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

/// <summary>OPLInflate's dialog path (InflationService, InflationMesh.Refine) and the InflationCore solver.</summary>
public class InflationTests
{
    /// <summary>A 150 mm spherical cap, 40 mm high, with one planar circular rim, flattened with OPLFlatten.</summary>
    static (RhinoDoc doc, Guid pattern) Flattened(string material = "OPLMaterial _SelLast _Enter")
    {
        var doc = Host.NewDocument();
        double rho = (150 * 150 + 40 * 40) / 80.0;
        var m = new Mesh();
        m.Vertices.Add(0, 0, 40);
        for (int r = 1; r <= 3; r++) for (int s = 0; s < 12; s++)
            {
                double a = Math.Asin(150 / rho) * r / 3, t = Math.PI * s / 6;
                m.Vertices.Add(rho * Math.Sin(a) * Math.Cos(t), rho * Math.Sin(a) * Math.Sin(t), rho * Math.Cos(a) - rho + 40);
            }
        for (int s = 0; s < 12; s++) m.Faces.AddFace(0, 1 + s, 1 + (s + 1) % 12);
        for (int r = 1; r < 3; r++) for (int s = 0; s < 12; s++)
            {
                int a = 1 + (r - 1) * 12 + s, b = 1 + (r - 1) * 12 + (s + 1) % 12;
                m.Faces.AddFace(a, a + 12, b + 12); m.Faces.AddFace(a, b + 12, b);
            }
        doc.Objects.AddMesh(m, new ObjectAttributes { Name = "dome" });
        Host.Run(doc, "OPLFlatten Method=Conformal _SelName dome _Enter");
        var pattern = doc.Objects.First(o => o.Attributes.GetUserString("CynoVel.PatternData") != null).Id;
        Host.Run(doc, material);
        return (doc, pattern);
    }

    static InflationCore Core(InflationJob job, double pressure = 0) =>
        new(job.PointsMm, job.Facets, job.PressureFaces, job.FixedVertices, pressure);

    [Fact]
    public void DialogCaptureSolvePublishAddsInflationThatIsSaved()
    {
        var (doc, pattern) = Flattened();
        // Calculate: Capture, the coarse solve, Refine seeded with it, the refined solve.
        var job = InflationService.Capture(doc, pattern, 50);
        var coarse = InflationService.Solve(job);
        Assert.True(coarse.Mechanics.Converged);
        var refined = InflationMesh.Refine(job, default, coarse.Mechanics.Points);
        var outcome = InflationService.Solve(refined);
        Assert.True(outcome.Mechanics.Converged);
        Assert.InRange(outcome.Mechanics.VolumeLitres, 0.6 * coarse.Mechanics.VolumeLitres, 1.4 * coarse.Mechanics.VolumeLitres);
        Assert.True(outcome.RmsDeviationMm > 0 && outcome.MaximumDeviationMm >= outcome.RmsDeviationMm);
        // A result of another calculation is not added.
        Assert.Throws<ArgumentException>(() => InflationService.Publish(doc, refined, outcome with { RequestId = Guid.NewGuid() }));
        // Publish: through _OPLPanelAction, as the dialog's Add to model button does.
        Guid id = Guid.Empty;
        PanelActionCommand.Set(doc.RuntimeSerialNumber, d => id = InflationService.Publish(d, refined, outcome));
        Host.Run(doc, "_OPLPanelAction");
        Assert.Equal("Inflation 50 Pa", doc.Objects.FindId(id).Attributes.Name);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3dm");
        Assert.True(doc.Write3dmFile(path));
        var saved = RhinoDoc.OpenFile(path).Objects.Single(o => o.Attributes.Name == "Inflation 50 Pa");
        File.Delete(path);
        Assert.Contains("\"Converged\":true", saved.Attributes.GetUserString(InflationService.ResultKey));
        Assert.Equal(refined.ClothVertexCount, ((Mesh)saved.Geometry).Vertices.Count);
        // Nor is one made before the document changed.
        Assert.Throws<SourceCheckException>(() => InflationService.Publish(doc, refined, outcome));
    }

    [Theory]
    [InlineData("", 50, "Assign an isotropic material to every panel")]
    [InlineData("OPLMaterial _SelLast Orthotropic=Yes _Enter", 50, "requires isotropic membrane material")]
    [InlineData("OPLMaterial _SelLast ThicknessMm=1 _Enter", 50, "zero thickness offset")]
    [InlineData("OPLMaterial _SelLast _Enter", 20000, "Invalid inflation input or pressure")]
    public void CaptureRefuses(string material, double pressure, string message)
    {
        var (doc, pattern) = Flattened(material);
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => InflationService.Capture(doc, pattern, pressure)).Message);
    }

    [Fact]
    public void CoreConvergesToEquilibrium()
    {
        var (doc, pattern) = Flattened();
        var job = InflationService.Capture(doc, pattern, 200);
        var core = Core(job, 200);
        var result = core.Solve();
        Assert.True(result.Converged);
        Assert.Equal("ForceResidual", result.StopReason);
        Assert.True(result.MaximumFreeResidualN <= result.ResidualGateN);
        // The forces are the energy's gradient: central differences of the energy agree at the
        // start, and vanish on every free coordinate of the solution.
        var start = core.EvaluatePhysical(job.PointsMm);
        foreach (var (points, forces) in new[] { (job.PointsMm, start.ForcesN), (result.Points, new P3[job.PointsMm.Length]) })
            for (int v = 0; v < points.Length; v++)
            {
                if (job.FixedVertices[v]) continue;
                var plus = (P3[])points.Clone(); var minus = (P3[])points.Clone();
                plus[v].Z += 1e-4; minus[v].Z -= 1e-4;
                var slope = (core.EvaluatePhysical(plus).EnergyJ - core.EvaluatePhysical(minus).EnergyJ) / 2e-7;
                Assert.True(Math.Abs(slope - forces[v].Z) < 1e-3 * Math.Max(1, Math.Abs(forces[v].Z)) + 2 * result.ResidualGateN, $"{v}: {slope} vs {forces[v].Z}");
            }
        // A higher pressure holds more volume; a start at the solution needs no iterations; too few
        // iterations do not converge.
        Assert.True(Core(job, 2000).Solve().VolumeLitres > result.VolumeLitres);
        Assert.Equal(0, core.Solve(startingPointsMm: result.Points).Iterations);
        var cut = core.Solve(1);
        Assert.Equal((false, "IterationLimit"), (cut.Converged, cut.StopReason));
    }

    [Fact]
    public void RefineSplitsFacetsAndKeepsShapeEnergyAndVolume()
    {
        var (doc, pattern) = Flattened();
        var job = InflationService.Capture(doc, pattern, 50);
        var coarse = InflationService.Solve(job).Mechanics.Points;
        var refined = InflationMesh.Refine(job, default, coarse);
        var edges = job.ClothFaces.SelectMany(f => new[] { PatternCore.EdgeKey(f[0], f[1]), PatternCore.EdgeKey(f[1], f[2]), PatternCore.EdgeKey(f[2], f[0]) }).Distinct().Count();
        Assert.Equal((4 * job.Facets.Length, job.ClothVertexCount + edges), (refined.Facets.Length, refined.ClothVertexCount));
        Assert.Equal(job.PressureFaces.Length + 3 * job.Facets.Length + (job.PressureFaces.Length - job.ClothFaces.Length), refined.PressureFaces.Length);
        // Cap centres keep their places after the midpoints; rim midpoints are fixed, the others free.
        Assert.Equal(job.PointsMm.Skip(job.ClothVertexCount), refined.PointsMm.Skip(refined.ClothVertexCount));
        Assert.Equal(job.FixedVertices.Count(f => f) + job.PressureFaces.Length - job.ClothFaces.Length, refined.FixedVertices.Count(f => f));
        // Midpoint splits of flat triangles keep each facet's strain and the enclosed volume, so a
        // closed refined mesh has the coarse mesh's energy and volume, at rest and at the coarse solution.
        var (before, after) = (Core(job, 50), Core(refined, 50));
        foreach (var (a, b) in new[] { (job.PointsMm, refined.PointsMm), (coarse, refined.StartingPointsMm!) })
        {
            var (x, y) = (before.EvaluatePhysical(a), after.EvaluatePhysical(b));
            Assert.Equal(x.EnergyJ, y.EnergyJ, 1e-9);
            Assert.Equal(x.VolumeL, y.VolumeL, 1e-9);
        }
        Assert.Throws<OperationCanceledException>(() => InflationMesh.Refine(job, new CancellationToken(true)));
    }
}
