/*
 * Drives the material, material catalog and strain commands on pieces made by OPLFlatten
 * Method=Conformal, and also checks MaterialSettings, MaterialCatalog and PatternStrain directly.
 * Each command test builds a fresh document and flattens one or two copies of a paraboloid sheet
 * with the Flatten helper. It then reads back user strings, the document's catalog or the strain
 * map objects. Each piece holds its own material, read with MaterialSettings.Read from its
 * attributes, while the catalog belongs to the document and is read with DocumentMaterials.Read.
 * The tests check that both survive saving and reopening, and that undo restores the catalog. The
 * direct tests trace validation, merge rules and strain values on inputs whose answers are worked
 * out by hand.
 */
using CynoVel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

/// <summary>OPLMaterial, OPLMaterials and OPLStrain on patterns flattened with OPLFlatten Method=Conformal.</summary>
public class MaterialTests
{
    /// <summary>
    /// The name contains spaces, so it is wrapped in quotes to reach _SelName as one token.
    /// </summary>
    const string Piece = "\"CynoVel Conformal (research)\"";

    /// <summary>Adds a curved 200 mm square under each name and flattens it; returns all the document's patterns.</summary>
    static RhinoObject[] Flatten(RhinoDoc doc, params string[] names)
    {
        foreach (var name in names)
        {
            using var mesh = new Mesh();
            // The 5 × 5 vertices are 50 mm apart and span 200 mm. Height z = (dx² + dy²) / 400
            // about the centre (100, 100), so the centre stays at 0 and each corner rises to
            // (10000 + 10000) / 400 = 50 mm.
            for (int i = 0; i <= 4; i++) for (int j = 0; j <= 4; j++) mesh.Vertices.Add(j * 50, i * 50, (Math.Pow(j * 50 - 100, 2) + Math.Pow(i * 50 - 100, 2)) / 400);
            // Each cell, with a = i * 5 + j, is split along the diagonal from a to a + 6. That
            // gives 4 × 4 × 2 = 32 triangles, the count the strain tests expect.
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { int a = i * 5 + j; mesh.Faces.AddFace(a, a + 1, a + 6); mesh.Faces.AddFace(a, a + 6, a + 5); }
            doc.Objects.AddMesh(mesh, new ObjectAttributes { Name = name });
            Assert.Contains("CynoVel Conformal:", Host.Run(doc, $"OPLFlatten Method=Conformal _SelName {name} _Enter"));
        }
        // Returns every pattern in the document, not only those flattened in this call; with names
        // "a" and "b", both are returned.
        return Patterns(doc);
    }

    /// <summary>
    /// An object counts as a pattern when it carries a CynoVel.PatternData user string.
    /// </summary>
    static RhinoObject[] Patterns(RhinoDoc doc) =>
        doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Where(o => o.Attributes.GetUserString("CynoVel.PatternData") != null).ToArray();

    static RhinoObject[] Maps(RhinoDoc doc) =>
        doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Where(o => o.Attributes.Name == "OPL principal strain").ToArray();

    [Fact]
    public void MaterialStoresPresetAndRefusesInvalidPoisson()
    {
        var doc = Host.NewDocument();
        var id = Flatten(doc, "a")[0].Id;
        // With Orthotropic=Yes, a Poisson ratio of 0.6 is accepted together with the weft and
        // shear values.
        var output = Host.Run(doc, $"OPLMaterial _SelID {id} Label \"Canvas\" Poisson=0.6 YoungNPerM=5000 Orthotropic=Yes WeftNPerM=4000 ShearNPerM=300 ThicknessMm=0.5 PreserveBoundaries=Yes _Enter");
        Assert.Contains("Saved material Canvas.", output);
        var saved = MaterialSettings.Read(doc.Objects.FindId(id).Attributes)!;
        Assert.Equal(("Canvas", 0.6, 5000.0, 4000.0, 300.0, 0.5, true),
            (saved.Label, saved.Poisson, saved.YoungNPerM, saved.WeftNPerM!.Value, saved.ShearNPerM!.Value, saved.ThicknessMm, saved.PreserveBoundaries));
        // An isotropic Poisson of 0.6 is refused and the stored preset is kept.
        output = Host.Run(doc, $"OPLMaterial _SelID {id} Orthotropic=No _Enter");
        Assert.Contains("Poisson is outside the isotropic material range.", output);
        // The refused edit must leave weft and shear in place, so the stored preset still reads as
        // orthotropic.
        Assert.True(MaterialSettings.Read(doc.Objects.FindId(id).Attributes)!.IsOrthotropic);
    }

