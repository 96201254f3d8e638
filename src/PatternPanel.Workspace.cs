using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Font = Eto.Drawing.Font;

namespace CynoVel
{
    public sealed partial class PatternPanel : Panel, IPanel
    {
        void OpenAutoSeams(bool guided)
        {
            if (busy || !Active || context == null) return;
            if (!ValidateRecipeInputs()) return;

            var family = context.Family;
            var target3D = family.Active3D;
            var targetMesh = family.PreparedMesh;
            // A Brep or Surface source is preferred. For any other source the prepared mesh is
            // used, falling back to the source when there is no mesh.
            RhinoObject target = target3D?.Geometry is Brep or Surface ? target3D : (targetMesh ?? target3D);
            if (target == null) return;

            RhinoDoc targetDocument = context.Document;
            // Document, anchor and recipe are captured before the dialog opens. The callbacks
            // therefore apply seams to this surface even if the panel later switches to another
            // one.
            var targetAnchor = session.LockedSurfaceId;
            var recipe = SnapshotRecipe(false);

            try
            {
                // Rhino 9 Window docked into a panel does not expose a stable native handle
                // through RhinoApp.MainWindowHandle(). Use the panel's WPF HWND as owner.
                var element = ControlObject as System.Windows.FrameworkElement;
                // This falls back to the main window handle when the control is not WPF or is not
                // yet in a visual tree.
                var source = element != null
                    ? System.Windows.PresentationSource.FromVisual(element) as System.Windows.Interop.HwndSource
                    : null;
                IntPtr ownerHwnd = source != null ? source.Handle : RhinoApp.MainWindowHandle();

                if (guided)
                {
                    AutoSeamDialog.ShowGuided(targetDocument, target.Id, recipe, text,
                        (seamIds, limit) => ApplyReadyPatterns(targetDocument, targetAnchor, seamIds, limit),
                        () => IsPatternTargetCurrent(targetDocument, targetAnchor),
                        ownerHwnd);
                }
                else
                {
                    AutoSeamDialog.ShowFor(targetDocument, target.Id, recipe, text,
                        (seamIds, limit) => ApplyReadyPatterns(targetDocument, targetAnchor, seamIds, limit),
                        ownerHwnd);
                }
            }
            catch (ArgumentException error)
            {
                RhinoApp.WriteLine(error.Message);
                if (guided) Tell("auto.guided.inputFailed");
                else Tell("auto.openFailed", error.Message);
                Render();
            }
        }

        /// <summary>
        /// Builds the materials/parameters drawer.
        /// </summary>
        Control BuildAdvancedDrawer()
        {
            var body = Col(8);
            // Spring material fields are shown only for a basic IsotropicSpring preset. A catalog
            // or saved material supplies its own values in SnapshotRecipe.
            if (!(useSavedMaterials || catalogMaterial != null)
                && PanelCatalog.Preset(presetId).Method == "IsotropicSpring")
            {
                body.Items.Add(PairedNumberRow(PanelCatalog.Young, PanelCatalog.Poisson));
                body.Items.Add(NumberBox(PanelCatalog.Thickness, false));
                var keepEdges = new CheckBox { Text = T("recipe.preserve"), Checked = preserveBoundaries, Enabled = !busy };
                keepEdges.CheckedChanged += (_, _) => preserveBoundaries = keepEdges.Checked == true;
                body.Items.Add(keepEdges);
            }
            var tagBox = TagBox();
            var strainLimitBox = NumberBox(PanelCatalog.StrainLimit, false);
            body.Items.Add(wide ? (Control)Row(Grow(tagBox), Grow(strainLimitBox)) : ColWith(tagBox, strainLimitBox));
            body.Items.Add(PairedNumberRow(PanelCatalog.Tolerance, PanelCatalog.MaxEdge));
            body.Items.Add(PairedNumberRow(PanelCatalog.Width, PanelCatalog.Gap));
            // The item order is tied to the index mapping: 0 means rows, 1 means the current
            // piece.
            var modeDrop = MakeDropDown(new[] { T("dxf.modeRows"), T("dxf.modeCurrent") }, rows ? 0 : 1, T("dxf.mode"));
            modeDrop.SelectedIndexChanged += (_, _) => { rows = modeDrop.SelectedIndex == 0; ClearStatus(); Render(); };
            // Index 0 means millimetres and index 1 means document units. The handler below reads
            // that same order.
            var unitsDrop = MakeDropDown(new[] { T("dxf.mm"), T("dxf.docUnits", context.Document.ModelUnitSystem) },
                documentUnits ? 1 : 0, T("dxf.units"));
            unitsDrop.SelectedIndexChanged += (_, _) => { documentUnits = unitsDrop.SelectedIndex == 1; ClearStatus(); Render(); };
            body.Items.Add(Labeled(T("dxf.mode"), modeDrop));
            body.Items.Add(Labeled(T("dxf.units"), unitsDrop));
            // The body starts out shown or hidden according to advancedOpen, so a new build
            // matches the stored drawer state.
            var bodyCard = new Panel
            {
                Padding = new Padding(0, 8, 0, 0), Content = Card(body, SoftSurface, CardBorder, 10, 8), Visible = advancedOpen };
            // Clicking anywhere on the bar toggles it.
            var toggle = Btn(AdvancedToggleText(), () => { }, false, true);
            toggle.Click += (s, e) =>
            {
                advancedOpen = !advancedOpen;
                toggle.Text = AdvancedToggleText();
                bodyCard.Visible = advancedOpen;
            };
            var column = Col(0);
            column.Items.Add(toggle);
            column.Items.Add(bodyCard);
            return column;
        }

