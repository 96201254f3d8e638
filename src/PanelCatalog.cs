/*
 * Holds the panel's numeric input fields, material presets and tool definitions as static tables.
 * Each Tools entry pairs a stage and command name with a gate that inspects a PanelContext and an
 * action that receives a PanelRequest, and lists the fields it reads. Gates return null once every
 * condition holds and otherwise the text key of the first condition that fails, so chaining with
 * ?? fixes which reason is reported. ProTools is a separate flat list of command specs grouped by
 * category.
 */
namespace CynoVel;

using Rhino.Commands;
using Rhino.DocObjects;
using System.Text.Json;

internal static class PanelCatalog
{
    /// <summary>
    /// Static initializers run in textual order, so every field that Tools references, HoleLimit
    /// included, must be declared above Tools, or the array would capture an uninitialized value.
    /// Each field's first string is the id that PanelRequest.Value looks up among the entered
    /// values.
    /// </summary>
    internal static readonly PanelField Tolerance = new("tolerance", "recipe.tolerance", .1, 1e-6, 1000),
        MaxEdge = new("edge", "recipe.maxEdge", 0, 0, 1e6), Allowance = new("allowance", "recipe.allowance", 12, 0, 1e6),
        StrainLimit = new("limit", "advisor.limit", 5, 1e-3, 1000),
        Width = new("width", "recipe.width", 0, 0, 1e6), Gap = new("gap", "recipe.gap", 20, 0, 1e6),
        Young = new("young", "recipe.young", 3170, 1e-6, 1e12), Poisson = new("poisson", "recipe.poisson", .196, -.989, .4999),
        Thickness = new("thickness", "recipe.thickness", 0, 0, 1e3);
    /// <summary>
    /// Private, and read only by the closeHole tool below.
    /// </summary>
    private static readonly PanelField HoleLimit = new("hole", "field.hole", 50, 1e-3, 1e6);

    /// <summary>
    /// Order matters because Preset falls back to the first entry, cotton, for an unknown id. The
    /// last three entries share one literal value in the same position.
    /// </summary>
    internal static readonly MaterialPreset[] Presets =
    [
        new("cotton", "preset.cotton", "preset.cottonDesc", "Cotton 1", "IsotropicSpring", 3170, .196, 0, true),
        new("denim", "preset.denim", "preset.denimDesc", "Heavy Denim", "IsotropicSpring", 6500, .15, .6, true),
        new("jersey", "preset.jersey", "preset.jerseyDesc", "Stretch Jersey", "IsotropicSpring", 1200, .32, .5, false),
        new("leather", "preset.leather", "preset.leatherDesc", "Leather 1.5mm", "IsotropicSpring", 4200, .25, 1.5, true),
        new("conformal", "preset.conformal", "preset.conformalDesc", "Conformal", "Conformal", 3170, .196, 0, false),
        new("oxford600pu", "preset.oxford600pu", "preset.oxford600puDesc", "Oxford 600D PU", "IsotropicSpring", MaterialSettings.Oxford600DProxyNPerM, .2, 0, true),
        new("oxford600pvc", "preset.oxford600pvc", "preset.oxford600pvcDesc", "Oxford 600D PVC", "IsotropicSpring", MaterialSettings.Oxford600DProxyNPerM, .2, 0, true),
        new("poplin", "preset.poplin", "preset.poplinDesc", "Poplin", "IsotropicSpring", 3170, .196, 0, true),
        new("elastaneKnit", "preset.elastaneKnit", "preset.elastaneKnitDesc", "Elastane knit", "IsotropicSpring", 1200, .32, 0, false),
        new("polyRipstop", "preset.polyRipstop", "preset.polyRipstopDesc", "Polyester ripstop", "IsotropicSpring", 40881.02460397709, .2, 0, true),
        new("pvcTarpaulin", "preset.pvcTarpaulin", "preset.pvcTarpaulinDesc", "PVC-coated polyester", "IsotropicSpring", 40881.02460397709, .2, 0, true),
        new("tpuNylon", "preset.tpuNylon", "preset.tpuNylonDesc", "TPU-coated nylon", "IsotropicSpring", 40881.02460397709, .2, 0, true),
    ];

