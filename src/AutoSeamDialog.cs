/*
 * Eto form that computes seam layouts for one Rhino surface and applies the chosen one. Show
 * creates or reuses the single tracked dialog and schedules Prepare once the window is up. Prepare
 * captures the surface on the UI thread, prepares it on the thread pool, and then loads any saved
 * rules back on the UI thread. Generate captures a job, solves it in the background and posts
 * progress and results back through AsyncInvoke; ShowPreview draws the selection and Apply writes
 * it. A generation counter plus ContextCurrent checks let callbacks from superseded work or a
 * changed document drop out, and DiscardCalculation resets everything whenever an input changes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System.Runtime.InteropServices;
using Window = System.Windows.Window;
using WindowInteropHelper = System.Windows.Interop.WindowInteropHelper;

namespace CynoVel {
internal sealed class AutoSeamDialog : Form {
 /// <summary>
 /// Flag passed to GetAncestor in Show so the owner handle is climbed to its root window.
 /// </summary>
 const uint RootWindow = 2;
 readonly RhinoDoc doc;readonly Guid source;readonly BuildRecipe recipe;readonly PanelText text;readonly System.Action<Guid[],double> applied;
 AutoSeamInput input;AutoSeamPreview preview;Mesh sourceMesh;AutoSeamDefinition rules=new();AutoSeamResults results;
 CancellationTokenSource cancel;
 /// <summary>
 /// DiscardCalculation increments this; each background callback captures it as owner and ignores
 /// its result once the two differ.
 /// </summary>
 int generation;
 /// <summary>
 /// preparing stays true until Prepare succeeds or fails, so control changes made while loading
 /// saved values do not discard work. hasSavedPins locks the pin button once pins exist.
 /// initialZone keeps the loaded forbidden faces for the reset button.
 /// </summary>
 bool preparing=true,running,closed,hasSavedPins;int[] initialZone=System.Array.Empty<int>();
 readonly Label summary=new(){Wrap=WrapMode.Word},status=new(){Wrap=WrapMode.Word},recipeSummary=new(){Wrap=WrapMode.Word},outcome=new(){Wrap=WrapMode.Word};
 readonly Label details=new(){Wrap=WrapMode.Word},meshInfo=new(){Wrap=WrapMode.Word},pickHint=new(){Visible=false,Wrap=WrapMode.Word};
 readonly PatternSheetPreview sheet;readonly SeamPreviewMouse mouse;
 readonly SmoothSeamProgress progress=new();
 readonly CheckBox automatic=new(){Checked=true},refine=new(){Checked=true};
 readonly NumericStepper pieceCount=new(){MinValue=1,MaxValue=32,Value=8,DecimalPlaces=0,Increment=1,Enabled=false},
  radius=new(){MinValue=0,MaxValue=1000,Value=70,DecimalPlaces=0,Increment=10},materialWidth=new(){MinValue=1,MaxValue=10000,Value=1200,DecimalPlaces=0,Increment=50};
 readonly ListBox choices=new(){Height=100,Width=432};
 readonly Button apply=new(),generate=new(),pin=new(),zone=new(),stop=new();
 readonly StackLayout options;
 readonly bool guided;
 readonly System.Func<bool> sessionCurrent;
 string T(string key,params object[] values) => text.Get(key,values);
 Mesh Source() => sourceMesh;
 /// <summary>
 /// A missing sessionCurrent callback counts as current, so only the active-document check applies
 /// then.
 /// </summary>
 bool ContextAvailable() => RhinoDoc.ActiveDoc?.RuntimeSerialNumber==doc.RuntimeSerialNumber && (sessionCurrent?.Invoke() ?? true);

 /// <summary>
 /// The one dialog Show may reuse; the Closed handler clears it.
 /// </summary>
 internal static AutoSeamDialog Last;
 internal static bool IsOpenFor(uint serial)=>Last is not null&&!Last.closed&&Last.doc.RuntimeSerialNumber==serial;
 /// <summary>
 /// False until Prepare has set input, so every action that uses it stays blocked during
 /// preparation.
 /// </summary>
 bool ContextCurrent() => input is not null && ContextAvailable() && SourceFreshness.Current(doc,doc.Objects.FindId(input.Anchor));
 internal AutoSeamDialog(RhinoDoc doc,Guid source,BuildRecipe recipe,PanelText text,System.Action<Guid[],double> applied,bool guided=false,System.Func<bool> sessionCurrent=null) {
  this.doc=doc;this.source=source;this.recipe=recipe;this.text=text;this.applied=applied;this.guided=guided;this.sessionCurrent=sessionCurrent;
  // The sheet and the mouse picker exist only in guided mode, which is why later code reaches them
  // with ?. or a null check.
  sheet=guided?new():null;
  if(guided){
   pickHint.Text=T("auto.guided.pickPiece");
   mouse=new(PickPreviewPiece);
  }
  // A positive recipe width replaces the stepper default of 1200; a width saved in the linked
  // pattern can still replace it in Prepare.
  if(recipe.WidthMm>0)materialWidth.Value=recipe.WidthMm;
  // Discarding is skipped while preparing because Prepare itself may set this value from saved
  // rules.
  materialWidth.ValueChanged+=(_,_)=>{if(!preparing)DiscardCalculation();UpdateRecipeSummary();};
  var rhinoObject=doc.Objects.FindId(source);
  var objectName=string.IsNullOrWhiteSpace(rhinoObject?.Name)?T("auto.guided.surface"):rhinoObject.Name;
  Title=guided?T("auto.guided.title"):T("auto.title")+" — "+objectName;
  ClientSize=new(guided?465:460,guided?452:550);Padding=14;Resizable=true;
  pin.Text=T("auto.pin");pin.Click+=(_,_)=>Native(PickPin);
  zone.Text=T("auto.zone");zone.Click+=(_,_)=>Native(PickZone);
  // Cloned so that later zone edits cannot change the saved initial set.
  var resetZone=new Button{Text=T("auto.resetZone")};resetZone.Click+=(_,_)=>{rules.ForbiddenFaces=(int[])initialZone.Clone();DiscardCalculation();ShowPreview();RefreshRules();};
  // With automatic checked, Generate sends an empty count list instead of the stepper value.
  automatic.Text=T("auto.automaticCount");automatic.CheckedChanged+=(_,_)=>{pieceCount.Enabled=automatic.Checked!=true;DiscardCalculation();};
  refine.Text=T("auto.refine");refine.CheckedChanged+=(_,_)=>{if(!preparing)DiscardCalculation();};
  pieceCount.ValueChanged+=(_,_)=>DiscardCalculation();
  generate.Text=T("auto.generate");generate.Click+=(_,_)=>Generate(true);
  // Apply goes through Native with the preview suspended, so the viewport is redrawn without the
  // candidate while the command runs.
  apply.Text=T("auto.apply");apply.Click+=(_,_)=>Native(Apply,true);
  choices.SelectedIndexChanged+=(_,_)=>ShowPreview();
  stop.Text=T("auto.cancel");stop.Click+=(_,_)=>{DiscardCalculation();status.Text=T("auto.cancelled");};
  // After releasing, all rules are cleared, including pins, which re-enables the pin button.
  var release=new Button{Text=T("auto.release")};release.Click+=(_,_)=>Native(()=>{
   AutoSeamService.Release(doc,input.Source);
   rules=new();hasSavedPins=false;DiscardCalculation();RefreshRules();
  },false);
  var close=new Button{Text=T("auto.close")};close.Click+=(_,_)=>Close();
  options=new(){Spacing=8,HorizontalContentAlignment=HorizontalAlignment.Stretch,Items={
   choices,
   new Label{Text=T("auto.scope"),Wrap=WrapMode.Word},meshInfo,
   new StackLayout{Orientation=Orientation.Horizontal,Spacing=8,Items={pin,zone,resetZone}},
   new StackLayout{Orientation=Orientation.Horizontal,Spacing=8,Items={new Label{Text=T("auto.radius")},radius}},summary,
   new StackLayout{Orientation=Orientation.Horizontal,Spacing=10,Items={new Label{Text=T("auto.materialWidth")},materialWidth}},new StackLayout{Orientation=Orientation.Horizontal,Spacing=10,Items={automatic,pieceCount}},
   refine,generate,new Label{Text=T("auto.diagnostic"),Wrap=WrapMode.Word},
   details,release
  }};
  // The local options expander shadows the field, so the field is reached through this.options.
  if(guided){
   var options=new Expander{Header=T("auto.guided.options"),Content=this.options,Expanded=false};
   UpdateRecipeSummary();
   Content=new Scrollable{Content=new StackLayout{Spacing=10,HorizontalContentAlignment=HorizontalAlignment.Stretch,Items={
    new Label{Text=objectName,Wrap=WrapMode.Word,Font=new Eto.Drawing.Font(SystemFont.Bold,13)},
    recipeSummary,outcome,sheet,pickHint,status,progress.Bar,new StackLayout{Orientation=Orientation.Horizontal,Spacing=8,Items={apply,stop,close}},options
   }}};
  }else Content=new Scrollable{Content=new StackLayout{Spacing=9,HorizontalContentAlignment=HorizontalAlignment.Stretch,Items={
   options,
   status,progress.Bar,new StackLayout{Orientation=Orientation.Horizontal,Spacing=8,Items={apply,stop,close}}}}};
  // closed is set first so queued AsyncInvoke callbacks return early; DiscardCalculation then
  // cancels any running job.
  Closed+=(_,_)=>{
   closed=true;
   DiscardCalculation();
   sourceMesh?.Dispose();
   if(Last==this)Last=null;
  };
  // Nothing is loaded here; Show schedules Prepare after the window appears, and RefreshRules
  // keeps the options disabled until then.
  status.Text=T("auto.region.surface");progress.SetStage(0,80);RefreshRules();
 }
 /// <summary>
 /// Captures preparation data on the UI thread, runs PrepareCaptured on the thread pool, and
 /// resumes on the UI thread to adopt the result.
 /// </summary>
 void Prepare(){
  if(closed)return;
  if(!ContextAvailable()){PreparationFailed(T("calculation.stale"));return;}
  AutoSeamPreparation capture;
  try{capture=AutoSeamService.CapturePreparation(doc,source);}
  catch(System.Exception error){PreparationFailed(error);return;}
  // The continuation is posted back through AsyncInvoke, so all control and document access below
  // runs on the UI thread.
  Task.Run(()=>{using var _=capture;return AutoSeamService.PrepareCaptured(capture,recipe);}).ContinueWith(task=>Application.Instance.AsyncInvoke(()=>{
   if(closed)return;
   if(task.IsFaulted){
    PreparationFailed(task.Exception.GetBaseException());
    return;
   }
   try{
    // The document may have changed during background preparation, so both the active context and
    // the captured state are checked again before use.
    if(!ContextAvailable()){PreparationFailed(T("calculation.stale"));return;}
    capture.Validate(doc);
    var prepared=task.Result;
    // An existing pattern object whose CynoVel.SourceId user string matches this source supplies
    // previously saved seam rules.
    var linked=CalculationSnapshot.Objects(doc).FirstOrDefault(o=>PanelContext.IsPattern(o)&&o.Attributes.GetUserString("CynoVel.SourceId")==prepared.Source.ToString());
    // Without a linked pattern or saved seams the rules start empty; any saved pin paths lock the
    // pin button.
    rules=linked is null?new():LinkedPattern.Read(doc,linked).AutoSeams??new();initialZone=(int[])rules.ForbiddenFaces.Clone();hasSavedPins=rules.MandatoryPaths.Length>0;
    sourceMesh=AutoSeamService.BuildSourceMesh(prepared);
    preview=new(doc.RuntimeSerialNumber,prepared.Anchor,prepared.Source);
    // preparing is still true here, so setting the width does not discard anything.
    if(rules.MaterialWidthMm>0)materialWidth.Value=rules.MaterialWidthMm;
    refine.Checked=prepared.CanRefine;refine.Enabled=prepared.CanRefine;
    meshInfo.Text=prepared.SampledReductionMm>0?T("auto.meshReduced",prepared.Points.Length,prepared.SampledReductionMm):T("auto.meshVertices",prepared.Points.Length);
    // preparing is cleared only after every control has been set from saved values.
    input=prepared;preparing=false;status.Text=guided?T("auto.region.surface"):"";
    if(!guided)progress.Reset();
    RefreshRules();
    // Guided mode starts a non-exhaustive calculation at once; the Generate button passes
    // exhaustive as true.
    if(guided)Generate();
   }catch(System.Exception error){PreparationFailed(error);}
  }));
 }
 /// <summary>
 /// Keeps the full exception text for diagnostics; a SourceCheckException code is used directly as
 /// a text key, and any other message is mapped through Reason.
 /// </summary>
 void PreparationFailed(System.Exception error){
  PanelDiagnostics.LastFailure = error.ToString();RhinoApp.WriteLine(error.Message);
  PreparationFailed(error is SourceCheckException check?T(check.Code):T("auto.openFailed",Reason(error.Message)));
 }
 /// <summary>
 /// The options stay disabled after a failure because input is still null.
 /// </summary>
 void PreparationFailed(string message){
  preparing=false;progress.Reset();status.Text=message;RefreshRules();
 }
 void UpdateRecipeSummary(){
  var material=recipe.CatalogMaterial is null?T(PanelCatalog.Preset(recipe.PresetId).NameKey):recipe.Label;
  recipeSummary.Text=T("auto.guided.recipe",material,recipe.AllowanceMm,materialWidth.Value);
 }
 void RefreshRules(){
  // Pins are counted as the total number of vertices over all mandatory paths.
  summary.Text=T("auto.rules",rules.MandatoryPaths.Sum(p=>p.Length),rules.ForbiddenFaces.Length);
  options.Enabled=!preparing&&input is not null;pin.Enabled=!running&&!hasSavedPins;zone.Enabled=!running;generate.Enabled=!running;
  var selectedCandidate = SelectedCandidate();
  // Apply needs an idle dialog and a selected real candidate that does not need review; guided
  // mode hides it instead of merely disabling it.
  apply.Enabled = !running && selectedCandidate is not null && !RequiresReview(selectedCandidate);
  if(guided){apply.Visible=apply.Enabled;stop.Visible=running;}else stop.Enabled=running;
 }
 /// <summary>
 /// Incrementing generation before cancelling guarantees that a late continuation from the old job
 /// sees a mismatch and does nothing.
 /// </summary>
 void DiscardCalculation(){
  generation++;cancel?.Cancel();cancel?.Dispose();cancel=null;
  running=false;results=null;progress.Reset();
  choices.DataStore=System.Array.Empty<string>();apply.Enabled=false;
  preview?.Dispose();
  details.Text="";outcome.Text="";
  if(guided&&!closed)status.Text=T("auto.guided.recalculate");
  if(mouse is not null)mouse.Enabled=false;
  pickHint.Visible=false;sheet?.ShowLayout(null);
  if(!closed)RefreshRules();
 }
 /// <summary>
 /// Hides the dialog and runs the action inside the _OPLPanelAction Rhino command registered
 /// through PanelActionCommand, so point picks and document edits happen in command context;
 /// Restore shows the dialog again afterwards.
 /// </summary>
 void Native(System.Action action,bool suspendPreview=false){
  if(closed)return;
  // Native actions may be launched after the live surface or document changed;
  // verify identity before the dialog is hidden.
  if(!ContextCurrent()){DiscardCalculation();status.Text=T("calculation.stale");return;}
  // Remembers the candidate being previewed so that only the same candidate brings the preview
  // back after the action.
  var suspended=suspendPreview&&preview.Enabled?SelectedCandidate():null;
  var wasPicking=mouse?.Enabled==true;
  void Restore(){
   if(closed)return;
   Visible=true;BringToFront();
   // ReferenceEquals fails when the action replaced or cleared results, as Apply does, so a stale
   // preview is not re-enabled.
   if(suspended is not null&&ReferenceEquals(SelectedCandidate(),suspended)&&ContextCurrent()){
    preview.Enabled=true;
    if(mouse is not null)mouse.Enabled=wasPicking;
    doc.Views.Redraw();
   }
   RefreshRules();
  }
  if(suspended is not null){
   preview.Enabled=false;
   if(mouse is not null)mouse.Enabled=false;
   doc.Views.Redraw();
  }
  Visible=false;
  PanelActionCommand.Set(doc.RuntimeSerialNumber,a=>{
   try{action();}catch(System.Exception error){
    PanelDiagnostics.LastFailure=error.ToString();
    RhinoApp.WriteLine(error.Message);
    status.Text=Reason(error.Message);
   }finally{
    Restore();
   }
  });
  // The script runs only after the current event handler returns; if the command cannot start, the
  // pending action is cleared and the dialog restored directly.
  Application.Instance.AsyncInvoke(()=>{if(!closed&&!RhinoApp.RunScript(doc.RuntimeSerialNumber,"_OPLPanelAction",false)){PanelActionCommand.Clear(doc.RuntimeSerialNumber);
   Restore();}});
 }
 /// <summary>
 /// Points are constrained to the source mesh and snap to its vertices; a cancelled or non-point
 /// result gives null.
 /// </summary>
 Point3d? Pick(string prompt){using var gp=new GetPoint();gp.SetCommandPrompt(prompt);gp.Constrain(Source(), false);
  gp.AddSnapPoints(Source().Vertices.ToPoint3dArray());return gp.Get()==GetResult.Point?gp.Point():null;}
 /// <summary>
 /// Both picks are mapped to their nearest mesh vertices, and the shortest path between them
 /// replaces any earlier pin as the only mandatory path.
 /// </summary>
 void PickPin(){
  if(hasSavedPins)return;
  var b=Pick(T("auto.pickBottom")); if(b==null)return;var t=Pick(T("auto.pickTop"));if(t==null)return;
  var mesh=Source();var pts=mesh.Vertices.ToPoint3dArray();
  // Linear scan by squared distance; because OrderBy is stable, ties go to the lowest vertex
  // index.
  int Nearest(Point3d p)=>Enumerable.Range(0,pts.Length).OrderBy(i=>pts[i].DistanceToSquared(p)).First();
  var path=PatternTopology.ShortestPath(pts.Select(p=>new P3(p.X,p.Y,p.Z)).ToArray(),LinkedPattern.GetFaces(mesh),
   Nearest(b.Value),Nearest(t.Value));
  rules.MandatoryPaths=new[]{path};DiscardCalculation();ShowPreview();RefreshRules();
 }
 void PickZone(){
  // Adds the clicked face plus every face whose centroid lies within the radius of the hit point,
  // merged with existing zone faces and kept sorted.
  var p=Pick(T("auto.pickZone")); if(p==null)return;var mesh=Source();var mp=mesh.ClosestMeshPoint(p.Value,0);if(mp==null)return;
  var set=new System.Collections.Generic.HashSet<int>(rules.ForbiddenFaces);set.Add(mp.FaceIndex);
  // The centroid averages corners A, B and C only; with radius 0 usually just the clicked face is
  // added.
  for(int i=0;i<mesh.Faces.Count;i++){var f=mesh.Faces[i];var c=(mesh.Vertices.Point3dAt(f.A)+mesh.Vertices.Point3dAt(f.B)+mesh.Vertices.Point3dAt(f.C))/3;
   if(c.DistanceTo(mp.Point)<=radius.Value)set.Add(i);}
  rules.ForbiddenFaces=set.OrderBy(i=>i).ToArray();DiscardCalculation();ShowPreview();RefreshRules();
 }
 void Generate(bool exhaustive = false){
  if(closed||preparing||running||input is null)return;
  if(!ContextCurrent()){DiscardCalculation();status.Text=T("calculation.stale");return;}
  DiscardCalculation();
  // Example: automatic unchecked with the stepper at 8 sends [8]; automatic checked sends an empty
  // array.
  var requested=automatic.Checked==true?System.Array.Empty<int>():new[]{(int)pieceCount.Value};
  RemoteSeamClient remote;
  // A remote client is built only in guided mode; a configuration error is shown and generation
  // stops.
  try{remote=guided?RemoteSeamClient.FromPreviewConfiguration():null;}
  catch(RemoteSeamException error){status.Text=T(error.Reason);return;}
  AutoSeamJob job;
  // The job is captured on the UI thread with the current refine flag and material width copied
  // into new input and recipe records.
  try{
   job=AutoSeamService.CaptureGeneral(doc,input with{RefineSeams=refine.Checked==true},rules,
    recipe with{WidthMm=materialWidth.Value},requested);
  }catch(System.Exception error){
   RhinoApp.WriteLine(error.Message);
   status.Text=Reason(error.Message);
   return;
  }
  // owner pins this run's generation for every callback below.
  cancel=new();var token=cancel.Token;int owner=generation;
  running=true;status.Text=T("auto.region.surface");progress.SetStage(0,80);RefreshRules();
  // Progress stages are posted to the UI thread; a stage with a positive total shows its current
  // and total counts.
  void ShowStage(SeamProgress stage) => Application.Instance.AsyncInvoke(()=>{
   if(closed||!running||owner!=generation)return;
   status.Text=stage.Total>0?T(stage.Key,stage.Current,stage.Total):T(stage.Key);
   progress.SetStage(stage.Start,stage.End);
  });
  // After authorization, a guided job that supports regions goes to the region solver unless the
  // client turns region planning off; a client with region planning on goes to the CAD solve;
  // everything else is solved locally, with remote checking and ranking when a client exists.
  Task.Run(async ()=>{
   using var watchQueue=RemoteCalculation.ObserveQueue(position=>Application.Instance.AsyncInvoke(()=>{
    if(closed||!running||owner!=generation)return;
    // A negative position shows updating, a positive one the queue position, and zero shows
    // running.
    status.Text=position<0?T("calculation.updating"):position>0?T("calculation.queue",position):T("auto.running");
   }));
   using var localCalculation=new RemoteCalculation(token);
   using var watchPanels=RemoteCalculation.ObservePanels((index,total)=>Application.Instance.AsyncInvoke(()=>{
    if(closed||!running||owner!=generation)return;
    status.Text=T("calculation.panels",index,total);
   }));
   var client=remote;
   await RemoteConnection.Authorize(token);
   var regional=guided && RegionSeamCalculation.Supports(job);
   if(regional && client?.RegionPlanning != false)
    return await RegionSeamCalculation.Solve(job,client,ShowStage,token,exhaustive);
   if(client?.RegionPlanning == true)
    return await RegionSeamCalculation.SolveWithCad(job,client,ShowStage,token);
   if(client is not null){
    ShowStage(new("auto.remote.checking",0,120,0,0));
    await client.Authorize(token);
    token.ThrowIfCancellationRequested();
   }
   // The local solve ends its progress at 950 without a client, or at 790 when ranking fills 790
   // to 950.
   ShowStage(new("auto.running",120,client is null?950:790,0,0)); var result=AutoSeamService.Solve(job,token);
   if(client is not null&&result.Candidates.Length>0){
    ShowStage(new("auto.remote.ranking",790,950,0,0));
    result=await client.Rank(result,token);
   }
   return regional?RegionSeamCalculation.Screen(result):result;
  },token).ContinueWith(task=>Application.Instance.AsyncInvoke(()=>{
   // Runs on the UI thread; a run superseded by DiscardCalculation or by closing is dropped.
   // Cancellation, remote errors and other failures each reset progress and report separately.
   if(closed||owner!=generation)return;
   running=false;cancel?.Dispose();cancel=null;
   if(task.IsCanceled){progress.Reset();status.Text=T("auto.cancelled");RefreshRules();return;}
   if(task.Exception?.GetBaseException() is RemoteSeamException remoteError){
    progress.Reset();
    status.Text=T(remoteError.Reason);RefreshRules();return;
   }
   if(task.Exception?.GetBaseException() is { } error){
    progress.Reset();
    PanelDiagnostics.LastFailure=error.ToString();
    RhinoApp.WriteLine(error.Message);
    status.Text=Reason(error.Message);
    RefreshRules();return;
   }
   try{
    // The result is accepted only if the document context and the job's snapshot still match; any
    // failure here clears results.
    if(!ContextCurrent()){DiscardCalculation();status.Text=T("calculation.stale");return;}
    job.Snapshot.Validate(doc);
    results=task.Result;
    // Without candidates the list shows CAD previews instead; SelectedCandidate returns null for
    // those rows, so they cannot be applied.
    var labels=results.Candidates.Length>0
     ?results.Candidates.Select(CandidateLabel).ToArray()
     :results.CadPreviews.Select((item,i)=>T("auto.cad.preview",i+1,item.PanelCount)+T("auto.cad."+item.Strategy)).ToArray();
    choices.DataStore=labels;choices.SelectedIndex=labels.Length>0?0:-1;
    foreach(var reason in results.Rejected)RhinoApp.WriteLine("JalteRo: "+reason);
    if(labels.Length==0){
     // Only the first three rejection reasons are shown, each mapped through Reason.
     details.Text=string.Join("\n",results.Rejected.Take(3).Select(Reason));
     status.Text=guided?GuidedStatus("auto.guided.none"):T("auto.noLayout");
    }
    ShowPreview();
    if(results.Candidates.Length>0)progress.Complete();else progress.Reset();
   }catch(System.Exception failure){progress.Reset();RhinoApp.WriteLine(failure.Message);status.Text=Reason(failure.Message);results=null;}
   RefreshRules();
  }));
 }
 /// <summary>
 /// Seam length is divided by 1000 and fractions scaled by 100; for example 4500 becomes 4.5 and
 /// 0.12 becomes 12 in the label.
 /// </summary>
 string CandidateLabel(AutoSeamCandidate candidate){
  var label=results?.ShapeScreened==true && candidate.Shape is {} shape
   ?T("auto.shape.candidate",candidate.Count,candidate.SeamLength/1000,shape.P95Change*100,candidate.MaximumWidth)
   :T("auto.candidate",candidate.Count,candidate.SeamLength/1000,candidate.ProblemFraction*100,candidate.MaximumWidth);
  if(RequiresReview(candidate))label=T("auto.shape.reviewOption",label);
  return candidate.Geometry is null
   ?label+ T("auto.meshMode")+(candidate.Refinement is null?"":T("auto.refined"))
   :label+T("auto.cad."+candidate.Geometry.Strategy);
 }
 /// <summary>
 /// Maps a raw message to a text key by the first matching substring in a fixed order, so conflict
 /// wins over width. Example: "Panel 3: width exceeds" gives "Panel 3: " followed by the width
 /// reason text. An unmatched message is returned unchanged.
 /// </summary>
 string Reason(string raw){
  var key=raw.ToLowerInvariant();
  var code=key.Contains("conflict")?"auto.reason.conflict":
   key.Contains("forbidden")||key.Contains("blocks")?"auto.reason.zone":
   key.Contains("positive allowance")?"auto.reason.allowance":
   key.Contains("width")?"auto.reason.width":
   key.Contains("millimetre")?"auto.reason.units":
   key.Contains("isotropic")?"auto.reason.material":
   key.Contains("changed")||key.Contains("stale")?"calculation.stale":
   key.Contains("pinned")||key.Contains("per section")||key.Contains("two different")?"auto.reason.pin":
   "auto.reason.shape";
  return code!="auto.reason.shape"?(raw.IndexOf(':')>=0?raw.Split(':')[0]+": ":"")+T(code):raw;
 }
 /// <summary>
 /// Null for CAD preview rows, whose indices lie beyond Candidates.
 /// </summary>
 AutoSeamCandidate SelectedCandidate() =>
  results is null || choices.SelectedIndex<0 || choices.SelectedIndex>=results.Candidates.Length
   ?null:results.Candidates[choices.SelectedIndex];
 /// <summary>
 /// Prefixes the remote-job notice when the remote service was unavailable; review applies only in
 /// guided mode with shape-screened results.
 /// </summary>
 string GuidedStatus(string key)=>results?.RemoteUnavailable==true?T("auto.remote.job")+"\n"+T(key):T(key);
 bool RequiresReview(AutoSeamCandidate candidate)=>
  guided && results?.ShapeScreened==true && SeamLayoutQuality.RequiresReview(candidate);
 void HighlightPiece(int index){ sheet.Highlight(index); preview.Highlight(doc,index); }
 /// <summary>
 /// Mouse callback for guided picking; any failed condition returns false so Rhino handles the
 /// click normally. A miss passes -1 to the highlight and returns false.
 /// </summary>
 bool PickPreviewPiece(MouseCallbackEventArgs e){
  if(closed||running||!Visible||e.View is not RhinoView||e.View is RhinoPageView||
   e.View.Document.RuntimeSerialNumber!=doc.RuntimeSerialNumber||doc.InCommand(false)!=0||
   !ContextCurrent()||doc.Objects.FindId(input.Anchor)?.Visible!=true)return false;
  var point=e.ViewportPoint;
  if(!e.View.ActiveViewport.GetFrustumLine(point.X,point.Y,out var ray))return false;
  var hit=preview.PieceAt(ray);HighlightPiece(hit);return hit>=0;
 }
 /// <summary>
 /// In a stale context picking is switched off and the preview disposed instead of drawn.
 /// </summary>
 void ShowPreview(){
  if(closed||input is null)return;
  if(!ContextCurrent()){
   if(mouse is not null)mouse.Enabled=false;pickHint.Visible=false;preview.Dispose();return;
  }
  var candidate=SelectedCandidate();
  var layout=guided?PatternPreviewLayout.Create(candidate,results?.Job):null;sheet?.ShowLayout(layout);
  int selected=choices.SelectedIndex;
  // A CAD preview is shown only when there are no real candidates and the selection indexes the
  // preview list.
  var cad=results is not null && results.Candidates.Length==0 && selected>=0 && selected<results.CadPreviews.Length
   ?results.CadPreviews[selected]:null;
  if(candidate is not null){
   if(RequiresReview(candidate)){
    outcome.Text=T("auto.shape.review");status.Text=GuidedStatus("auto.shape.reviewReason");
   }else{
    // The first row is presented as recommended and the others as alternatives.
    outcome.Text=guided?T(selected==0?"auto.guided.recommended":"auto.guided.alternative",
      candidate.Count):"";
    status.Text=guided?GuidedStatus(results.RemoteUnavailable?"auto.region.readyLocal":"auto.guided.ready"):T("auto.ready");
   }
   details.Text=CandidateLabel(candidate);
  }
  if(cad is not null){
   var reason=cad.MeshPrepared?"auto.cad.flattenFailed":"auto.cad.meshFailed";
   details.Text=T(reason)+"\n"+cad.Reason;
   status.Text=guided?GuidedStatus("auto.guided.blocked"):T("auto.cad.previewOnly");
  }
  preview.Update(doc,Source(),rules,candidate,cad,guided,layout is not null);
  // The pick hint and mouse picking follow together: both need a visible sheet and a pickable
  // preview.
  pickHint.Visible=(sheet?.Visible==true)&&preview.CanPick;if(mouse is not null)mouse.Enabled=pickHint.Visible;
  RefreshRules();doc.Views.ActiveView?.ActiveViewport.ZoomBoundingBox(preview.Bounds);doc.Views.Redraw();
 }
 /// <summary>
 /// Runs inside Native. Guided mode reports the applied ids and closes; otherwise the dialog
 /// rebinds its input to the geometry the apply produced.
 /// </summary>
 void Apply(){
  var candidate=SelectedCandidate();if(candidate is null||RequiresReview(candidate))return;
  var elapsed=results.ElapsedSeconds;
  var ids=AutoSeamService.Apply(doc,results,candidate);
  if(guided){
   applied?.Invoke(ids,elapsed);Close();return;
  }
  var rebound=candidate.Refinement==null?results.Job.Source:results.Job.RefinedSource;
  if(candidate.Geometry is not null){
   // After a CAD candidate the source is prepared again from the anchor and refinement is switched
   // off.
   input=AutoSeamService.PrepareGeneral(doc,input.Anchor,recipe);
   sourceMesh.Dispose();sourceMesh=AutoSeamService.BuildSourceMesh(input);
   refine.Checked=false;refine.Enabled=false;
  }else if(rebound!=input.Anchor){
   // Re-constrain the dialog to the new successor face and its displayed sample.
   var next=doc.Objects.FindId(rebound);
   // A fresh geometry stamp is taken so ContextCurrent accepts the new anchor; refined points
   // become the sample, and refinement is not offered again after a refined apply.
   input=input with{Anchor=rebound,Source=rebound,Points=candidate.Refinement?.Points??input.Points,
    GeometryStamp=SourceFreshness.Stamp(doc,next),CanRefine=candidate.Refinement==null};
   sourceMesh.Dispose();sourceMesh=AutoSeamService.BuildSourceMesh(input);
   if(!input.CanRefine){refine.Checked=false;refine.Enabled=false;}
  }
  // Pins kept in the rules lock the pin button from now on.
  applied?.Invoke(ids,elapsed);status.Text=T("auto.applied");hasSavedPins=rules.MandatoryPaths.Length>0;
  results=null;preview.Dispose();RefreshRules();
 }
 [DllImport("user32.dll")]static extern nint GetAncestor(nint hwnd,uint flags);
 internal static void ShowFor(RhinoDoc doc,Guid source,BuildRecipe recipe,PanelText text,System.Action<Guid[],double> applied,nint owner)=>
  Show(doc,source,recipe,text,applied,false,null,owner);
 internal static void ShowGuided(RhinoDoc doc,Guid source,BuildRecipe recipe,PanelText text,System.Action<Guid[],double> applied,System.Func<bool> sessionCurrent,nint owner)=>
  Show(doc,source,recipe,text,applied,true,sessionCurrent,owner);
 static void Show(RhinoDoc doc,Guid source,BuildRecipe recipe,PanelText text,System.Action<Guid[],double> applied,bool guided,System.Func<bool> sessionCurrent,nint owner){
  if(Last is not null && !Last.closed){
   // The open dialog is reused only for the same mode, document and source (original or rebound),
   // the same recipe in guided mode, and a still-valid context; otherwise it is closed and
   // replaced.
   if(Last.guided==guided && Last.doc.RuntimeSerialNumber==doc.RuntimeSerialNumber &&
      (Last.source==source || Last.input?.Source==source) &&
      (!guided || Last.recipe==recipe) &&
      (Last.preparing?Last.ContextAvailable():Last.ContextCurrent())){
    Last.Visible=true;Last.BringToFront();return;
   }Last.Close();
  }
  Last=new(doc,source,recipe,text,applied,guided,sessionCurrent);
  Last.ShowInTaskbar=false;
  // When the form is backed by a WPF Window, its owner becomes the root of the given handle so it
  // stays above that window.
  var ownerWindow = owner != System.IntPtr.Zero ? GetAncestor(owner, RootWindow) : System.IntPtr.Zero;
  var control = Last.ControlObject as Window;
  if(ownerWindow != System.IntPtr.Zero && control is not null) new WindowInteropHelper(control).Owner=ownerWindow;
  Last.Show();Last.BringToFront();
  // ContextIdle lets the window render before Prepare starts; other backends fall back to
  // AsyncInvoke.
  if(control is not null)control.Dispatcher.BeginInvoke(new System.Action(Last.Prepare),
   System.Windows.Threading.DispatcherPriority.ContextIdle);
  else Application.Instance.AsyncInvoke(Last.Prepare);
 }
}
}
