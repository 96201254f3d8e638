/*
 * Lets the user pick one mesh and edit the material preset stored on it through command-line
 * options, then saves the result as JSON in a user string on that object. Each starting value
 * comes from the existing preset if one is read, otherwise from the object's own calculation user
 * strings, otherwise from a fixed default. Any exception is caught at the end of RunCommand,
 * printed and turned into a failed result.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Runtime.InteropServices;
using Rhino.DocObjects;

namespace CynoVel;

[Guid("29aa1401-bb57-4bb5-b6d3-1ab929835ce1")]
public sealed class MaterialCommand : Command
{
    public override string EnglishName => "OPLMaterial";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        using var get = new GetObject();
        get.SetCommandPrompt("Select the linked pattern that will store the material preset");
        get.GeometryFilter = ObjectType.Mesh;
        get.SubObjectSelect = false;
        if (get.Get() != GetResult.Object) return get.CommandResult();
        var source = get.Object(0).Object();
        try
        {
            // The return value is unused; an exception from it ends the command through the catch
            // below.
            LinkedPattern.Read(doc, source);
            var attrs = source.Attributes;
            var current = MaterialSettings.Read(attrs);
            // Option bounds limit input: Poisson to -10..10, and the stiffnesses to 1e-9..1e15.
            var poisson = new OptionDouble(
                current?.Poisson ?? LinkedPattern.Number(attrs, "Poisson", 0.196), -10, 10);
            var young = new OptionDouble(
                current?.YoungNPerM ?? LinkedPattern.Number(attrs, "YoungNPerM", 3170), 1e-9, 1e15);
            var weft = new OptionDouble(
                current?.WeftNPerM ?? LinkedPattern.Number(attrs, "WeftNPerM", MaterialSettings.DefaultWeft), 1e-9, 1e15);
            var shear = new OptionDouble(
                current?.ShearNPerM ?? LinkedPattern.Number(attrs, "ShearNPerM", MaterialSettings.DefaultShear), 1e-9, 1e15);
            var ortho = new OptionToggle(current?.IsOrthotropic ??
                attrs.GetUserString("CynoVel.Method") == "OrthotropicSpring",
                "No", "Yes");
            // Thickness may be zero, which is also its fallback.
            var thickness = new OptionDouble(
                current?.ThicknessMm ?? LinkedPattern.Number(attrs, "ThicknessMm", 0), 0, double.MaxValue);
            var preserve = new OptionToggle(current?.PreserveBoundaries ??
                attrs.GetUserString("CynoVel.PreserveBoundaries") == "Yes",
                "No", "Yes");
            var label = current?.Label ?? "Material";

            using var options = new GetOption();
            options.SetCommandPrompt("Edit the material preset (YoungNPerM is warp stiffness in orthotropic mode), then press Enter");
            options.AcceptNothing(true);
            var editLabel = options.AddOption("Label");
            options.AddOptionDouble("Poisson", ref poisson);
            options.AddOptionDouble("YoungNPerM", ref young);
            options.AddOptionToggle("Orthotropic", ref ortho);
            var editWeft = options.AddOptionDouble("WeftNPerM", ref weft);
            var editShear = options.AddOptionDouble("ShearNPerM", ref shear);
            options.AddOptionDouble("ThicknessMm", ref thickness);
            options.AddOptionToggle("PreserveBoundaries", ref preserve);
            // Records whether weft or shear was ever chosen, so switching Orthotropic off
            // afterwards still triggers the check after the loop.
            var editedOrthotropicTerm = false;
            while (true)
            {
                var result = options.Get();
                // Enter ends editing. Any other non-option result, such as cancel, leaves the
                // object untouched.
                if (result == GetResult.Nothing) break;
                if (result != GetResult.Option) return options.CommandResult();
                var selected = options.Option().Index;
                editedOrthotropicTerm |= selected == editWeft || selected == editShear;
                if (selected == editLabel &&
                    RhinoGet.GetString("Material label", false, ref label) != Result.Success)
                    return Result.Cancel;
            }
            // For example, editing WeftNPerM and then pressing Enter with Orthotropic=No throws,
            // and the catch reports it without saving.
            if (editedOrthotropicTerm && !ortho.CurrentValue)
                throw new ArgumentException("Enable Orthotropic=Yes to save weft or shear stiffness.");
            // Without Orthotropic, weft and shear are stored as null rather than as the edited
            // values.
            return Save(doc, source, new MaterialSettings {
                Label = label, Poisson = poisson.CurrentValue, YoungNPerM = young.CurrentValue,
                WeftNPerM = ortho.CurrentValue ? weft.CurrentValue : null,
                ShearNPerM = ortho.CurrentValue ? shear.CurrentValue : null,
                ThicknessMm = thickness.CurrentValue, PreserveBoundaries = preserve.CurrentValue });
        }
        catch (Exception error)
        { RhinoApp.WriteLine("CynoVel: " + error.Message); return Result.Failure; }
    }

    internal static Result Save(RhinoDoc doc, RhinoObject pattern, MaterialSettings saved)
    {
        // Validation runs first, so an invalid preset throws before the document is touched.
        saved.Validate();
        // The preset goes onto a duplicate, which then replaces the object's attributes through
        // the object table.
        using var attrs = pattern.Attributes.Duplicate();
        // Any existing preset under this key is overwritten.
        attrs.SetUserString("CynoVel.MaterialPreset", PatternJson.Write(saved));
        if (!doc.Objects.ModifyAttributes(pattern.Id, attrs, true))
            return Result.Failure;
        RhinoApp.WriteLine("Saved material {0}. Apply it with OPLSpring Material=Saved.", saved.Label);
        return Result.Success;
    }
}
