/*
 * Builds the input rows for the material and mark forms of the pattern panel, and runs queued
 * panel actions against the Rhino document. Each form clears and rebuilds its field list whenever
 * its action changes. Every control's change event writes straight into the form's shared options
 * object `o`, so there is no separate commit step. A PanelRun holds one queued action. Dispatch
 * starts it through a Rhino script command, and Execute runs the delegate, applies the outcome to
 * the session, reports status and clears the busy flag. Execute checks IsCurrent before and after
 * the run so that stale runs leave the panel alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using Color = Eto.Drawing.Color;
using FontStyle = Eto.Drawing.FontStyle;
namespace CynoVel {
public sealed partial class PatternPanel : Panel, IPanel {
    private sealed partial class MaterialForm {
        /// <summary>
        /// Rows depend on o.Action. Save and Apply get the scope picker. Save and Create get
        /// editable properties. Apply and Delete get a picker of document materials. Apply
        /// therefore shows both scope and picker, and Save shows scope plus properties.
        /// </summary>
        internal void BuildMaterialFields() {
            fields.Items.Clear();
            if (o.Action == "Save" || o.Action == "Apply") {
                var scope = panel.MakeDropDown(new[] { panel.T("pro.material.family"), panel.T("pro.material.piece") }, o.WholeFamily ? 0 : 1, panel.T("pro.material.scope"));
                scope.Enabled = !panel.busy;
                scope.SelectedIndexChanged += (_, _) => o.WholeFamily = scope.SelectedIndex == 0;
                fields.Items.Add(panel.Labeled(panel.T("pro.material.scope"), scope));
            }
            if (o.Action == "Save" || o.Action == "Create") {
                AddTextField("pro.material.name", o.Material.DisplayLabel, v => o.Material.Label = v.Trim());
                AddTextField("pro.material.productCode", o.Material.ProductCode, v => o.Material.ProductCode = string.IsNullOrWhiteSpace(v) ? null : v.Trim());
                AddTextField("pro.material.dataSource", o.Material.DataSource, v => o.Material.DataSource = string.IsNullOrWhiteSpace(v) ? null : v.Trim());
                var mode = panel.MakeDropDown(new[] { panel.T("pro.material.isotropic"), panel.T("pro.material.orthotropic") }, o.Material.IsOrthotropic ? 1 : 0, panel.T("pro.material.model"));
                mode.Enabled = !panel.busy;
                // When switched to orthotropic, weft and shear are seeded with fixed starting
                // values; when switched back to isotropic, they are cleared to null. The form is
                // then rebuilt so the weft and shear rows appear or disappear.
                mode.SelectedIndexChanged += (_, _) => {
                    o.Material.WeftNPerM = mode.SelectedIndex == 1 ? 2865d : null;
                    o.Material.ShearNPerM = mode.SelectedIndex == 1 ? 191d : null;
                    BuildMaterialFields();
                };
                fields.Items.Add(panel.Labeled(panel.T("pro.material.model"), mode));
                AddNumberField("pro.material.warp", o.Material.YoungNPerM, 1e-9, 1e15, v => o.Material.YoungNPerM = v);
                if (o.Material.IsOrthotropic) {
                    // Reads .Value, so weft and shear are expected to be set whenever the material
                    // counts as orthotropic.
                    AddNumberField("pro.material.weft", o.Material.WeftNPerM.Value, 1e-9, 1e15, v => o.Material.WeftNPerM = v);
                    AddNumberField("pro.material.shear", o.Material.ShearNPerM.Value, 1e-9, 1e15, v => o.Material.ShearNPerM = v);
                }
                AddNumberField("recipe.poisson", o.Material.Poisson, -10, 10, v => o.Material.Poisson = v);
                AddNumberField("recipe.thickness", o.Material.ThicknessMm, 0, 1e6, v => o.Material.ThicknessMm = v);
                var keep = panel.MakeDropDown(new[] { panel.T("pro.material.no"), panel.T("pro.material.yes") }, o.Material.PreserveBoundaries ? 1 : 0, panel.T("recipe.preserve"));
                keep.Enabled = !panel.busy;
                keep.SelectedIndexChanged += (_, _) => o.Material.PreserveBoundaries = keep.SelectedIndex == 1;
                fields.Items.Add(panel.Labeled(panel.T("recipe.preserve"), keep));
            } else if (o.Action == "Apply" || o.Action == "Delete") {
                var materials = DocumentMaterials.Read(panel.context.Document).Materials.ToArray();
                // FindIndex yields -1 when o.Name matches no label, and that -1 becomes the
                // starting index.
                var select = panel.MakeDropDown(materials.Select(m => m.DisplayLabel), Array.FindIndex(materials, m => m.Label == o.Name), panel.T("pro.material.entry"));
                select.Enabled = !panel.busy;
                // The materials array is captured here, so indexes refer to the list read when the
                // form was built. The guard ignores a -1 selection and leaves o.Name unchanged.
                select.SelectedIndexChanged += (_, _) => {
                    if (select.SelectedIndex >= 0) o.Name = materials[select.SelectedIndex].Label;
                };
                fields.Items.Add(panel.Labeled(panel.T("pro.material.entry"), select));
            } else if (o.Action == "Store") {
                AddTextField("pro.material.storeName", o.Name, v => o.Name = v);
            } else if (o.Action == "Import" || o.Action == "Export") {
                AddTextField("pro.material.file", o.File, v => o.File = v);
                fields.Items.Add(panel.Btn(panel.T("pro.material.chooseFile"), ChooseFile, false, !panel.busy, null));
            }
            // Only Create, Store, Import and Export expose the replace choice.
            if (o.Action == "Create" || o.Action == "Store" || o.Action == "Import" || o.Action == "Export") {
                var replace = panel.MakeDropDown(new[] { panel.T("pro.material.no"), panel.T("pro.material.yes") }, o.Replace ? 1 : 0, panel.T("pro.material.replace"));
                replace.Enabled = !panel.busy;
                replace.SelectedIndexChanged += (_, _) => o.Replace = replace.SelectedIndex == 1;
                fields.Items.Add(panel.Labeled(panel.T("pro.material.replace"), replace));
            }
            // List only adds read-only text lines, one per document material, each tagged with its
            // model.
            if (o.Action == "List") {
                foreach (var material in DocumentMaterials.Read(panel.context.Document).Materials)
                    fields.Items.Add(panel.Txt(material.DisplayLabel + " · " + panel.T(material.IsOrthotropic ? "pro.material.orthotropic" : "pro.material.isotropic"), true, false, null, null));
            }
        }
        /// <summary>
        /// The text is parsed with the field's bounds. When Number yields null, NaN is saved, so
        /// the options hold NaN rather than the last good value.
        /// </summary>
        internal void AddNumberField(string key, double value, double min, double max, Action<double> save) {
            var input = new TextBox { Text = value.ToString("G", panel.text.Culture), ToolTip = panel.T(key), Enabled = !panel.busy };
            input.TextChanged += (_, _) => save(panel.text.Number(input.Text, min, max) ?? double.NaN);
            fields.Items.Add(panel.Labeled(panel.T(key), input));
        }
        internal void AddTextField(string key, string value, Action<string> save) {
            var input = new TextBox { Text = value ?? "", ToolTip = panel.T(key), Enabled = !panel.busy };
            input.TextChanged += (_, _) => save(input.Text);
            fields.Items.Add(panel.Labeled(panel.T(key), input));
        }
        /// <summary>
        /// Import opens an open-file dialog and every other action a save-file dialog, both
        /// filtered to JSON.
        /// </summary>
        internal void ChooseFile() {
            using (Eto.Forms.FileDialog dialog = o.Action == "Import" ? new Eto.Forms.OpenFileDialog() : new Eto.Forms.SaveFileDialog()) {
                dialog.Filters.Add(new Eto.Forms.FileFilter("JSON", ".json"));
                // Stops if the dialog was dismissed or the panel went inactive while the modal
                // dialog was open, so a panel that is no longer active is not rebuilt.
                if (dialog.ShowDialog(panel) != Eto.Forms.DialogResult.Ok || !panel.Active) return;
                o.File = dialog.FileName;
                // Rebuilding is what puts the chosen path into the file text box, which was built
                // from the old o.File.
                BuildMaterialFields();
            }
        }
        internal void LaunchTool() {
            panel.LaunchProTool(spec.Id);
        }
        /// <summary>
        /// Create hides the hint and relabels the run button; other actions show the hint and use
        /// the apply label.
        /// </summary>
        internal void ShowAction() {
            var creating = o.Action == "Create";
            hint.Visible = !creating;
            run.Text = panel.T(creating ? "pro.material.saveCatalog" : "pro.mark.apply");
            BuildMaterialFields();
        }
        internal void OnActionChanged(object sender, EventArgs e) {
            if (action.SelectedIndex < 0) return;
            o.Action = actions[action.SelectedIndex];
            // Replace is reset on every action change so an overwrite choice does not carry over
            // to the next action.
            o.Replace = false;
            ShowAction();
        }
        internal void BringIntoViewIfVisible() {
            if (element.IsVisible) element.BringIntoView();
        }
    }
    private sealed class MarkForm {
        public PatternPanel panel;
        public StackLayout fields;
        public ProToolSpec spec;
        public ExpertMarkOptions o;
        public DropDown action;
        public string[] actions;
        internal string ActionLabel(string name) => panel.T("pro.action." + name);
        /// <summary>
        /// The visible rows depend on spec.Id and o.Action; every edit is written straight into o.
        /// </summary>
        internal void BuildFields() {
            fields.Items.Clear();
            var labelled = spec.Id == "tag" || spec.Id == "notch";
            // && binds tighter than ||, so the picker shows for tag and notch always, and for
            // trace unless the action is Create.
            if (labelled || spec.Id == "trace" && o.Action != "Create") {
                var items = ExpertMarks.Items(panel.context.Document, panel.context, spec.Id);
                var captions = new[] { panel.T("pro.mark.auto") }.Concat(items.Select(i => i.Caption));
                // Index 0 is the automatic entry, so items are shifted by one. If o.ItemId matches
                // items[2], FindIndex gives 2 and the index is 3. With no match, FindIndex gives
                // -1 and the index is 0, which would read as automatic.
                var index = string.IsNullOrEmpty(o.ItemId) ? 0 : Array.FindIndex(items, i => i.Id == o.ItemId) + 1;
                // A stored id that is not found becomes -1 instead, which leaves the picker
                // without a selection and adds the missing-item warning below.
                if (!string.IsNullOrEmpty(o.ItemId) && index == 0) index = -1;
                var select = panel.MakeDropDown(captions, index, panel.T("pro.mark.item"));
                select.Enabled = !panel.busy && o.Action != "Add";
                // A selection of 0 or -1 stores an empty id, which means automatic.
                select.SelectedIndexChanged += (_, _) => o.ItemId = select.SelectedIndex > 0 ? items[select.SelectedIndex - 1].Id : "";
                fields.Items.Add(panel.Labeled(panel.T("pro.mark.item"), select));
                if (index < 0) fields.Items.Add(panel.Txt(panel.T("pro.mark.itemMissing"), false, false, panel.WarnFg, null));
            }
            // Starts from o.WidthMm, or from the panel's catalog allowance when no width is set.
            if (spec.Id == "allowance" && o.Action == "Update")
                AddNumberField("recipe.allowance", o.WidthMm ?? panel.Val(PanelCatalog.Allowance), 0, 1e6, SaveWidth);
            if (labelled && o.Action != "Delete") {
                var caption = new TextBox { Text = o.Caption ?? "", Enabled = !panel.busy, ToolTip = panel.T("pro.mark.caption") };
                caption.TextChanged += (_, _) => o.Caption = caption.Text;
                fields.Items.Add(panel.Labeled(panel.T("pro.mark.caption"), caption));
                // The minimum of 1e-9 keeps the height positive, while the notch length may be
                // zero.
                AddNumberField("pro.mark.height", o.HeightMm, 1e-9, 1e6, v => o.HeightMm = v);
                if (spec.Id == "notch") AddNumberField("pro.mark.length", o.LengthMm, 0, 1e6, v => o.LengthMm = v);
                if (spec.Id == "tag") {
                    var placement = panel.MakeDropDown(new[] { panel.T("pro.mark.pickPosition"), panel.T("pro.mark.center") }, o.Center ? 1 : 0, panel.T("pro.mark.placement"));
                    placement.Enabled = !panel.busy;
                    placement.SelectedIndexChanged += (_, _) => o.Center = placement.SelectedIndex == 1;
                    fields.Items.Add(panel.Labeled(panel.T("pro.mark.placement"), placement));
                }
            }
            if (spec.Id == "trace" && (o.Action == "Create" || o.Action == "Rebuild"))
                AddNumberField("pro.mark.tolerance", o.ToleranceMm, 1e-6, 1000, v => o.ToleranceMm = v);
        }
        /// <summary>
        /// This is the nullable variant. A blank box saves null, and text that Number rejects saves
        /// NaN.
        /// </summary>
        internal void AddNumberField(string key, double? value, double min, double max, Action<double?> save) {
            var input = new TextBox { Text = value?.ToString("G", panel.text.Culture) ?? "", Enabled = !panel.busy, ToolTip = panel.T(key) };
            input.TextChanged += (_, _) => save(string.IsNullOrWhiteSpace(input.Text) ? null : (panel.text.Number(input.Text, min, max) ?? double.NaN));
            fields.Items.Add(panel.Labeled(panel.T(key), input));
        }
        /// <summary>
        /// A blank allowance box falls back to the catalog allowance, so this path never leaves
        /// WidthMm null.
        /// </summary>
        internal void SaveWidth(double? v) {
            o.WidthMm = v ?? panel.Val(PanelCatalog.Allowance);
        }
        internal void OnActionChanged(object sender, EventArgs e) {
            if (action.SelectedIndex < 0) return;
            o.Action = actions[action.SelectedIndex];
            // Trace tolerance is set to 0.05 for Create and null for other actions before the
            // rebuild, so the tolerance box shows that value.
            if (spec.Id == "trace") o.ToleranceMm = o.Action == "Create" ? 0.05 : null;
            BuildFields();
        }
        internal void LaunchTool() {
            panel.LaunchProTool(spec.Id);
        }
    }
    private sealed class PanelRun {
        public PatternPanel panel;
        public long epoch;
        public bool allowSessionChange;
        public Guid lockedId;
        public Func<RhinoDoc, PanelContext, PanelOutcome> run;
        public string caption;
        public bool needsViewportFocus;
        /// <summary>
        /// The run is stale once the panel is disposed or inactive, its visibility epoch has moved
        /// on, or, unless session changes are allowed, the locked surface differs from the one
        /// captured at queue time.
        /// </summary>
        internal bool IsCurrent() =>
            !panel.disposed && panel.Active && epoch == panel.visibilityEpoch && (allowSessionChange || panel.session.LockedSurfaceId == lockedId);
        internal void Execute(RhinoDoc doc) {
            try {
                if (!IsCurrent()) return;
                // The workspace screen reads the session selection; other screens pass an empty
                // object list.
                var context = panel.screen == PanelScreen.Workspace ? PanelContext.ReadSession(doc, panel.session) : new PanelContext(doc, Array.Empty<RhinoObject>());
                var outcome = run(doc, context);
                // Checked again after the delegate returns: if the panel changed meanwhile, the
                // outcome is dropped and the finally block leaves busy alone.
                if (!IsCurrent()) return;
                // A success that names a mesh makes that mesh preferred, turns off saved materials
                // and clears the synced anchor.
                if (outcome.Result == Result.Success && outcome.PreferredMesh != Guid.Empty) {
                    panel.session.PreferredMeshId = outcome.PreferredMesh;
                    panel.useSavedMaterials = false;
                    panel.syncedAnchorId = Guid.Empty;
                }
                // The document selection is replaced only when the outcome lists objects.
                if (outcome.Selected != null && outcome.Selected.Length != 0) {
                    doc.Objects.UnselectAll();
                    doc.Objects.Select(outcome.Selected);
                }
                panel.modelRevision++;
                // An explicit message wins, with the caption as its argument when none is given.
                // Otherwise success, cancel and failure each get their own status.
                if (!string.IsNullOrEmpty(outcome.Message)) panel.Tell(outcome.Message, outcome.Arguments ?? new object[] { caption });
                else if (outcome.Result == Result.Success) panel.Tell("state.done", caption);
                else if (outcome.Result == Result.Cancel) panel.Tell("state.cancel");
                else panel.Tell("state.failed", caption);
                doc.Views.Redraw();
            } catch (SourceCheckException ex) {
                // Source check failures are reported by their code alone. Any other exception is
                // also recorded in full in PanelDiagnostics and echoed to the command line.
                panel.Tell(ex.Code);
            } catch (Exception ex) {
                PanelDiagnostics.LastFailure = ex.ToString();
                RhinoApp.WriteLine("CynoVel: " + ex.Message);
                panel.Tell("state.failedReason", ex.Message);
            } finally {
                // Busy is cleared and a refresh queued only for a current run, so a stale run
                // cannot unlock a newer one.
                if (IsCurrent()) {
                    panel.busy = false;
                    panel.QueueRefresh();
                }
            }
        }
        internal void Dispatch() {
            // The pending dispatch slot is cleared first. A stale run, or one whose busy flag is
            // already off, then does nothing.
            panel.dispatch = null;
            if (!IsCurrent() || !panel.busy) return;
            if (needsViewportFocus) RhinoApp.SetFocusToMainWindow(panel.context.Document);
            // If the script command did not run and busy is still set, Execute never reached its
            // finally block. The command's pending entry for this serial is cleared, busy is reset
            // and the failure is reported.
            if (!RhinoApp.RunScript(panel.serial, "_OPLPanelAction", false) && panel.busy) {
                PanelActionCommand.Clear(panel.serial);
                panel.busy = false;
                panel.Tell("state.failed", caption);
                panel.QueueRefresh();
            }
        }
    }
    private enum PatternMode { Whole, Manual, Automatic }
    private enum ProgressPhase { Idle, Preparing, Running, Finishing, Done, Failed }
}
}
