/*
 * Checks the commands that finish cut pieces, namely OPLAllowance, OPLTag, OPLNotch, OPLGrain,
 * OPLMarks, OPLLayout, OPLExport and OPLPatternCheck, and also the PatternOutline, PatternMarks
 * and PatternLayout routines. Most tests start from Pieces, which flattens one sheet, cuts it in
 * two and, unless told not to, adds a 10 mm allowance. Later commands select pieces by _SelID, and
 * the tests find outlines and marks by the user strings that tie them to a piece. Moving a piece
 * must turn its outlines STALE, while layout moves outlines and marks with the pieces so they stay
 * current. The last three tests trace the geometry routines on small inputs whose answers are
 * worked out by hand.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

/// <summary>The jobs that finish cut pieces: allowance, marks, layout, DXF export and the pattern check.</summary>
public class OutputTests
{
    /// <summary>A gently curved 6 x 4 grid flattened and cut across its middle into two linked pieces with 10 mm outlines.</summary>
    static (RhinoDoc Doc, Guid[] Pieces) Pieces(bool allowance = true)
    {
        var doc = Host.NewDocument();
        var mesh = new Mesh();
        // 7 × 5 vertices 100 mm apart make a 600 × 400 mm sheet. Height z = 2 (i − 3)² bends it
        // along x, from 0 at the middle column to 18 mm at each end.
        for (int j = 0; j < 5; j++) for (int i = 0; i < 7; i++) mesh.Vertices.Add(i * 100, j * 100, 2.0 * (i - 3) * (i - 3));
        // Each cell, with a = j * 7 + i, is split along the diagonal from a to a + 8, giving 48
        // triangles.
        for (int j = 0; j < 4; j++) for (int i = 0; i < 6; i++) { int a = j * 7 + i; mesh.Faces.AddFace(a, a + 1, a + 8); mesh.Faces.AddFace(a, a + 8, a + 7); }
        doc.Objects.AddMesh(mesh, new ObjectAttributes { Name = "sheet" });
        // Vertex 3 is (300, 0) and vertex 31 is (300, 400), so the cut runs up the middle column
        // and splits the sheet into two halves.
        string log = Host.Run(doc, "OPLFlatten Method=Conformal _SelName sheet _Enter\nOPLCut Start=3 End=31 _SelLast" + (allowance ? "\nOPLAllowance WidthMm=10 _SelName \"CynoVel cut piece\" _Enter" : ""));
        // The ids are sorted by their text so that p[0] and p[1] name the same pieces each time
        // the test reads them.
        var pieces = doc.Objects.Where(o => o.Attributes.Name == "CynoVel cut piece").Select(o => o.Id).OrderBy(id => id.ToString()).ToArray();
        Assert.True(pieces.Length == 2, log);
        return (doc, pieces);
    }

    static RhinoObject[] Marks(RhinoDoc doc, string role) => doc.Objects.Where(o => o.Attributes.GetUserString("CynoVel.MarkRole") == role).ToArray();

    static string Inside(RhinoDoc doc, Guid piece)
    {
        var mesh = (Mesh)doc.Objects.FindId(piece).Geometry; var f = mesh.Faces[0];
        // The centroid of face 0 lies inside the piece. It is written with an invariant culture
        // and z = 0 so the command reads it as a point.
        var c = (mesh.Vertices.Point3dAt(f.A) + mesh.Vertices.Point3dAt(f.B) + mesh.Vertices.Point3dAt(f.C)) / 3;
        return FormattableString.Invariant($"{c.X},{c.Y},0");
    }

    [Fact]
    public void AllowanceAddsSewAndCutPerLoopAndCheckFindsStale()
    {
        var (doc, pieces) = Pieces();
        // OutlinePatternId ties each outline to its piece.
        var outlines = doc.Objects.Where(o => o.Attributes.GetUserString("CynoVel.OutlinePatternId") == pieces[0].ToString()).ToArray();
        Assert.Equal(new[] { "Cut", "Sew" }, outlines.Select(o => o.Attributes.GetUserString("CynoVel.OutlineRole")).Order());
        Assert.All(outlines, o => Assert.Equal("10", o.Attributes.GetUserString("CynoVel.OutlineWidthMm")));
        Polyline Line(string role) { ((Curve)outlines.First(o => o.Attributes.GetUserString("CynoVel.OutlineRole") == role).Geometry).TryGetPolyline(out var line); return line; }
        var cut = Line("Cut");
        // Every sew-line vertex lies 10 mm from the cut line, to three decimals.
        Assert.Equal(10, Line("Sew").Min(q => q.DistanceTo(cut.ClosestPoint(q))), 3);
        // Two outlines, sew and cut, for each of two pieces make 4.
        Assert.Contains("4 current, 0 STALE", Host.Run(doc, "OPLAllowance Action=Check"));
        // The piece is replaced by a copy moved 5 mm, so only its own two outlines no longer
        // match.
        var moved = (Mesh)doc.Objects.FindId(pieces[0]).Geometry.Duplicate(); moved.Translate(5, 0, 0);
        doc.Objects.Replace(pieces[0], moved);
        Assert.Contains("2 current, 2 STALE", Host.Run(doc, "OPLAllowance Action=Check"));
        // The STALE status is also written onto the outline's attributes.
        Assert.Equal("STALE", doc.Objects.FindId(outlines[0].Id).Attributes.GetUserString("CynoVel.OutlineStatus"));
    }

    [Fact]
    public void TagSetAddMoveDelete()
    {
        var (doc, p) = Pieces();
        // The first OPLTag, with Face, U and V, sets a tag that later reads as P1. Action=Add then
        // places a second tag with its own text at the inside point.
        string log = Host.Run(doc, $"OPLTag Face=3 U=0.3 V=0.3 _SelID {p[0]}\nOPLTag Action=Add Text \"Front\" HeightMm=20 _SelID {p[0]} {Inside(doc, p[0])}");
        var tags = Marks(doc, "PieceTag");
        Assert.True(tags.Length == 2, log);
        Assert.Equal(20, tags.Select(t => ((TextEntity)t.Geometry).TextHeight).Max(), 6);
        // The test does not assume which index Front has. The list shows whether Front is index 0,
        // and the other tag is then 1 − front.
        int front = Host.Run(doc, $"OPLMarks Action=List _SelID {p[0]} _Enter").Contains("Piece Index=0 Text=Front") ? 0 : 1;
        var before = Marks(doc, "PieceTag").Single(t => ((TextEntity)t.Geometry).PlainText == "Front").Geometry.GetBoundingBox(true);
        Host.Run(doc, $"OPLTag Action=Move Index={front} Face=7 _SelID {p[0]}");
        var after = ((TextEntity)Marks(doc, "PieceTag").Single(t => ((TextEntity)t.Geometry).PlainText == "Front").Geometry).Plane.Origin;
        Assert.NotEqual(before.Min, after);
        // Changing only U keeps the stored V.
        Host.Run(doc, $"OPLTag Index={1 - front} U=0.5 _SelID {p[0]}");
        // Reads the stored mark definitions so that U and V are compared directly.
        var p1 = LinkedPattern.Read(doc, doc.Objects.FindId(p[0])).Marks.Single(m => m.Text == "P1");
        Assert.Equal((0.5, 0.3), (p1.U, p1.V));
        Assert.Contains("definitions saved", Host.Run(doc, $"OPLTag Action=Delete Index={front} _SelID {p[0]}"));
        // After Front is deleted, only P1 remains.
        Assert.Equal("P1", ((TextEntity)Marks(doc, "PieceTag").Single().Geometry).PlainText);
        // A point far outside the piece is refused.
        Assert.Contains("Tag point must be inside", Host.Run(doc, $"OPLTag Action=Add _SelID {p[0]} 99999,99999,0"));
    }

    [Fact]
    public void NotchRunsFromSewToCutLine()
    {
        var (doc, p) = Pieces();
        string log = Host.Run(doc, $"OPLNotch EdgeA=0 EdgeB=1 Position=0.5 _SelID {p[0]}");
        var notch = (Curve)Marks(doc, "Notch").Single().Geometry;
        // The notch is exactly 10 mm long, the allowance width, so it runs from the sew line to
        // the cut line.
        Assert.True(notch.TryGetPolyline(out var line) && Math.Abs(line.Length - 10) < 1e-6, log);
        var label = (TextEntity)Marks(doc, "NotchTag").Single().Geometry;
        Assert.Equal("N1", label.PlainText);
        // The label's box is centred on the notch's line, beyond its outer end.
        var centre = label.GetBoundingBox(true).Center;
        Assert.Equal(0, new Line(line[0], line[1]).DistanceTo(centre, false), 6);
        // line[1] is the outer end: the label's centre is nearer to it and is farther from line[0]
        // than the notch's length.
        Assert.True(centre.DistanceTo(line[1]) < centre.DistanceTo(line[0]) && line[0].DistanceTo(centre) > line.Length, log);
        // A 15 mm notch is longer than the 10 mm allowance and is refused.
        Assert.Contains("exceeds the allowance", Host.Run(doc, $"OPLNotch LengthMm=15 _SelID {p[0]}"));
        // No boundary edge joins vertices 0 and 9999.
        Assert.Contains("one boundary mesh edge", Host.Run(doc, $"OPLNotch Action=Add EdgeA=0 EdgeB=9999 _SelID {p[0]}"));
    }

    [Fact]
    public void GrainSetAndDelete()
    {
        var (doc, p) = Pieces();
        Host.Run(doc, $"OPLGrain EdgeA=0 EdgeB=1 _SelID {p[0]}");
        // Setting grain makes exactly one Grain mark; deleting it removes that mark.
        Assert.Single(Marks(doc, "Grain"));
        Host.Run(doc, $"OPLGrain Action=Delete _SelID {p[0]}");
        Assert.Empty(Marks(doc, "Grain"));
    }

    [Fact]
    public void MarksUpdateListAndCheck()
    {
        var (doc, p) = Pieces();
        Host.Run(doc, $"OPLTag Face=3 U=0.3 V=0.3 _SelID {p[0]}");
        var tag = Marks(doc, "PieceTag").Single();
        // Deleting the tag object leaves its definition on the piece, which Check reports as
        // missing.
        doc.Objects.Delete(tag.Id, true);
        Assert.Contains("1 pieces missing annotations", Host.Run(doc, "OPLMarks Action=Check"));
        // OPLMarks with no action recreates the piece's marks from the stored definitions.
        Host.Run(doc, $"OPLMarks _SelID {p[0]} _Enter");
        Assert.Contains("1 current, 0 STALE, 0 pieces", Host.Run(doc, "OPLMarks Action=Check"));
        Assert.Contains("Piece Index=0 Text=P1", Host.Run(doc, $"OPLMarks Action=List _SelID {p[0]} _Enter"));
    }

    [Fact]
    public void LayoutPlacesPiecesInRowsAndMovesLinks()
    {
        var (doc, p) = Pieces();
        Host.Run(doc, $"OPLTag Face=3 U=0.3 V=0.3 _SelID {p[0]}");
        // The second piece is expected on a new row 30 mm above the first, because the two cut
        // outlines do not fit side by side within 500 mm.
        string log = Host.Run(doc, "OPLLayout GapMm=30 WidthMm=500 _SelName \"CynoVel cut piece\" _Enter");
        var cuts = doc.Objects.Where(o => o.Attributes.GetUserString("CynoVel.OutlineRole") == "Cut").OrderBy(o => o.Attributes.GetUserString("CynoVel.OutlinePatternId")).Select(o => o.Geometry.GetBoundingBox(true)).ToArray();
        // The first cut outline's lower-left corner is placed at the origin.
        Assert.True(Math.Abs(cuts[0].Min.X) < 1e-6 && Math.Abs(cuts[0].Min.Y) < 1e-6, log);
        Assert.Equal(cuts[0].Max.Y + 30, cuts[1].Min.Y, 6);
        // Outlines and marks stay current because they move with their pieces.
        Assert.Contains("4 current, 0 STALE", Host.Run(doc, "OPLAllowance Action=Check"));
        Assert.Contains("1 current, 0 STALE", Host.Run(doc, "OPLMarks Action=Check"));
    }

    [Fact]
    public void ExportWritesLayersAndRefusesOverwriteAndOverlap()
    {
        var (doc, p) = Pieces();
        Host.Run(doc, $"OPLNotch EdgeA=0 EdgeB=1 _SelID {p[0]}\nOPLGrain EdgeA=0 EdgeB=1 _SelID {p[0]}\nOPLTag Face=3 U=0.3 V=0.3 _SelID {p[0]}\nOPLTag Face=3 U=0.3 V=0.3 _SelID {p[1]}");
        // A fresh random name keeps each run's file apart.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dxf");
        try
        {
            string line = $"OPLExport File \"{path}\" _SelName \"CynoVel cut piece\" _Enter";
            string log = Host.Run(doc, line);
            Assert.True(File.Exists(path), log);
            // DXF stores each group code and its value on two lines, and Chunk(2) pairs them.
            var pairs = File.ReadAllLines(path).Chunk(2).Select(c => (Code: int.Parse(c[0].Trim()), Value: c[1].Trim())).ToArray();
            // The last value is EOF. The value after the $INSUNITS pair is 4, the DXF unit code
            // for millimetres.
            Assert.Equal(("EOF", "4"), (pairs[^1].Value, pairs[Array.FindIndex(pairs, x => x.Value == "$INSUNITS") + 1].Value));
            // Pairs each LINE, LWPOLYLINE or TEXT entity with the first layer name (group code 8)
            // that follows it.
            var entities = pairs.Select((x, i) => (x, i)).Where(t => t.x.Code == 0 && t.x.Value is "LINE" or "LWPOLYLINE" or "TEXT").Select(t => (t.x.Value, pairs.Skip(t.i + 1).First(y => y.Code == 8).Value)).ToHashSet();
            // Each kind of mark is written on its own layer.
            Assert.Equal(new[] { ("LINE", "GRAIN"), ("LINE", "NOTCH"), ("LWPOLYLINE", "CUT"), ("LWPOLYLINE", "SEAM"), ("TEXT", "NOTCHTAG"), ("TEXT", "PIECETAG") }, entities.Order());
            // Writing to an existing file is refused without Overwrite.
            Assert.Contains("File exists", Host.Run(doc, line));
            // With Layout=Current the pieces still lie against each other along the cut, so their
            // allowances overlap and the export is refused.
            Assert.Contains("overlap", Host.Run(doc, line.Replace("File", "Overwrite=Yes Layout=Current File")));
            // Only the .dxf extension is accepted.
            Assert.Contains("Choose a .dxf file", Host.Run(doc, line.Replace(".dxf", ".txt")));
            // Row, after a layout that moved the second piece up: each tagged piece's cut outline starts at y = 0, the second 20 mm after the first.
            Host.Run(doc, "OPLLayout GapMm=30 WidthMm=500 _SelName \"CynoVel cut piece\" _Enter\n" + line.Replace("File", "Overwrite=Yes File"));
            pairs = File.ReadAllLines(path).Chunk(2).Select(c => (Code: int.Parse(c[0].Trim()), Value: c[1].Trim())).ToArray();
            // Gathers the x (code 10) and y (code 20) values of each CUT polyline and sorts the
            // polylines by their leftmost x.
            var cuts = pairs.Select((x, i) => (x, i)).Where(t => t.x.Value == "LWPOLYLINE" && pairs.Skip(t.i + 1).First(y => y.Code == 8).Value == "CUT")
                .Select(t => pairs.Skip(t.i + 1).TakeWhile(y => y.Code != 0).ToArray()).Select(e => (X: e.Where(y => y.Code == 10).Select(y => double.Parse(y.Value)).ToArray(), Y: e.Where(y => y.Code == 20).Select(y => double.Parse(y.Value)).ToArray()))
                .OrderBy(c => c.X.Min()).ToArray();
            // Both outlines start at y = 0, and the second's left edge is 20 mm beyond the first's
            // right edge.
            Assert.Equal((0, 0, 0, cuts[0].X.Max() + 20), (cuts[0].X.Min(), cuts[0].Y.Min(), cuts[1].Y.Min(), cuts[1].X.Min()));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PatternCheckPassesCurrentPiecesAndReviewsMissingOutlines()
    {
        var (doc, p) = Pieces(false);
        // Without outlines the piece is flagged for DXF preparation.
        Assert.Contains($"{p[0]} REVIEW: DXF preparation", Host.Run(doc, $"OPLPatternCheck _SelID {p[0]} _Enter"));
        Host.Run(doc, "OPLAllowance WidthMm=10 _SelName \"CynoVel cut piece\" _Enter");
        // Once outlines exist, the same piece passes.
        Assert.Contains($"{p[0]} PASS", Host.Run(doc, $"OPLPatternCheck _SelID {p[0]} _Enter"));
    }

    /// <summary>Outer loops grow and holes shrink by the width; an allowance that closes a hole is refused.</summary>
    [Fact]
    public void OutlineOffsetsOuterLoopOutAndHoleIn()
    {
        // A 30 mm square with a 10 mm square hole from (10, 10) to (20, 20); eight triangles fill
        // the ring between them.
        double[,] xy = { { 0, 0 }, { 30, 0 }, { 30, 30 }, { 0, 30 }, { 10, 10 }, { 20, 10 }, { 20, 20 }, { 10, 20 } };
        int[][] faces = [[0, 1, 5], [0, 5, 4], [1, 2, 6], [1, 6, 5], [2, 3, 7], [2, 7, 6], [3, 0, 4], [3, 4, 7]];
        var loops = PatternOutline.Build(xy, faces, 2, 1e-6);
        var outer = loops.Single(l => !l.Hole); var hole = loops.Single(l => l.Hole);
        // The outer loop grows by 2 mm to −2 and 32.
        Assert.Equal((-2.0, 32.0), (outer.Cut.Min(q => q.X), outer.Cut.Max(q => q.Y)));
        // The hole shrinks by 2 mm on each side to 12 and 18.
        Assert.Equal((12.0, 18.0), (hole.Cut.Min(q => q.X), hole.Cut.Max(q => q.Y)));
        // A width of 6 would take 12 mm out of the 10 mm hole.
        Assert.Throws<ArgumentException>(() => PatternOutline.Build(xy, faces, 6, 1e-6));
    }

    /// <summary>A notch runs along the edge normal away from the triangle, to the cut line or LengthMm, and may end on the cut line.</summary>
    [Fact]
    public void NotchPlacement()
    {
        double[,] xy = { { 0, 0 }, { 10, 0 }, { 0, 10 } };
        // Edge 0 to 1 runs along x with vertex 2 above it, so "away from the triangle" means
        // toward −y. The 2 mm cut line then lies at y = −2.
        var loops = PatternOutline.Build(xy, [[0, 1, 2]], 2, 1e-6);
        // Position 0.5 puts the notch at x = 5, and length 0 runs it from (5, 0) to the cut line
        // at y = −2.
        var full = PatternMarks.Notch(xy, 0, 1, 2, 0.5, loops, 0, 1e-6);
        Assert.Equal((5.0, 0.0, -2.0), (full[1].X, full[0].Y, Math.Round(full[1].Y, 9)));
        // A 1 mm notch that ends on the cut line runs from y = −1 to y = −2.
        var inward = PatternMarks.Notch(xy, 0, 1, 2, 0.5, loops, 1, 1e-6, true);
        Assert.Equal((-1.0, -2.0), (Math.Round(inward[0].Y, 9), Math.Round(inward[1].Y, 9)));
        // A length of 3 is longer than the 2 mm width and is refused.
        Assert.Throws<ArgumentException>(() => PatternMarks.Notch(xy, 0, 1, 2, 0.5, loops, 3, 1e-6));
    }

    /// <summary>Pieces fill a row left to right and wrap when the next would pass the width; a piece wider than the width is refused.</summary>
    [Fact]
    public void LayoutPacking()
    {
        // The boxes are read as min x, min y, max x, max y, giving widths 60, 40 and 50 and
        // heights 10, 20 and 5.
        var placed = PatternLayout.Pack([new(0, 0, 60, 10), new(100, 100, 140, 120), new(0, 0, 50, 5)], 5, 100);
        // The second piece would end at 60 + 5 + 40 = 105, past 100, so it wraps to y = 10 + 5 =
        // 15. The third piece starts at 40 + 5 = 45 and ends at 95.
        Assert.Equal(new[] { (0.0, 0.0), (0.0, 15.0), (45.0, 15.0) }, placed.Select(q => (q.X, q.Y)));
        // The offset moves the second box's corner from (100, 100) to (0, 15).
        Assert.Equal((-100.0, -85.0), (placed[1].Dx, placed[1].Dy));
        // A piece 120 mm wide cannot fit a 100 mm row and is refused.
        Assert.Throws<ArgumentException>(() => PatternLayout.Pack([new(0, 0, 120, 10)], 5, 100));
    }
}