    /// <summary>
    /// With duplicate ids the earlier entry wins, and an unmatched id, including null, yields
    /// Presets[0] rather than null.
    /// </summary>
    internal static MaterialPreset Preset(string id) => Presets.FirstOrDefault(p => p.Id == id) ?? Presets[0];
    /// <summary>
    /// Searches Tools only, so an id found only in ProTools, such as "cut", returns null, and ids
    /// present in both arrays resolve to the Tools entry.
    /// </summary>
    internal static PanelTool? Get(string id) => Tools.FirstOrDefault(t => t.Id == id);
    /// <summary>
    /// Shared gate for tools that require c.Patterns.
    /// </summary>
    private static string? Patterns(PanelContext c) => c.Patterns ? null : "state.needPattern";
    /// <summary>
    /// The pattern condition is checked first, so a context failing both reports needPattern, not
    /// editable.
    /// </summary>
    private static string? EditablePatterns(PanelContext c) => Patterns(c) ?? (c.CanEdit ? null : "state.editable");

    /// <summary>
    /// For spring, the pattern and editable conditions are checked before requiring every selected
    /// object to pass HasSaved, and that last check passes when nothing is selected. strain returns
    /// the Code of the first issue in c.Checks for c.One whose Category is Link, Source or Pattern
    /// geometry, or null if there is none. check runs no command and maps c.Ready to Success with
    /// done or Failure with failed. Run options use r.Number, so a width of 1500.5 and a gap of 20
    /// give "_WidthMm=1500.5 _GapMm=20" in any culture.
    /// </summary>
    internal static readonly PanelTool[] Tools =
    [
        new("prepare", PanelStage.Prepare, "OPLMeshPrepare",
            c => PanelContext.IsSource(c.One) ? null : "state.invalidSelection",
            PanelOperations.Prepare, [Tolerance, MaxEdge]),
        new("closeHole", PanelStage.Prepare, "OPLMeshCloseHole",
            c => c.Mesh ? null : "state.needMesh",
            PanelOperations.CloseHole, [HoleLimit], "pro.closeHole.hint"),
        new("flatten", PanelStage.Material, "OPLFlatten",
            c => c.Mesh ? null : "state.needMesh",
            PanelOperations.Flatten),
        new("spring", PanelStage.Material, "OPLSpring",
            c => EditablePatterns(c) ?? (c.Selected.All(PanelContext.HasSaved) ? null : "state.needSaved"),
            r => PanelOperations.Run(r, "_Material=Saved", true, "OPLSpring")),
        new("allowance", PanelStage.Marks, "OPLAllowance", EditablePatterns,
            r => PanelOperations.Run(r, "_WidthMm=" + r.Number(Allowance), true, "OPLAllowance"), [Allowance]),
        new("tag", PanelStage.Marks, "OPLTag",
            c => EditablePatterns(c) ?? (c.One is null ? "state.needOne" : null),
            PanelOperations.Tag),
        new("marks", PanelStage.Marks, "OPLMarks", EditablePatterns,
            r => PanelOperations.Run(r, "_Action=Update", true, "OPLMarks")),
        new("check", PanelStage.Check, "OPLPatternCheck", Patterns,
            r => new(r.Context.Ready ? Result.Success : Result.Failure, r.Context.Ready ? "state.done" : "state.failed")),
        new("strain", PanelStage.Check, "OPLStrain",
            c => (Patterns(c) is { } advice) ? advice : c.One is { } one
                ? c.Checks[one.Id].FirstOrDefault(i => i.Category is "Link" or "Source" or "Pattern geometry")?.Code
                : "state.needOne",
            PanelOperations.Strain, [StrainLimit]),
        new("layout", PanelStage.Dxf, "OPLLayout",
            c => EditablePatterns(c) ?? (c.Ready ? null : "state.failed"),
            r => PanelOperations.Run(r, "_WidthMm=" + r.Number(Width) + " _GapMm=" + r.Number(Gap), true, "OPLLayout"), [Width, Gap]),
        new("export", PanelStage.Dxf, "OPLExport",
            c => Patterns(c) ?? (c.Ready ? null : "state.failed"), PanelOperations.Export),
    ];

