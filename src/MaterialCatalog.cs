/*
 * Holds a versioned list of material presets, loads it from JSON, edits it and writes it back.
 * Parse ends in Validate, Merge edits a parsed copy through Put, and Json validates and then sorts
 * before serializing. Put raises Version to 2 when an orthotropic entry goes in and never lowers
 * it.
 */
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace CynoVel;

internal sealed class MaterialCatalog
{
    [JsonRequired] public int Version = 1;
    [JsonRequired] public List<MaterialSettings> Materials = new();

    internal void Validate()
    {
        // Only versions 1 and 2 pass, and an empty list is valid.
        if ((Version is not 1 and not 2) ||
            Materials is null || Materials.Count > 256)
            throw new ArgumentException("Unsupported or oversized material catalog (maximum 256 entries).");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in Materials)
        {
            if (material is null) throw new ArgumentException("Null material entry.");
            material.Validate();
            // A version 2 catalog may still hold plain entries.
            if (Version == 1 && material.IsOrthotropic)
                throw new ArgumentException("Orthotropic material entries require catalog version 2.");
            // Names are compared ignoring case, so "Felt" and "FELT" collide.
            if (!names.Add(material.Label))
                throw new ArgumentException("Duplicate material name: " + material.Label);
        }
    }

    internal static MaterialCatalog Parse(string json)
    {
        if (json is null || json.Length > 1_048_576)
            throw new ArgumentException("Invalid catalog size.");
        var catalog = PatternJson.Read<MaterialCatalog>(json);
        if (catalog is null) throw new ArgumentException("Null catalog.");
        catalog.Validate();
        return catalog;
    }

    internal MaterialSettings Find(string name) =>
        Materials.Find(material => string.Equals(material.Label, name,
            StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("Unknown material: " + name);

    internal void Put(MaterialSettings material, bool replace)
    {
        material.Validate();
        var i = Materials.FindIndex(item => string.Equals(item.Label, material.Label,
            StringComparison.OrdinalIgnoreCase));
        // A match is replaced at its own index. At 256 entries a replacement still succeeds, but a
        // new name throws.
        if (i >= 0 && !replace)
            throw new ArgumentException("Material exists; use Replace=Yes: " + material.Label);
        if (i < 0 && Materials.Count >= 256)
            throw new ArgumentException("Material catalog is full (maximum 256 entries).");
        if (i >= 0) Materials[i] = material;
        else Materials.Add(material);
        if (material.IsOrthotropic) Version = 2;
    }

    internal MaterialCatalog Merge(MaterialCatalog incoming, bool replace)
    {
        incoming.Validate();
        // The JSON round trip yields a separate, revalidated copy, so if a later Put throws, this
        // catalog stays unchanged.
        var result = Parse(PatternJson.Write(this));
        foreach (var material in incoming.Materials) result.Put(material, replace);
        return result;
    }

    internal string Json()
    {
        Validate();
        // This sort reorders Materials in place, not just the output.
        Materials.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Label, b.Label));
        return PatternJson.Write(this);
    }

    internal void Export(string path, bool overwrite)
    {
        path = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Use a .json file.");
        var json = Json();
        // With overwrite false, an existing target makes the move throw, and the finally block
        // then deletes the leftover temporary file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, json, new UTF8Encoding(false));
            File.Move(temp, path, overwrite);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