        Control BuildProgressWidget()
        {
            // A range of 0–1000 gives 0.1% steps. For example, a fraction of 0.4567 becomes 457.
            progressBar = new ProgressBar { MinValue = 0, MaxValue = 1000, Height = 12 };
            progressLabel = Txt("", muted: true);
            UpdateProgressWidgets();
            var panel = Col(4);
            panel.Items.Add(progressBar);
            panel.Items.Add(progressLabel);
            // The cancel button exists only if the widget was built while busy. It only signals
            // the token; the job has to observe it.
            if (busy) panel.Items.Add(Btn(T("auto.cancel"), () =>
            {
                calculationCancel?.Cancel();
            }, false, true));
            return panel;
        }

        void UpdateProgressWidgets()
        {
            if (progressBar != null)
                progressBar.Value = Math.Clamp((int)Math.Round(progressFraction * 1000.0), 0, 1000);
            if (progressLabel == null) return;
            int percent = Math.Clamp((int)Math.Round(progressFraction * 100.0), 0, 100);
            switch (progressPhase)
            {
                case ProgressPhase.Preparing:
                    progressLabel.Text = T("progress.preparing");
                    progressLabel.TextColor = Accent;
                    break;
                case ProgressPhase.Running:
                    double elapsed = progressWatch?.Elapsed.TotalSeconds ?? 0;
                    // The remaining time is floored at 0.1 s, so a run that overruns its estimate
                    // never shows zero or a negative time.
                    double remaining = Math.Max(0.1, progressEstimatedSeconds - elapsed);
                    // A negative queue position means a remote update is in progress, and a
                    // positive one means waiting in a queue. Only 0 shows time and percent.
                    progressLabel.Text = remoteQueuePosition < 0 ? T("calculation.updating")
                        : remoteQueuePosition > 0 ? T("calculation.queue", remoteQueuePosition)
                        : T("progress.running", remaining.ToString("0.0", text.Culture), percent);
                    progressLabel.TextColor = Accent;
                    break;
                case ProgressPhase.Finishing:
                    progressLabel.Text = T("progress.finishing");
                    progressLabel.TextColor = Accent;
                    break;
                case ProgressPhase.Done:
                    // A floor of 0.01 s keeps a very fast run from reading 0.00.
                    progressLabel.Text = T("progress.done", Math.Max(0.01, session.LastElapsedSeconds).ToString("0.00", text.Culture));
                    progressLabel.TextColor = OkFg;
                    break;
                case ProgressPhase.Failed:
                    progressLabel.Text = T("progress.failed");
                    progressLabel.TextColor = ErrFg;
                    break;
                default:
                    progressLabel.Text = T("progress.idle");
                    progressLabel.TextColor = Muted;
                    break;
            }
        }

