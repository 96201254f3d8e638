/*
 * Implements the Rhino commands that attach piece tags, edge notches and a grain edge to linked
 * pattern meshes, a command that lists, checks or rebuilds those annotations, and the material
 * preset record stored as JSON on objects. Tags and notches share one flow in the base command:
 * read options, select a mesh, gather its linked pieces, edit the merged mark set, then write the
 * same sorted array to every piece and call LinkedMarks.Update. Marks are anchored by source
 * vertex and face ids through VertexSources and FaceSources, so one mark set can be shared by all
 * linked pieces. The grain edge instead stores vertex indices local to the selected piece.
 * Interactive picks go through MarkPick, which snaps a click to the nearest mesh edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
namespace CynoVel
{
    /// <summary>
    /// Interactive picking helpers shared by the mark and grain commands; both return false when
    /// the user cancels rather than throwing.
    /// </summary>
    internal static class MarkPick
    {
        internal static bool Point(out Point3d point, string prompt)
        {
            using var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            // Any result other than a point, such as cancel, yields Point3d.Unset and false, which
            // callers turn into Result.Cancel.
            if (gp.Get() != GetResult.Point) { point = Point3d.Unset; return false; }
            point = gp.Point();
            return true;
        }
        /// <summary>
        /// Snaps a click to the nearest mesh edge, or only to boundary edges, and returns the
        /// endpoints in the order packed in the edge key plus the clamped parameter t from a toward
        /// b. It returns false only on cancel. It throws when there is no candidate edge or when
        /// the click lies too far from the snapped point on screen.
        /// </summary>
        internal static bool Edge(RhinoDoc doc, Mesh mesh, bool boundary, out int a, out int b, out double t)
        {
            a = b = -1; t = .5; if (!Point(out var selected, boundary ? "Pick a boundary edge for a notch" : "Pick a mesh edge for the grain direction")) return false;
            // Counts maps each edge key to the number of faces using it; a count of 1 means a
            // boundary edge, which is what the boundary filter keeps.
            var counts = LinkedCuts.Counts(LinkedPattern.GetFaces(mesh));
            double best = double.PositiveInfinity; Point3d bestPoint = Point3d.Unset;
            foreach (var pair in counts)
            {
                if (boundary && pair.Value != 1) continue;
                // Keys pack the first vertex index in the high 32 bits and the second in the low
                // 32 bits.
                int pa = (int)(pair.Key >> 32), pb = (int)(pair.Key & uint.MaxValue);
                var p = mesh.Vertices.Point3dAt(pa); var v = mesh.Vertices.Point3dAt(pb) - p;
                // Projects the pick onto the segment and clamps it to the ends. Example:
                // p=(0,0,0), v=(10,0,0) and pick=(3,2,0) give param 30/100=0.3, q=(3,0,0) and a
                // squared distance of 4.
                double param = Math.Max(0, Math.Min(1, (selected - p) * v / v.SquareLength));
                var q = p + param * v; double d = q.DistanceToSquared(selected);
                if (d < best) { best = d; bestPoint = q; a = pa; b = pb; t = param; }
            }
            if (a < 0) throw new ArgumentException("No selectable edge");
            // The nearest edge is found in world space, but acceptance is measured in pixels of
            // the active viewport, with a floor of 5 pixels, so a click far off the mesh cannot
            // snap to some distant edge.
            var viewport = doc.Views.ActiveView.ActiveViewport;
            if (viewport.WorldToClient(selected).DistanceTo(viewport.WorldToClient(bestPoint)) > Math.Max(5, Rhino.ApplicationSettings.ModelAidSettings.MousePickboxRadius))
                throw new ArgumentException("Pick directly on the required mesh edge");
            return true;
        }
    }
    /// <summary>
    /// Shared implementation of the tag and notch commands; IsNotch switches the options, the
    /// prompts, the mark kind, and whether the anchor is a boundary edge or a point inside a face.
    /// </summary>
    public abstract class MarkCommandBase : Command
    {
        protected abstract bool IsNotch { get; }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                using var go = new GetObject();
                go.SetCommandPrompt(IsNotch ? "Select linked pattern for a notch tag" : "Select linked pattern for a piece tag");
                go.GeometryFilter = ObjectType.Mesh; go.SubObjectSelect = false;
                // A value of -1 in the integer options means unset, so explicit values can be told
                // apart from defaults.
                var index = new OptionInteger(-1, -1, int.MaxValue); var face = new OptionInteger(-1, -1, int.MaxValue);
                var edge = new OptionInteger(-1, -1, int.MaxValue); var edgeB = new OptionInteger(-1, -1, int.MaxValue);
                var u = new OptionDouble(1d / 3, 0, 1); var v = new OptionDouble(1d / 3, 0, 1); var position = new OptionDouble(.5, 0, 1);
                var length = new OptionDouble(0, 0, double.MaxValue); var height = new OptionDouble(3, 1e-9, double.MaxValue);
                // The Action indexes are 0 Set, 1 Add, 2 Delete and 3 Move; the option indexes
                // returned here are later matched against touched.
                int actionOption = go.AddOptionList("Action", new[] { "Set", "Add", "Delete", "Move" }, 0), textOption = go.AddOption("Text");
                go.AddOptionInteger("Index", ref index); int heightOption = go.AddOptionDouble("HeightMm", ref height);
                // Options that are not added for the current kind keep index -1, which never
                // appears in touched.
                int lengthOption = -1, positionOption = -1, uOption = -1, vOption = -1;
                if (IsNotch) { go.AddOptionInteger("EdgeA", ref edge); go.AddOptionInteger("EdgeB", ref edgeB); positionOption = go.AddOptionDouble("Position", ref position); lengthOption = go.AddOptionDouble("LengthMm", ref length); }
                else { go.AddOptionInteger("Face", ref face); uOption = go.AddOptionDouble("U", ref u); vOption = go.AddOptionDouble("V", ref v); }
                // touched records which options the user changed, so editing an existing mark
                // overwrites only the fields set in this run.
                int action = 0; string? text = null; var touched = new HashSet<int>();
                GetResult result;
                while ((result = go.Get()) == GetResult.Option)
                {
                    int option = go.Option().Index; touched.Add(option); if (option == actionOption) action = go.Option().CurrentListOptionIndex;
                    // The previous text is offered as the default, and cancelling this prompt
                    // cancels the whole command.
                    if (option == textOption) { string added = text ?? ""; if (RhinoGet.GetString("Tag text (one line)", false, ref added) != Result.Success) return Result.Cancel; text = added; }
                }
                if (result != GetResult.Object) return go.CommandResult();
                // Marks from the selected piece and all its linked pieces are merged, so an edit
                // applies to the shared set.
                var selected = go.Object(0).Object(); var pieces = LinkedMarks.Gather(doc, selected);
                var source = pieces.Find(p => p.Object.Id == selected.Id).Data;
                var marks = new List<PatternMark>(LinkedMarks.Union(pieces.ConvertAll(p => p.Data)));
                // existing holds only marks of this kind that are visible on the selected piece,
                // and the Index option refers to positions in this list.
                string kind = IsNotch ? "Notch" : "Piece"; var existing = marks.FindAll(m => m.Kind == kind && LinkedMarks.Visible(source, m));
                PatternMark? mark = null;
                if (action != 1)
                {
                    // Without Index, a single existing mark is chosen automatically. Example: with
                    // one visible notch and Index -1, selectedIndex is 0 and Set edits that notch;
                    // with none, Set creates a new one.
                    int selectedIndex = index.CurrentValue >= 0 ? index.CurrentValue : existing.Count == 1 ? 0 : -1;
                    if (selectedIndex >= existing.Count) throw new ArgumentException("Tag Index is out of range; use OPLMarks Action=List");
                    if (selectedIndex >= 0) mark = existing[selectedIndex];
                    // Delete and Move need an existing mark, and Set is ambiguous when several
                    // exist, so both cases require an explicit Index.
                    if (mark == null && (action >= 2 || existing.Count > 1)) throw new ArgumentException("Choose Index from OPLMarks Action=List");
                }
                if (action == 2) marks.Remove(mark!);
                else
                {
                    // New marks get a fresh Guid id and a default text numbered from the count of
                    // marks of this kind. Example: with two notches already present, the new one
                    // is named N3.
                    bool created = mark == null; if (created) { mark = new PatternMark { Id = Guid.NewGuid().ToString(), Kind = kind, Text = (IsNotch ? "N" : "P") + (marks.FindAll(m => m.Kind == kind).Count + 1) }; marks.Add(mark); }
                    if (text != null) mark!.Text = text;
                    // HeightMm and LengthMm are overwritten only on new marks or when their option
                    // was changed, so changing the text alone keeps the old sizes.
                    if (created || touched.Contains(heightOption)) mark!.HeightMm = height.CurrentValue;
                    // XY supplies 2D vertex coordinates of the selected mesh for the
                    // inside-triangle test of piece tags.
                    var xy = LinkedMarks.XY(doc, (Mesh)selected.Geometry);
                    if (IsNotch)
                    {
                        if (created || touched.Contains(lengthOption)) mark!.LengthMm = length.CurrentValue;
                        // The anchor is recomputed only for a new mark, for Move, or when an edge
                        // or Position option was given.
                        if (created || action == 3 || edge.CurrentValue >= 0 || edgeB.CurrentValue >= 0 || touched.Contains(positionOption))
                        {
                            int pA = edge.CurrentValue, pB = edgeB.CurrentValue; double param = position.CurrentValue;
                            // When only Position changed on an existing notch, the local endpoints
                            // are recovered from the stored source vertex ids; IndexOf gives -1
                            // for a vertex absent from this piece, which the check below rejects.
                            // Move, or a new notch without EdgeA and EdgeB, falls to an
                            // interactive boundary pick that also supplies the parameter.
                            if (pA < 0 && pB < 0 && !created && action != 3) { pA = Array.IndexOf(source.VertexSources, mark!.A); pB = Array.IndexOf(source.VertexSources, mark!.B); }
                            else if (pA < 0 && pB < 0 && !MarkPick.Edge(doc, (Mesh)selected.Geometry, true, out pA, out pB, out param)) return Result.Cancel;
                            // Both endpoints are needed and must form an edge used by exactly one
                            // triangle, so giving only one of EdgeA or EdgeB fails here.
                            if (pA < 0 || pB < 0 || pA >= source.VertexSources.Length || pB >= source.VertexSources.Length || !LinkedCuts.Counts(source.Triangles).ContainsKey(PatternMarks.Key(pA, pB)) || LinkedCuts.Counts(source.Triangles)[PatternMarks.Key(pA, pB)] != 1) throw new ArgumentException("EdgeA/EdgeB must identify one boundary mesh edge");
                            // Endpoints are stored as source vertex ids in ascending order, and T
                            // is flipped so it stays measured from A. Example: local ends mapping
                            // to sources 7 and 3 with param 0.25 store A=3, B=7, T=0.75.
                            int a = source.VertexSources[pA], b = source.VertexSources[pB]; mark!.A = Math.Min(a, b); mark.B = Math.Max(a, b); mark.T = a < b ? param : 1 - param;
                        }
                    }
                    else
                    {
                        // As with notches, the face anchor is recomputed only for a new mark, for
                        // Move, or when Face, U or V was given.
                        if (created || action == 3 || face.CurrentValue >= 0 || touched.Contains(uOption) || touched.Contains(vOption))
                        {
                            int f = face.CurrentValue; double pu = u.CurrentValue, pv = v.CurrentValue;
                            // Editing without a Face keeps the stored source face, and keeps each
                            // of U and V unless that option was changed.
                            if (f < 0 && !created && action != 3) { f = Array.IndexOf(source.FaceSources, mark!.Face); if (!touched.Contains(uOption)) pu = mark.U; if (!touched.Contains(vOption)) pv = mark.V; }
                            else if (f < 0)
                            {
                                if (!MarkPick.Point(out var p, "Pick strictly inside the pattern piece")) return Result.Cancel;
                                // The picked point is tested by its X and Y only, against the 2D
                                // layout; the first triangle for which Barycentric succeeds wins
                                // and supplies U and V.
                                for (int i = 0; i < source.Triangles.Length; i++) if (PatternMarks.Barycentric(xy, source.Triangles[i], new OutlinePoint(p.X, p.Y), out pu, out pv)) { f = i; break; }
                            }
                            // A pick outside every triangle leaves f at -1 and ends here.
                            if (f < 0 || f >= source.FaceSources.Length) throw new ArgumentException("Tag point must be inside a pattern triangle; edges/holes are not supported tag anchors");
                            // The face is stored as its source face id, not as the local triangle
                            // index.
                            mark!.Face = source.FaceSources[f]; mark.U = pu; mark.V = pv;
                        }
                    }
                }
                // Sorting by id gives a fixed order whatever the edit history, and each linked
                // piece receives its own array holding the same marks.
                marks.Sort((first, second) => StringComparer.Ordinal.Compare(first.Id, second.Id));
                foreach (var piece in pieces) piece.Data.Marks = marks.ToArray();
                LinkedMarks.Update(doc, pieces); RhinoApp.WriteLine("CynoVel {0}: definitions saved on {1} linked pieces. Use OPLMarks Action=List for current tag indexes.", EnglishName, pieces.Count);
                return Result.Success;
            }
            catch (Exception ex) { RhinoApp.WriteLine("CynoVel: " + ex.Message); return Result.Failure; }
        }
    }
    /// <summary>
    /// Piece tag command: the tag is anchored at a barycentric point inside a face.
    /// </summary>
    [System.Runtime.InteropServices.Guid("0818542e-bf56-42dc-a19a-7bb01c7e3706")]
    public sealed class TagCommand : MarkCommandBase { public override string EnglishName => "OPLTag"; protected override bool IsNotch => false; }
    /// <summary>
    /// Notch command: the notch is anchored at a parameter along a boundary edge.
    /// </summary>
    [System.Runtime.InteropServices.Guid("7ef5c9ca-2025-4f87-b7d9-4875baf9c7f6")]
    public sealed class NotchCommand : MarkCommandBase { public override string EnglishName => "OPLNotch"; protected override bool IsNotch => true; }
    /// <summary>
    /// Sets or clears the grain edge of one piece; unlike notches, it stores local vertex indices
    /// and accepts interior edges as well as boundary edges.
    /// </summary>
    [System.Runtime.InteropServices.Guid("97938c24-8e0b-48f7-a92b-a61cb0b475d2")]
    public sealed class GrainCommand : Command
    {
        public override string EnglishName => "OPLGrain";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                using var go = new GetObject();
                go.SetCommandPrompt("Select a linked pattern to set/delete its grain edge");
                go.GeometryFilter = ObjectType.Mesh; go.SubObjectSelect = false;
                var edgeA = new OptionInteger(-1, -1, int.MaxValue); var edgeB = new OptionInteger(-1, -1, int.MaxValue);
                go.AddOptionInteger("EdgeA", ref edgeA); go.AddOptionInteger("EdgeB", ref edgeB);
                int actionOption = go.AddOptionList("Action", new[] { "Set", "Delete" }, 0); int action = 0;
                GetResult result;
                while ((result = go.Get()) == GetResult.Option) if (go.Option().Index == actionOption) action = go.Option().CurrentListOptionIndex;
                if (result != GetResult.Object) return go.CommandResult();
                var obj = go.Object(0).Object(); var pieces = LinkedMarks.Gather(doc, obj); var data = pieces.Find(p => p.Object.Id == obj.Id).Data;
                int pA = edgeA.CurrentValue, pB = edgeB.CurrentValue;
                // Delete is stored as -1 for both ends.
                if (action == 1) pA = pB = -1;
                else
                {
                    // The grain edge is accepted only on a mesh with exactly one connected
                    // component.
                    if (((Mesh)obj.Geometry).DisjointMeshCount != 1) throw new ArgumentException("Grain selection requires one connected piece");
                    if (pA < 0 && pB < 0 && !MarkPick.Edge(doc, (Mesh)obj.Geometry, false, out pA, out pB, out _)) return Result.Cancel;
                    // Any edge present in the triangles is accepted; the number of faces sharing
                    // it is not checked.
                    if (pA < 0 || pB < 0 || pA >= data.VertexSources.Length || pB >= data.VertexSources.Length || !LinkedCuts.Counts(data.Triangles).ContainsKey(PatternMarks.Key(pA, pB))) throw new ArgumentException("Grain needs endpoints of an existing mesh edge");
                }
                // Clearing GrainNeedsReview records the grain as confirmed, and the data of all
                // gathered pieces is rewritten.
                data.GrainStart = pA; data.GrainEnd = pB; data.GrainNeedsReview = false; LinkedMarks.Update(doc, pieces);
                RhinoApp.WriteLine("CynoVel grain saved. Run OPLSpring to recalculate material response; only OrthotropicSpring uses the explicit grain edge."); return Result.Success;
            }
            catch (Exception ex) { RhinoApp.WriteLine("CynoVel: " + ex.Message); return Result.Failure; }
        }
    }
    /// <summary>
    /// Lists visible marks with their indexes, runs a document-wide check, or rebuilds the
    /// annotations of the selected linked pieces.
    /// </summary>
    [System.Runtime.InteropServices.Guid("9fe3c0ea-32f6-44f2-8e42-d2e0bde972c9")]
    public sealed class MarksCommand : Command
    {
        public override string EnglishName => "OPLMarks";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                using var go = new GetObject(); go.SetCommandPrompt("Select linked pieces to rebuild/list annotations"); go.GeometryFilter = ObjectType.Mesh; go.SubObjectSelect = false;
                int actionOption = go.AddOptionList("Action", new[] { "Update", "Check", "List" }, 0); int action = 0;
                GetResult result;
                // GetMultiple(1, 0) requires at least one object and sets no upper limit.
                while ((result = go.GetMultiple(1, 0)) == GetResult.Option)
                {
                    if (go.Option().Index == actionOption) action = go.Option().CurrentListOptionIndex;
                    // Choosing Check acts at once on the whole document and ends the command
                    // without a selection.
                    if (action == 1) { LinkedMarks.Check(doc); doc.Views.Redraw(); return Result.Success; }
                }
                if (result != GetResult.Object) return go.CommandResult();
                // seen drops pieces reached through more than one selected object, so each piece
                // is updated once.
                var pieces = new List<LinkedMarks.Piece>(); var seen = new HashSet<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i).Object();
                    if (action == 2)
                    {
                        // List reads each selected piece on its own and numbers its visible marks
                        // from zero for each kind.
                        var d = LinkedPattern.Read(doc, obj);
                        foreach (string kind in new[] { "Piece", "Notch" })
                        {
                            int index = 0;
                            foreach (var m in LinkedMarks.Union([d]))
                                if (m.Kind == kind && LinkedMarks.Visible(d, m)) RhinoApp.WriteLine("{0}: {1} Index={2} Text={3}", obj.Id, kind, index++, m.Text);
                        }
                    }
                    else foreach (var p in LinkedMarks.Gather(doc, obj)) if (seen.Add(p.Object.Id)) pieces.Add(p);
                }
                // Only Update writes; List just prints.
                if (action == 0) LinkedMarks.Update(doc, pieces);
                RhinoApp.WriteLine("CynoVel annotations: {0}", action == 2 ? "listed" : "rebuilt");
                return Result.Success;
            }
            catch (Exception ex) { RhinoApp.WriteLine("CynoVel: " + ex.Message); return Result.Failure; }
        }
    }
    /// <summary>
    /// Material preset stored as JSON in an object's user string under Key; required fields must be
    /// present in the JSON, and optional metadata is left out when null.
    /// </summary>
    internal sealed class MaterialSettings
    {
        internal const string Key = "CynoVel.MaterialPreset";
        [JsonRequired] public string Label = "";
        [JsonRequired] public double Poisson;
        [JsonRequired] public double YoungNPerM;
        [JsonRequired] public double ThicknessMm;
        [JsonRequired] public bool PreserveBoundaries;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? WeftNPerM;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? ShearNPerM;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CalibrationStatus;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DataSource;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DataNotes;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProductCode;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? ReferenceArealMassGPerM2;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? ReferencePhysicalThicknessMm;
        internal const double Oxford600DProxyNPerM = 40881.02460397709; // mean of F/(0.05 m * elongation)
        internal const double DefaultWeft = 2865, DefaultShear = 191;
        /// <summary>
        /// A material is orthotropic only when both weft and shear stiffness are set; Validate
        /// rejects a preset that sets just one.
        /// </summary>
        internal bool IsOrthotropic => WeftNPerM != null && ShearNPerM != null;
        /// <summary>
        /// Example: "Poplin [Estimate]" displays as "Poplin", because the suffix match ignores
        /// case.
        /// </summary>
        internal string DisplayLabel =>
            Label?.EndsWith(" [ESTIMATE]", StringComparison.OrdinalIgnoreCase) == true
                ? Label[..^" [ESTIMATE]".Length] : Label;
        /// <summary>
        /// A shallow copy is enough because every field is a value type or an immutable string.
        /// </summary>
        internal MaterialSettings Copy() => (MaterialSettings)MemberwiseClone();
        /// <summary>
        /// Two nulls are equal and a single null is not; otherwise only the display label, ignoring
        /// case, and the solver parameters are compared, so metadata such as notes or calibration
        /// status never affects equivalence.
        /// </summary>
        internal static bool Equivalent(MaterialSettings? a, MaterialSettings? b) =>
            a is null || b is null ? ReferenceEquals(a, b)
            : string.Equals(a.DisplayLabel, b.DisplayLabel, StringComparison.OrdinalIgnoreCase)
            && a.Poisson == b.Poisson && a.YoungNPerM == b.YoungNPerM && a.ThicknessMm == b.ThicknessMm
            && a.PreserveBoundaries == b.PreserveBoundaries && a.WeftNPerM == b.WeftNPerM
            && a.ShearNPerM == b.ShearNPerM;
        /// <summary>
        /// Validate both checks and mutates: it throws ArgumentException on bad values and fills in
        /// missing metadata for recognised labels.
        /// </summary>
        internal void Validate()
        {
            // The label must be non-blank, at most 120 characters, free of surrounding whitespace
            // and free of control characters, and thickness may be zero but not negative.
            if (string.IsNullOrWhiteSpace(Label) || Label.Length > 120 || Label != Label.Trim()
                || Label.Any(char.IsControl) || !double.IsFinite(Poisson) || !ValidStiffness(YoungNPerM)
                || !double.IsFinite(ThicknessMm) || ThicknessMm < 0) throw new ArgumentException("Invalid material name or parameters.");
            if (WeftNPerM.HasValue != ShearNPerM.HasValue)
                throw new ArgumentException("Specify both WeftNPerM and ShearNPerM for an orthotropic material.");
            // Orthotropic presets allow Poisson up to 10 in magnitude, and building an
            // OrthotropicMaterial and discarding it lets any exception from its constructor fail
            // validation; isotropic presets must keep Poisson between -0.989 and 0.4999.
            if (IsOrthotropic)
            {
                if (!ValidStiffness(WeftNPerM!.Value) || !ValidStiffness(ShearNPerM!.Value) || Math.Abs(Poisson) > 10)
                    throw new ArgumentException("Invalid orthotropic material parameters.");
                _ = new OrthotropicMaterial(YoungNPerM, WeftNPerM.Value, ShearNPerM.Value, Poisson);
            }
            else if (Poisson < -0.989 || Poisson > .4999) throw new ArgumentException("Poisson is outside the isotropic material range.");
            AddOxfordReference();
            // Default profiles match the raw Label exactly, so a label that carries the estimate
            // suffix gets no defaults here.
            string? defaultProfile = Label switch
            {
                "Poplin" => "Cotton 1",
                "Elastane knit" => "Stretch Jersey",
                "Polyester ripstop" or "PVC-coated polyester" or "TPU-coated nylon" => "Oxford 600D",
                _ => null
            };
            if (defaultProfile != null)
            {
                // ??= keeps any metadata already present, so loaded values are never overwritten.
                CalibrationStatus ??= "DEFAULT_PROFILE";
                DataNotes ??= "JalteRo starting parameters based on " + defaultProfile + "; no supplier-specific measurements.";
            }
        }
        /// <summary>
        /// Fills reference metadata only for two exact display labels; the two variants differ in
        /// source, areal mass and thickness but share the same notes text.
        /// </summary>
        private void AddOxfordReference()
        {
            bool pu = DisplayLabel == "Oxford 600D PU", pvc = DisplayLabel == "Oxford 600D PVC";
            if (!pu && !pvc) return;
            CalibrationStatus ??= "UNCALIBRATED_FAILURE_SECANT_PROXY";
            DataSource ??= pu
                ? "https://modernatex.fr/publicdoc/fr-oxford-600d-160-cm-fiche-technique-de-tissu.pdf"
                : "https://modernatex.cz/publicdoc/z-technicka-karta-kodura-600d-pvc.pdf";
            ReferenceArealMassGPerM2 ??= pu ? 200 : 360;
            ReferencePhysicalThicknessMm ??= pu ? .3 : .58;
            DataNotes ??= "Supplier maximum-load data: longitudinal 653 N at 34.5%, transverse 472 N at 21.5%. " +
                "Initial proxy stiffness is the mean of F/(assumed width 0.05 m * elongation): 40881.0246039771 N/m. " +
                "Assumed isotropic Poisson ratio 0.2. Neither low-strain stiffness, shear, Poisson ratio nor the " +
                "specimen width is given in this datasheet. Physical thickness is reference data; solver ThicknessMm " +
                "is a separate geometric offset, initially zero. The PU and PVC sheets publish identical tensile " +
                "endpoints; their reliability and match to the user's fabric are unverified. For numerical " +
                "experiments only; not calibrated for inflation prediction or strength assessment.";
        }
        /// <summary>
        /// Stiffness must be finite and lie between 1e-9 and 1e15.
        /// </summary>
        private static bool ValidStiffness(double value) => double.IsFinite(value) && value >= 1e-9 && value <= 1e15;
        /// <summary>
        /// Returns null when no preset is stored and throws on a JSON null; every loaded preset is
        /// validated, which also fills its default metadata.
        /// </summary>
        internal static MaterialSettings? Read(ObjectAttributes attrs)
        {
            string json = attrs.GetUserString(Key); if (string.IsNullOrEmpty(json)) return null;
            MaterialSettings? settings = PatternJson.Read<MaterialSettings>(json)
                ?? throw new ArgumentException("Null material preset.");
            settings.Validate();
            return settings;
        }
    }
}
