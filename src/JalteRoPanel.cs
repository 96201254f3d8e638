/*
 * Picks a mesh and opens a dialog that computes an inflated shape at a pressure the user enters.
 * The solve runs off the UI thread in three stages: a coarse solve, a refinement that splits every
 * triangle into four, and a second solve. A display conduit then previews the source and inflated
 * meshes in the active viewport, optionally with section lines. A generation counter and a
 * cancellation token drop any background result once the pressure is edited, a new run starts, or
 * the dialog closes. Publishing is queued as a panel action and triggered through a script
 * command, and the dialog stays hidden while it runs.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Eto.Forms;
using Microsoft.Win32;
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Control = Eto.Forms.Control;
using Rhino.FileIO;

namespace CynoVel
{
  /// <summary>
  /// Modeless window holding at most one captured job, its result and its preview at a time; any
  /// change of input discards all three together.
  /// </summary>
  internal sealed class InflationDialog : Form
  {
    private readonly RhinoDoc doc;
    private readonly Guid seed;
    private readonly PanelText text;
    private readonly TextBox pressure = new() { Text = "50", Width = 110 };
    private readonly Label status = new() { Wrap = WrapMode.Word };
    private readonly Button calculate = new();
    private readonly Button publish = new();
    private readonly Button cancel = new();
    private readonly CheckBox sections = new();
    private CancellationTokenSource cancellation;
    private InflationJob job;
    private InflationOutcome outcome;
    private InflationPreview preview;
    /// <summary>
    /// Raised by every Discard; a background run records the value at its start and its
    /// continuation ignores its result once the two differ.
    /// </summary>
    private int generation;
    private bool closed;
    private bool running;
    /// <summary>
    /// The most recently constructed dialog, so ShowFor can close it before opening another; the
    /// Closed handler resets it only while it still points at this instance.
    /// </summary>
    internal static InflationDialog Last;

    private string T(string key, params object[] values) => text.Get(key, values);

    internal InflationDialog(RhinoDoc doc, Guid seed, PanelText text)
    {
      this.doc = doc;
      this.seed = seed;
      this.text = text;
      Title = T("inflation.title");
      ClientSize = new Eto.Drawing.Size(490, 520);
      Padding = 16;
      Resizable = true;
      calculate.Text = T("inflation.calculate");
      publish.Text = T("inflation.publish");
      cancel.Text = T("inflation.cancel");
      var close = new Button { Text = T("inflation.close") };
      calculate.Click += (_, _) => Calculate();
      cancel.Click += (_, _) =>
      {
        Discard();
        status.Text = T("inflation.cancelled");
      };
      sections.Text = T("inflation.sections");
      sections.CheckedChanged += (_, _) =>
      {
        if (preview == null) return;
        preview.ShowSections = sections.Checked == true;
        doc.Views.Redraw();
      };
      pressure.ToolTip = T("inflation.pressureRange", 0, InflationCore.MaximumPressurePa);
      // Editing the pressure throws away the current result, so Publish can never use a result
      // computed for a different pressure.
      pressure.TextChanged += (_, _) =>
      {
        Discard();
        status.Text = "";
      };
      close.Click += (_, _) => Close();
      publish.Click += (_, _) => Publish();
      Content = new Scrollable
      {
        Border = BorderType.None,
        Content = new StackLayout
        {
          Spacing = 12,
          Items =
          {
            new Label { Text = T("inflation.scope"), Wrap = WrapMode.Word },
            new Label { Text = T("inflation.boundaries"), Wrap = WrapMode.Word },
            new StackLayout
            {
              Orientation = Orientation.Horizontal,
              Spacing = 10,
              Items = { new Label { Text = T("inflation.pressure") }, pressure }
            },
            new StackLayout
            {
              Orientation = Orientation.Horizontal,
              Spacing = 10,
              Items = { calculate, cancel }
            },
            sections,
            status,
            publish,
            close
          }
        }
      };
      // The flag is set before Discard so that Discard skips refreshing controls on a form that is
      // already closed.
      Closed += (_, _) =>
      {
        closed = true;
        Discard();
        if (ReferenceEquals(Last, this)) Last = null;
      };
      RefreshButtons();
      Last = this;
    }

    /// <summary>
    /// Publishing needs a finished, converged outcome; a result that did not converge still shows
    /// its residuals but cannot be published.
    /// </summary>
    private void RefreshButtons()
    {
      calculate.Enabled = !running;
      cancel.Enabled = running;
      publish.Enabled = !running && outcome?.Mechanics.Converged == true;
      sections.Visible = preview != null;
    }

    /// <summary>
    /// The generation is raised before anything else, so a continuation already queued on the UI
    /// thread sees a mismatch and leaves the fields alone. With nothing running, this only clears
    /// state and refreshes buttons.
    /// </summary>
    private void Discard()
    {
      generation++;
      cancellation?.Cancel();
      cancellation?.Dispose();
      cancellation = null;
      ClearPreview();
      running = false;
      outcome = null;
      job = null;
      if (!closed) RefreshButtons();
    }

    private void ClearPreview()
    {
      if (preview == null) return;
      preview.Dispose();
      preview = null;
      doc.Views.Redraw();
    }

    private void Calculate()
    {
      if (running || closed) return;
      Discard();
      // A null result is treated as invalid input, and the tooltip, which states the allowed
      // range, is shown as the message.
      var pressurePa = text.Number(pressure.Text, 0, InflationCore.MaximumPressurePa);
      if (pressurePa == null)
      {
        status.Text = pressure.ToolTip;
        return;
      }
      // The job is captured on the UI thread, before the background task starts, so the solver
      // works from a copy taken at this moment.
      try { job = InflationService.Capture(doc, seed, pressurePa.Value); }
      catch (Exception error)
      {
        RhinoApp.WriteLine(error.Message);
        status.Text = T("inflation.failed") + "\n" + error.Message;
        return;
      }
      var captured = job;
      cancellation = new CancellationTokenSource();
      var token = cancellation.Token;
      // Identifies this run to its continuation; see generation.
      var owner = generation;
      var pressureSummary = T("inflation.pressureUsed", captured.PressurePa);
      running = true;
      status.Text = pressureSummary + "\n" + T("inflation.running");
      RefreshButtons();
      Task.Run(() =>
      {
        var started = System.Diagnostics.Stopwatch.StartNew();
        // The coarse points seed the refined solve only when the coarse solve converged; otherwise
        // the refined mesh starts from its own interpolated points. The elapsed time covers all
        // three stages.
        var coarse = InflationService.Solve(captured, token);
        var refined = InflationMesh.Refine(captured, token,
          coarse.Mechanics.Converged ? coarse.Mechanics.Points : null);
        var solved = InflationService.Solve(refined, token);
        return (job: refined,
          outcome: solved with { ElapsedSeconds = started.Elapsed.TotalSeconds });
      }, token).ContinueWith(task =>
      {
        // GetBaseException unwraps the AggregateException from the task, so the message shown is
        // the solver's own.
        var error = task.Exception?.GetBaseException();
        Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
          // Results from a closed dialog or from a run that has since been discarded are dropped
          // here, on the UI thread.
          if (closed || owner != generation) return;
          running = false;
          cancellation?.Dispose();
          cancellation = null;
          if (task.IsCanceled) status.Text = T("inflation.cancelled");
          else if (error != null)
          {
            RhinoApp.WriteLine(error.Message);
            status.Text = T("inflation.failed") + "\n" + error.Message;
          }
          else
          {
            try
            {
              // If the document no longer matches the captured snapshot, Validate throws and the
              // catch below reports the result as stale instead of showing it.
              captured.Snapshot.Validate(doc);
              (job, outcome) = task.Result;
              var inflationSummary = outcome.Mechanics.Converged
                ? T("inflation.result", outcome.Mechanics.VolumeLitres,
                    outcome.RmsDeviationMm, outcome.MaximumDeviationMm,
                    outcome.ElapsedSeconds,
                    outcome.Mechanics.CompressedAreaFraction * 100)
                : T("inflation.notConverged", outcome.Mechanics.MaximumFreeResidualN,
                    outcome.Mechanics.ResidualGateN);
              status.Text = pressureSummary + "\n" + inflationSummary;
              if (outcome.Mechanics.Converged)
              {
                status.Text += "\n" + T("inflation.maxElongation",
                  outcome.Mechanics.MaximumStrain * 100);
                status.Text += "\n" + T("inflation.mesh", job.ClothVertexCount,
                  job.ClothFaces.Length);
                // A preview is built only for a converged outcome, in the active viewport, and the
                // view zooms to cover both meshes.
                preview = new InflationPreview(doc, job, outcome)
                {
                  ShowSections = sections.Checked == true,
                  Enabled = true
                };
                doc.Views.ActiveView?.ActiveViewport.ZoomBoundingBox(preview.Bounds);
                doc.Views.Redraw();
              }
            }
            catch (Exception stale)
            {
              ClearPreview();
              outcome = null;
              status.Text = T("calculation.stale");
              RhinoApp.WriteLine(stale.Message);
            }
          }
          RefreshButtons();
        });
      });
    }

    private void Publish()
    {
      // Local copies are made because the queued action runs later, after the fields may have been
      // discarded or replaced.
      if (closed || job == null || outcome?.Mechanics.Converged != true) return;
      var captured = job;
      var result = outcome;
      // The dialog hides while the queued action runs; the finally block shows it again unless the
      // dialog was closed meanwhile.
      Visible = false;
      PanelActionCommand.Set(doc.RuntimeSerialNumber, _ =>
      {
        try
        {
          var id = InflationService.Publish(doc, captured, result);
          ClearPreview();
          doc.Objects.UnselectAll();
          doc.Objects.Select(id);
          doc.Views.ActiveView?.ActiveViewport.ZoomExtents();
          doc.Views.Redraw();
          status.Text = T("inflation.pressureUsed", captured.PressurePa) + "\n" + T("inflation.added");
          outcome = null;
          RefreshButtons();
        }
        catch (Exception error)
        {
          status.Text = T("inflation.failed") + "\n" + error.Message;
          RhinoApp.WriteLine(error.Message);
        }
        finally
        {
          if (!closed) Visible = true;
        }
      });
      // The script is started on a later UI tick; if it does not run, the queued action is removed
      // so a later run of the same command does not pick it up, and the dialog reappears.
      Eto.Forms.Application.Instance.AsyncInvoke(() =>
      {
        if (!RhinoApp.RunScript(doc.RuntimeSerialNumber, "_OPLPanelAction", echo: false))
        {
          PanelActionCommand.Clear(doc.RuntimeSerialNumber);
          if (!closed) Visible = true;
        }
      });
    }

    internal static void ShowFor(RhinoDoc doc, Guid seed, PanelText text)
    {
      Last?.Close();
      new InflationDialog(doc, seed, text).Show();
    }
  }

  /// <summary>
  /// Command entry point: picks one whole mesh object and opens the dialog for it.
  /// </summary>
  [System.Runtime.InteropServices.Guid("4074fb2c-11ef-42d6-9c7e-7d7ed0f32731")]
  public sealed class InflationCommand : Rhino.Commands.Command
  {
    public override string EnglishName => "OPLInflate";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var text = PanelText.ForPlugin();
      using var picker = new GetObject
      {
        GeometryFilter = ObjectType.Mesh,
        SubObjectSelect = false
      };
      picker.SetCommandPrompt(text.Get("inflation.pickPattern"));
      if (picker.Get() != GetResult.Object) return picker.CommandResult();
      try
      {
        var id = picker.Object(0).ObjectId;
        // The returned value is not used; an exception from this call ends the command with
        // Failure before any dialog opens.
        LinkedPattern.Read(doc, doc.Objects.FindId(id));
        InflationDialog.ShowFor(doc, id, text);
        return Result.Success;
      }
      catch (Exception error)
      {
        RhinoApp.WriteLine(error.Message);
        return Result.Failure;
      }
    }
  }

  /// <summary>
  /// Midpoint subdivision of a captured job, keeping the vertex layout the solver expects: cloth
  /// vertices first, then the non-cloth points that cap faces reach.
  /// </summary>
  internal static class InflationMesh
  {
    internal static InflationJob Refine(InflationJob job,
      System.Threading.CancellationToken token,
      P3[] coarseSolution = null)
    {
      var points = job.PointsMm.Take(job.ClothVertexCount).ToList();
      var start = coarseSolution?.Take(job.ClothVertexCount).ToList();
      var fixedVertices = job.FixedVertices.Take(job.ClothVertexCount).ToList();
      var caps = job.PressureFaces.Skip(job.ClothFaces.Length).ToArray();
      // Keys of cloth edges that lie on a cap face; a midpoint created on one of these edges is
      // fixed like the rim it sits on.
      var boundary = new HashSet<long>();
      foreach (var face in caps)
      {
        var (n0, n1, _) = CapEdge(face, job.ClothVertexCount);
        boundary.Add(PatternCore.EdgeKey(n0, n1));
      }
      var midpoints = new Dictionary<long, int>();
      int Midpoint(int a, int b)
      {
        var key = PatternCore.EdgeKey(a, b);
        if (midpoints.TryGetValue(key, out int existing)) return existing;
        // The limit counts the refined cloth points plus the non-cloth points appended after them,
        // so the whole refined mesh stays under InflationCore.MaximumVertices. An edge seen before returns its
        // midpoint without reaching this check.
        if (points.Count + job.PointsMm.Length - job.ClothVertexCount >= InflationCore.MaximumVertices)
          throw new ArgumentException(
            "Refined inflation mesh exceeds the solver vertex limit.");
        // New midpoints are appended directly after the current cloth points, and the non-cloth
        // points are appended only at the end, so cloth indices stay contiguous.
        existing = points.Count;
        midpoints.Add(key, existing);
        points.Add((points[a] + points[b]) * 0.5);
        // The starting solution, when present, is interpolated in parallel so it stays
        // index-aligned with points.
        start?.Add((start[a] + start[b]) * 0.5);
        fixedVertices.Add(boundary.Contains(key));
        return existing;
      }
      var facets = new List<InflationFacet>(job.Facets.Length * 4);
      foreach (var facet in job.Facets)
      {
        token.ThrowIfCancellationRequested();
        var ab = Midpoint(facet.A, facet.B);
        var bc = Midpoint(facet.B, facet.C);
        var ca = Midpoint(facet.C, facet.A);
        // Each child keeps its corners in the same order as the parent's corners at half scale,
        // the centre child turned half a turn, so one halved copy of X1, X2 and Y2 fits all four.
        var half = facet with { X1 = facet.X1 * 0.5, X2 = facet.X2 * 0.5, Y2 = facet.Y2 * 0.5 };
        facets.Add(half with { B = ab, C = ca });
        facets.Add(half with { A = ab, C = bc });
        facets.Add(half with { A = ca, B = bc });
        facets.Add(half with { A = bc, B = ca, C = ab });
      }
      var cloth = facets.Select(f => new[] { f.A, f.B, f.C }).ToArray();
      var pressure = new List<int[]>(cloth.Length + caps.Length * 2);
      // Cloth pressure faces are split the same way, looking up midpoints made in the facet loop;
      // an edge with no facet throws KeyNotFoundException.
      foreach (var face in job.PressureFaces.Take(job.ClothFaces.Length))
      {
        token.ThrowIfCancellationRequested();
        var a = face[0];
        var b = face[1];
        var c = face[2];
        var ab = midpoints[PatternCore.EdgeKey(a, b)];
        var bc = midpoints[PatternCore.EdgeKey(b, c)];
        var ca = midpoints[PatternCore.EdgeKey(c, a)];
        pressure.Add(new[] { a, ab, ca });
        pressure.Add(new[] { ab, b, bc });
        pressure.Add(new[] { ca, bc, c });
        pressure.Add(new[] { ab, bc, ca });
      }
      // Non-cloth points move up by the number of new midpoints. Example: with 100 cloth vertices
      // refined to 340, old rim index 102 becomes 340 + 102 - 100 = 342.
      var firstCap = points.Count;
      foreach (var face in caps)
      {
        // Each cap triangle becomes two, split at the midpoint of its cloth edge, both keeping the
        // cap point as apex.
        var (n0, n1, rim) = CapEdge(face, job.ClothVertexCount);
        var cap = firstCap + rim - job.ClothVertexCount;
        var middle = midpoints[PatternCore.EdgeKey(n0, n1)];
        pressure.Add(new[] { n0, middle, cap });
        pressure.Add(new[] { middle, n1, cap });
      }
      // The original non-cloth points are appended last, matching the index shift applied to the
      // caps above.
      points.AddRange(job.PointsMm.Skip(job.ClothVertexCount));
      start?.AddRange(job.PointsMm.Skip(job.ClothVertexCount));
      fixedVertices.AddRange(job.FixedVertices.Skip(job.ClothVertexCount));
      return job with {
        PointsMm = points.ToArray(),
        FixedVertices = fixedVertices.ToArray(),
        ClothFaces = cloth,
        ClothVertexCount = firstCap,
        Facets = facets.ToArray(),
        PressureFaces = pressure.ToArray(),
        StartingPointsMm = start?.ToArray()
      };
    }

    /// <summary>
    /// Finds the first vertex at or above clothCount and returns the other two in cyclic order
    /// after it, keeping the face's winding. Example: face {5, 120, 7} with clothCount 100 gives
    /// (7, 5, 120).
    /// </summary>
    private static (int n0, int n1, int rim) CapEdge(
      int[] face, int clothCount)
    {
      var newPoint = Array.FindIndex(face, i => i >= clothCount);
      return (face[(newPoint + 1) % 3], face[(newPoint + 2) % 3], face[newPoint]);
    }
  }

  /// <summary>
  /// Draws the source mesh and the inflated mesh in a single viewport of one document, in place of
  /// that viewport's objects.
  /// </summary>
  internal sealed class InflationPreview : DisplayConduit, IDisposable
  {
    private readonly uint serial;
    private readonly Guid viewport;
    private readonly Mesh source;
    private readonly Mesh inflated;
    private readonly Polyline[] beforeSections;
    private readonly Polyline[] afterSections;
    private readonly DisplayMaterial sourceMaterial =
      new(Color.FromArgb(161, 173, 184));
    private readonly DisplayMaterial material =
      new(Color.FromArgb(59, 149, 153));
    internal BoundingBox Bounds { get; }
    internal bool ShowSections { get; set; }

    internal InflationPreview(RhinoDoc doc, InflationJob job, InflationOutcome outcome)
    {
      serial = doc.RuntimeSerialNumber;
      // The viewport is fixed when the preview is built, and drawing is limited to it.
      viewport = doc.Views.ActiveView?.ActiveViewport.Id ?? Guid.Empty;
      var side = InflationService.SideOffset(job, outcome);
      source = InflationService.MakeMesh(job, job.PointsMm, 0);
      using var original = source.DuplicateMesh();
      var bounds = source.GetBoundingBox(true);
      // The copy is shifted by the same value that is passed to MakeMesh for the inflated mesh, so
      // one set of planes cuts both shapes.
      original.Translate(side, 0, 0);
      var sectionBounds = original.GetBoundingBox(true);
      var ranges = sectionBounds.Diagonal;
      // Sections are cut across the longest extent of the shifted copy; ties prefer X, then Y.
      var axis = ranges.X >= ranges.Y && ranges.X >= ranges.Z ? Vector3d.XAxis
        : ranges.Y >= ranges.Z ? Vector3d.YAxis : Vector3d.ZAxis;
      // Keeps only the diagonal's component on that axis. Example: diagonal (400, 200, 50) gives
      // span (400, 0, 0) and planes 100 before, at, and 100 past the centre.
      var span = axis * (axis * ranges);
      var planes = new[] { 0.25, 0.5, 0.75 }
        .Select(t => new Plane(sectionBounds.Center + span * (t - 0.5), axis))
        .ToArray();
      inflated = InflationService.MakeMesh(job, outcome.Mechanics.Points, side);
      // A null intersection result becomes an empty array, so DrawForeground can loop without
      // checks.
      beforeSections = Intersection.MeshPlane(original, planes) ?? [];
      afterSections = Intersection.MeshPlane(inflated, planes) ?? [];
      bounds.Union(sectionBounds);
      bounds.Union(inflated.GetBoundingBox(true));
      Bounds = bounds;
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
      if (Matches(e)) e.IncludeBoundingBox(Bounds);
    }

    /// <summary>
    /// Every document object in the matched viewport is culled while the preview is enabled, so
    /// only the conduit's meshes are visible there.
    /// </summary>
    protected override void ObjectCulling(CullObjectEventArgs e)
    {
      if (Matches(e)) e.CullObject = true;
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
      if (!Matches(e)) return;
      e.Display.DrawMeshShaded(source, sourceMaterial);
      e.Display.DrawMeshShaded(inflated, material);
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
      if (!ShowSections || !Matches(e)) return;
      foreach (var polyline in beforeSections)
        e.Display.DrawPolyline(polyline, Color.Orange, 3);
      foreach (var polyline in afterSections)
        e.Display.DrawPolyline(polyline, Color.White, 1);
    }

    /// <summary>
    /// Restricts all conduit work to the captured document and viewport, and leaves printed output
    /// unchanged.
    /// </summary>
    private bool Matches(DrawEventArgs e) =>
      e.RhinoDoc.RuntimeSerialNumber == serial && e.Viewport.Id == viewport &&
      !e.Display.IsPrinting;

    /// <summary>
    /// The conduit is disabled before the meshes and materials are disposed, so no draw call uses
    /// them afterwards.
    /// </summary>
    public void Dispose()
    {
      Enabled = false;
      source.Dispose();
      sourceMaterial.Dispose();
      inflated.Dispose();
      material.Dispose();
    }
  }

}
