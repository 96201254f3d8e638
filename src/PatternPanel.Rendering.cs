/*
 * Rendering and lifecycle half of the pattern panel. Host events such as settings changes, app
 * activation, undo/redo and certain commands either re-pin the floating window or bump the model
 * revision and queue a refresh. Render merges these requests into one dispatcher callback. That
 * callback re-reads the model context when a refresh is pending and no job is busy, then rebuilds
 * the whole scroll content and disposes the old control tree later. visibilityEpoch is shared by
 * all queued callbacks, so work scheduled before ResetSessionState drops itself. A theme palette
 * and small control factories supply the builders.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using MessageBox = System.Windows.MessageBox;
using Widget = Eto.Widget;

namespace CynoVel
{
  public sealed partial class PatternPanel : Panel, IPanel
  {
    void ResetSessionState(bool clearContext)
    {
      // Clears every Pro tool, related-object, topology, highlight and catalog selection and
      // cancels any running calculation. Incrementing visibilityEpoch makes callbacks already
      // queued by Render or AppActiveChanged see a stale epoch and skip their work.
      proMarkTool = null; proMarkSettings.Clear(); proMaterialTool = null; proMaterialSettings.Clear(); proToolSettings.Clear(); proToolEditors.Clear(); proToolReports.Clear(); session.PreferredMeshId = Guid.Empty; workSet = Array.Empty<WorkingFamily>(); useWorkSet = false; relatedScope = RelatedScope.Current; relatedKind = RelatedKind.All; relatedReport = null; topologyDisplay = TopologyDisplay.Off; topologyOverlay.Clear(); savedHighlight.Clear(); useSavedMaterials = false; catalogMaterialName = null; catalogMaterial = null; patternMode = null; CancelCalculation(); visibilityEpoch++;
      // Clearing syncedAnchorId makes the next ReadContext re-seed the editable fields from the
      // model, even if the same anchor comes back.
      session.LockedSurfaceId = Guid.Empty; session.PreparedMeshId = Guid.Empty; session.PatternIds = Array.Empty<Guid>(); session.Metrics = null; session.LastElapsedSeconds = 0; syncedAnchorId = Guid.Empty; tag = ""; dxfPath = ""; lastSavedDxfPath = ""; dialogApprovedPath = "";
      // With clearContext false the old context survives, so BuildContent can still draw. With it
      // true, BuildContent draws nothing until ReadContext fills context again.
      if (clearContext) context = null;
      progressPhase = ProgressPhase.Idle;
      progressFraction = 0;
      ClearStatus();
      screen = PanelScreen.Workspace;
    }

        void SettingsChanged(object a, EventArgs _)
    {
      PanelDiagnostics.Count("SettingsChanged");
      // The palette properties below read isDark, so a theme switch shows only once BuildContent
      // rebuilds the controls through QueueRefresh.
      isDark = DetectDarkMode();
      // Only the "auto" language follows the host culture, so only it needs new texts here; an
      // explicit choice is left as it is.
      if (language == "auto")
      {
        text = new PanelText(language);
      }
      QueueRefresh();
    }

    void AppActiveChanged(object a, EventArgs _)
    {
      // Only a floating host window is handled here; docked panels ignore activation changes.
      if (!(ParentWindow is FloatingForm)) return;
      // Pins now, then again after the work already queued on the dispatcher. The second pass is
      // skipped if the panel was disposed, detached or reset in the meantime.
      PinFloatingHostWindow();
      if (disposed || !attached) return;
      var element = ControlObject as System.Windows.FrameworkElement;
      if (element == null) return;
      long epoch = visibilityEpoch;
      element.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
      {
        if (!disposed && attached && epoch == visibilityEpoch) PinFloatingHostWindow();
      }));
    }

    /// <summary>
    /// Removes the floating form handler's own Application_IsActiveChanged subscription, found by
    /// reflection. Then, if the panel and form count as visible but the WPF window is not shown, it
    /// shows the window without activating it.
    /// </summary>
    void PinFloatingHostWindow()
    {
      if (disposed || !attached) return;
      var form = ParentWindow as FloatingForm;
      if (form == null) return;
      var app = Application.Instance;
      var handler = form.Handler;
      if (app != null && handler != null)
      {
        // The lookup includes non-public instance methods; if no method by that name exists, no
        // handler is removed.
        var method = handler.GetType().GetMethod("Application_IsActiveChanged",
          System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        if (method != null)
        {
          // With throwOnBindFailure false, a signature mismatch yields null instead of an
          // exception. Removing a handler that is not subscribed does nothing, so repeated calls
          // are harmless.
          var del = System.Delegate.CreateDelegate(typeof(EventHandler<EventArgs>), handler, method, false) as EventHandler<EventArgs>;
          if (del != null) app.IsActiveChanged -= del;
        }
      }
      if (!Visible || !form.Visible) return;
      var window = form.ControlObject as System.Windows.Window;
      if (window == null || window.Visibility == System.Windows.Visibility.Visible) return;
      // ShowActivated is turned off only while Visibility is set, so showing the window does not
      // take focus; finally restores it even if setting Visibility throws.
      bool old = window.ShowActivated;
      window.ShowActivated = false;
      try { window.Visibility = System.Windows.Visibility.Visible; }
      finally { window.ShowActivated = old; }
    }

        /// <summary>
        /// Only the end of an undo or redo in this panel's document counts, so each step causes one
        /// model change rather than two.
        /// </summary>
        void UndoRedo(object a, UndoRedoEventArgs e)
    { if (e.DocumentSerialNumber == serial && (e.IsEndUndo || e.IsEndRedo)) ModelChanged(); }

    void CommandEnded(object a, CommandEventArgs e)
    {
      // serial is the runtime serial number of the document this panel follows; commands in other
      // documents are ignored.
      if (e.DocumentRuntimeSerialNumber != serial) return;
      string name = e.CommandEnglishName;
      // Matched by English command name, so a localized host UI does not change which commands
      // trigger a refresh.
      if (name == "Undo" || name == "Redo" || name == "UndoMultiple" || name == "Units") ModelChanged();
    }

    void ModelChanged()
    {
      // ReadContext copies modelRevision into contextRevision, which records the model state that
      // the current context was read from.
      modelRevision++;
      QueueRefresh();
    }

    void QueueRefresh()
    {
      // The flag makes the next dispatched Render pass re-read the model; many calls before that
      // pass lead to a single read.
      refreshNeeded = true;
      Render();
    }

    void Render()
    {
      using (PanelDiagnostics.Measure("Render"))
      {
        if (PanelDiagnostics.Enabled)
        {
          // Records the calling method's name by skipping Render's own frame; this only runs when
          // diagnostics are enabled.
          PanelDiagnostics.Count("RenderFrom." + new System.Diagnostics.StackTrace(1, false).GetFrame(0)?.GetMethod()?.Name);
        }
        // update holds the pending dispatcher operation. While it exists, further calls return at
        // once and rely on that pending pass, which still sees refreshNeeded.
        if (disposed || !attached || update != null) return;
        var dispatcher = ((System.Windows.FrameworkElement)ControlObject).Dispatcher;
        long epoch = visibilityEpoch;
        // Loaded priority ranks below Render and Normal in WPF, so the rebuild waits for pending
        // layout, rendering and ordinary work.
        update = dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
        {
        // Cleared first, so a Render or QueueRefresh call made during this pass can schedule a new
        // pass.
        update = null;
        if (disposed || !Active) return;
        // A changed epoch means a reset happened after scheduling. The pass re-queues itself with
        // refreshNeeded set instead of drawing from old state.
        if (epoch != visibilityEpoch) { QueueRefresh(); return; }
        if (screen != PanelScreen.Workspace) savedHighlight.Clear();
        // At 390 or more, the settings screen places its two folder buttons side by side instead
        // of stacking them.
        wide = EffectiveWidth >= 390;
        // While busy, the model read is deferred but refreshNeeded stays true, so the first pass
        // after the job ends does it. The controls are still rebuilt from the existing context.
        if (refreshNeeded && !busy)
        {
          refreshNeeded = false;
          ReadContext();
          RefreshTopologyOverlay();
          savedHighlight.SetFamily(context?.Document, context?.Family);
        }
        BuildContent();
        }));
      }
    }

    /// <summary>Disposes a replaced control once its dispatcher has gone idle.</summary>
    static void Retire(Control control)
    {
      // Only controls backed by a WPF FrameworkElement are disposed; any other control is returned
      // without disposal.
      var widget = control as Widget;
      var element = (widget == null ? null : widget.ControlObject) as System.Windows.FrameworkElement;
      if (element == null) return;
      // ContextIdle ranks below Loaded, so disposal waits until the replacement content's own pass
      // has run.
      element.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate
      {
        control.Dispose();
      }));
    }

    void ReadContext()
    {
      using (PanelDiagnostics.Measure("ReadContext"))
      {
      var doc = RhinoDoc.FromRuntimeSerialNumber(serial);
      if (doc == null) { context = null; return; }
      // The settings screen needs no model selection, so the context is built with an empty object
      // list and no session read.
      if (screen == PanelScreen.Settings)
      {
        context = new PanelContext(doc, Array.Empty<RhinoObject>());
        contextRevision = modelRevision;
        contextUnits = doc.ModelUnitSystem;
        PanelDiagnostics.Count("ContextRebuilt");
        return;
      }
      var next = PanelContext.ReadSession(doc, session);
      // A locked surface whose family no longer has active work releases all four session fields
      // together, so later code never sees a lock without its mesh, patterns and metrics, or the
      // reverse.
      if (session.LockedSurfaceId != Guid.Empty && !next.Family.HasActiveWork)
      {
        session.LockedSurfaceId = Guid.Empty;
        session.PreparedMeshId = Guid.Empty;
        session.PatternIds = Array.Empty<Guid>();
        session.Metrics = null;
      }
      this.context = next;
      contextRevision = modelRevision;
      contextUnits = doc.ModelUnitSystem;
      PanelDiagnostics.Count("ContextRebuilt");
      // Fields are seeded only when the anchor differs from the last synced one, so rereads after
      // the user's own edits do not overwrite those edits.
      if (next.Family.AnchorId != Guid.Empty && next.Family.AnchorId != syncedAnchorId)
      {
        syncedAnchorId = next.Family.AnchorId;
        SyncRecipeFromFamily(doc, next.Family);
      }
      if (next.Family.HasPatterns)
      {
        // Any failure while computing metrics leaves Metrics null rather than aborting the render
        // pass.
        try
        {
          session.Metrics = PanelOperations.ComputeMetrics(doc, next.Family,
            Val(PanelCatalog.StrainLimit), session.LastElapsedSeconds);
        }
        catch
        {
          session.Metrics = null;
        }
      }
      else
      {
        session.Metrics = null;
      }
      }
    }

    /// <summary>Seeds editable fields from what is already on the model, once per anchor.</summary>
    void SyncRecipeFromFamily(RhinoDoc doc, PanelFamily family)
    {
      // The original source's name is preferred, then the prepared mesh's, else empty.
      string existing = family.OriginalSource?.Name ?? family.PreparedMesh?.Name ?? "";
      // Removes the suffix case-insensitively and trims, so "Sleeve (OPL prepared)" gives
      // "Sleeve".
      string trimmed = existing.Replace(" (OPL prepared)", "", StringComparison.OrdinalIgnoreCase).Trim();
      // A name of 1 to 32 characters becomes the tag. Otherwise the first pattern's "Piece" mark
      // is used; with no patterns, "P1" is set only when the tag is blank.
      if (!string.IsNullOrEmpty(trimmed) && trimmed.Length <= 32) tag = trimmed;
      else if (family.Patterns.Length > 0)
      {
        try
        {
          var mark = System.Linq.Enumerable.FirstOrDefault((LinkedPattern.Read(doc, family.Patterns[0]).Marks ?? Array.Empty<PatternMark>()),
            (PatternMark m) => m.Kind == "Piece");
          // The tag changes only for a non-blank mark; errors while reading the linked data leave
          // it as it is.
          if (mark != null && !string.IsNullOrWhiteSpace(mark.Text)) tag = mark.Text;
        }
        catch { }
      }
      else if (string.IsNullOrWhiteSpace(tag)) tag = "P1";
      if (family.Patterns.Length > 0)
      {
        var first = family.Patterns[0];
        // Saved materials are in use if any single pattern carries material settings, not only the
        // first.
        useSavedMaterials = System.Linq.Enumerable.Any(family.Patterns, p => MaterialSettings.Read(p.Attributes) != null);
        try
        {
          var data = LinkedPattern.Read(doc, first);
          // The allowance width comes from the first pattern alone and is kept only when that
          // pattern records one.
          if (data.AllowanceWidthMm.HasValue) values[PanelCatalog.Allowance.Id] = data.AllowanceWidthMm.Value;
        }
        catch { }
        // A conformal first pattern selects the conformal preset and returns before any material
        // fields are read, unless saved materials are present.
        if (first.Attributes.GetUserString("CynoVel.Method") == "Conformal" && !useSavedMaterials)
        {
          presetId = "conformal";
          ResetPresetValues(PanelCatalog.Preset("conformal"));
          return;
        }
        var mat = MaterialSettings.Read(first.Attributes);
        if (mat != null)
        {
          // A preset matches first by display label, then as an IsotropicSpring preset whose
          // stiffness, Poisson ratio and thickness agree within 1e-6 and whose boundary flag is
          // equal. "cotton" is the fallback.
          var preset = System.Linq.Enumerable.FirstOrDefault(PanelCatalog.Presets, (MaterialPreset pr) => pr.Label == mat.DisplayLabel)
            ?? System.Linq.Enumerable.FirstOrDefault(PanelCatalog.Presets, (MaterialPreset pr) =>
              pr.Method == "IsotropicSpring"
              && Math.Abs(pr.YoungNPerM - mat.YoungNPerM) < 1e-6
              && Math.Abs(pr.Poisson - mat.Poisson) < 1e-6
              && Math.Abs(pr.ThicknessMm - mat.ThicknessMm) < 1e-6
              && pr.PreserveBoundaries == mat.PreserveBoundaries);
          presetId = preset?.Id ?? "cotton";
          // The saved numbers overwrite the fields whichever preset matched, so the fields show
          // what the model holds even under the fallback.
          values[PanelCatalog.Young.Id] = mat.YoungNPerM;
          values[PanelCatalog.Poisson.Id] = mat.Poisson;
          values[PanelCatalog.Thickness.Id] = mat.ThicknessMm;
          preserveBoundaries = mat.PreserveBoundaries;
        }
      }
    }

    static bool DetectDarkMode()
    {
      return Rhino.Runtime.HostUtils.RunningInDarkMode;
    }

    /// <summary>
    /// Each colour returns its dark or light variant from isDark, which is read at call time.
    /// Controls built earlier keep their old colours until they are rebuilt.
    /// </summary>
    bool Dark { get { return isDark; } }
    Color PanelBg { get { return Dark ? Color.FromArgb(30, 34, 40) : Color.FromArgb(241, 245, 249); } }
    Color CardBg { get { return Dark ? Color.FromArgb(41, 46, 54) : Color.FromArgb(255, 255, 255); } }
    Color CardBorder { get { return Dark ? Color.FromArgb(61, 69, 82) : Color.FromArgb(214, 222, 232); } }
    Color SoftSurface { get { return Dark ? Color.FromArgb(51, 57, 67) : Color.FromArgb(238, 243, 249); } }
    Color Fg { get { return Dark ? Color.FromArgb(237, 242, 247) : Color.FromArgb(28, 39, 51); } }
    Color Muted { get { return Dark ? Color.FromArgb(156, 169, 184) : Color.FromArgb(91, 107, 124); } }
    Color Accent { get { return Dark ? Color.FromArgb(77, 159, 255) : Color.FromArgb(21, 101, 192); } }
    Color AccentFill { get { return Dark ? Color.FromArgb(37, 99, 235) : Color.FromArgb(25, 118, 210); } }
    Color OkFg { get { return Dark ? Color.FromArgb(74, 222, 128) : Color.FromArgb(21, 128, 61); } }
    Color OkBg { get { return Dark ? Color.FromArgb(23, 50, 36) : Color.FromArgb(236, 250, 241); } }
    Color OkBorder { get { return Dark ? Color.FromArgb(38, 86, 60) : Color.FromArgb(167, 230, 191); } }
    Color WarnFg { get { return Dark ? Color.FromArgb(251, 191, 36) : Color.FromArgb(180, 83, 9); } }
    Color WarnBg { get { return Dark ? Color.FromArgb(54, 43, 22) : Color.FromArgb(254, 247, 230); } }
    Color WarnBorder { get { return Dark ? Color.FromArgb(95, 73, 30) : Color.FromArgb(252, 217, 138); } }
    Color ErrFg { get { return Dark ? Color.FromArgb(248, 113, 113) : Color.FromArgb(185, 28, 28); } }
    Color ErrBg { get { return Dark ? Color.FromArgb(58, 30, 34) : Color.FromArgb(254, 238, 237); } }
    Color ErrBorder { get { return Dark ? Color.FromArgb(100, 44, 49) : Color.FromArgb(252, 196, 196); } }

        static StackLayout Col(int spacing = 8)
    { return new StackLayout { Spacing = spacing, HorizontalContentAlignment = HorizontalAlignment.Stretch }; }
    /// <summary>
    /// A single-row table with 6 px between cells; Grow marks a cell that takes the spare width.
    /// </summary>
    static TableLayout Row(params TableCell[] cells)
    { return new TableLayout { Spacing = new Size(6, 0), Rows = { new TableRow(cells) } }; }
    static TableCell Grow(Control c) { return new TableCell(c, true); }

    /// <summary>
    /// Label with semantic muted/body text, always word-wrapped.
    /// </summary>
    Label Txt(string s, bool muted = false, bool bold = false, Color? color = null, Eto.Drawing.Font font = null)
    {
      // An explicit colour or font overrides the muted and bold switches.
      return new Label { Text = s, Wrap = WrapMode.Word, TextColor = color ?? (muted ? Muted : Fg), Font = font ?? (bold ? BoldFont : DefaultFont) };
    }
    Button Btn(string caption, Action onClick, bool primary = false, bool enabled = true, string tip = null)
    {
      var b = new Button { Text = caption, Enabled = enabled, ToolTip = tip };
      // A primary button gets the accent fill only when enabled; a disabled one uses the soft
      // surface with muted text.
      if (primary) { b.BackgroundColor = enabled ? AccentFill : SoftSurface; b.TextColor = enabled ? Colors.White : Muted; b.Font = BoldFont; }
      b.Click += delegate { onClick(); };
      return b;
    }
    Panel Card(Control inner, Color? bg = null, Color? border = null, int padX = 12, int padY = 10)
    {
      // The outer panel's 1 px padding in the border colour forms the card's outline around the
      // inset.
      var inset = new Panel { BackgroundColor = bg ?? CardBg, Padding = new Padding(padX, padY), Content = inner };
      return new Panel { BackgroundColor = border ?? CardBorder, Padding = new Padding(1), Content = inset };
    }

    DropDown MakeDropDown(IEnumerable<string> items, int selectedIndex, string tip = null)
    {
      var drop = new DropDown { ToolTip = tip };
      foreach (var it in items) drop.Items.Add(it);
      // An index outside the items leaves the drop-down with no selection.
      if (selectedIndex >= 0 && selectedIndex < drop.Items.Count) drop.SelectedIndex = selectedIndex;
      return drop;
    }

        void BuildContent()
    {
      using (PanelDiagnostics.Measure("BuildContent"))
      {
      // Without a context, the previous content stays on screen.
      if (context == null) return;
      var column = Col(10);
      column.Padding = new Padding(10, 10, 10, 16);
      BackgroundColor = PanelBg;
      column.BackgroundColor = PanelBg;
      if (screen == PanelScreen.Settings) BuildSettingsScreen(column);
      else BuildWorkspaceScreen(column);
      // Each pass swaps in a brand-new tree. The replaced tree is disposed later by Retire, not
      // during this pass.
      Control previous = scroll.Content;
      scroll.Content = column;
      if (previous != null && previous != column) Retire(previous);
      // Pinned again after the content swap, so a floating host stays shown after every rebuild.
      PinFloatingHostWindow();
      }
    }

    void BuildStatusBannerHost(StackLayout root)
    {
      statusBanner = Txt(statusKey == null ? "" : T(statusKey, statusArgs), false, true);
      // Status keys fall into error, warning or success styling, and busy overrides all three with
      // accent colours. For example, "state.overlap" while not busy gives amber text on the
      // warning background.
      bool error = statusKey == "state.badNumber" || statusKey == "state.badText"
        || statusKey == "state.failed" || statusKey == "state.failedReason"
        || statusKey == "units.invalid" || statusKey == "state.invalidSelection";
      bool warn = statusKey == "state.busy" || statusKey == "state.overlap" || statusKey == "export.overlap";
      statusBanner.TextColor = busy ? Accent : (error ? ErrFg : (warn ? WarnFg : OkFg));
      Color bg = busy ? SoftSurface : (error ? ErrBg : (warn ? WarnBg : OkBg));
      Color border = busy ? CardBorder : (error ? ErrBorder : (warn ? WarnBorder : OkBorder));
      statusCard = Card(statusBanner, bg, border, 10, 8);
      // The card is added even with no status, only hidden, so the layout always holds it.
      statusCard.Visible = !string.IsNullOrEmpty(statusKey);
      root.Items.Add(statusCard);
    }

    void BuildSettingsScreen(StackLayout root)
    {
      // Leaving settings clears the status and queues a full refresh, so the workspace context is
      // read again.
      var back = Btn(T("settings.back"), delegate { ClearStatus(); screen = PanelScreen.Workspace; QueueRefresh(); }, false, !busy);
      var header = Txt(T("settings.title"), false, true, null, Bold13Font);
      root.Items.Add(Row(new TableCell(back, false), Grow(header)));
      var section = Col(12);
      var culture = PanelText.RhinoLanguageCulture();
      string rhinoLanguage = culture.TwoLetterISOLanguageName;
      // If the host language has its own UI texts, its localized name is used; otherwise the
      // culture's native name labels the "auto" entry.
      string rhinoLanguageName = Array.Exists(PanelText.UiLanguages, (string id) => id == rhinoLanguage)
        ? T("lang." + rhinoLanguage) : culture.NativeName;
      // The host's own language code is left out, so it is not listed beside the "auto" entry that
      // already stands for it.
      string[] languages = Array.FindAll(PanelText.UiLanguages, (string id) => id != rhinoLanguage);
      // A saved language missing from the list gives IndexOf -1, which Max turns into the first
      // entry.
      int languageIndex = Math.Max(0, Array.IndexOf(languages, language));
      var labels = System.Linq.Enumerable.Select(languages, (string id) => id == "auto" ? rhinoLanguageName : T("lang." + id));
      var langDrop = MakeDropDown(labels, languageIndex, T("settings.lang"));
      langDrop.SelectedIndexChanged += delegate
      {
        if (langDrop.SelectedIndex < 0 || langDrop.SelectedIndex >= languages.Length) return;
        language = languages[langDrop.SelectedIndex];
        // The choice is stored and applied at once. Render is called without QueueRefresh, so only
        // the texts are rebuilt and the model is not read again.
        LabPlugin.Instance.Settings.SetString("PanelLanguage", language);
        text = new PanelText(language);
        Render();
      };
      section.Items.Add(Labeled(T("settings.lang"), langDrop));
      // The box is read-only, so the folder changes only through the choose and clear buttons.
      var dirBox = new TextBox { Text = defaultDxfFolder ?? "", PlaceholderText = T("settings.defaultDirPlaceholder"), ReadOnly = true, Enabled = !busy };
      var chooseDir = Btn(T("settings.chooseDir"), ChooseDefaultFolder, false, !busy);
      // Clear is enabled only when a folder is set; it stores an empty string rather than removing
      // the setting.
      var clearDir = Btn(T("settings.clearDir"), delegate
      {
        defaultDxfFolder = "";
        LabPlugin.Instance.Settings.SetString("DefaultDxfFolder", "");
        Render();
      }, false, !busy && !string.IsNullOrEmpty(defaultDxfFolder));
      section.Items.Add(Labeled(T("settings.defaultDir"), ColWith(dirBox,
        wide ? Row(Grow(chooseDir), Grow(clearDir)) : ColWith(chooseDir, clearDir))));
      root.Items.Add(Card(section, CardBg, CardBorder, 12, 12));
      root.Items.Add(BuildLicenseCard());
    }

        bool CanGuide(BuildRecipe recipe)
    {
      // Every condition must hold. The allowance must exceed twice the model tolerance, so a 0.01
      // mm tolerance needs more than 0.02 mm, and the thickness must be exactly zero.
      return context.Document.ModelUnitSystem == UnitSystem.Millimeters
        && recipe.Method == "IsotropicSpring"
        && recipe.MaterialMode != CalculationMaterialMode.Saved
        && recipe.CatalogMaterial?.IsOrthotropic != true
        && recipe.PreserveBoundaries && recipe.ThicknessMm == 0
        && recipe.AllowanceMm > 2 * context.Document.ModelAbsoluteTolerance;
    }

    /// <summary>Pro only: cut the pattern, or the unchanged source.</summary>
    DropDown CutSpaceChoice()
    {
      // Index 1 means the unchanged source and index 0 the pattern; the initial selection mirrors
      // proCutSource.
      var space = MakeDropDown(new[] { T("pro.cut.pattern"), T("pro.cut.source") }, proCutSource ? 1 : 0,
        T("pro.cut.space"));
      space.Enabled = !busy;
      // The flag is updated directly without a re-render; other controls read it when they next
      // use it.
      space.SelectedIndexChanged += delegate { proCutSource = space.SelectedIndex == 1; };
      return space;
    }
  }
}
