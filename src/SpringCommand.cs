/*
 * Re-flattens linked pattern pieces with a membrane solver and writes the result back onto the
 * same objects. Each piece resolves its material in order of preference: options changed in this
 * run, the saved preset, values stored on the piece, then built-in defaults. The piece's parent 3D
 * points, offset by thickness, are mapped onto its pattern vertices and solved. The result is
 * rotated and moved onto the previous layout, then checked for flipped triangles. Every piece is
 * solved and staged before Commit swaps geometry and attributes, and a failed swap restores the
 * pieces already changed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Globalization;

namespace CynoVel;

[System.Runtime.InteropServices.Guid("b42bd5ca-30d6-4939-a297-152249b2e03a")]
public sealed class SpringCommand : Command
{
    public override string EnglishName => "OPLSpring";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        using var pick = new GetObject();
        pick.SetCommandPrompt("Select linked pattern pieces for Spring");
        pick.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
        pick.SubObjectSelect = false;
        // These defaults match the fallbacks used when resolving values, so an option that was
        // never touched has no effect.
        var poisson = new OptionDouble(0.196, -10, 10);
        var youngPerM = new OptionDouble(3170, 1e-9, 1e15);
        var weftPerM = new OptionDouble(MaterialSettings.DefaultWeft, 1e-9, 1e15);
        var shearPerM = new OptionDouble(MaterialSettings.DefaultShear, 1e-9, 1e15);
        var thickness = new OptionDouble(0.0, 0.0, double.MaxValue);
        var preserveBoundaries = new OptionToggle(false, "No", "Yes");
        int poissonOption = pick.AddOptionDouble("Poisson", ref poisson);
        int youngOption = pick.AddOptionDouble("YoungNPerM", ref youngPerM);
        int weftOption = pick.AddOptionDouble("WeftNPerM", ref weftPerM);
        int shearOption = pick.AddOptionDouble("ShearNPerM", ref shearPerM);
        int thicknessOption = pick.AddOptionDouble("ThicknessMm", ref thickness);
        int boundariesOption = pick.AddOptionToggle("PreserveBoundaries", ref preserveBoundaries);
        int materialOption = pick.AddOptionList("Material", new[] { "Current", "Saved" }, 0);
        bool saved = false;
        // Holds the index of each option touched in this run; only those options override preset
        // or stored values.
        var changed = new HashSet<int>();
        GetResult result;
        do
        {
            // GetMultiple(1, 0) needs at least one object and sets no upper limit.
            result = pick.GetMultiple(1, 0);
            if (result != GetResult.Option) break;
            changed.Add(pick.Option().Index);
            if (pick.Option().Index == materialOption)
                saved = pick.Option().CurrentListOptionIndex == 1;
        } while (true);
        if (result != GetResult.Object) return pick.CommandResult();
        var updates = new List<Update>();
        try
        {
            for (int selection = 0; selection < pick.ObjectCount; selection++)
            {
                var obj = pick.Object(selection).Object();
                var data = LinkedPattern.Read(doc, obj);
                var current = obj.Attributes;
                // With Material=Saved, a piece without a preset aborts the whole run before
                // anything is changed.
                var preset = saved ? MaterialSettings.Read(current) ?? throw new ArgumentException("A selected piece has no saved material preset.") : null;
                bool orthotropic = preset?.IsOrthotropic == true || current.GetUserString("CynoVel.Method") == "OrthotropicSpring";
                if (!orthotropic && (changed.Contains(weftOption) || changed.Contains(shearOption)))
                    throw new ArgumentException("WeftNPerM and ShearNPerM require orthotropic Spring.");
                // Example: with Poisson untouched and no preset, the piece's stored Poisson value
                // is used, falling back to 0.196.
                double poissonValue = changed.Contains(poissonOption) ? poisson.CurrentValue : preset?.Poisson ?? LinkedPattern.Number(current, "Poisson", 0.196);
                double young = changed.Contains(youngOption) ? youngPerM.CurrentValue : preset?.YoungNPerM ?? LinkedPattern.Number(current, "YoungNPerM", 3170);
                double thicknessValue = changed.Contains(thicknessOption) ? thickness.CurrentValue : preset?.ThicknessMm ?? LinkedPattern.Number(current, "ThicknessMm", 0);
                bool preserve = changed.Contains(boundariesOption) ? preserveBoundaries.CurrentValue : preset?.PreserveBoundaries ?? current.GetUserString("CynoVel.PreserveBoundaries") == "Yes";
                // The comparisons are negated so NaN fails them as well.
                if (!(thicknessValue >= 0) || !(young > 0))
                    throw new ArgumentException("Invalid saved material parameters");
                // Isotropic Poisson must be finite and within -0.989 to 0.4999; orthotropic
                // materials skip this check.
                if (!orthotropic && (!double.IsFinite(poissonValue) || poissonValue < -0.989 || poissonValue > 0.4999))
                    throw new ArgumentException("Poisson is outside the isotropic material range.");
                if (orthotropic && data.GrainNeedsReview)
                    throw new ArgumentException("Grain reference was lost after a cut; assign OPLGrain before orthotropic Spring");
                var material = orthotropic
                    ? new OrthotropicMaterial(young,
                        changed.Contains(weftOption) ? weftPerM.CurrentValue : preset?.WeftNPerM ?? LinkedPattern.Number(current, "WeftNPerM", MaterialSettings.DefaultWeft),
                        changed.Contains(shearOption) ? shearPerM.CurrentValue : preset?.ShearNPerM ?? LinkedPattern.Number(current, "ShearNPerM", MaterialSettings.DefaultShear),
                        poissonValue)
                    : null;
                if (thicknessValue > 0 && !LinkedPattern.StandardUnits(doc.ModelUnitSystem))
                    throw new ArgumentException("ThicknessMm requires a standard length unit");
                // Millimetres are converted to model units, e.g. 2 mm in a centimetre model gives
                // 0.2.
                double thicknessModelUnits = thicknessValue == 0 ? 0 :
                    thicknessValue * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
                // The offset works on source-indexed points and is mapped to pattern vertices
                // through VertexSources afterwards.
                var thicknessParent = ThicknessOffset.Apply(
                    LinkedPattern.ParentPoints(data, doc),
                    new List<int[]>(data.SourceFaces),
                    thicknessModelUnits);
                var parent = new P3[data.VertexSources.Length];
                for (int vertex = 0; vertex < parent.Length; vertex++)
                    parent[vertex] = thicknessParent[data.VertexSources[vertex]];
                var geometry = (Mesh)obj.Geometry;
                var initial = new double[parent.Length, 2];
                for (int vertex = 0; vertex < parent.Length; vertex++)
                {
                    var point = geometry.Vertices.Point3dAt(vertex);
                    // Every current vertex must lie within the absolute tolerance of Z = 0.
                    if (Math.Abs(point.Z) > doc.ModelAbsoluteTolerance) throw new ArgumentException("Spring requires a pattern in the World XY plane");
                    initial[vertex, 0] = point.X;
                    initial[vertex, 1] = point.Y;
                }
                var triangles = new List<int[]>(data.Triangles);
                int grainStart = data.GrainStart, grainEnd = data.GrainEnd;
                // Reference anchors are chosen whenever an orthotropic piece has no stored grain
                // pair. Isotropic pieces always get chosen anchors, and only stored grain sets
                // anchorGrain.
                if (orthotropic && (grainStart < 0 || grainEnd < 0))
                    PatternCore.ChooseReferenceAnchors(triangles, out grainStart, out grainEnd);
                if (!orthotropic)
                    PatternCore.ChooseReferenceAnchors(triangles, out grainStart, out grainEnd);
                bool anchorGrain = orthotropic && data.GrainStart >= 0 && data.GrainEnd >= 0;
                var solution = RemoteMembrane.Solve(parent, triangles, poissonValue, material, grainStart, grainEnd, anchorGrain, preserve);
                if (!solution.Converged) throw new InvalidOperationException("Spring did not converge");
                Align(solution.UV, initial, anchorGrain, grainStart, grainEnd);
                for (int triangle = 0; triangle < triangles.Count; triangle++)
                {
                    var t = triangles[triangle];
                    // This is twice the signed UV area of the triangle; it must be positive, so
                    // zero, negative and NaN all fail.
                    double area = (solution.UV[t[1], 0] - solution.UV[t[0], 0]) * (solution.UV[t[2], 1] - solution.UV[t[0], 1]) -
                                  (solution.UV[t[2], 0] - solution.UV[t[0], 0]) * (solution.UV[t[1], 1] - solution.UV[t[0], 1]);
                    if (!(area > 0)) throw new InvalidOperationException("Spring produced a flipped triangle");
                }
                var attrs = current.Duplicate();
                LinkedPattern.Write(attrs, data);
                Set(attrs, "Method", orthotropic ? "OrthotropicSpring" : "IsotropicSpring");
                Set(attrs, "Poisson", poissonValue);
                Set(attrs, "YoungNPerM", young);
                if (material is not null)
                {
                    Set(attrs, "WeftNPerM", material.Weft);
                    Set(attrs, "ShearNPerM", material.Shear);
                }
                Set(attrs, "ThicknessMm", thicknessValue);
                Set(attrs, "Thickness", thicknessValue);
                Set(attrs, "PreserveBoundaries", preserve ? "Yes" : "No");
                Set(attrs, "AverageEnergyNPerM", young * solution.AverageEnergyPerYoung);
                Set(attrs, "BoundaryMaximumError", solution.BoundaryMaximumError);
                Set(attrs, "QuadraticSteps", solution.QuadraticCommitted ? 1 : 0);
                Set(attrs, "QuadraticResidualImprovements", solution.QuadraticResidualImproved ? 1 : 0);
                // The original mesh and attributes are kept with each update so Commit can restore
                // them.
                updates.Add(new Update
                {
                    Id = obj.Id,
                    Original = ((Mesh)obj.Geometry).DuplicateMesh(),
                    Before = current.Duplicate(),
                    Output = LinkedPattern.MakeMesh(solution.UV, data.Triangles),
                    After = attrs,
                });
            }
            // Commit runs only after every piece has solved and passed its checks, so one failing
            // piece leaves the document untouched.
            Commit(doc, updates);
            LinkedOutline.Invalidate(doc, updates.ConvertAll(update => update.Id));
            LinkedMarks.Invalidate(doc, updates.ConvertAll(update => update.Id));
            RhinoApp.WriteLine("CynoVel Spring updated {0} linked pieces", updates.Count);
            doc.Views.Redraw();
            return Result.Success;
        }
        catch (Exception error)
        {
            RhinoApp.WriteLine("CynoVel: " + error.Message);
            return Result.Failure;
        }
        finally
        {
            // Staged meshes are disposed whether the run succeeds or fails.
            foreach (var update in updates) update.Dispose();
        }
    }

    /// <summary>
    /// Invariant culture writes numbers with a period as the decimal separator, whatever the system
    /// locale.
    /// </summary>
    private static void Set(ObjectAttributes attrs, string name, object value)
    {
        attrs.SetUserString("CynoVel." + name,
            Convert.ToString(value, CultureInfo.InvariantCulture)!);
    }

    private sealed class Update : IDisposable
    {
        internal Guid Id;
        internal Mesh Original = null!;
        internal Mesh Output = null!;
        internal ObjectAttributes Before = null!;
        internal ObjectAttributes After = null!;

        public void Dispose()
        {
            Original.Dispose();
            Output.Dispose();
        }
    }

    /// <summary>
    /// An update is added to done right after its geometry is replaced. If the attribute write then
    /// fails, that piece's geometry is still restored along with the earlier ones.
    /// </summary>
    private static void Commit(RhinoDoc doc, List<Update> updates)
    {
        var done = new List<Update>();
        try
        {
            foreach (var update in updates)
            {
                if (!doc.Objects.Replace(update.Id, update.Output))
                    throw new InvalidOperationException("Could not replace pattern geometry");
                done.Add(update);
                if (!doc.Objects.ModifyAttributes(update.Id, update.After, true))
                    throw new InvalidOperationException("Could not save pattern data");
            }
        }
        catch
        {
            foreach (var update in done)
            {
                doc.Objects.Replace(update.Id, update.Original);
                doc.Objects.ModifyAttributes(update.Id, update.Before, true);
            }
            throw;
        }
    }

    /// <summary>
    /// Moves the solved layout onto the previous one. Both centroids are found, then uv is rotated
    /// about its own centroid and moved onto the initial centroid. With grain, the angle is the
    /// direction from vertex a to b in the initial layout. Without grain, atan2(cross, dot) gives
    /// the rotation that best lines up the centred points, e.g. cross 0 and dot &gt; 0 give angle
    /// 0, a pure translation.
    /// </summary>
    private static void Align(double[,] uv, double[,] initial, bool grain, int a, int b)
    {
        double sx = 0, sy = 0, tx = 0, ty = 0;
        int count = uv.GetLength(0);
        for (int i = 0; i < count; i++)
        {
            sx += uv[i, 0]; sy += uv[i, 1];
            tx += initial[i, 0]; ty += initial[i, 1];
        }
        sx /= count; sy /= count; tx /= count; ty /= count;
        double dot = 0, cross = 0;
        for (int i = 0; i < count; i++)
        {
            double px = uv[i, 0] - sx, py = uv[i, 1] - sy;
            double qx = initial[i, 0] - tx, qy = initial[i, 1] - ty;
            dot += px * qx + py * qy;
            cross += px * qy - py * qx;
        }
        double angle = grain ?
            Math.Atan2(initial[b, 1] - initial[a, 1], initial[b, 0] - initial[a, 0]) :
            Math.Atan2(cross, dot);
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        for (int i = 0; i < count; i++)
        {
            double px = uv[i, 0] - sx, py = uv[i, 1] - sy;
            uv[i, 0] = cos * px - sin * py + tx;
            uv[i, 1] = sin * px + cos * py + ty;
        }
    }
}
