/*
 * Holds the workspace panel's actions and its main screen. BuildWorkspaceScreen creates the
 * controls and wires them to the handlers here. Those handlers change shared fields such as busy,
 * screen, session, context and the pro* selections, then call Render. Work on the Rhino document
 * goes through QueueAction, which marks the panel busy and hands a PanelRun to PanelActionCommand
 * and the WPF dispatcher. Finished results come back through ApplyReadyPatterns, which checks that
 * they still match the current document and surface. Background billing polling returns to the UI
 * thread through Application.Instance.AsyncInvoke before it touches any field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace CynoVel;

public sealed partial class PatternPanel : Panel, IPanel
{
    /// <summary>
    /// Queues one document operation at a time. It does nothing when already busy, inactive or
    /// without a context, and reports busy while Rhino is inside a command. Otherwise it sets busy
    /// and registers queued.Execute with PanelActionCommand under the document serial. It then
    /// posts queued.Dispatch at ContextIdle priority, so dispatch waits until the dispatcher has
    /// finished higher-priority input and layout work.
    /// </summary>
    private void QueueAction(string caption, bool needsViewportFocus, Func<RhinoDoc, PanelContext, PanelOutcome> run, bool allowSessionChange = false)
    {
        if (busy || !Active || context == null)
            return;
        // A non-zero InCommand result means a Rhino command is running, so the action is refused
        // and not queued for later.
        if (context.Document.InCommand(false) != 0)
        {
            Tell("state.busy");
            Render();
            return;
        }
        // busy is set before Render so the redrawn controls, whose Enabled flags read !busy, are
        // disabled while the action is pending.
        busy = true;
        Tell("state.running", caption);
        Render();
        // The run captures visibilityEpoch and the locked surface id as they are at queue time,
        // together with the caller's flags.
        var queued = new PanelRun { panel = this, epoch = visibilityEpoch, allowSessionChange = allowSessionChange, lockedId = session.LockedSurfaceId, run = run, caption = caption, needsViewportFocus = needsViewportFocus };
        PanelActionCommand.Set(serial, queued.Execute);
        // ControlObject is cast to the native WPF element to reach its Dispatcher; the returned
        // operation is kept in dispatch.
        Dispatcher dispatcher = ((System.Windows.FrameworkElement)ControlObject).Dispatcher;
        dispatch = dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(queued.Dispatch));
    }

    /// <summary>
    /// The caption label takes the spare width and the value cell keeps its natural width; the
    /// value colour defaults to Fg.
    /// </summary>
    private void AddValueRow(StackLayout stack, string caption, string value, Color? valColor = null)
    {
        Label name = Txt(caption, true, false, null, null);
        Label shown = Txt(value, false, true, valColor ?? Fg, null);
        stack.Items.Add(Row(new[] { Grow(name), new TableCell(shown, false) }));
    }

    /// <summary>
    /// Eases the bar from 0.12 towards 0.90 without reaching it. For example, at elapsed = 0.45 ×
    /// estimate, eased = 1 − e⁻¹ ≈ 0.632, giving 0.12 + 0.78 × 0.632 ≈ 0.61. At elapsed = estimate
    /// it is about 0.82. With no stopwatch the elapsed time counts as 0, so the fraction is 0.12.
    /// </summary>
    private void OnProgressTick(object? sender, EventArgs e)
    {
        // The timer stops itself once the panel is disposed or the phase has left Running.
        if (disposed || progressPhase != ProgressPhase.Running)
        {
            StopProgressTimer();
            return;
        }
        double elapsed = progressWatch?.Elapsed.TotalSeconds ?? 0d;
        double eased = 1d - Math.Exp(-elapsed / (0.45 * progressEstimatedSeconds));
        progressFraction = 0.12 + 0.78 * eased;
        UpdateProgressWidgets();
    }

    /// <summary>
    /// Polls for checkout completion and, on success, fetches the licence status.
    /// ConfigureAwait(false) can resume off the UI thread, which is why every field change is sent
    /// through AsyncInvoke. Cancellation through stop is swallowed with no UI change, so
    /// activatingLicense keeps its value. Any other failure shows the remote-unavailable status.
    /// </summary>
    private async Task PollCheckoutAsync(string sessionId, string pollToken, CancellationToken stop)
    {
        try
        {
            bool done = await RemoteBillingClient.PollCheckoutCompletionAsync(sessionId, pollToken, stop).ConfigureAwait(false);
            // The status fetch uses CancellationToken.None, so stop cannot interrupt it once
            // checkout has completed.
            LicenseStatusInfo? updated = done
                ? await RemoteBillingClient.GetStatusAsync(CancellationToken.None).ConfigureAwait(false)
                : null;
            Application.Instance.AsyncInvoke(() =>
            {
                activatingLicense = false;
                if (done)
                {
                    // A null status result keeps the previous licenseInfo rather than clearing it.
                    licenseInfo = updated ?? licenseInfo;
                    licenseStatusKey = "billing.checkoutComplete";
                }
                else
                {
                    licenseStatusKey = "billing.checkoutTimeout";
                }
                if (!disposed)
                    Render();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            Application.Instance.AsyncInvoke(() =>
            {
                activatingLicense = false;
                licenseStatusKey = "auto.remote.unavailable";
                if (!disposed)
                    Render();
            });
        }
    }

    /// <summary>
    /// Disposes the Eto control only when its WPF element is neither loaded nor attached to a
    /// presentation source. If it is still attached, the check waits for Unloaded, removes that
    /// handler and retries at ContextIdle. An element that is unloaded and then loaded again is
    /// therefore checked again rather than disposed.
    /// </summary>
    private static void DisposeWhenDetached(System.Windows.FrameworkElement element, Control control)
    {
        void TryDispose()
        {
            if (element.IsLoaded || System.Windows.PresentationSource.FromVisual(element) != null)
            {
                element.Unloaded += OnUnloaded;
                return;
            }
            control.Dispose();
        }

        void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            element.Unloaded -= OnUnloaded;
            element.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(TryDispose));
        }

        TryDispose();
    }

    /// <summary>
    /// Status and the topology overlay are cleared before switching, so neither carries over to the
    /// settings screen.
    /// </summary>
    private void ReturnToSettings()
    {
        ClearStatus();
        screen = PanelScreen.Settings;
        topologyOverlay.Clear();
        Render();
    }

    /// <summary>
    /// Reads the index against the dropdown layout built in BuildWorkspaceScreen. With 3 presets
    /// and 2 catalogue entries, firstCatalogIndex = 3, savedIndex = 5 and createIndex = 6; index 4
    /// selects catalog[1]. A negative index means nothing is selected and is ignored.
    /// </summary>
    private void ApplyMaterialChoice(DropDown matDrop, int createIndex, int savedIndex, int firstCatalogIndex, MaterialSettings[] catalog)
    {
        int index = matDrop.SelectedIndex;
        if (index < 0)
            return;
        if (index == createIndex)
        {
            // Creating replaces any materials editor state with fresh defaults and blanks the
            // identity and reference fields, so the editor starts on an empty new material. It
            // also opens the Pro drawer with the search set to the materials title.
            proMaterialSettings["materials"] = ExpertMaterials.Defaults(context.Document, context, "materials", SnapshotRecipe(false));
            ExpertMaterialOptions options = proMaterialSettings["materials"];
            options.Action = "Create";
            options.Material.Label = "";
            options.Material.ProductCode = options.Material.DataSource = options.Material.DataNotes = options.Material.CalibrationStatus = null;
            options.Material.ReferencePhysicalThicknessMm = options.Material.ReferenceArealMassGPerM2 = null;
            proOpen = true;
            proQuery = T("pro.materials");
            proMaterialTool = "materials";
            revealMaterialEditor = true;
            Render();
            return;
        }
        // The saved entry only sets useSavedMaterials; it falls through both branches below,
        // leaving the catalogue fields cleared and presetId unchanged.
        useSavedMaterials = index == savedIndex;
        // Clearing the catalogue choice first stops an earlier catalogue material from surviving a
        // preset or saved choice.
        catalogMaterialName = null;
        catalogMaterial = null;
        if (index < firstCatalogIndex)
        {
            MaterialPreset preset = PanelCatalog.Presets[index];
            presetId = preset.Id;
            ResetPresetValues(preset);
        }
        else if (index < savedIndex)
        {
            SelectCatalogMaterial(catalog[index - firstCatalogIndex]);
        }
        Render();
    }

    /// <summary>
    /// In guided mode the auto-seams screen opens in place of a direct build.
    /// </summary>
    private void RunPrimaryBuild(bool guided)
    {
        if (guided)
        {
            OpenAutoSeams(true);
            return;
        }
        ExecuteBuild(false);
    }

    private void RevealSavedDxf()
    {
        try
        {
            // explorer's /select, switch opens the folder with the file highlighted; the path is
            // quoted in case it contains spaces. Any failure is ignored.
            Process.Start("explorer.exe", "/select,\"" + lastSavedDxfPath + "\"");
        }
        catch
        {
        }
    }

    private void CopySavedDxfPath()
    {
        try
        {
            // If setting the clipboard throws, no status is shown and the panel is not redrawn.
            new Clipboard().Text = lastSavedDxfPath;
            Tell("dxf.copied");
            Render();
        }
        catch
        {
        }
    }

    private void ApplyPatternMode(DropDown modes)
    {
        if (modes.SelectedIndex < 0)
            return;
        // The dropdown index is cast straight to PatternMode, so the items built in
        // BuildWorkspaceScreen must stay in the enum's order.
        patternMode = (PatternMode)modes.SelectedIndex;
        ClearStatus();
        Render();
    }

    /// <summary>
    /// True only if the panel is live and active, still on the same document and the workspace
    /// screen, and the locked surface is still targetAnchor.
    /// </summary>
    private bool IsPatternTargetCurrent(RhinoDoc targetDocument, Guid targetAnchor)
    {
        return !disposed && Active && serial == targetDocument.RuntimeSerialNumber
            && screen == PanelScreen.Workspace && session.LockedSurfaceId == targetAnchor;
    }

    /// <summary>
    /// Results from a background build are dropped silently when IsPatternTargetCurrent fails.
    /// Otherwise the session is updated and the context is re-read before highlighting and metrics.
    /// </summary>
    private void ApplyReadyPatterns(RhinoDoc targetDocument, Guid targetAnchor, Guid[] ids, double elapsed)
    {
        if (!IsPatternTargetCurrent(targetDocument, targetAnchor))
            return;
        session.PatternIds = ids;
        session.LastElapsedSeconds = elapsed;
        context = PanelContext.ReadSession(targetDocument, session);
        savedHighlight.SetFamily(targetDocument, context.Family);
        Tell("auto.patternsReady");
        try
        {
            // A metrics failure is written to the Rhino command line and leaves Metrics null,
            // which hides the result window in FillExpertBody.
            session.Metrics = PanelOperations.ComputeMetrics(targetDocument, context.Family, Val(PanelCatalog.StrainLimit), elapsed);
        }
        catch (Exception ex)
        {
            session.Metrics = null;
            RhinoApp.WriteLine(ex.Message);
        }
        Render();
    }

    private void BindAdvancedOptions(DropDown modeDrop, DropDown unitsDrop, CheckBox keepEdges)
    {
        // rows is true only for the first mode item, documentUnits only for the second unit item,
        // and an indeterminate checkbox counts as false.
        modeDrop.SelectedIndexChanged += (_, _) => rows = modeDrop.SelectedIndex == 0;
        unitsDrop.SelectedIndexChanged += (_, _) => documentUnits = unitsDrop.SelectedIndex == 1;
        keepEdges.CheckedChanged += (_, _) => preserveBoundaries = keepEdges.Checked ?? false;
    }

    private string AdvancedToggleText()
    {
        return (advancedOpen ? "▾ " : "▸ ") + T(advancedOpen ? "work.advancedHide" : "work.advancedShow");
    }

    private void ToggleAdvanced(Panel bodyCard, Button toggle)
    {
        advancedOpen = !advancedOpen;
        bodyCard.Visible = advancedOpen;
        toggle.Text = AdvancedToggleText();
    }

    /// <summary>
    /// Rebuilds the whole tool list on each search change. A tool matches when the query is empty,
    /// when its localized title and hint contain the query (culture-aware, ignoring case), or when
    /// its command name contains it (ordinal, ignoring case). Categories with no matches get no
    /// heading.
    /// </summary>
    private void FillExpertToolList(StackLayout listHost)
    {
        listHost.Items.Clear();
        string query = proQuery.Trim();
        (ProCategory Category, string TitleKey)[] categories =
        {
            (ProCategory.Cuts, "pro.catCuts"),
            (ProCategory.Marks, "pro.catMarks"),
            (ProCategory.Analysis, "pro.catAnalysis"),
            (ProCategory.Mesh, "pro.catMesh"),
            (ProCategory.Materials, "pro.catMaterials"),
            (ProCategory.Links, "related.category"),
        };
        int shown = 0;
        foreach (var (category, titleKey) in categories)
        {
            ProToolSpec[] tools = PanelCatalog.ProTools
                .Where(t => t.Category == category
                    && (string.IsNullOrEmpty(query)
                        || text.Culture.CompareInfo.IndexOf(T(t.TitleKey) + " " + T(t.HintKey), query, CompareOptions.IgnoreCase) >= 0
                        || t.Command.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            if (tools.Length == 0)
                continue;
            shown += tools.Length;
            listHost.Items.Add(Txt(T(titleKey), false, true, Accent, null));
            bool materialCategory = category == ProCategory.Materials;
            bool generalCategory = category is ProCategory.Analysis or ProCategory.Mesh or ProCategory.Links;
            // Cuts gets no editor host; its buttons launch the tool directly, so the editorHost!
            // uses inside the closures run only for other categories.
            Panel? editorHost = category != ProCategory.Cuts ? new Panel() : null;

            // Forgets the remembered tool for this general category and empties the host.
            void CloseToolEditor()
            {
                proToolEditors.Remove(category);
                editorHost!.Content = null;
            }

            Control EditorFor(ProToolSpec spec)
            {
                // In Links, the topologyDisplay tool gets the topology editor and every other link
                // tool gets the related editor.
                if (category == ProCategory.Links)
                    return spec.Id == "topologyDisplay" ? BuildTopologyEditor(CloseToolEditor) : BuildRelatedEditor(CloseToolEditor);
                if (generalCategory)
                    return BuildExpertToolEditor(spec, CloseToolEditor);
                if (materialCategory)
                    return BuildExpertMaterialEditor(spec, () =>
                    {
                        proMaterialTool = null;
                        editorHost!.Content = null;
                    });
                return BuildExpertMarkEditor(spec, () =>
                {
                    proMarkTool = null;
                    editorHost!.Content = null;
                });
            }

            if (editorHost != null)
            {
                listHost.Items.Add(editorHost);
                // Restores the editor last chosen in this category: general categories remember it
                // in proToolEditors, materials in proMaterialTool and marks in proMarkTool. If the
                // search filters that tool out, no editor is shown but the choice is kept.
                ProToolSpec? open = tools.FirstOrDefault(t => t.Id == (generalCategory
                    ? proToolEditors.GetValueOrDefault(category)
                    : materialCategory ? proMaterialTool : proMarkTool));
                if (open != null)
                    editorHost.Content = EditorFor(open);
            }

            if (category == ProCategory.Cuts)
            {
                // Cut options are shown once, above the Cuts buttons, and proCutSubdivide is
                // stored for the launched tool to use.
                DropDown space = CutSpaceChoice();
                listHost.Items.Add(Labeled(T("pro.cut.space"), space));
                var subdivide = new CheckBox
                {
                    Text = T("pro.cut.subdivide"),
                    TextColor = Fg,
                    Checked = proCutSubdivide,
                    Enabled = !busy,
                };
                subdivide.CheckedChanged += (_, _) => proCutSubdivide = subdivide.Checked ?? false;
                listHost.Items.Add(subdivide);
                listHost.Items.Add(Txt(T("pro.cut.optionsHint"), true, false, null, null));
            }

            foreach (ProToolSpec spec in tools)
            {
                // Clicking stores the tool as this category's open editor and replaces any editor
                // already in the host, so each category shows at most one.
                listHost.Items.Add(Btn(T(spec.TitleKey), () =>
                {
                    if (editorHost == null)
                    {
                        LaunchProTool(spec.Id);
                        return;
                    }
                    if (generalCategory)
                        proToolEditors[category] = spec.Id;
                    else if (materialCategory)
                        proMaterialTool = spec.Id;
                    else
                        proMarkTool = spec.Id;
                    editorHost.Content = EditorFor(spec);
                }, false, !busy, spec.Command));
                listHost.Items.Add(Txt(T(spec.HintKey), true, false, null, null));
            }
        }
        // shown counts matching tools across all categories, so the no-match line appears only
        // when every category was empty.
        if (shown == 0)
            listHost.Items.Add(Txt(T("pro.noMatch"), true, false, null, null));
    }

    /// <summary>
    /// Fills the body only once; later calls return while bodyStack has items. Search changes
    /// rebuild only listHost, so the rebuild, auto and strain-map buttons keep the state they had
    /// when the body was filled.
    /// </summary>
    private void FillExpertBody(StackLayout bodyStack, StackLayout listHost, bool hasTarget)
    {
        if (bodyStack.Items.Count > 0)
            return;
        Button rebuild = Btn(T("work.rebuild3d"), () => ExecuteBuild(true), false, hasTarget && !busy, null);
        var search = new TextBox
        {
            Text = proQuery,
            PlaceholderText = T("pro.search"),
        };
        search.TextChanged += (_, _) =>
        {
            proQuery = search.Text;
            FillExpertToolList(listHost);
        };
        bodyStack.Items.Add(rebuild);
        bodyStack.Items.Add(Btn(T("auto.title"), () => OpenAutoSeams(false), false, hasTarget && !busy, null));
        // mapShown is captured when the body is filled, so the button asks for the opposite of
        // that state.
        bool mapShown = context.Family.HasStrainMap;
        if (context.Family.HasPatterns)
            bodyStack.Items.Add(Btn(T(mapShown ? "work.strainMapHide" : "work.strainMap"), () => ExecuteToggleStrainMap(!mapShown), false, !busy, null));
        if (session.Metrics != null)
            bodyStack.Items.Add(BuildResultWindow());
        bodyStack.Items.Add(search);
        bodyStack.Items.Add(listHost);
        FillExpertToolList(listHost);
    }

    private string ExpertToggleText()
    {
        return (proOpen ? "▾ " : "▸ ") + T(proOpen ? "work.expertHide" : "work.expertShow");
    }

    /// <summary>
    /// The body is filled lazily on the first open, then only shown or hidden.
    /// </summary>
    private void ToggleExpert(StackLayout bodyStack, StackLayout listHost, Button toggle, bool hasTarget)
    {
        proOpen = !proOpen;
        if (proOpen)
            FillExpertBody(bodyStack, listHost, hasTarget);
        bodyStack.Visible = proOpen;
        toggle.Text = ExpertToggleText();
    }

    /// <summary>
    /// The main screen: header, status, the part and its material, calculation and DXF, then the
    /// parameter drawer and the Pro tools.
    /// </summary>
    private void BuildWorkspaceScreen(StackLayout root)
    {
        // context is assumed non-null here; hasTarget decides whether the material, calculation
        // and DXF controls are added.
        PanelFamily family = context!.Family;
        bool hasTarget = family.HasActiveWork;
        root.Items.Add(Row(Grow(Txt(hasTarget ? DisplayName(family) : T("panel"), false, true, null, Bold14Font)),
            new TableCell(Btn(T("settings.title"), ReturnToSettings, false, !busy, null), false)));
        BuildStatusBannerHost(root);
        StackLayout work = Col(8);
        work.Items.Add(Btn(T("start.title"), SelectSurfaceInteractive, !hasTarget, !busy, T("start.hint")));
        if (hasTarget)
        {
            // Dropdown layout as ApplyMaterialChoice reads it: presets, document catalogue, the
            // saved materials, then creating a new one.
            MaterialSettings[] catalog = DocumentMaterials.Read(context.Document).Materials.ToArray();
            // With 3 presets and 2 catalogue entries, firstCatalogIndex is 3 and savedIndex is 5.
            int firstCatalogIndex = PanelCatalog.Presets.Length, savedIndex = firstCatalogIndex + catalog.Length;
            // The saved entry shows the first line of AssignedMaterialSummary when patterns exist,
            // and a missing-material label otherwise.
            IEnumerable<string> labels = PanelCatalog.Presets.Select(p => T(p.NameKey)).Concat(catalog.Select(m => m.DisplayLabel))
                .Append(family.HasPatterns ? AssignedMaterialSummary().Split('\n')[0] : T("pro.material.missingAssigned")).Append(T("pro.material.create"));
            // A catalogue name no longer present in the document, or an unknown presetId, yields
            // −1, so the dropdown starts with nothing selected.
            int selected = useSavedMaterials ? savedIndex : catalogMaterialName != null
                ? (Array.FindIndex(catalog, m => m.Label == catalogMaterialName) is int at and >= 0 ? firstCatalogIndex + at : -1)
                : Array.FindIndex(PanelCatalog.Presets, p => p.Id == presetId);
            DropDown matDrop = MakeDropDown(labels, selected, T("pro.material.entry"));
            matDrop.Enabled = !busy;
            // savedIndex + 1 is the create entry appended last to labels.
            matDrop.SelectedIndexChanged += (_, _) => ApplyMaterialChoice(matDrop, savedIndex + 1, savedIndex, firstCatalogIndex, catalog);
            work.Items.Add(Labeled(T("pro.material.entry"), matDrop));
            work.Items.Add(NumberBox(PanelCatalog.Allowance, true));
            // The guided pattern is offered only where CanGuide allows it; otherwise the whole
            // piece is calculated.
            bool guidable = CanGuide(SnapshotRecipe(false));
            if (guidable)
            {
                // With no mode chosen yet, the dropdown shows Whole.
                DropDown modes = MakeDropDown(new[] { T("work.calculate"), T("auto.title"), T("auto.guided.title") }, (int)(patternMode ?? PatternMode.Whole), T("auto.guided.options"));
                modes.Enabled = !busy;
                modes.SelectedIndexChanged += (_, _) => ApplyPatternMode(modes);
                work.Items.Add(modes);
            }
            // The button also stays disabled while the family has an automatic layout.
            work.Items.Add(Btn(T("work.calculate"), () =>
            {
                if (guidable && patternMode == PatternMode.Manual) OpenAutoSeams(false);
                else RunPrimaryBuild(guidable && patternMode == PatternMode.Automatic);
            }, true, !busy && !family.HasAutomaticLayout, null));
            // The progress widget stays visible after busy clears until the phase returns to Idle.
            if (busy || progressPhase != ProgressPhase.Idle)
                work.Items.Add(BuildProgressWidget());
            if (family.HasPatterns)
                work.Items.Add(Btn(T("work.saveDxf"), ExecuteExportDxf, false, !busy, null));
            // The last saved file opens in the file browser; the second button copies its path.
            if (!string.IsNullOrEmpty(lastSavedDxfPath))
                work.Items.Add(Row(Grow(Btn(System.IO.Path.GetFileName(lastSavedDxfPath), RevealSavedDxf, false, true, lastSavedDxfPath)),
                    new TableCell(Btn("⧉", CopySavedDxfPath, false, true, lastSavedDxfPath), false)));
        }
        root.Items.Add(Card(work, CardBg, CardBorder, 12, 12));
        if (hasTarget)
            root.Items.Add(Card(BuildAdvancedDrawer(), CardBg, CardBorder, 10, 8));
        // The Pro body is filled when first opened, or now when the drawer is already open.
        var bodyStack = new StackLayout { Spacing = 8, HorizontalContentAlignment = HorizontalAlignment.Stretch, Visible = proOpen };
        StackLayout listHost = Col(8);
        // toggle is declared before it is assigned so its own click handler can capture it and
        // update its text.
        Button? toggle = null;
        toggle = Btn(ExpertToggleText(), () => ToggleExpert(bodyStack, listHost, toggle!, hasTarget), false, true, null);
        if (proOpen)
            FillExpertBody(bodyStack, listHost, hasTarget);
        root.Items.Add(Card(ColWith(toggle, bodyStack), CardBg, CardBorder, 10, 8));
    }
}
