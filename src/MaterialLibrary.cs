/*
 * Keeps a material catalog as JSON text in the document's string table and runs a command that
 * lists, stores, applies, deletes, imports or exports its entries. DocumentMaterials writes that
 * entry only after recording an undo event holding the previous text. The command gathers action,
 * name, path and Replace in an option loop and acts only when the user presses Enter. For the
 * editing actions, it then saves the whole catalog back.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace CynoVel;

internal static class DocumentMaterials
{
    internal const string Section = "CynoVel", Entry = "MaterialCatalog";

    internal static MaterialCatalog Read(RhinoDoc doc)
    {
        var text = doc.Strings.GetValue(Section, Entry);
        // A missing or empty entry yields a new catalog with version 1 and no materials.
        return string.IsNullOrEmpty(text) ? new MaterialCatalog() : MaterialCatalog.Parse(text);
    }

    /// <summary>
    /// Restoring goes back through SetRaw, so undoing also records the text it replaces. An entry
    /// that was missing is restored as an empty string, which Read treats as an empty catalog.
    /// </summary>
    private static void Undo(object? sender, CustomUndoEventArgs args) =>
        SetRaw(args.Document, (string)args.Tag);

    private static void SetRaw(RhinoDoc doc, string text)
    {
        var old = doc.Strings.GetValue(Section, Entry) ?? "";
        // The undo event is recorded before the string changes, so a failure to record throws and
        // leaves the stored text as it was.
        if (!doc.AddCustomUndoEvent("CynoVel materials", Undo, old))
            throw new InvalidOperationException("Could not record material catalog Undo.");
        doc.Strings.SetString(Section, Entry, text);
        doc.Modified = true;
    }

    /// <summary>
    /// Json validates and sorts the catalog in place before it is stored.
    /// </summary>
    internal static void Save(RhinoDoc doc, MaterialCatalog catalog) =>
        SetRaw(doc, catalog.Json());
}

[Guid("488842f3-28a0-468d-b093-246905ca761a")]
public sealed class MaterialsCommand : Command
{
    public override string EnglishName => "OPLMaterials";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        string[] actions = { "List", "Store", "Apply", "Delete", "Import", "Export" };
        var action = 0; var name = ""; var path = "";
        var replace = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
        using var get = new Rhino.Input.Custom.GetOption();
        get.SetCommandPrompt("Document material catalog; choose action and press Enter");
        get.AcceptNothing(true);
        var actionIndex = get.AddOptionList("Action", actions, 0);
        var nameIndex = get.AddOption("Name");
        var pathIndex = get.AddOption("File");
        get.AddOptionToggle("Replace", ref replace);
        while (true)
        {
            var result = get.Get();
            if (result == GetResult.Nothing) break;
            if (result != GetResult.Option) return get.CommandResult();
            var selected = get.Option().Index;
            if (selected == actionIndex)
                action = get.Option().CurrentListOptionIndex;
            // Name and File are asked for only when chosen, and each keeps its last value. A
            // cancelled prompt ends the command.
            if (selected == nameIndex &&
                RhinoGet.GetString("Material name", false, ref name) != Result.Success)
                return Result.Cancel;
            if (selected == pathIndex &&
                RhinoGet.GetString("Catalog JSON path", false, ref path) != Result.Success)
                return Result.Cancel;
        }
        try
        {
            // Reading happens after the option loop, so a stored catalog that fails Parse is
            // reported through the catch, even for List or Export.
            var catalog = DocumentMaterials.Read(doc);
            switch (actions[action])
            {
            case "List":
                RhinoApp.WriteLine("Document materials: {0}", catalog.Materials.Count);
                foreach (var material in catalog.Materials)
                {
                    // For orthotropic entries, YoungNPerM is shown as the warp value.
                    var calc = material.IsOrthotropic
                        ? $"WarpNPerM={material.YoungNPerM}, WeftNPerM={material.WeftNPerM}, ShearNPerM={material.ShearNPerM}"
                        : $"YoungNPerM={material.YoungNPerM}";
                    RhinoApp.WriteLine($"{material.DisplayLabel}: {calc}, Poisson={material.Poisson}, ThicknessMm={material.ThicknessMm}, PreserveBoundaries={material.PreserveBoundaries}");
                }
                break;
            case "Store":
                using (var select = Select("Select a linked piece with an OPLMaterial preset"))
                {
                    if (select.Get() != GetResult.Object) return select.CommandResult();
                    var source = select.Object(0).Object();
                    LinkedPattern.Read(doc, source);
                    var material = MaterialSettings.Read(source.Attributes) ??
                        throw new ArgumentException("Use OPLMaterial on this piece first.");
                    // An empty Name keeps the piece's own label; otherwise the preset read from
                    // the piece is renamed before Put.
                    if (!string.IsNullOrEmpty(name)) material.Label = name;
                    catalog.Put(material, replace.CurrentValue);
                    DocumentMaterials.Save(doc, catalog);
                }
                break;
            case "Apply":
                // Find runs before any selection, so an unknown name fails without prompting.
                var preset = catalog.Find(name);
                using (var select = Select("Select linked pieces that will store this material; run OPLSpring Material=Saved to calculate"))
                {
                    // Every selected piece is checked, and its new attributes prepared, before any
                    // is modified.
                    if (select.GetMultiple(1, 0) != GetResult.Object) return select.CommandResult();
                    var originals = new Dictionary<Guid, Rhino.DocObjects.ObjectAttributes>();
                    var replacements = new Dictionary<Guid, Rhino.DocObjects.ObjectAttributes>();
                    for (var i = 0; i < select.ObjectCount; i++)
                    {
                        var source = select.Object(i).Object();
                        LinkedPattern.Read(doc, source);
                        if (source.IsLocked || source.IsReference)
                            throw new ArgumentException("A selected piece is locked or referenced.");
                        originals[source.Id] = source.Attributes.Duplicate();
                        var attrs = source.Attributes.Duplicate();
                        attrs.SetUserString("CynoVel.MaterialPreset", PatternJson.Write(preset));
                        replacements[source.Id] = attrs;
                    }
                    var changed = new List<Guid>();
                    // If a modification fails, pieces already changed get their duplicated
                    // original attributes back, and then the error is rethrown to the outer catch.
                    try
                    {
                        foreach (var item in replacements)
                        {
                            if (!doc.Objects.ModifyAttributes(item.Key, item.Value, true))
                                throw new InvalidOperationException("Could not assign material.");
                            changed.Add(item.Key);
                        }
                    }
                    catch
                    {
                        foreach (var id in changed)
                            if (!doc.Objects.ModifyAttributes(id, originals[id], true))
                                RhinoApp.WriteLine("Could not restore attributes of {0}; use Undo.", id);
                        throw;
                    }
                    RhinoApp.WriteLine("Stored material on {0} pieces. Calculate with OPLSpring Material=Saved.", replacements.Count);
                }
                break;
            case "Delete":
                // Find throws for an unknown name, so nothing is removed or saved in that case.
                catalog.Materials.Remove(catalog.Find(name));
                DocumentMaterials.Save(doc, catalog);
                break;
            case "Import":
                // The size is checked in bytes before reading, and a missing file throws here and
                // is reported by the catch.
                if (new FileInfo(path).Length > 1_048_576)
                    throw new ArgumentException("Catalog file is too large.");
                var imported = MaterialCatalog.Parse(File.ReadAllText(path));
                // Merge works on a copy, so with Replace=No a name already in the document throws
                // before anything is saved.
                DocumentMaterials.Save(doc, catalog.Merge(imported, replace.CurrentValue));
                break;
            // Export only writes the file and leaves the document unchanged; Replace decides
            // whether an existing file is overwritten.
            case "Export": catalog.Export(path, replace.CurrentValue); break;
            }
            return Result.Success;
        }
        catch (Exception error)
        { RhinoApp.WriteLine("CynoVel: " + error.Message); return Result.Failure; }
    }

    /// <summary>
    /// The caller owns the returned GetObject and disposes it with using.
    /// </summary>
    private static Rhino.Input.Custom.GetObject Select(string prompt)
    {
        var get = new Rhino.Input.Custom.GetObject();
        get.SetCommandPrompt(prompt);
        get.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
        get.SubObjectSelect = false;
        return get;
    }
}
