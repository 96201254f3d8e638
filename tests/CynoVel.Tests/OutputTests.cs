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
        for (int j = 0; j < 5; j++) for (int i = 0; i < 7; i++) mesh.Vertices.Add(i * 100, j * 100, 0.02 * (i - 3) * (i - 3) * 10);
        for (int j = 0; j < 4; j++) for (int i = 0; i < 6; i++) { int a = j * 7 + i; mesh.Faces.AddFace(a, a + 1, a + 8); mesh.Faces.AddFace(a, a + 8, a + 7); }
        mesh.Normals.ComputeNormals();
        doc.Objects.AddMesh(mesh, new ObjectAttributes { Name = "sheet" });
        string log = Host.Run(doc, "OPLFlatten Method=Conformal _SelName sheet _Enter\nOPLCut Start=3 End=31 _SelLast" + (allowance ? "\nOPLAllowance WidthMm=10 _SelName \"CynoVel cut piece\" _Enter" : ""));
        var pieces = doc.Objects.Where(o => o.Attributes.Name == "CynoVel cut piece").Select(o => o.Id).ToArray();
        Assert.True(pieces.Length == 2, log);
        return (doc, pieces);
    }

    [Fact]
    public void Debug()
    {
        var (doc, p) = Pieces();
        string log = Host.Run(doc, $"OPLTag Face=3 U=0.3 V=0.3 _SelID {p[0]}\nOPLNotch EdgeA=0 EdgeB=1 _SelID {p[0]}\nOPLMarks Action=Check");
        foreach (var o in doc.Objects) log += $"\n{o.Attributes.Name} {o.Geometry.GetType().Name} {(o.Geometry as TextEntity)?.TextHeight}";
        Assert.Fail(log);
    }
}
