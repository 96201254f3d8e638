using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using TextBox = Eto.Forms.TextBox;

namespace CynoVel;

/// <summary>
/// Panel outcome the UI applies once a build has finished.
/// </summary>
sealed record PanelOutcome(Rhino.Commands.Result Result, string Message = null, Guid[] Selected = null, StrainCommand.Summary Strain = null, string LayoutState = null, object[] Arguments = null, string Detail = null, Guid PreferredMesh = default);

/// <summary>
/// State for one build: the pattern arguments plus the optional material settings.
/// </summary>
sealed record BuildRecipe(
    string PresetId,
    string Method,
    string Label,
    double YoungNPerM,
    double Poisson,
    double ThicknessMm,
    bool PreserveBoundaries,
    double AllowanceMm,
    string Tag,
    double WidthMm,
    double GapMm,
    double MeshToleranceMm,
    double MaxEdgeMm,
    double StrainLimitPercent,
    bool ForceRebuildFrom3D,
    CalculationMaterialMode MaterialMode = CalculationMaterialMode.Auto,
    MaterialSettings CatalogMaterial = null)
{
    /// <summary>
    /// Material settings from the recipe fields, starting from a copy of the catalog material when one is set.
    /// </summary>
    internal MaterialSettings Material()
    {
        // Only the fields assigned below are overridden; any other values on the catalog material
        // carry through to the result.
        MaterialSettings material = CatalogMaterial?.Copy() ?? new MaterialSettings();
        // A null or whitespace-only label becomes "Custom"; otherwise surrounding spaces are
        // dropped, so "  Felt " becomes "Felt".
        material.Label = string.IsNullOrWhiteSpace(Label) ? "Custom" : Label.Trim();
        // Recipe values always replace the catalog's, even when they are zero.
        material.YoungNPerM = YoungNPerM;
        material.Poisson = Poisson;
        material.ThicknessMm = ThicknessMm;
        material.PreserveBoundaries = PreserveBoundaries;
        // Validation runs after every override so it checks the combination actually returned.
        material.Validate();
        return material;
    }
}

/// <summary>
/// Auto keeps a saved orthotropic material and drops an isotropic one that differs from the recipe;
/// Saved keeps every saved material; Recipe always uses the recipe.
/// </summary>
enum CalculationMaterialMode { Auto, Saved, Recipe }

/// <summary>Expert cutting toggles. Default = both off.</summary>
sealed record ExpertCutOptions(bool SourceSpace = false, bool Subdivide = false);
