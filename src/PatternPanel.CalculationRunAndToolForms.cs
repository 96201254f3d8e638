/*
 * Runs one pattern calculation from preparation to commit, and builds the expert tool, export path
 * and batch list controls for the panel. A CalculationRun goes through Prepare on the calling
 * thread, SolveCalculationJob on a pool thread, then Complete and Finish back on the panel's
 * dispatcher. Finish stores Commit under the panel serial with PanelActionCommand, and
 * DispatchCommit then runs the _OPLPanelAction script. Each stage re-checks IsCurrent, so a run
 * whose panel has since moved on drops its result without reporting. The form classes keep a
 * reference to the panel and an options object, and write edited values straight into that object.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;

namespace CynoVel
{
    public sealed partial class PatternPanel : Eto.Forms.Panel, Rhino.UI.IPanel
    {
        private sealed partial class CalculationRun
        {
            // What ExecuteBuild captured: the panel, its calculation id and document, the lock,
            // epoch and recipe, the cancel token, the panel's dispatcher and the status caption.
            public PatternPanel panel;
            /// <summary>
            /// owner is compared with the panel's calculationId and epoch with its visibilityEpoch,
            /// so a newer calculation or a hide/show cycle makes this run stale.
            /// </summary>
            public long owner, epoch;
            public uint jobSerial;
            public Guid lockedId;
            public BuildRecipe recipe;
            public CancellationToken cancellation;
            public Dispatcher dispatcher;
            public string actionCaption;

            /// <summary>
            /// All seven checks must hold. If any of calculation id, serial, disposal, activity,
            /// visibility epoch, screen or locked surface has changed since capture, the run counts
            /// as stale and every later stage stops.
            /// </summary>
            internal bool IsCurrent()
            {
                return owner == panel.calculationId && panel.serial == jobSerial && !panel.disposed && panel.Active && epoch == panel.visibilityEpoch && panel.screen == PanelScreen.Workspace && panel.session.LockedSurfaceId == lockedId;
            }

            internal void Prepare(RhinoDoc doc)
            {
                CalculationJob job = null;
                double expectedSeconds;
                try
                {
                    // A source check failure is reported by its own code with no arguments, while
                    // any other exception is logged and shown with its message.
                    if (!IsCurrent()) return;
                    job = PanelOperations.PrepareCalculationInput(doc, PanelContext.ReadSession(doc, panel.session), recipe);
                }
                catch (SourceCheckException failure)
                {
                    panel.FinishBuildFailure(failure.Code, Array.Empty<object>(), null);
                    return;
                }
                catch (Exception failure)
                {
                    PanelDiagnostics.LastFailure = failure.ToString();
                    RhinoApp.WriteLine("CynoVel: " + failure.Message);
                    panel.FinishBuildFailure("state.failedReason", new object[] { failure.Message }, null);
                    return;
                }
                // Checked again because preparing the input can take long enough for the panel to
                // change in between.
                if (!IsCurrent()) return;
                // The estimate only drives the progress animation. For example, 1000 vertices
                // gives 0.5 s for Conformal (inside 0.35–2.5) and 2.2 s otherwise (inside
                // 0.65–12), while 10000 non-Conformal vertices gives 22 s, which is clamped to 12.
                expectedSeconds = recipe.Method == "Conformal" ? Math.Clamp(job.VertexCount * 0.0005, 0.35, 2.5) : Math.Clamp(job.VertexCount * 0.0022, 0.65, 12d);
                panel.StartProgressAnimation(expectedSeconds);
                Task.Run(() =>
                {
                    // The queue observer lives only while the solve runs and is disposed when it
                    // returns or throws.
                    using (RemoteCalculation.ObserveQueue(ReportQueuePosition))
                        return PanelOperations.SolveCalculationJob(job, cancellation);
                }, cancellation).ContinueWith(t => Complete(doc, job, t));
            }

            /// <summary>
            /// Called off the UI thread by the queue observer. It marshals the position to the
            /// dispatcher and drops it if the run is no longer current when the update executes.
            /// </summary>
            internal void ReportQueuePosition(int position)
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (!IsCurrent()) return;
                    panel.remoteQueuePosition = position;
                    panel.UpdateProgressWidgets();
                }));
            }

            /// <summary>
            /// Queued by Finish at ContextIdle priority. Clearing panel.dispatch first marks the
            /// pending dispatch as used. If the script fails to run while the panel is still busy,
            /// the stored action is removed so it cannot fire later, and the build is reported as
            /// failed.
            /// </summary>
            internal void DispatchCommit()
            {
                panel.dispatch = null;
                if (!IsCurrent() || !panel.busy) return;
                if (!RhinoApp.RunScript(panel.serial, "_OPLPanelAction", false) && panel.busy)
                {
                    PanelActionCommand.Clear(panel.serial);
                    panel.FinishBuildFailure("state.failed", new object[] { actionCaption }, null);
                }
            }

            /// <summary>
            /// Does the same work as DispatchCommit, step for step.
            /// </summary>
            internal void DispatchCommitAgain()
            {
                panel.dispatch = null;
                if (!IsCurrent() || !panel.busy) return;
                if (!RhinoApp.RunScript(panel.serial, "_OPLPanelAction", false) && panel.busy)
                {
                    PanelActionCommand.Clear(panel.serial);
                    panel.FinishBuildFailure("state.failed", new object[] { actionCaption }, null);
                }
            }

            void Complete(RhinoDoc doc, CalculationJob job, Task<SolvedCalculationJob> t)
            {
                // GetBaseException unwraps the AggregateException that a faulted task carries, so
                // the inner error's type and message are what Finish sees.
                Exception failure = t.Exception?.GetBaseException();
                // Runs on a pool thread. Once the dispatcher is shutting down the result is
                // discarded, because nothing could be marshalled back.
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Finish(doc, job, t, failure)));
            }

            void Finish(RhinoDoc doc, CalculationJob job, Task<SolvedCalculationJob> t, Exception failure)
            {
                if (!IsCurrent()) return;
                panel.StopProgressTimer();
                // && binds tighter than ||, so this branch takes a cancelled task, or an
                // OperationCanceledException only when this run's token was actually signalled.
                // Any other cancellation exception falls through to the failure branch.
                if (t.IsCanceled || failure is OperationCanceledException && cancellation.IsCancellationRequested)
                {
                    panel.progressPhase = ProgressPhase.Idle;
                    panel.progressFraction = 0d;
                    panel.remoteQueuePosition = 0;
                    panel.busy = false;
                    panel.calculationCancel?.Dispose();
                    panel.calculationCancel = null;
                    panel.Tell("state.cancel", Array.Empty<object>());
                    panel.QueueRefresh();
                    return;
                }
                if (t.IsFaulted || t.IsCanceled)
                {
                    // A remote error's Reason is treated as a text key and translated. Other
                    // errors show their message, and a missing exception falls back to the generic
                    // progress.failed text.
                    string reason = failure is RemoteSeamException remote
                        ? panel.T(remote.Reason)
                        : failure?.Message ?? panel.T("progress.failed");
                    PanelDiagnostics.LastFailure = failure?.ToString();
                    RhinoApp.WriteLine("CynoVel: " + reason);
                    panel.FinishBuildFailure("state.failedReason", new object[] { reason }, doc);
                    return;
                }
                SolvedCalculationJob solved = t.Result;
                panel.progressPhase = ProgressPhase.Finishing;
                // Progress stops at 0.94 in the Finishing phase. Only Commit moves it to 1.
                panel.progressFraction = 0.94;
                panel.UpdateProgressWidgets();
                PanelActionCommand.Set(panel.serial, new Action<RhinoDoc>(commitDoc => Commit(commitDoc, job, solved)));
                // The commit is deferred to ContextIdle priority so it runs after pending UI work.
                // The returned operation is kept in panel.dispatch until DispatchCommit clears it.
                panel.dispatch = dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(DispatchCommit));
            }

            /// <summary>
            /// Invoked through the action stored by Finish with the document handed to it. The
            /// finally block releases busy and the cancel source only while the run is still
            /// current, so a newer calculation keeps its own state.
            /// </summary>
            void Commit(RhinoDoc commitDoc, CalculationJob job, SolvedCalculationJob solved)
            {
                try
                {
                    if (!IsCurrent()) return;
                    PanelOutcome outcome = PanelOperations.CommitCalculationJob(commitDoc, job, solved, out CalculationMetrics metrics);
                    // Re-checked after the commit, since committing may change the panel; a stale
                    // run leaves the session untouched.
                    if (!IsCurrent()) return;
                    panel.session.Metrics = metrics;
                    // Falls back to the solver's own elapsed time when the commit returns no
                    // metrics.
                    panel.session.LastElapsedSeconds = metrics?.ElapsedSeconds ?? solved.ElapsedSeconds;
                    panel.session.PatternIds = outcome.Selected ?? Array.Empty<Guid>();
                    // The preferred mesh is replaced by the source id linked to the first new
                    // pattern, but only when a preferred mesh was already set and at least one
                    // pattern was selected.
                    if (panel.session.PreferredMeshId != Guid.Empty && panel.session.PatternIds.Length != 0)
                    {
                        panel.session.PreferredMeshId = Guid.Parse(LinkedPattern.Read(commitDoc, commitDoc.Objects.FindId(panel.session.PatternIds[0])).SourceId);
                    }
                    panel.progressPhase = ProgressPhase.Done;
                    panel.progressFraction = 1d;
                    // Bumping modelRevision signals that the model changed.
                    panel.modelRevision = panel.modelRevision + 1L;
                    if (!string.IsNullOrEmpty(outcome.Message))
                        panel.Tell(outcome.Message, outcome.Arguments ?? new object[] { actionCaption });
                    else
                        panel.Tell("state.done", new object[] { actionCaption });
                }
                catch (SourceCheckException failure)
                {
                    panel.progressPhase = ProgressPhase.Failed;
                    panel.progressFraction = 0d;
                    panel.Tell(failure.Code, Array.Empty<object>());
                }
                catch (Exception failure)
                {
                    PanelDiagnostics.LastFailure = failure.ToString();
                    RhinoApp.WriteLine("CynoVel: " + failure.Message);
                    panel.progressPhase = ProgressPhase.Failed;
                    panel.progressFraction = 0d;
                    panel.Tell("state.failedReason", new object[] { failure.Message });
                }
                finally
                {
                    if (IsCurrent())
                    {
                        panel.busy = false;
                        panel.calculationCancel?.Dispose();
                        panel.calculationCancel = null;
                        panel.QueueRefresh();
                    }
                }
            }
        }

        private sealed class ProCommandForm
        {
            public PatternPanel panel;
            public Eto.Forms.StackLayout body;
            public ExpertToolOptions o;
            public ProToolSpec spec;

            internal void AddNumber(string key, double value, double min, double max, Action<double> save)
            {
                TextBox input = new TextBox();
                // The value is shown in the panel's culture, and parsing uses the same culture's
                // Number helper.
                input.Text = value.ToString("G", panel.text.Culture);
                input.ToolTip = panel.T(key);
                input.Enabled = !panel.busy;
                // Every keystroke saves. A null parse result is stored as NaN rather than keeping
                // the previous value.
                input.TextChanged += (_, _) => save(panel.text.Number(input.Text, min, max) ?? double.NaN);
                body.Items.Add(panel.Labeled(panel.T(key), input));
            }

            internal void AddChoice(string key, string[] labels, int index, Action<int> save)
            {
                var input = panel.MakeDropDown(labels, index, panel.T(key));
                input.Enabled = !panel.busy;
                // An index of -1, meaning nothing selected, is ignored so the stored option keeps
                // its last value.
                input.SelectedIndexChanged += (_, _) => { if (input.SelectedIndex >= 0) save(input.SelectedIndex); };
                body.Items.Add(panel.Labeled(panel.T(key), input));
            }

            internal string ActionText(string a) => panel.T("pro.action." + a);

            internal void SetStrainAction(int i) => o.Action = ExpertTools.StrainActions[i];
            internal void SetLimit(double v) => o.Limit = v;
            internal void SetWidth(double v) => o.Width = v;
            internal void SetGap(double v) => o.Gap = v;
            /// <summary>
            /// For these two-item choices, index 1 means true and any other index means false.
            /// </summary>
            internal void SetOriginal(int i) => o.Original = i == 1;
            internal void SetTolerance(double v) => o.Tolerance = v;
            internal void SetMaxEdge(double v) => o.MaxEdge = v;
            internal void SetMaxPerimeter(double v) => o.MaxPerimeter = v;
            internal void SetTargetVertices(double v) => o.TargetVertices = v;
            internal void SetMaxDeviation(double v) => o.MaxDeviation = v;
            internal void SetRows(int i) => o.Rows = i == 1;
            internal void SetDocumentUnits(int i) => o.DocumentUnits = i == 1;
            internal void SetOverwrite(int i) => o.Overwrite = i == 1;

            internal void Launch() => panel.LaunchProTool(spec.Id);
        }

        private sealed class ExportPathField
        {
            public TextBox path;
            public ProCommandForm form;

            internal void OnPathChanged(object sender, EventArgs e) => form.o.File = path.Text;

            internal void Browse()
            {
                // Starts from the current file, or from pattern.dxf when none is set.
                using var d = new SaveFileDialog { FileName = string.IsNullOrWhiteSpace(form.o.File) ? "pattern.dxf" : form.o.File };
                d.Filters.Add(new FileFilter("DXF", ".dxf"));
                // Nothing changes if the dialog is dismissed or the panel is no longer active
                // after it closes.
                if (d.ShowDialog(form.panel) != DialogResult.Ok || !form.panel.Active) return;
                // The extension is appended only when missing, in any case. For example, "out"
                // becomes "out.dxf" while "OUT.DXF" stays as is.
                form.o.File = d.FileName.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) ? d.FileName : d.FileName + ".dxf";
                path.Text = form.o.File;
            }
        }

        private sealed class BatchListView
        {
            public Eto.Forms.Panel list;
            public PatternPanel panel;
            public DropDown scope;

            /// <summary>
            /// Rebuilds the batch list from panel.workSet on each call. Buttons are disabled while
            /// busy, and Clear is also disabled when the set is empty.
            /// </summary>
            internal void RenderList()
            {
                list.Visible = panel.useWorkSet;
                if (!panel.useWorkSet) return;
                var content = Col(5);
                content.Items.Add(panel.Txt(panel.T("batch.hint"), true, false));
                content.Items.Add(panel.Txt(panel.T("batch.count", panel.workSet.Length, panel.workSet.Sum(family => family.PieceIds.Length)), false, true));
                foreach (WorkingFamily family in panel.workSet)
                {
                    RhinoObject source = panel.context.Document.Objects.FindId(family.SourceId);
                    // Falls back to the first eight characters of the id's string form when the
                    // source object has no name or is no longer found.
                    string name = !string.IsNullOrWhiteSpace(source?.Name) ? source.Name : family.SourceId.ToString().Substring(0, 8);
                    content.Items.Add(panel.Txt(panel.T("batch.family", name, family.GroupId.ToString().Substring(0, 8), family.PieceIds.Length), true, false));
                }
                content.Items.Add(panel.Btn(panel.T("batch.capture"), Capture, false, !panel.busy));
                content.Items.Add(panel.Btn(panel.T("batch.clear"), Clear, false, !panel.busy && panel.workSet.Length != 0));
                list.Content = content;
            }

            internal void Capture()
            {
                try
                {
                    RhinoObject[] selected = panel.context.Document.Objects.GetSelectedObjects(false, false).ToArray();
                    // Replaces the whole work set with what is built from the current selection,
                    // and drops reports from the previous set.
                    panel.workSet = WorkingFamilies.Capture(panel.context.Document, selected);
                    panel.ClearBatchReports();
                    panel.Tell("batch.captured", new object[] { panel.workSet.Length, panel.workSet.Sum(family => family.PieceIds.Length) });
                }
                catch (SourceCheckException failure)
                {
                    panel.Tell(failure.Code, Array.Empty<object>());
                }
                // Rendered whether or not capture succeeded. Only source check errors are caught
                // here.
                panel.Render();
            }

            internal void Clear()
            {
                panel.workSet = Array.Empty<WorkingFamily>();
                panel.ClearBatchReports();
                panel.Tell("batch.cleared", Array.Empty<object>());
                panel.Render();
            }

            internal void OnScopeChanged(object sender, EventArgs e)
            {
                if (scope.SelectedIndex < 0) return;
                // Scope index 1 selects the captured work set, and any other index selects the
                // normal scope.
                panel.useWorkSet = scope.SelectedIndex == 1;
                panel.ClearBatchReports();
                panel.Render();
            }
        }

        /// <summary>
        /// Plain data carrier that bundles the scope, selection, captured families, kind and action
        /// of a related-objects request with its panel.
        /// </summary>
        private sealed class RelatedRequest
        {
            public RelatedScope scope;
            public Guid[] selection;
            public WorkingFamily[] captured;
            public RelatedKind kind;
            public RelatedAction action;
            public PatternPanel panel;
        }

        private sealed partial class MaterialForm
        {
            public PatternPanel panel;
            public Eto.Forms.StackLayout fields;
            public ExpertMaterialOptions o;
            public ProToolSpec spec;
            public Label hint;
            public Button run;
            public DropDown action;
            public string[] actions;
            public System.Windows.FrameworkElement element;

            /// <summary>
            /// "Create" has its own text key, while every other action uses the shared pro.action
            /// prefix.
            /// </summary>
            internal string ActionText(string a) => panel.T(a == "Create" ? "pro.material.create" : "pro.action." + a);
        }
    }
}
