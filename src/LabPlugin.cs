/*
 * Registers the plug-in's dockable pattern panel and adds a research command that flattens
 * selected meshes into planar pattern meshes. The plug-in loads at startup, registers the panel
 * with a drawn icon, and opens the panel once on the first idle event. The command collects method
 * and material options, copies and prepares each selected mesh, and passes its vertices and
 * triangles to PatternCore. It records the method, material values and linked 3D data as user
 * strings on each result. Every selected mesh is flattened before any object is added to the
 * document, so a failure on any one of them leaves the document unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

namespace CynoVel
{
    [SupportedOSPlatform("windows")]
    public sealed class LabPlugin : PlugIn
    {
        /// <summary>
        /// Guards against subscribing the idle handler twice if OnLoad runs more than once on the
        /// same instance.
        /// </summary>
        private bool startupHookRegistered;

        /// <summary>
        /// Set in OnLoad, so it stays null until the plug-in has loaded.
        /// </summary>
        internal static LabPlugin Instance { get; private set; }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            Instance = this;
            // The panel is registered before the idle hook is added, so it already exists when
            // OnStartupIdle opens it. A null icon from CreatePanelIcon is passed through
            // unchanged.
            Panels.RegisterPanel(this, typeof(PatternPanel), "JalteRo",
                CreatePanelIcon(), PanelType.PersistAndHide);
            if (!startupHookRegistered)
            {
                startupHookRegistered = true;
                RhinoApp.Idle += OnStartupIdle;
            }
            return LoadReturnCode.Success;
        }

        [SupportedOSPlatform("windows")]
        private static Icon CreatePanelIcon()
        {
            try
            {
                // Draws a 32×32 icon: a filled blue square, a white four-sided outline and a
                // lighter diagonal line across that outline.
                using (Bitmap bitmap = new Bitmap(32, 32, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.Clear(Color.Transparent);
                        using (SolidBrush blue = new SolidBrush(Color.FromArgb(255, 37, 99, 235)))
                        {
                            g.FillRectangle(blue, 2, 2, 28, 28);
                            using (Pen paper = new Pen(Color.White, 2.2f))
                            {
                                g.DrawPolygon(paper, new PointF[]
                                {
                                    new PointF(7, 24), new PointF(11, 8),
                                    new PointF(21, 8), new PointF(25, 24)
                                });
                                using (Pen seam = new Pen(Color.FromArgb(220, 147, 197, 253), 1.5f))
                                {
                                    g.DrawLine(seam, 11, 8, 25, 24);
                                }
                            }
                        }
                    }
                    // GetHicon makes an icon handle from the finished bitmap. Clone gives the
                    // caller its own Icon object, and the bitmap is disposed when the using block
                    // ends.
                    Icon icon = Icon.FromHandle(bitmap.GetHicon());
                    return (Icon)icon.Clone();
                }
            }
            catch
            {
                // Any drawing or handle failure yields a null icon instead of stopping the plug-in
                // from loading.
                return null;
            }
        }

        private void OnStartupIdle(object sender, EventArgs e)
        {
            // The handler removes itself first, so the panel opens on the first idle event only
            // and not on every later one.
            RhinoApp.Idle -= OnStartupIdle;
            PatternPanelCommand.OpenNativePanel();
        }
    }

    [Guid("c5fbdcd7-ab88-4ab4-b321-d2a3095d8013")]
    public sealed class FlattenCommand : Command
    {
        public override string EnglishName { get { return "OPLFlatten"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select research meshes; not a production pattern tool");
            go.GeometryFilter = ObjectType.Mesh;
            go.SubObjectSelect = false;
            string[] modes = new string[] { "Conformal", "EdgeSpring", "Projection",
                "ReferenceConformal", "IsotropicSpring", "OrthotropicSpring" };
            int modeIndex = 0;
            // The method list is the only option whose choice must be copied out by hand. The
            // OptionDouble, OptionInteger and OptionToggle values are updated through their
            // references.
            int methodOption = go.AddOptionList("Method", modes, modeIndex);
            OptionDouble poisson = new OptionDouble(0.196, -0.989, 0.4999);
            OptionDouble youngNPerM = new OptionDouble(3170.0, 1e-9, 1e15);
            go.AddOptionDouble("Poisson", ref poisson);
            go.AddOptionDouble("YoungNPerM", ref youngNPerM);
            OptionDouble thicknessMm = new OptionDouble(0.0, 0.0, double.MaxValue);
            go.AddOptionDouble("ThicknessMm", ref thicknessMm);
            OptionToggle preserveBoundaries = new OptionToggle(false, "No", "Yes");
            go.AddOptionToggle("PreserveBoundaries", ref preserveBoundaries);
            OptionDouble warpN = new OptionDouble(3475.0, 1e-9, 1e15);
            OptionDouble weftN = new OptionDouble(MaterialSettings.DefaultWeft, 1e-9, 1e15);
            OptionDouble shearN = new OptionDouble(MaterialSettings.DefaultShear, 1e-9, 1e15);
            OptionDouble warpPoisson = new OptionDouble(0.215, -10.0, 10.0);
            // A value of -1 means no grain vertex. Once either GrainStart or GrainEnd is set, both
            // must be valid vertex indices of the selected mesh.
            OptionInteger grainStart = new OptionInteger(-1, -1, int.MaxValue);
            OptionInteger grainEnd = new OptionInteger(-1, -1, int.MaxValue);
            go.AddOptionDouble("WarpNPerM", ref warpN);
            go.AddOptionDouble("WeftNPerM", ref weftN);
            go.AddOptionDouble("ShearNPerM", ref shearN);
            go.AddOptionDouble("WarpPoisson", ref warpPoisson);
            go.AddOptionInteger("GrainStart", ref grainStart);
            go.AddOptionInteger("GrainEnd", ref grainEnd);

            GetResult res;
            // GetMultiple(1, 0) requires at least one mesh and sets no upper limit. Each option
            // click returns GetResult.Option and the prompt is shown again.
            while ((res = go.GetMultiple(1, 0)) == GetResult.Option)
            {
                if (go.Option().Index == methodOption) modeIndex = go.Option().CurrentListOptionIndex;
            }
            if (res != GetResult.Object) return go.CommandResult();

            // Results are collected here and only added to the document after every mesh has been
            // flattened.
            List<Tuple<Mesh, ObjectAttributes, CoreResult>> outputs =
                new List<Tuple<Mesh, ObjectAttributes, CoreResult>>();
            // Only IsotropicSpring and OrthotropicSpring count as material modes. The other
            // methods skip the thickness, convergence and material-attribute handling.
            bool orthotropic = modes[modeIndex] == "OrthotropicSpring";
            bool material = orthotropic || modes[modeIndex] == "IsotropicSpring";
            bool preserve = preserveBoundaries.CurrentValue;
            OrthotropicMaterial orthotropicMaterial = null;
            try
            {
                if (orthotropic)
                {
                    orthotropicMaterial = new OrthotropicMaterial(warpN.CurrentValue,
                        weftN.CurrentValue, shearN.CurrentValue, warpPoisson.CurrentValue);
                    // Grain vertex indices belong to one specific mesh, so they cannot be applied
                    // to a multi-mesh selection.
                    if ((grainStart.CurrentValue >= 0 || grainEnd.CurrentValue >= 0) &&
                        go.ObjectCount != 1)
                    {
                        throw new ArgumentException("Select one mesh when specifying a grain edge");
                    }
                }
                double thickness = 0.0;
                // A thickness of 0, the default, leaves thickness at 0.0, and no unit check is
                // made.
                if (material && thicknessMm.CurrentValue > 0.0)
                {
                    if (doc.ModelUnitSystem == UnitSystem.None ||
                        doc.ModelUnitSystem == UnitSystem.CustomUnits ||
                        (int)doc.ModelUnitSystem == 255)
                    {
                        throw new ArgumentException("ThicknessMm requires a standard document length unit");
                    }
                    // Converts millimetres into model units. For example, 2 mm in an inch document
                    // gives 2 × (1/25.4) ≈ 0.0787.
                    thickness = thicknessMm.CurrentValue *
                        RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
                }
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    ObjRef obj = go.Object(i);
                    // Meshes that carry a strain-pattern id are refused, so the command works on
                    // source meshes only.
                    if (obj.Object().Attributes.GetUserString("CynoVel.StrainPatternId") != null)
                    {
                        throw new ArgumentException("Select a source mesh instead of a strain map.");
                    }
                    // The duplicate is what gets cleaned and flattened, so the document object is
                    // never modified. It is disposed once its output has been built.
                    Mesh source = obj.Mesh().DuplicateMesh();
                    Point3d grainStartPoint = Point3d.Unset;
                    Point3d grainEndPoint = Point3d.Unset;
                    bool hasGrainEdge = orthotropic &&
                        (grainStart.CurrentValue >= 0 || grainEnd.CurrentValue >= 0);
                    if (hasGrainEdge)
                    {
                        if (grainStart.CurrentValue < 0 || grainEnd.CurrentValue < 0 ||
                            grainStart.CurrentValue >= source.Vertices.Count ||
                            grainEnd.CurrentValue >= source.Vertices.Count)
                        {
                            throw new ArgumentException("GrainStart and GrainEnd require valid source mesh vertex indices");
                        }
                        // The grain positions are captured before Prepare and matched again by
                        // exact position afterwards. This way the grain edge follows its points
                        // even if Prepare changes the vertex list.
                        grainStartPoint = source.Vertices.Point3dAt(grainStart.CurrentValue);
                        grainEndPoint = source.Vertices.Point3dAt(grainEnd.CurrentValue);
                    }
                    MeshCheckCommand.Prepare(source);
                    int grainStartIndex = -1;
                    int grainEndIndex = -1;
                    P3[] nodes = new P3[source.Vertices.Count];
                    for (int v = 0; v < nodes.Length; v++)
                    {
                        Point3d point = source.Vertices.Point3dAt(v);
                        nodes[v] = new P3(point.X, point.Y, point.Z);
                        // Matching uses exact Point3d equality. If several vertices share the
                        // position, the last matching index is kept.
                        if (hasGrainEdge && point == grainStartPoint) grainStartIndex = v;
                        if (hasGrainEdge && point == grainEndPoint) grainEndIndex = v;
                    }
                    if (hasGrainEdge && (grainStartIndex < 0 || grainEndIndex < 0))
                    {
                        throw new ArgumentException("The selected grain edge did not survive mesh cleanup");
                    }
                    // Only corners A, B and C are read, so each face is taken as a triangle.
                    int[][] faces = new int[source.Faces.Count][];
                    for (int f = 0; f < faces.Length; f++)
                    {
                        MeshFace mf = source.Faces[f];
                        faces[f] = new[] { mf.A, mf.B, mf.C };
                    }
                    // The orthotropic path takes the material object and the grain vertex pair.
                    // All other modes pass the method name and the Poisson value.
                    CoreResult r = orthotropic
                        ? PatternCore.FlattenOrthotropic(nodes, faces, orthotropicMaterial,
                            thickness, grainStartIndex, grainEndIndex, preserve)
                        : PatternCore.Flatten(nodes, faces, modes[modeIndex], poisson.CurrentValue,
                            thickness, preserve);
                    // A non-converged material solve aborts the whole command through the catch
                    // below, so no mesh from this run is added.
                    if (material && !r.Converged)
                    {
                        throw new InvalidOperationException("Material optimizer did not reach the research convergence criterion");
                    }
                    if (r.FlippedTriangles > 0)
                    {
                        throw new InvalidOperationException("Output has flipped/degenerate triangles; no geometry added");
                    }
                    // Output vertices keep the same order as nodes, so the face index triples can
                    // be reused unchanged. Compact runs only after all faces have been added.
                    Mesh output = new Mesh();
                    output.Vertices.UseDoublePrecisionVertices = true;
                    for (int v = 0; v < nodes.Length; v++)
                    {
                        // UV gives each vertex's planar position, and z is always 0.
                        output.Vertices.Add(r.UV[v, 0], r.UV[v, 1], 0);
                    }
                    foreach (int[] f in faces)
                    {
                        output.Faces.AddFace(f[0], f[1], f[2]);
                    }
                    output.Normals.ComputeNormals();
                    output.Compact();
                    ObjectAttributes attributes = new ObjectAttributes();
                    attributes.Name = "CynoVel " + modes[modeIndex] + " (research)";
                    // The linked data stores the 3D nodes, the faces, the source object id and the
                    // document units with the flat mesh.
                    LinkedPatternData linkedData = LinkedPattern.Create(
                        nodes, faces, obj.ObjectId, doc.ModelUnitSystem);
                    linkedData.GrainStart = grainStartIndex;
                    linkedData.GrainEnd = grainEndIndex;
                    LinkedPattern.Write(attributes, linkedData);
                    attributes.SetUserString("CynoVel.SourceId", obj.ObjectId.ToString());
                    attributes.SetUserString("CynoVel.Method", modes[modeIndex]);
                    attributes.SetUserString("CynoVel.Validation",
                        "Research prototype; not ExactFlat-compatible or production-validated");
                    if (material)
                    {
                        // In orthotropic mode the material's Poisson and Warp values are stored
                        // under the Poisson and YoungNPerM keys.
                        attributes.SetUserString("CynoVel.Poisson",
                            (orthotropic ? orthotropicMaterial.Poisson : poisson.CurrentValue)
                            .ToString("R", CultureInfo.InvariantCulture));
                        attributes.SetUserString("CynoVel.YoungNPerM",
                            (orthotropic ? orthotropicMaterial.Warp : youngNPerM.CurrentValue)
                            .ToString("R", CultureInfo.InvariantCulture));
                        // The thickness is stored as entered in millimetres, not the converted
                        // model value, under both keys.
                        string thicknessText = thicknessMm.CurrentValue.ToString("R",
                            CultureInfo.InvariantCulture);
                        attributes.SetUserString("CynoVel.Thickness", thicknessText);
                        attributes.SetUserString("CynoVel.ThicknessMm", thicknessText);
                        if (preserve)
                        {
                            attributes.SetUserString("CynoVel.PreserveBoundaries", "Yes");
                            // The boundary error and quadratic-step counts are recorded only when
                            // boundaries were preserved.
                            attributes.SetUserString("CynoVel.BoundaryMaximumError",
                                r.BoundaryMaximumError.ToString("R", CultureInfo.InvariantCulture));
                            attributes.SetUserString("CynoVel.QuadraticSteps",
                                r.QuadraticSteps.ToString(CultureInfo.InvariantCulture));
                            attributes.SetUserString("CynoVel.QuadraticResidualImprovements",
                                r.QuadraticResidualImprovements.ToString(CultureInfo.InvariantCulture));
                        }
                        if (orthotropic)
                        {
                            attributes.SetUserString("CynoVel.WeftNPerM",
                                orthotropicMaterial.Weft.ToString("R", CultureInfo.InvariantCulture));
                            attributes.SetUserString("CynoVel.ShearNPerM",
                                orthotropicMaterial.Shear.ToString("R", CultureInfo.InvariantCulture));
                            // The grain values written here are the raw option indices of the
                            // source mesh, not the indices resolved after cleanup.
                            attributes.SetUserString("CynoVel.GrainAxis", "World X");
                            attributes.SetUserString("CynoVel.GrainStart",
                                grainStart.CurrentValue.ToString(CultureInfo.InvariantCulture));
                            attributes.SetUserString("CynoVel.GrainEnd",
                                grainEnd.CurrentValue.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    outputs.Add(Tuple.Create(output, attributes, r));
                    source.Dispose();
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("CynoVel: " + ex.Message);
                return Result.Failure;
            }

            List<Guid> added = new List<Guid>();
            foreach (Tuple<Mesh, ObjectAttributes, CoreResult> output in outputs)
            {
                Guid id = doc.Objects.AddMesh(output.Item1, output.Item2);
                // Guid.Empty means the add failed. Every mesh already added in this run is then
                // deleted, so the run leaves no partial output.
                if (id == Guid.Empty)
                {
                    foreach (Guid rollback in added) doc.Objects.Delete(rollback, true);
                    RhinoApp.WriteLine("CynoVel: failed to add output; rolled back");
                    return Result.Failure;
                }
                added.Add(id);
                // No culture is passed here, so the RMS percentage is formatted with the current
                // culture.
                RhinoApp.WriteLine(string.Format("CynoVel {0}: components={1}; edge length RMS change={2:F6}%; iterations={3}",
                    modes[modeIndex], output.Item3.Components, output.Item3.EdgeRmsPercent,
                    output.Item3.Iterations));
                if (modes[modeIndex] == "IsotropicSpring")
                {
                    // The stored energy is per unit Young's modulus. Multiplying by YoungNPerM
                    // gives N/m. For example, 0.002 × 3170 = 6.34 N/m.
                    RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "Plane-stress membrane: Poisson={0}, Young={1} N/m, average energy density={2:G10} N/m, thickness={3} mm",
                        poisson.CurrentValue, youngNPerM.CurrentValue,
                        output.Item3.EnergyPerYoung * youngNPerM.CurrentValue, thicknessMm.CurrentValue));
                }
                if (orthotropic)
                {
                    // The orthotropic energy is scaled by the warp stiffness.
                    RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "Orthotropic membrane: average energy density={0:G10} N/m, thickness={1} mm, grain axis=World X",
                        output.Item3.EnergyPerYoung * orthotropicMaterial.Warp, thicknessMm.CurrentValue));
                }
                if (preserve)
                {
                    RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "Maximum boundary length error={0:G8} {1}",
                        output.Item3.BoundaryMaximumError, doc.ModelUnitSystem));
                }
            }
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