    [Fact]
    public void MaterialsStoreListApplyDeleteExportImportSurviveReopen()
    {
        var doc = Host.NewDocument();
        var pieces = Flatten(doc, "a", "b");
        Host.Run(doc, $"OPLMaterial _SelID {pieces[0].Id} Label \"Canvas\" Poisson=0.3 _Enter");
        Host.Run(doc, $"OPLMaterials Action=Store _Enter _SelID {pieces[0].Id} _Enter");
        // Storing a second time under the same label is refused unless Replace=Yes is given.
        Assert.Contains("Material exists; use Replace=Yes: Canvas", Host.Run(doc, $"OPLMaterials Action=Store _Enter _SelID {pieces[0].Id} _Enter"));
        // Name stores the same piece's material as a second catalog entry under a new label.
        Host.Run(doc, $"OPLMaterials Action=Store Name \"Ripstop\" _Enter _SelID {pieces[0].Id} _Enter");
        Assert.Contains("Ripstop: YoungNPerM=3170, Poisson=0.3", Host.Run(doc, "OPLMaterials Action=List _Enter"));
        // Name lookup ignores case, so "ripstop" finds "Ripstop". The Piece selection applies it
        // to both flattened pieces.
        Assert.Contains("Stored material on 2 pieces.", Host.Run(doc, $"OPLMaterials Action=Apply Name \"ripstop\" _Enter _SelName {Piece} _Enter"));
        Assert.All(Patterns(doc), p => Assert.Equal("Ripstop", MaterialSettings.Read(p.Attributes)!.Label));
        var dir = Directory.CreateTempSubdirectory().FullName;
        var json = Path.Combine(dir, "catalog.json");
        // The export is written while the catalog still holds Canvas and Ripstop, so the import
        // below can bring Canvas back.
        Host.Run(doc, $"OPLMaterials Action=Export File \"{json}\" _Enter");
        Host.Run(doc, "OPLMaterials Action=Delete Name \"Canvas\" _Enter");
        Assert.Equal(["Ripstop"], DocumentMaterials.Read(doc).Materials.Select(m => m.Label));
        // An entry with only a label is refused on import because of its missing required
        // properties.
        File.WriteAllText(Path.Combine(dir, "bad.json"), "{\"Version\":1,\"Materials\":[{\"Label\":\"X\"}]}");
        Assert.Contains("missing required properties", Host.Run(doc, $"OPLMaterials Action=Import File \"{Path.Combine(dir, "bad.json")}\" _Enter"));
        // Replace=Yes lets the imported Ripstop overwrite the one still in the catalog.
        Host.Run(doc, $"OPLMaterials Action=Import File \"{json}\" Replace=Yes _Enter");
        var file = Path.Combine(dir, "model.3dm");
        Assert.True(doc.Write3dmFile(file));
        var reopened = RhinoDoc.OpenFile(file);
        // The catalog and each piece's material are stored in the .3dm file, so the reopened
        // document reads them with no command run.
        Assert.Equal(["Canvas", "Ripstop"], DocumentMaterials.Read(reopened).Materials.Select(m => m.Label));
        Assert.All(Patterns(reopened), p => Assert.Equal("Ripstop", MaterialSettings.Read(p.Attributes)!.Label));
        // Undo of the import restores the catalog the import replaced.
        Assert.True(doc.Undo());
        // After undo only Ripstop remains, which is the catalog as it stood after the delete.
        Assert.Equal(["Ripstop"], DocumentMaterials.Read(doc).Materials.Select(m => m.Label));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void StrainReportMapCheckClear()
    {
        var doc = Host.NewDocument();
        var pieces = Flatten(doc, "a", "b");
        var report = Host.Run(doc, $"OPLStrain _SelName {Piece} _Enter");
        // Each piece gets one report line that counts how many of its 32 triangles exceed 5 %
        // principal strain.
        Assert.Equal(2, report.Split('\n').Count(l => l.Contains(": principal strain ") && l.Contains("/32 above 5%")));
        // No map has been made yet, so Check reports it as missing or stale.
        Assert.Contains("strain map Missing or stale", Host.Run(doc, $"OPLStrain Action=Check _SelName {Piece} _Enter"));
        Host.Run(doc, $"OPLStrain Action=Map _SelName {Piece} _Enter");
        // Mapping a second time, with a new limit, leaves one map per piece rather than two.
        Host.Run(doc, $"OPLStrain Action=Map LimitPercent=2 _SelName {Piece} _Enter");
        var maps = Maps(doc);
        // Each map's Owner user string holds its piece's id, so the two sorted id lists must
        // match.
        Assert.Equal(pieces.Select(p => p.Id.ToString()).Order(), maps.Select(m => m.Attributes.GetUserString(StrainCommand.Owner)).Order());
        // A map has one face for each of the piece's 32 triangles.
        Assert.All(maps, m => Assert.Equal(32, ((Mesh)m.Geometry).Faces.Count));
        var check = Host.Run(doc, $"OPLStrain Action=Check _SelName {Piece} _Enter");
        Assert.Equal(2, check.Split('\n').Count(l => l.EndsWith("strain map Current")));
        Host.Run(doc, $"OPLStrain Action=Clear _SelName {Piece} _Enter");
        Assert.Empty(Maps(doc));
    }

    static MaterialSettings Iso(string label) => new() { Label = label, Poisson = 0.3, YoungNPerM = 1000 };
    /// <summary>
    /// Iso leaves weft and shear unset; Ortho sets both, which makes it orthotropic.
    /// </summary>
    static MaterialSettings Ortho(string label) => new() { Label = label, Poisson = 0.3, YoungNPerM = 1000, WeftNPerM = 900, ShearNPerM = 50 };

    [Fact]
    public void CatalogValidateAndMergeRules()
    {
        // Labels are compared ignoring case, so "Canvas" and "canvas" clash.
        Assert.Throws<ArgumentException>(() => new MaterialCatalog { Materials = { Iso("Canvas"), Iso("canvas") } }.Validate());
        // An orthotropic entry is refused in a catalog left at its default version.
        Assert.Throws<ArgumentException>(() => new MaterialCatalog { Materials = { Ortho("Knit") } }.Validate());
        Assert.Throws<ArgumentException>(() => new MaterialCatalog { Version = 3 }.Validate());
        var catalog = new MaterialCatalog { Materials = { Iso("Canvas") } };
        var incoming = new MaterialCatalog { Version = 2, Materials = { Ortho("canvas"), Iso("Mesh") } };
        // A clash without Replace refuses the whole merge and leaves both catalogs as they were.
        Assert.Throws<ArgumentException>(() => catalog.Merge(incoming, false));
        Assert.Single(catalog.Materials);
        // With Replace, the incoming "canvas" takes the place of "Canvas" with its own spelling,
        // and "Mesh" is added after it. The merged catalog keeps the incoming version 2.
        var merged = catalog.Merge(incoming, true);
        Assert.Equal(2, merged.Version);
        Assert.Equal(["canvas", "Mesh"], merged.Materials.Select(m => m.Label));
        Assert.True(merged.Find("CANVAS").IsOrthotropic);
        // Merge returns a new catalog, so the original entry stays isotropic.
        Assert.False(catalog.Materials[0].IsOrthotropic);
        // Writing, parsing and writing again gives the same text.
        Assert.Equal(merged.Json(), MaterialCatalog.Parse(merged.Json()).Json());
    }

    [Theory]
    [InlineData("Canvas", 0.3, 1000, null, null, 0, true)]
    [InlineData("Knit", 0.9, 1000, 900.0, 50.0, 0, true)]
    [InlineData("Knit", 2, 1000, 900.0, 50.0, 0, false)]
    [InlineData("Knit", 0.3, 1000, 900.0, null, 0, false)]
    [InlineData("Canvas", 0.5, 1000, null, null, 0, false)]
    [InlineData(" Canvas", 0.3, 1000, null, null, 0, false)]
    public void MaterialSettingsValidateRules(string label, double poisson, double young, double? weft, double? shear, double thickness, bool valid)
    {
        // By row: isotropic 0.3 is valid; orthotropic allows 0.9 but not 2; weft without shear is
        // refused; isotropic 0.5 is refused; a label with a leading space is refused.
        var settings = new MaterialSettings { Label = label, Poisson = poisson, YoungNPerM = young, WeftNPerM = weft, ShearNPerM = shear, ThicknessMm = thickness };
        // Record.Exception catches any throw, so valid and invalid rows share one assertion.
        var error = Record.Exception(settings.Validate);
        if (valid) Assert.Null(error); else Assert.IsType<ArgumentException>(error);
    }

    [Fact]
    public void PatternStrainMeasure()
    {
        // A reference triangle tilted out of XY, flattened with 2x stretch along its first edge.
        var s = Math.Sqrt(0.5);
        // Both reference edges have length 1 and meet at a right angle. The flat copy has edges of
        // length 2 and 1, so the principal strains are 1 and 0. The area goes from 0.5 to 1, so
        // AreaChange is 1, and Peak is the larger strain.
        var stretched = PatternStrain.Measure(new P3(0, 0, 0), new P3(s, 0, s), new P3(0, 1, 0),
            new P3(5, 5, 0), new P3(7, 5, 0), new P3(5, 6, 0));
        Assert.Equal(0, stretched.Minimum, 12); Assert.Equal(1, stretched.Maximum, 12);
        Assert.Equal(1, stretched.AreaChange, 12); Assert.False(stretched.Reversed);
        Assert.Equal(1, stretched.Peak, 12);
        // Rotated and shrunk to 90 % keeps the shape; a mirrored copy is reversed.
        var shrunk = PatternStrain.Measure(new P3(0, 0, 0), new P3(1, 0, 0), new P3(0, 1, 0),
            new P3(0, 0, 0), new P3(0, 0.9, 0), new P3(-0.9, 0, 0));
        // The scale is 0.9 in every direction, so both principal strains are 0.9 − 1 = −0.1, and
        // Peak keeps the sign.
        Assert.Equal(-0.1, shrunk.Minimum, 12); Assert.Equal(-0.1, shrunk.Peak, 12);
        // Mirroring the third point to −y reverses the triangle's winding.
        Assert.True(PatternStrain.Measure(new P3(0, 0, 0), new P3(1, 0, 0), new P3(0, 1, 0),
            new P3(0, 0, 0), new P3(1, 0, 0), new P3(0, -1, 0)).Reversed);
        // Three collinear reference points have no area and are refused.
        Assert.Throws<ArgumentException>(() => PatternStrain.Measure(new P3(0, 0, 0), new P3(1, 0, 0), new P3(2, 0, 0),
            new P3(0, 0, 0), new P3(1, 0, 0), new P3(0, 1, 0)));
    }
}
