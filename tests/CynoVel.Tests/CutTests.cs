/*
 * Tests the pattern-cutting commands and the helpers behind them. Most tests warp a 6 x 4 grid
 * into a saddle, flatten it with the conformal command and run cut scripts against the flattened
 * pattern. They then read the resulting named pieces back as linked data and check cut paths and
 * vertex counts. Refused or cancelled commands are checked by comparing a whole-document snapshot
 * taken before and after. The last tests call PatternTopology, LinkedCuts and CalculationStage
 * directly on a 4 x 4-vertex triangle grid or on a staged copy of the document.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

/// <summary>Cutting, cut edits and split points on a flattened 6 x 4 saddle whose middle row is vertices 14..20.</summary>
public class CutTests
{
    /// <summary>
    /// The names are wrapped in literal quotes so that the command line reads a name containing
    /// spaces as one name.
    /// </summary>
    const string Pattern = "\"CynoVel Conformal (research)\"", Cut = "\"CynoVel cut piece\"";
    /// <summary>
    /// The tests expect 35 source vertices, so the grid has 7 vertices per row; row 2 therefore
    /// starts at 2 * 7 = 14 and lies at y = 20.
    /// </summary>
    static readonly int[] Row = [14, 15, 16, 17, 18, 19, 20];

    static (RhinoDoc Doc, Mesh Flat) Flat()
    {
        var doc = Host.NewDocument();
        // The height is 0.003 * ((x - 30)^2 - (y - 20)^2), a saddle centred on the grid's middle;
        // the corner (0, 0) rises to 0.003 * (900 - 400) = 1.5.
        doc.Objects.AddMesh(TestMeshes.Grid(6, 4, 10, (x, y) => new Point3d(x, y, 0.003 * ((x - 30) * (x - 30) - (y - 20) * (y - 20)))), new ObjectAttributes { Name = "sheet" });
        string log = Host.Run(doc, "OPLFlatten Method=Conformal _SelName sheet _Enter");
        var pattern = TestMeshes.Named(doc, "CynoVel Conformal (research)");
        // The command log is the failure message, so a failed flatten shows what the command
        // printed.
        Assert.True(pattern.Length == 1, log);
        return (doc, (Mesh)pattern[0].Geometry);
    }

    /// <summary>
    /// Round-trip "R" formatting under the invariant culture makes typed points land exactly on
    /// vertex coordinates in any locale.
    /// </summary>
    static string P(Point3d p) => FormattableString.Invariant($"{p.X:R},{p.Y:R},{p.Z:R}");
    static LinkedPatternData[] Pieces(RhinoDoc doc, string name = "CynoVel cut piece") => TestMeshes.Named(doc, name).Select(o => LinkedPattern.Read(doc, o)).ToArray();
    /// <summary>
    /// Objects are ordered by Id so that the snapshot does not depend on table order; names of
    /// layers that are not deleted are appended.
    /// </summary>
    static string State(RhinoDoc doc) => string.Join("|", doc.Objects.OrderBy(o => o.Id).Select(o => $"{o.Id}:{CalculationSnapshot.Geometry(doc, o.Geometry)}:{CalculationSnapshot.Attributes(o.Attributes)}"))
        + string.Join(",", doc.Layers.Where(l => !l.IsDeleted).Select(l => l.Name));

    /// <summary>
    /// A clean split leaves exactly two pieces; each records the same single cut path and keeps
    /// every source vertex.
    /// </summary>
    static void AssertSplit(RhinoDoc doc, string log, int[] path, int sourceVertices)
    {
        var pieces = Pieces(doc);
        Assert.True(pieces.Length == 2, log);
        foreach (var piece in pieces)
        {
            Assert.Equal(path, Assert.Single(piece.CutPaths));
            Assert.Equal(sourceVertices, piece.SourceVertices.Length);
        }
    }

    [Theory, InlineData(0), InlineData(1), InlineData(2)]
    public void CutSplitsAlongTypedOrPickedEnds(int way)
    {
        var (doc, flat) = Flat();
        // The cut is given three ways: by typed vertex indices, by picked flattened vertex
        // positions, or by source-space points at the row's ends that sit at z = 30, above the
        // surface.
        string log = Host.Run(doc, way switch
        {
            0 => $"OPLCut Start=14 End=20 _SelName {Pattern}",
            1 => $"OPLCut _SelName {Pattern} {P(flat.Vertices.Point3dAt(14))} {P(flat.Vertices.Point3dAt(20))}",
            _ => $"OPLCut Space=Source _SelName {Pattern} 0,20,30 60,20,30",
        });
        AssertSplit(doc, log, Row, 35);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void CurveCutFollowsGuideOrSubdividesAcrossTriangles(bool subdivide)
    {
        var (doc, flat) = Flat();
        Point3d At(int v) => flat.Vertices.Point3dAt(v);
        // With subdividing, k = 0..12 takes midpoints of 14 and 21, then 14 and 22, then 15 and
        // 22, and so on, zigzagging across the triangles between rows 2 and 3. This gives 13
        // points on 13 distinct edges.
        var guide = subdivide
            ? Enumerable.Range(0, 13).Select(k => (At(14 + k / 2) + At(21 + (k + 1) / 2)) / 2)
            : Row.Select(At);
        doc.Objects.AddPolyline(guide.ToArray(), new ObjectAttributes { Name = "guide" });
        string log = Host.Run(doc, $"OPLCurveCut Subdivide={(subdivide ? "Yes" : "No")} _SelName {Pattern} _SelName guide");
        // Those 13 new vertices are numbered 35..47, which gives a 48-vertex source.
        AssertSplit(doc, log, subdivide ? Enumerable.Range(35, 13).ToArray() : Row, subdivide ? 48 : 35);
        Assert.Equal(subdivide ? 1 : 0, TestMeshes.Named(doc, "OPL subdivided source").Length);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void PlaneCutSplitsOnVerticesOrSubdivides(bool subdivide)
    {
        var (doc, _) = Flat();
        // All three points share one y, so the plane is y = constant; y = 20 runs through vertex
        // row 2, while y = 25 falls between rows and needs 13 new vertices.
        string y = subdivide ? "25" : "20";
        string log = Host.Run(doc, $"OPLPlaneCut Subdivide={(subdivide ? "Yes" : "No")} _SelName {Pattern} 0,{y},0 10,{y},0 0,{y},10");
        var pieces = Pieces(doc);
        Assert.True(pieces.Length == 2, log);
        Assert.Equal(subdivide ? 48 : 35, pieces[0].SourceVertices.Length);
        Assert.Equal(subdivide ? 1 : 0, TestMeshes.Named(doc, "OPL subdivided source").Length);
    }

    [Fact]
    public void DeleteCutMergesPiecesAcrossTheirCut()
    {
        var (doc, _) = Flat();
        // A newline separates the two commands in one script; CutIndex=0 selects the only cut.
        string log = Host.Run(doc, $"OPLCut Start=14 End=20 _SelName {Pattern}\nOPLDeleteCut CutIndex=0 _SelName {Cut} _Enter");
        var merged = Pieces(doc, "CynoVel merged piece");
        Assert.True(merged.Length == 1 && Pieces(doc).Length == 0, log);
        Assert.Empty(merged[0].CutPaths);
        // After merging, the piece maps back to all 35 source vertices, with no seam duplicates
        // left.
        Assert.Equal(35, merged[0].VertexSources.Length);
    }

    [Fact]
    public void DeleteCutAfterLayoutJoinsEachPairAgainstItsPartner()
    {
        // Four quarters: the middle row, then column 3 on each side of it; the row is deleted after a layout.
        var (doc, flat) = Flat();
        // Vertices 3, 10, 17 and 17, 24, 31 are column 3 above and below the row, so the three
        // cuts make four quarters. Edge 14-15 lies on the row cut, so deleting it joins the
        // quarters in two pairs.
        string log = Host.Run(doc, $"OPLCut Start=14 End=20 _SelName {Pattern}\nOPLCut Space=Source Start=3 End=17 _SelName {Cut}\nOPLCut Space=Source Start=17 End=31 _SelName {Cut}\n"
            + $"OPLAllowance _SelName {Cut} _Enter\nOPLLayout _SelName {Cut} _Enter\nOPLDeleteCut EdgeA=14 EdgeB=15 _SelName {Cut} _Enter");
        var merged = TestMeshes.Named(doc, "CynoVel merged piece");
        Assert.True(merged.Length == 2, log);
        foreach (var piece in merged)
        {
            var data = LinkedPattern.Read(doc, piece); var mesh = (Mesh)piece.Geometry;
            // Distances from vertex 0 must match the flat pattern to 6 places, so each merged pair
            // keeps the flat shape even after layout.
            for (int k = 1; k < data.VertexSources.Length; k++)
                Assert.Equal(flat.Vertices.Point3dAt(data.VertexSources[0]).DistanceTo(flat.Vertices.Point3dAt(data.VertexSources[k])), mesh.Vertices.Point3dAt(0).DistanceTo(mesh.Vertices.Point3dAt(k)), 6);
        }
    }

    [Fact]
    public void EditCutMovesAnEndAndACancelledPickChangesNothing()
    {
        var (doc, flat) = Flat();
        Host.Run(doc, $"OPLCut Start=14 End=20 _SelName {Pattern}");
        string before = State(doc);
        // This pick ends in Cancel, so the document snapshot must be unchanged.
        string log = Host.Run(doc, $"OPLEditCut _SelName {Cut} _Enter {P(flat.Vertices.Point3dAt(20))}");
        Assert.Contains("OPLEditCut: Cancel", log);
        Assert.Equal(before, State(doc));
        // Vertex 27 = 3 * 7 + 6 is the end of row 3, directly beside the old end 20.
        log = Host.Run(doc, $"OPLEditCut End=20 Target=27 _SelName {Cut} _Enter");
        var edited = Pieces(doc, "CynoVel edited cut piece");
        Assert.True(edited.Length == 2, log);
        Assert.Equal(new[] { 14, 15, 16, 17, 18, 19, 27 }, edited[0].CutPaths.Single());
    }

    [Theory, InlineData(false), InlineData(true)]
    public void SplitPointAddsMovesAndRemovesOnPatternOrCutFamily(bool family)
    {
        var (doc, flat) = Flat();
        if (family) Host.Run(doc, $"OPLCut Start=14 End=20 _SelName {Pattern}");
        string name = family ? "CynoVel cut piece" : "CynoVel Conformal (research)";
        var a = flat.Vertices.Point3dAt(14); var b = flat.Vertices.Point3dAt(15);
        // These points lie 30% and 70% along edge 14-15; source vertices 14 and 15 sit at x = 0
        // and x = 10, so the split maps to source x = 3 and then x = 7.
        Point3d at3 = a + (b - a) * 0.3, at7 = a + (b - a) * 0.7;
        LinkedPatternData Run(string script, int count)
        {
            var target = TestMeshes.Named(doc, name)[0];
            string log = Host.Run(doc, $"OPLSplitPoint {script}".Replace("ID", $"_SelID {target.Id}"));
            var data = Pieces(doc, name);
            // In the cut family both pieces must change; only the first piece's data is returned.
            Assert.True(data.Length == (family ? 2 : 1) && data[0].SourceVertices.Length == count, log);
            return data[0];
        }
        var added = Run($"ID {P(at3)}", 36);
        Assert.Equal(3, added.SourceVertices[35][0], 6);
        if (family) Assert.Contains(35, added.CutPaths.Single());
        Assert.Equal(7, Run($"Action=Move ID {P(at3)} {P(at7)}", 36).SourceVertices[35][0], 6);
        // On a pattern with no cut, the ?? Row fallback makes the path check pass trivially; only
        // the vertex count of 35 then tests the removal.
        Assert.Equal(Row, Run($"Action=Remove ID {P(at7)}", 35).CutPaths.SingleOrDefault() ?? Row);
    }

    [Theory]
    [InlineData("OPLCut Start=14 End=14", "Select two different mesh vertices")]
    [InlineData("OPLCurveCut Subdivide=No", "Each guide corner must coincide with a vertex on the selected piece.")]
    [InlineData("OPLCurveCut Subdivide=Yes", "Guide points must lie on unique mesh edges.")]
    public void RefusedCutLeavesDocumentAsItWas(string command, string message)
    {
        var (doc, flat) = Flat();
        doc.Objects.AddPolyline([flat.Vertices.Point3dAt(14), new Point3d(500, 500, 0)], new ObjectAttributes { Name = "guide" });
        string before = State(doc);
        string log = Host.Run(doc, $"{command} _SelName {Pattern} _SelName guide");
        Assert.Contains("CynoVel: " + message, log);
        Assert.Equal(before, State(doc));
    }

    /// <summary>A 3 x 3 grid of triangles: vertices j * 4 + i, interior vertices 5, 6, 9, 10.</summary>
    static int[][] Faces() => [.. Enumerable.Range(0, 9).SelectMany(c => { int v = c / 3 * 4 + c % 3; return new[] { new[] { v, v + 1, v + 5 }, new[] { v, v + 5, v + 4 } }; })];

    [Fact]
    public void CutManySplitsAlongEdgesAndRefusesPathsThatCutNothing()
    {
        // Row 4..7 crosses the whole grid, so it makes two pieces; its 4 vertices are duplicated,
        // giving 16 + 4 = 20.
        var pieces = PatternTopology.CutMany(16, Faces(), [[4, 5, 6, 7]]);
        Assert.Equal(2, pieces.Count);
        Assert.Equal(20, pieces.Sum(p => p.Vertices.Length));
        // Path 1-5 runs from the boundary to an interior vertex and ends there, so it separates
        // nothing and one piece remains.
        Assert.Single(PatternTopology.CutMany(16, Faces(), [[1, 5]]));
        // Each refused path must throw ArgumentException with the quoted text.
        foreach (var (paths, message) in new (int[][], string)[] {
            ([[0, 1, 2, 3]], "follows an existing boundary"), ([[4, 6]], "must follow mesh edges"),
            ([[5, 6]], "needs an intermediate mesh vertex"), ([[4, 5, 6, 7], [1, 5, 9, 13]], "repeat or share a vertex"),
            ([[4, 5, 6, 7], [9, 10]], "cannot be represented as separate edges") })
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => PatternTopology.CutMany(16, Faces(), paths)).Message);
    }

    [Fact]
    public void LinkedCutsKeepOneCanonicalPathPerSeamAndTrimPathsOffTheBoundary()
    {
        var ids = Enumerable.Range(0, 16).ToArray();
        // Source vertices form a 4 x 4 unit grid; each of the 18 triangles is its own source face,
        // and -1 marks no grain line.
        var data = new LinkedPatternData { Version = 2, SourceVertices = ids.Select(i => new double[] { i % 4, i / 4, 0 }).ToArray(), SourceFaces = Faces(), Triangles = Faces(),
            VertexSources = ids, FaceSources = Enumerable.Range(0, 18).ToArray(), GrainStart = -1, GrainEnd = -1, CutPaths = [] };
        data.CutPaths = LinkedCuts.Append(data, [7, 6, 5, 4]);
        // Appending the reverse of an existing path must keep one path, stored as 4, 5, 6, 7.
        data.CutPaths = LinkedCuts.Append(data, [4, 5, 6, 7]);
        Assert.Equal(new[] { 4, 5, 6, 7 }, Assert.Single(data.CutPaths));
        // Path 8..11 is not a seam of the cut below, so each subset must trim it away.
        data.CutPaths = [.. data.CutPaths, [8, 9, 10, 11]];
        var subsets = PatternTopology.CutMany(16, Faces(), [[4, 5, 6, 7]]).Select(p => LinkedPattern.Subset(data, p)).ToArray();
        foreach (var subset in subsets)
        {
            Assert.Equal(new[] { 4, 5, 6, 7 }, Assert.Single(subset.CutPaths));
            Assert.Equal(new[] { 4, 5, 6, 7 }, Assert.Single(LinkedCuts.Infer(subset)));
        }
        // Both subsets record the same seam, so their union holds one path.
        Assert.Single(LinkedCuts.Union(subsets));
    }

    [Theory]
    [InlineData(null, true), InlineData("layers", true), InlineData("add", true), InlineData("replace", true), InlineData("attributes", true), InlineData("delete", true), InlineData(null, false)]
    public void StageApplyCopiesChangesUnderTheirIdsOrUndoesThemAll(string? failAt, bool ignoreModes)
    {
        var doc = Host.NewDocument();
        var kept = doc.Objects.AddLine(Point3d.Origin, new Point3d(1, 0, 0), new ObjectAttributes { Name = "kept" });
        var locked = doc.Objects.AddLine(Point3d.Origin, new Point3d(0, 1, 0));
        doc.Objects.Lock(locked, true);
        string before = State(doc);
        using var stage = new CalculationStage(doc);
        var staged = stage.Document.Objects;
        var added = staged.AddLine(Point3d.Origin, new Point3d(0, 0, 1), new ObjectAttributes { LayerIndex = stage.Document.Layers.Add(new Layer { Name = "made" }) });
        staged.Replace(kept, new LineCurve(Point3d.Origin, new Point3d(2, 0, 0)));
        var attributes = staged.FindId(kept).Attributes.Duplicate();
        attributes.Name = "renamed";
        staged.ModifyAttributes(kept, attributes, true);
        staged.Delete(staged.FindId(locked), true, true);
        // TestCheckpoint is static, so the finally block resets it to keep other tests from
        // inheriting the failure.
        CalculationStage.TestCheckpoint = step => { if (step == failAt) throw new InvalidOperationException(step); };
        try
        {
            if (failAt == null && ignoreModes)
            {
                stage.Apply(true);
                Assert.Equal("made", doc.Layers[doc.Objects.FindId(added).Attributes.LayerIndex].Name);
                Assert.Equal(2, ((Curve)doc.Objects.FindId(kept).Geometry).GetLength(), 6);
                Assert.Equal("renamed", doc.Objects.FindId(kept).Name);
                Assert.Null(doc.Objects.FindId(locked));
                return;
            }
            Assert.Throws<InvalidOperationException>(() => stage.Apply(ignoreModes));
            Assert.Equal(before, State(doc));
        }
        finally { CalculationStage.TestCheckpoint = null; }
    }
}