        Control BuildResultWindow()
        {
            var map = Col(6);
            map.Items.Add(Txt(T("result.header"), bold: true));
            var result = session.Metrics;
            if (result == null)
            {
                map.Items.Add(Txt(T("result.empty"), muted: true));
                return Card(map, CardBg, CardBorder, 12, 10);
            }
            // The warning colour applies if any face is above the limit or either extreme exceeds
            // it in magnitude.
            bool overWarning = result.AboveLimitFaces > 0
                || result.MaxStrainPercent > result.LimitPercent
                || Math.Abs(result.MinStrainPercent) > result.LimitPercent;
            // A plus sign is added for zero and positive values. For example, 3.24 is shown as
            // "+3.2".
            string signed(double value) => (value >= 0 ? "+" : "") + value.ToString("0.0", text.Culture);
            void Add(string caption, string value, Color? color = null) =>
                map.Items.Add(Row(Grow(Txt(caption, muted: true)), Txt(value, false, false, color)));
            Add(T("result.maxStretch"), signed(result.MaxStrainPercent) + "%", result.MaxStrainPercent > result.LimitPercent ? WarnFg : OkFg);
            Add(T("result.minCompress"), result.MinStrainPercent.ToString("0.0", text.Culture) + "%",
                Math.Abs(result.MinStrainPercent) > result.LimitPercent ? WarnFg : OkFg);
            Add(T("result.aboveLimit", result.LimitPercent.ToString("0.#", text.Culture)),
                T("result.aboveValue", result.AboveLimitFaces, result.TotalFaces), overWarning ? WarnFg : OkFg);
            Add(T("result.dimensions"), T("result.dimValue", result.WidthMm.ToString("0", text.Culture), result.HeightMm.ToString("0", text.Culture)));
            Add(T("result.meshStats"), T("result.meshValue", result.TotalVertices, result.TotalFaces));
            // An em dash is shown when no positive elapsed time was recorded.
            Add(T("result.time"), result.ElapsedSeconds > 0 ? T("result.timeValue", result.ElapsedSeconds.ToString("0.00", text.Culture)) : "—");
            // The reversed-faces row appears only when there are any.
            if (result.ReversedFaces > 0) Add(T("result.reversed"), result.ReversedFaces.ToString(text.Culture), ErrFg);
            return Card(map, CardBg, CardBorder, 12, 10);
        }

#if false // Left out: the mark-manager drawer needs a Pro-mark preview layer that exists nowhere.
        /// <summary>
        /// Always-visible Pro Tools section for managing and adding marks.
        /// </summary>
        Control BuildExpertDrawer(bool hasTarget)
        {
            var column = Col(0);
            var bodyStack = new StackLayout { Spacing = 8, Padding = new Padding(0, 8, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Visible = proOpen };
            var listHost = Col(8);
            // The populated flag makes sure the list host or the placeholder is added to the body
            // only once. Later calls only clear and refill the list host.
            bool populated = false;
            if (proOpen) BuildList();

            void BuildList()
            {
                // No active selection: keep the picker but show nothing wrong.
                if (!hasTarget)
                {
                    if (!populated) bodyStack.Items.Add(Txt(T("pro.needsPiece"), muted: true));
                    populated = true;
                    return;
                }
                if (!populated) bodyStack.Items.Add(listHost);
                listHost.Items.Clear();
                var map = context?.Family;
                var previews = map?.ProMarkPreviews ?? System.Array.Empty<RhinoObject>();
                // Pattern-kind marks are grouped under the literal key "pattern", and only when
                // the family has patterns. Other marks are grouped by normalized tool, with
                // "puzzle_jigsaw" as the default. Keys compare case-insensitively.
                var markGroups = previews.GroupBy(p => {
                    bool generatedPattern = context?.Family.Patterns.Count > 0
                                            && map.TryGetProMarkMetadata(p, out var metadata)
                                            && string.Equals(metadata.Kind, ProMarkFacts.KindPattern,
                                                             StringComparison.OrdinalIgnoreCase);
                    return generatedPattern ? "pattern" : ProMarkFacts.NormalizeCalculationTool(
                               map.ProMarkGroupTool(p) ?? "puzzle_jigsaw");
                }, StringComparer.OrdinalIgnoreCase).ToArray();
                // With no tool chosen, the first group is active. With no groups, the active mark
                // is null.
                string activeMark = proMarkTool ?? markGroups.FirstOrDefault()?.Key;
                bool hasActiveMark = previews.Any(p => string.Equals(
                    map.ProMarkGroupTool(p) ?? "puzzle_jigsaw", activeMark, StringComparison.OrdinalIgnoreCase));
                listHost.Items.Add(new Label { Text = T("pro.sectionTitle"), Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size + 2, FontStyle.Bold) });
                listHost.Items.Add(new Label { Text = T("pro.sectionHint"), Wrap = WrapMode.Word,
                    TextColor = Muted, Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size - 2) });
                if (markGroups.Length > 0)
                {
                    listHost.Items.Add(Txt(T("mark.manageSection"), strong: true));
                    listHost.Items.Add(new Label { Text = T("mark.manageHint"), Wrap = WrapMode.Word,
                        TextColor = Muted, Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size - 2) });
                    var tabs = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch };
                    foreach (var markGroup in markGroups)
                    {
                        string tool = markGroup.Key;
                        bool generatedPattern = tool == "pattern";
                        bool selected = string.Equals(tool, activeMark, StringComparison.OrdinalIgnoreCase);
                        var button = Btn(generatedPattern ? T("mark.patternLines").TrimEnd(':') :
                            PanelCatalog.ToolAt(PanelCatalog.IndexOfTool(tool)).Name, () =>
                        {
                            proMarkTool = tool;
                            // The list rebuilds in place: the list host is cleared and refilled,
                            // not added again.
                            BuildList();
                            bodyStack.Layout();
                        }, !selected, false, null, allowWrapText: true);
                        // The tooltip repeats the full caption, because wrapped text in a narrow
                        // tab may be cut off.
                        button.ToolTip = button.Text;
                        tabs.Items.Add(new StackLayoutItem(button, expand: true));
                    }
                    listHost.Items.Add(tabs);
                    var activePreview = previews.FirstOrDefault(p => string.Equals(map.ProMarkGroupTool(p) ?? "puzzle_jigsaw",
                        activeMark, StringComparison.OrdinalIgnoreCase));
                    bool activeIsPattern = string.Equals(activeMark, "pattern", StringComparison.OrdinalIgnoreCase);
                    listHost.Items.Add(new Label { Text = T(activeIsPattern ? "mark.patternCount" : "mark.markCount",
                            markGroups.FirstOrDefault(p => string.Equals(p.Key, activeMark, StringComparison.OrdinalIgnoreCase))?.Count() ?? 0),
                        TextColor = Muted, Wrap = WrapMode.Word });
                    if (!activeIsPattern && activePreview != null)
                    {
                        var metadata = map.ProMarkMetadata(activePreview);
                        // Missing metadata counts as needing an update and is shown in the warning
                        // colour.
                        listHost.Items.Add(new Label { Text = T("toolStatus." + (metadata?.State ?? ProMarkFacts.StateNeedsUpdate)),
                            TextColor = (metadata?.State ?? ProMarkFacts.StateNeedsUpdate) == ProMarkFacts.StateNeedsUpdate ? WarnFg : OkFg, Wrap = WrapMode.Word });
                    }
                }
                else if (previews.Length > 0)
                {
                    listHost.Items.Add(Txt(T("mark.listUnavailable"), muted: true));
                }
                else
                {
                    listHost.Items.Add(Txt(T("mark.listEmpty"), muted: true));
                }
                listHost.Items.Add(new Label { Text = T("mark.addSection"), Wrap = WrapMode.Word,
                    Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size - 1, FontStyle.Bold) });
                listHost.Items.Add(Btn(T("mark.openButton"), () => StartProMarkOverlay(), B("CadAutomation", "#4a8d32")));
                if (markGroups.Length > 0)
                {
                    // With no family, the refresh label treats the previews as stale.
                    listHost.Items.Add(Btn(PanelCatalog.ToolRefreshLabel(map?.ProMarkPreviewStale ?? true), () => QueueProMarkRegenerate(activeMark), B("CadMonitor", "#206f9e")));
                    if (hasActiveMark) listHost.Items.Add(Btn(T("mark.leave"), () =>
                        QueueProMarkExit(exitParent: true, tool: activeMark)));
                }
                populated = true;
            }

            var openToggle = Btn(DrawerLabel(T("pro.sectionTitle"), proOpen), null, false, true);
            openToggle.Click += (s, e) =>
            {
                bool opening = !proOpen;
                // If a sub-object drill is pending, opening is turned into a pick. The drawer
                // stays closed and its label is reset.
                if (opening && PendingSubObjectDrillValue() > 0)
                {
                    proOpen = false;
                    ((Label)openToggle.Content).Text = DrawerLabel(T("pro.sectionTitle"), proOpen);
                    bodyStack.Visible = false;
                    BeginSubObjectDrillPick();
                    return;
                }
                proOpen = opening;
                ((Label)openToggle.Content).Text = DrawerLabel(T("pro.sectionTitle"), proOpen);
                bodyStack.Visible = proOpen;
                bodyStack.Layout();
                // The list is built lazily on the first open. Later opens reuse what was already
                // built.
                if (proOpen && !populated) BuildList();
            };
            column.Items.Add(openToggle);
            column.Items.Add(bodyStack);
            return Card(column, CardBg, CardBorder, 10, 8);
        }