    /// <summary>
    /// Several ids repeat those in Tools, but Get never searches this array. One command can back
    /// several entries, as OPLSplitPoint does three times with different _Action arguments, and
    /// both Links entries carry an empty command name.
    /// </summary>
    internal static readonly ProToolSpec[] ProTools =
    [
        new("cut", ProCategory.Cuts, "OPLCut", "pro.cut", "pro.cut.hint"),
        new("planeCut", ProCategory.Cuts, "OPLPlaneCut", "pro.planeCut", "pro.planeCut.hint"),
        new("curveCut", ProCategory.Cuts, "OPLCurveCut", "pro.curveCut", "pro.curveCut.hint"),
        new("splitPoint", ProCategory.Cuts, "OPLSplitPoint", "pro.splitPoint", "pro.splitPoint.hint"),
        new("removeSplitPoint", ProCategory.Cuts, "OPLSplitPoint", "pro.removeSplitPoint", "pro.removeSplitPoint.hint", "_Action=Remove"),
        new("moveSplitPoint", ProCategory.Cuts, "OPLSplitPoint", "pro.moveSplitPoint", "pro.moveSplitPoint.hint", "_Action=Move"),
        new("editCut", ProCategory.Cuts, "OPLEditCut", "pro.editCut", "pro.editCut.hint"),
        new("deleteCut", ProCategory.Cuts, "OPLDeleteCut", "pro.deleteCut", "pro.deleteCut.hint"),
        new("allowance", ProCategory.Marks, "OPLAllowance", "pro.allowance", "pro.allowance.hint", "", true, false),
        new("tag", ProCategory.Marks, "OPLTag", "pro.tag", "pro.tag.hint"),
        new("notch", ProCategory.Marks, "OPLNotch", "pro.notch", "pro.notch.hint"),
        new("grain", ProCategory.Marks, "OPLGrain", "pro.grain", "pro.grain.hint"),
        new("trace", ProCategory.Marks, "OPLTrace", "pro.trace", "pro.trace.hint"),
        new("marks", ProCategory.Marks, "OPLMarks", "pro.marks", "pro.marks.hint", "", true, false),
        new("check", ProCategory.Analysis, "OPLPatternCheck", "pro.check", "pro.check.hint", "", true, false),
        new("strain", ProCategory.Analysis, "OPLStrain", "pro.strain", "pro.strain.hint", "_Action=Report", true, false),
        new("inflate", ProCategory.Analysis, "OPLInflate", "inflation.title", "inflation.scope", "", false, false),
        new("layout", ProCategory.Analysis, "OPLLayout", "pro.layout", "pro.layout.hint", "", true, false),
        new("export", ProCategory.Analysis, "OPLExport", "pro.export", "pro.export.hint", "", true, false),
        new("prepare", ProCategory.Mesh, "OPLMeshPrepare", "pro.prepare", "pro.prepare.hint", "", false, false, true, false),
        new("meshCheck", ProCategory.Mesh, "OPLMeshCheck", "pro.meshCheck", "pro.meshCheck.hint", "", true, false, true, false),
        new("closeHole", ProCategory.Mesh, "OPLMeshCloseHole", "pro.closeHole", "pro.closeHole.hint", "", false, true, true, false),
        new("reduce", ProCategory.Mesh, "OPLMeshReduce", "pro.reduce", "pro.reduce.hint", "_TargetVertices=1500", false, false, true, false),
        new("material", ProCategory.Materials, "OPLMaterial", "pro.material", "pro.material.hint", "", false, false),
        new("materials", ProCategory.Materials, "OPLMaterials", "pro.materials", "pro.materials.hint", "", false, false, false, false),
        new("related", ProCategory.Links, "", "related.title", "related.hint", "", false, false, false, false),
        new("topologyDisplay", ProCategory.Links, "", "topology.title", "topology.hint", "", false, false, false, false),
    ];
}
