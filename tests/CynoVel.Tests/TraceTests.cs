/*
 * Exercises the OPLTrace command end to end inside a Rhino document. Each scenario flattens a
 * source mesh with OPLFlatten, adds a named guide curve and runs OPLTrace against the flattened
 * pattern. It then reads back the reference-trace curves and the JSON record stored on them under
 * LinkedTrace.Key. The helpers share the fixed pattern and trace names, so Check, Rebuild, Delete
 * and OPLCut all find the same objects. A final theory calls TracePartition.Build directly on a
 * two-triangle square to pin how guide segments split at face edges and which inputs throw.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

/// <summary>OPLTrace on flattened test meshes, the guide partition and the version-1 upgrade.</summary>
public class TraceTests
{
    /// <summary>
    /// Pattern carries its own quotes because it is spliced into command lines as a selection name
    /// with spaces; Trace stays raw for name lookups and is quoted by hand where a command needs
    /// it.
    /// </summary>
    const string Pattern = "\"CynoVel Conformal (research)\"", Trace = "OPL reference trace";

    /// <summary>
    /// Names the source "sheet" so the command can select it, and asserts exactly one flattened
    /// pattern exists, showing the command log on failure. The unflattened source is returned so
    /// callers can index its vertices.
    /// </summary>
    static (RhinoDoc Doc, Mesh Source) Flat(Mesh source)
    {
        var doc = Host.NewDocument();
        doc.Objects.AddMesh(source, new ObjectAttributes { Name = "sheet" });
        string log = Host.Run(doc, "OPLFlatten Method=Conformal _SelName sheet _Enter");
        Assert.True(TestMeshes.Named(doc, "CynoVel Conformal (research)").Length == 1, log);
        return (doc, source);
    }

    /// <summary>The cap with a zigzag guide through the edge and diagonal midpoints of cell row 5, crossing column x = 30.</summary>
    static (RhinoDoc Doc, string Log) CapTrace()
    {
        var (doc, cap) = Flat(TestMeshes.Cap());
        // Assumes row-major vertices with 13 per row, so V(i, j) is index j * 13 + i; V(3, 5) is
        // vertex 68.
        Point3d V(int i, int j) => cap.Vertices.Point3dAt(j * 13 + i);
        // For k = 4..16, even k takes the midpoint of the edge V(k/2,5)-V(k/2,6) and odd k the
        // midpoint of the diagonal V(k/2,5)-V(k/2+1,6). So k = 4 gives V(2,5)-V(2,6), k = 5 gives
        // V(2,5)-V(3,6), and k = 16 ends at column 8: 13 points in all.
        var guide = Enumerable.Range(4, 13).Select(k => k % 2 == 0 ? (V(k / 2, 5) + V(k / 2, 6)) / 2 : (V(k / 2, 5) + V(k / 2 + 1, 6)) / 2);
        doc.Objects.AddPolyline(guide.ToArray(), new ObjectAttributes { Name = "guide" });
        return (doc, Host.Run(doc, $"OPLTrace _SelName {Pattern} _SelName guide"));
    }

    /// <summary>
    /// Curves that are not polylines become null, so a later Length call throws instead of skipping
    /// them.
    /// </summary>
    static Polyline[] Fragments(RhinoDoc doc) => TestMeshes.Named(doc, Trace).Select(o => ((Curve)o.Geometry).TryGetPolyline(out var p) ? p : null!).ToArray();
    static TraceDefinition Data(RhinoObject o) => PatternJson.Read<TraceDefinition>(o.Attributes.GetUserString(LinkedTrace.Key));
    /// <summary>
    /// Checks only the first trace object found, with extra options placed before the selection.
    /// </summary>
    static string Check(RhinoDoc doc, string options = "") => Host.Run(doc, $"OPLTrace Action=Check {options} _SelID {TestMeshes.Named(doc, Trace)[0].Id}");

    [Theory, InlineData(false), InlineData(true)]
    public void CreateMapsPolylineOrArcGuideOntoThePattern(bool arc)
    {
        // The tilted plane flattens rigidly, so each trace keeps the guide's length.
        var (doc, _) = Flat(TestMeshes.Flat());
        // In plane coordinates, a step of v moves 0.8 in y and 0.6 in z (0.8² + 0.6² = 1), so
        // lengths measured in (u, v) equal 3D lengths.
        Point3d At(double u, double v) => new(u + 200, v * .8, 5 + v * .6);
        var circular = new Arc(At(12, 8), At(40, 40), At(68, 12));
        var polyline = new Polyline(new[] { At(5, 5), At(33, 47), At(71, 9) });
        doc.Objects.AddCurve(arc ? new ArcCurve(circular) : new PolylineCurve(polyline), new ObjectAttributes { Name = "guide" });
        // This curve starts 3 units off the plane, so it must be rejected without adding a second
        // trace.
        doc.Objects.AddPolyline(new[] { At(5, 5) + new Vector3d(0, 0, 3), At(30, 5) }, new ObjectAttributes { Name = "off" });
        string log = Host.Run(doc, $"OPLTrace _SelName {Pattern} _SelName guide");
        var trace = Assert.Single(TestMeshes.Named(doc, Trace));
        var data = Data(trace);
        Assert.True(log.Contains("added an associative reference curve"), log);
        Assert.Equal(arc ? "Bezier" : "Polyline", data.GuideKind);
        Assert.InRange(data.MaximumBoundMm, 0, 0.05);
        var flat = Fragments(doc)[0];
        // An arc is stored as a Bezier approximation, so its length only matches to 0.05; the
        // polyline must match exactly.
        Assert.Equal(arc ? circular.Length : polyline.Length, flat.Length, arc ? 0.05 : 1e-6);
        Assert.All(flat, p => Assert.Equal(0, p.Z, 1e-9));
        log = Host.Run(doc, $"OPLTrace _SelName {Pattern} _SelName off");
        Assert.Contains("Trace guide leaves the source surface or associated face scope.", log);
        Assert.Single(TestMeshes.Named(doc, Trace));
    }

    [Fact]
    public void CheckIsCurrentUntilThePatternMovesAndRebuildRestoresIt()
    {
        var (doc, log) = CapTrace();
        Assert.Contains("Current (1 fragments)", Check(doc));
        var pattern = TestMeshes.Named(doc, "CynoVel Conformal (research)")[0];
        // Replacing the geometry under the same Id keeps the trace's link but makes its stored
        // data stale.
        var moved = (Mesh)pattern.Geometry.Duplicate();
        moved.Translate(new Vector3d(100, 0, 0));
        Assert.True(doc.Objects.Replace(pattern.Id, moved));
        Assert.Contains("STALE trace family.", Check(doc));
        Assert.Contains("ToleranceMm can be changed only with Create or Rebuild.", Check(doc, "ToleranceMm=0.1"));
        log = Host.Run(doc, $"OPLTrace Action=Rebuild ToleranceMm=0.1 _SelName \"{Trace}\"");
        Assert.Contains("rebuilt the trace family", log);
        Assert.Contains("Current (1 fragments)", Check(doc));
        var trace = Assert.Single(TestMeshes.Named(doc, Trace));
        Assert.Equal(0.1, Data(trace).ApproximationMm);
    }

    [Fact]
    public void CutKeepsTheTraceCurrentOnBothPiecesAndDeleteRemovesIt()
    {
        var (doc, log) = CapTrace();
        double length = Fragments(doc)[0].Length;
        // Cutting the pattern yields two pieces; the trace must split into one fragment per piece
        // while keeping the total length.
        log = Host.Run(doc, $"OPLCut Space=Source Start=6 End=162 _SelName {Pattern}");
        var pieces = TestMeshes.Named(doc, "CynoVel cut piece");
        Assert.True(pieces.Length == 2, log);
        Assert.Contains("Current (2 fragments)", Check(doc));
        var traces = TestMeshes.Named(doc, Trace);
        Assert.Equal(pieces.Select(p => p.Id.ToString()).Order(), traces.Select(t => Data(t).TargetId).Order());
        Assert.Equal(length, Fragments(doc).Sum(p => p.Length), 1e-6);
        // Deleting through either fragment removes the whole trace family.
        Host.Run(doc, $"OPLTrace Action=Delete _SelID {traces[1].Id}");
        Assert.Empty(TestMeshes.Named(doc, Trace));
    }

    [Fact]
    public void VersionOneTraceIsUpgradedOnRebuild()
    {
        var (doc, _) = CapTrace();
        var trace = TestMeshes.Named(doc, Trace)[0];
        var v4 = Data(trace);
        // Overwrites the stored record with a version-1 shape holding only the target, guide and
        // source ids.
        void Store(string source)
        {
            var attributes = trace.Attributes.Duplicate();
            attributes.SetUserString(LinkedTrace.Key, PatternJson.Write(new { Version = 1, v4.TargetId, v4.GuideId, SourceId = source }));
            Assert.True(doc.Objects.ModifyAttributes(trace.Id, attributes, true));
        }
        // A random source id must be reported as changed; restoring the original id makes the old
        // record current again without a rebuild.
        Store(Guid.NewGuid().ToString());
        Assert.Contains("Trace target source has changed.", Check(doc));
        Store(v4.SourceId);
        Assert.Contains("Current (1 fragments)", Check(doc));
        Host.Run(doc, $"OPLTrace Action=Rebuild _SelID {trace.Id}");
        var upgraded = Data(doc.Objects.FindId(trace.Id)!);
        // After the rebuild the record is at version 4, its family id is the trace's own id, and
        // the face count is unchanged.
        Assert.Equal((4, trace.Id.ToString(), v4.Faces.Length), (upgraded.Version, upgraded.FamilyId, upgraded.Faces.Length));
        Assert.Contains("Current (1 fragments)", Check(doc));
    }

    // Unit square in two triangles split by the diagonal 0-2.
    static readonly P3[] Square = [new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0)];
    /// <summary>
    /// Face 0 lies below the diagonal (y ≤ x) and face 1 above it; scope lists the face indices the
    /// guide may use.
    /// </summary>
    static readonly int[][] Halves = [[0, 1, 2], [0, 2, 3]];

    [Theory]
    [InlineData(new[] { .9, .1, 0, .1, .9, 0 }, new[] { 0, 1 }, "0-0.5|0.5-1")]
    [InlineData(new[] { .2, .1, 0, .8, .3, 0, .9, .6, 0 }, new[] { 0, 1 }, "0-1|0-1")]
    [InlineData(new[] { 0.0, 0, 0, 1, 1, 0 }, new[] { 0, 1 }, "0-1")]
    [InlineData(new[] { .9, .1, 0, .1, .9, 0 }, new[] { 0 }, "leaves the source surface")]
    [InlineData(new[] { .9, .1, .5, .1, .9, .5 }, new[] { 0, 1 }, "leaves the source surface")]
    [InlineData(new[] { .5, .1, 0, .5, .1, 0 }, new[] { 0, 1 }, "collapsed segment")]
    public void PartitionSplitsGuideAtFaceEdges(double[] xyz, int[] scope, string expected)
    {
        var guide = xyz.Chunk(3).Select(c => new P3(c[0], c[1], c[2])).ToArray();
        try
        {
            // Case 1 runs from (.9,.1) to (.1,.9) and crosses the diagonal at its midpoint, giving
            // spans 0-0.5 and 0.5-1. Case 2's two segments both stay below the diagonal, so each
            // gives one full span. Case 3 runs along the shared edge and gives one span.
            var spans = TracePartition.Build(Square, Halves, scope, guide, 0.01, 1e-9);
            Assert.Equal(Enumerable.Range(0, spans.Count), spans.Select(s => s.Index));
            // Each span's From must be the guide point at parameter T0 on its own segment.
            Assert.All(spans, s => Assert.Equal(guide[s.GuideIndex] + (guide[s.GuideIndex + 1] - guide[s.GuideIndex]) * s.T0, s.From));
            Assert.Equal(expected, string.Join("|", spans.Select(s => FormattableString.Invariant($"{Math.Round(s.T0, 9)}-{Math.Round(s.T1, 9)}"))));
        }
        catch (ArgumentException e) { Assert.Contains(expected, e.Message); }
    }
}