#endif

        Control Labeled(string caption, Control input) =>
            ColWith(Txt(caption, muted: true), input);

        static StackLayout ColWith(params Control[] items)
        {
            var c = Col(3);
            foreach (var i in items) c.Items.Add(i);
            return c;
        }

        /// <summary>
        /// Related fields share one row (two expanding columns) instead of stacking.
        /// </summary>
        Control PairedNumberRow(PanelField left, PanelField right)
        {
            // Narrow layout stacks two labelled boxes. Wide layout uses a 2×2 table with captions
            // in the first row and inputs in the second.
            if (!wide) return ColWith(NumberBox(left, false), NumberBox(right, false));
            var table = new TableLayout();
            table.Spacing = new Size(6, 3);
            table.Rows.Add(new TableRow(Grow(Txt(T(left.Label), muted: true)), Grow(Txt(T(right.Label), muted: true))));
            table.Rows.Add(new TableRow(Grow(RawNumberBox(left, false)), Grow(RawNumberBox(right, false))));
            return table;
        }

        Control NumberBox(PanelField field, bool buildOnEnter) => Labeled(T(field.Label), RawNumberBox(field, buildOnEnter));

        TextBox RawNumberBox(PanelField field, bool buildOnEnter)
        {
            // "G" in the panel culture is used so the text parses back to the same value through
            // text.Number.
            var box = new TextBox { Text = Val(field).ToString("G", text.Culture), ToolTip = T(field.Label) };
            box.Enabled = !busy;
            box.TextChanged += (_, _) =>
            {
                // Unparsable or out-of-range text marks the field invalid and keeps the last good
                // value in values.
                var value = text.Number(box.Text, field.Minimum, field.Maximum);
                if (value.HasValue) { values[field.Id] = value.Value; invalid.Remove(field.Id);
                    // Only the bad-number status is cleared here. ValidateRecipeInputs reports it
                    // again if another field is still invalid.
                    if (statusKey == "state.badNumber") ClearStatus(); }
                else invalid.Add(field.Id);
            };
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Keys.Enter) return;
                e.Handled = true;
                // Enter in the strain limit box only queues a refresh and never starts a build.
                if (field == PanelCatalog.StrainLimit) { QueueRefresh(); return; }
                if (buildOnEnter && (context?.Family.HasActiveWork ?? false)) ExecuteBuild(forceRebuildFrom3D: false);
            };
            return box;
        }

        Control TagBox()
        {
            var box = new TextBox { Text = tag, ToolTip = T("recipe.tag"), Enabled = !busy };
            box.TextChanged += (_, _) => { tag = box.Text; if (statusKey == "state.badText") ClearStatus(); };
            box.KeyDown += (_, e) =>
            {
                // Enter builds only when the family has active work.
                if (e.Key != Keys.Enter || context?.Family.HasActiveWork != true) return;
                e.Handled = true;
                ExecuteBuild(forceRebuildFrom3D: false);
            };
            return Labeled(T("recipe.tag"), box);
        }

        void SelectSurfaceInteractive()
        {
            if (busy || !Active) return;
            var document = RhinoDoc.FromRuntimeSerialNumber(serial);
            if (document == null) return;
            // The single-candidate shortcut is used only when nothing is locked or there is no
            // active work.
            if (session.LockedSurfaceId == Guid.Empty || context?.Family.HasActiveWork != true)
            {
                var singleStart = PanelContext.FindSingleStartCandidate(document, out int candidateCount);
                if (singleStart != null)
                {
                    LockCandidate(document, singleStart);
                    Tell("start.selected", ObjectDisplayName(singleStart));
                    QueueRefresh();
                    return;
                }
            }
            QueueAction(T("start.title"), true, (activeDoc, _) =>
            {
                using var go = new GetObject();
                go.SetCommandPrompt(T("start.hint"));
                go.GeometryFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.Mesh | ObjectType.Extrusion;
                go.SubObjectSelect = false;
                // Preselected objects are not used, so the user always picks explicitly.
                go.EnablePreSelect(false, true);
                go.EnablePostSelect(true);
                // The type filter is narrowed further to source or pattern objects.
                go.SetCustomGeometryFilter((obj, _, _) => PanelContext.IsSource(obj) || PanelContext.IsPattern(obj));
                if (go.Get() != GetResult.Object || go.ObjectCount < 1)
                    return new PanelOutcome(Result.Cancel, "state.cancel");
                var candidate = go.Object(0).Object();
                if (candidate == null) return new PanelOutcome(Result.Cancel, "state.cancel");
                LockCandidate(activeDoc, candidate);
                return new PanelOutcome(Result.Success, "start.selected", new[] { candidate.Id },
                    Arguments: new object[] { ObjectDisplayName(candidate) });
            }, allowSessionChange: true);
        }

        /// <summary>
        /// A throwaway session is read first, so the real session is not touched if discovery
        /// throws.
        /// </summary>
        void LockCandidate(RhinoDoc doc, RhinoObject candidate)
        {
            // Discover before modifying the session.
            var discovered = new WorkSession { LockedSurfaceId = candidate.Id };
            var discoveredContext = PanelContext.ReadSession(doc, discovered);
            // Picking a pattern or a prepared mesh locks its original source when one is found.
            // Otherwise the prepared mesh is locked, and only as a last resort the picked object.
            var lockedId = discoveredContext.Family.OriginalSource?.Id
                ?? discoveredContext.Family.PreparedMesh?.Id
                ?? candidate.Id;
            // Everything tied to the previous surface is reset here: marks, materials, topology,
            // stored paths, metrics and progress.
            proMarkTool = null;
            proMarkSettings.Clear();
            proMaterialTool = null;
            proMaterialSettings.Clear();
            proToolSettings.Clear();
            proToolEditors.Clear();
            proToolReports.Clear();
            relatedReport = null;
            topologyDisplay = TopologyDisplay.Off;
            topologyOverlay.Clear();
            useSavedMaterials = false;
            catalogMaterialName = null;
            catalogMaterial = null;
            patternMode = null;
            session.PreferredMeshId = Guid.Empty;
            session.LockedSurfaceId = lockedId;
            session.PreparedMeshId = discoveredContext.Family.PreparedMesh?.Id ?? Guid.Empty;
            session.PatternIds = discoveredContext.Family.Patterns.Select(p => p.Id).ToArray();
            session.Metrics = null;
            session.LastElapsedSeconds = 0;
            syncedAnchorId = Guid.Empty;
            tag = "";
            dxfPath = lastSavedDxfPath = dialogApprovedPath = "";
            progressPhase = ProgressPhase.Idle; progressFraction = 0;
            screen = PanelScreen.Workspace;
        }

        // ----- Settings --------------------------------------------------

        void ChooseDefaultFolder()
        {
            var dialog = new SelectFolderDialog { Title = T("settings.defaultDir") };
            using (dialog)
            {
                if (!string.IsNullOrWhiteSpace(defaultDxfFolder) && Directory.Exists(defaultDxfFolder))
                    dialog.Directory = defaultDxfFolder;
                // The panel may have closed while the modal dialog was open.
                if (dialog.ShowDialog(this) != DialogResult.Ok || !Active) return;
                // A null directory is stored as an empty string.
                defaultDxfFolder = dialog.Directory ?? "";
                LabPlugin.Instance.Settings.SetString("DefaultDxfFolder", defaultDxfFolder);
                Render();
            }
        }

        /// <summary>
        /// Catalog material values override both the preset and the typed fields. Allowance, tag,
        /// layout and tolerance fields always come from the panel.
        /// </summary>
        BuildRecipe SnapshotRecipe(bool forceRebuildFrom3D)
        {
            var preset = PanelCatalog.Preset(presetId);
            return new BuildRecipe(
                catalogMaterial == null ? preset.Id : "catalog",
                catalogMaterial == null ? preset.Method : "IsotropicSpring",
                catalogMaterial?.DisplayLabel ?? preset.Label,
                catalogMaterial?.YoungNPerM ?? Val(PanelCatalog.Young),
                catalogMaterial?.Poisson ?? Val(PanelCatalog.Poisson),
                catalogMaterial?.ThicknessMm ?? Val(PanelCatalog.Thickness),
                catalogMaterial?.PreserveBoundaries ?? preserveBoundaries,
                Val(PanelCatalog.Allowance),
                tag, Val(PanelCatalog.Width),
                Val(PanelCatalog.Gap), Val(PanelCatalog.Tolerance),
                Val(PanelCatalog.MaxEdge),
                Val(PanelCatalog.StrainLimit), forceRebuildFrom3D,
                useSavedMaterials ? CalculationMaterialMode.Saved : CalculationMaterialMode.Recipe,
                catalogMaterial?.Copy());
        }

        void Tell(string key, params object[] args)
        {
            // The key is kept so handlers can clear only their own message, such as badNumber or
            // badText.
            statusKey = key;
            statusArgs = args;
            if (statusBanner != null)
            {
                statusBanner.Text = T(key, args);
                statusBanner.Visible = true;
            }
            if (statusCard != null) statusCard.Visible = true;
        }

        void ClearStatus()
        {
            statusKey = null;
            statusArgs = Array.Empty<object>();
            if (statusBanner != null) statusBanner.Visible = false;
            if (statusCard != null) statusCard.Visible = false;
        }

        bool ValidateRecipeInputs()
        {
            // Only the first invalid field is reported, using that field's own range.
            foreach (var field in new[] { PanelCatalog.Allowance, PanelCatalog.Width, PanelCatalog.Gap,
                         PanelCatalog.Young, PanelCatalog.Poisson, PanelCatalog.Thickness,
                         PanelCatalog.Tolerance, PanelCatalog.MaxEdge, PanelCatalog.StrainLimit })
            {
                if (invalid.Contains(field.Id))
                {
                    Tell("state.badNumber", field.Minimum, field.Maximum);
                    Render();
                    return false;
                }
            }
            // A double quote, line break or other control character in the tag is rejected.
            if (!string.IsNullOrEmpty(tag)
                && tag.Any(c => c == '"' || c == '\r' || c == '\n' || char.IsControl(c)))
            {
                Tell("state.badText");
                Render();
                return false;
            }
            return true;
        }

        // ----- Calculation -----------------------------------------------

        void StopProgressTimer()
        {
            if (progressTimer != null)
            {
                progressTimer.Stop();
                progressTimer = null;
            }
            progressWatch?.Stop();
        }

        void StartProgressAnimation(double estimatedSeconds)
        {
            StopProgressTimer();
            // A floor of 0.4 s keeps the curve from jumping to its ceiling on a very small or zero
            // estimate, and keeps the divisor in the tick from being zero.
            progressEstimatedSeconds = Math.Max(0.4, estimatedSeconds);
            progressPhase = ProgressPhase.Running;
            progressFraction = 0.12;
            progressWatch = Stopwatch.StartNew();
            // The timer runs on the panel's own dispatcher, so ticks can update the controls. Its
            // 50 ms interval gives about 20 updates a second.
            var dispatcher = ((System.Windows.FrameworkElement)ControlObject).Dispatcher;
            progressTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            { Interval = TimeSpan.FromMilliseconds(50) };
            progressTimer.Tick += (s, e) =>
            {
                if (progressWatch == null) return;
                double elapsed = progressWatch.Elapsed.TotalSeconds;
                // Smoothly approaches while lingering at 96% for an uncertain tail.
                double ratio = 1.0 - Math.Exp(-2.6 * elapsed / progressEstimatedSeconds);
                // The fraction rises from 0.12 toward 0.96 and never reaches it. For example, when
                // elapsed equals the estimate, the ratio is 1 − e^−2.6 ≈ 0.926 and the fraction is
                // 0.12 + 0.84 × 0.926 ≈ 0.90.
                progressFraction = 0.12 + 0.84 * ratio;
                UpdateProgressWidgets();
            };
            progressTimer.Start();
            UpdateProgressWidgets();
        }

        void ExecuteBuild(bool forceRebuildFrom3D)
        {
            if (busy || !Active) return;
            if (context == null || screen != PanelScreen.Workspace) return;
            // An automatic layout is only rebuilt when a rebuild from 3D is forced.
            if (!forceRebuildFrom3D && context.Family.HasAutomaticLayout) return;
            if (!ValidateRecipeInputs()) return;
            // A build is refused while any Rhino command is running, because the calculation
            // itself runs as a posted command.
            if (context.Document.InCommand(false) != 0) { Tell("state.busy"); Render(); return; }
            // Any earlier calculation is cancelled before its token source is replaced.
            CancelCalculation();
            calculationCancel = new CancellationTokenSource();
            var cancellation = calculationCancel.Token;
            // These values are captured now and travel with the job. The posted command uses them,
            // not the panel fields, which may change before it runs.
            long owner = calculationId;
            uint jobSerial = serial;
            var recipe = SnapshotRecipe(forceRebuildFrom3D);

            string actionCaption = T("work.calculate");
            busy = true;
            progressPhase = ProgressPhase.Preparing;
            progressFraction = 0.05;
            Tell("state.running", actionCaption);
            Render();
            Guid lockedId = session.LockedSurfaceId;
            long epoch = visibilityEpoch;
            var dispatcher = ((System.Windows.FrameworkElement)ControlObject).Dispatcher;
            PanelActionCommand.Set(serial, document =>
                RunCalculation(document, recipe, cancellation, owner, jobSerial, lockedId, epoch, actionCaption, dispatcher));
            // Posting waits until the dispatcher reaches ContextIdle, after the current UI work
            // and the Render above. The calculation then runs as the _OPLPanelAction command.
            dispatch = dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                RhinoApp.RunScript(serial, "_OPLPanelAction", false)));
        }

        /// <summary>
        /// Runs inside _OPLPanelAction: binds the values captured by ExecuteBuild to one run and
        /// prepares it; the run solves in the background and commits through a second dispatch.
        /// </summary>
        void RunCalculation(RhinoDoc document, BuildRecipe recipe, CancellationToken cancellation, long owner,
            uint jobSerial, Guid lockedId, long epoch, string actionCaption, Dispatcher dispatcher) =>
            new CalculationRun { panel = this, recipe = recipe, cancellation = cancellation, owner = owner, jobSerial = jobSerial,
                lockedId = lockedId, epoch = epoch, actionCaption = actionCaption, dispatcher = dispatcher }.Prepare(document);

        void FinishBuildFailure(string key, object[] args, RhinoDoc doc)
        {
            StopProgressTimer();
            progressPhase = ProgressPhase.Failed;
            progressFraction = 0;
            busy = false;
            // The token source is disposed and cleared, so a later build starts fresh.
            calculationCancel?.Dispose();
            calculationCancel = null;
            Tell(key, args);
            doc?.Views.Redraw();
            QueueRefresh();
        }

        void ExecuteToggleStrainMap(bool enable)
        {
            // The limit is read when the action is queued, not when it runs.
            double limit = Val(PanelCatalog.StrainLimit);
            QueueAction(T(enable ? "work.strainMap" : "work.strainMapHide"), false,
                (doc, ctx) => PanelOperations.ToggleStrainMap(doc, ctx.Family.Patterns, limit, enable), allowSessionChange: false);
        }
    }
}
