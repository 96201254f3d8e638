#nullable enable

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Color = Eto.Drawing.Color;
using Control = Eto.Forms.Control;
using Panel = Eto.Forms.Panel;
using RhCommand = Rhino.Commands.Command;
using RhResult = Rhino.Commands.Result;

namespace CynoVel;

public sealed partial class PatternPanel : Panel, Rhino.UI.IPanel
{
    private void ExecuteExportDxf()
    {
        if(busy||!Active||context is null||screen!=PanelScreen.Workspace)return;
        // The dialog is skipped only when the current path is the one the user last approved in
        // it. A cancelled dialog ends the export with a cancel message.
        if((string.IsNullOrWhiteSpace(dxfPath)||!string.Equals(dialogApprovedPath,dxfPath,StringComparison.OrdinalIgnoreCase))&&!ChooseDxfPath()){Tell("state.cancel");Render();return;}
        // A path picked in the save dialog counts as already approved for overwriting, so the
        // message box below is only for paths that did not come from the dialog in this round.
        var overwrite=string.Equals(dialogApprovedPath,dxfPath,StringComparison.OrdinalIgnoreCase);
        // The message box defaults to No, so dismissing it does not replace an existing file.
        if(!overwrite&&File.Exists(dxfPath)){overwrite=Eto.Forms.MessageBox.Show(this,T("state.overwrite",dxfPath),T("panel"),MessageBoxButtons.YesNo,MessageBoxType.Warning,MessageBoxDefaultButton.No)==DialogResult.Yes;if(!overwrite){Tell("state.cancel");Render();return;}}
        // Path, unit mode and row mode are captured now, so edits made while the action waits in
        // the queue do not change this export.
        var path=dxfPath;var docUnits=documentUnits;var asRows=rows;
        QueueAction(T("work.saveDxf"),false,(_,ctx)=>{
            // The values are copied into a new dictionary so the queued export does not see later
            // panel edits. The Active delegate lets the export notice that the panel was closed.
            var outcome=PanelOperations.Export(new(ctx,text!,new Dictionary<string,double>(values),tag,true,path,docUnits,asRows,overwrite,()=>Active));
            // Clearing the approval after a successful save means the next export to the same file
            // asks about overwriting again.
            if(outcome.Result==RhResult.Success){lastSavedDxfPath=Path.GetFullPath(path);dialogApprovedPath="";}return outcome;
        });
    }
    private bool ChooseDxfPath()
    {
        var stem=string.IsNullOrWhiteSpace(tag)?"pattern":string.Concat(tag.Split(Path.GetInvalidFileNameChars())).Trim();
        if(stem.Length==0)stem="pattern";
        using var dialog=new SaveFileDialog{Title=T("field.pathDialog"),FileName=stem+".dxf"};
        // Default folder (create/export) wins over sticky from-dialog picks.
        if(!string.IsNullOrWhiteSpace(defaultDxfFolder)&&Directory.Exists(defaultDxfFolder))dialog.Directory=new Uri(defaultDxfFolder);
        else if(!string.IsNullOrEmpty(dxfPath)){var folder=Path.GetDirectoryName(dxfPath);if(!string.IsNullOrEmpty(folder)&&Directory.Exists(folder))dialog.Directory=new Uri(folder);}
        dialog.Filters.Add(new FileFilter("DXF (*.dxf)",".dxf"));
        if(dialog.ShowDialog(this)!=DialogResult.Ok||!Active)return false;
        dxfPath=dialog.FileName;if(!dxfPath.EndsWith(".dxf",StringComparison.OrdinalIgnoreCase))dxfPath+=".dxf";
        dialogApprovedPath=dxfPath;return true;
    }

    private void LaunchProTool(string toolId)
    {
        var spec=PanelCatalog.ProTools.FirstOrDefault(t=>t.Id==toolId); if(spec is null)return;
        // Inflate opens its own dialog instead of being queued. It seeds from the first pattern
        // and stops with a message when there is none.
        if(toolId=="inflate"){var seed=context!.Family.Patterns.FirstOrDefault();if(seed is null){Tell("state.needPattern");return;}InflationDialog.ShowFor(context.Document,seed.Id,text!);return;}
        // Recipe inputs are validated only for tools that ExpertTools does not handle.
        if(!ExpertTools.Supports(toolId)&&!ValidateRecipeInputs())return;
        // Capture inputs before queuing.
        var recipe=SnapshotRecipe(false);
        var cut=new ExpertCutOptions(proCutSource,proCutSubdivide);
        // An empty with{} makes a shallow record copy, so editing the stored options while the run
        // is queued does not change this run. Material options get the same isolation through
        // Snapshot().
        var mark=ExpertMarks.Supports(toolId)?(proMarkSettings.GetValueOrDefault(toolId)??ExpertMarkOptions.Default(toolId))with{}:null;
        var material=ExpertMaterials.Supports(toolId)
            ?(proMaterialSettings.GetValueOrDefault(toolId)??ExpertMaterials.Defaults(context!.Document,context,toolId,recipe)).Snapshot():null;
        var tools=ExpertTools.Supports(toolId)?(proToolSettings.GetValueOrDefault(toolId)??ExpertToolOptions.Defaults(toolId,recipe))with{}:null;
        if(tools is not null){tools.Language=text!.Language;}
        // The work set is attached only when the scope is set to the working set. Otherwise the
        // tool runs on the current part.
        if(tools is not null&&WorkingFamilies.Supports(toolId)&&useWorkSet)tools=tools with{WorkSet=workSet};
        // A reused button must never show the previous source/export report
        // while the next command is still running or cannot produce one.
        if(tools is not null)proToolReports.Remove(toolId);
        QueueAction(T(spec.TitleKey),spec.NeedsViewportFocus,(doc,ctx)=>{
            var outcome=PanelOperations.RunPro(doc,ctx,spec,recipe,cut,mark,material,tools);
            // Flags are OR-ed in after split point edits, so edges and split points become visible
            // without hiding seams.
            if(toolId is "splitPoint" or "removeSplitPoint" or "moveSplitPoint"&&outcome.Result==RhResult.Success)topologyDisplay|=TopologyDisplay.Edges|TopologyDisplay.SplitPoints;
            if(tools is not null)
            {
                if(outcome.Detail is not null)proToolReports[toolId]=outcome.Detail;
                // Remember the resolved final path.
                if(toolId=="export"&&outcome.Result==RhResult.Success){lastSavedDxfPath=outcome.Detail;dxfPath=outcome.Detail!;dialogApprovedPath="";}
            }
            if(outcome.Result==RhResult.Success&&material?.Action is "Save" or "Apply")syncedAnchorId=Guid.Empty;
            if(outcome.Result==RhResult.Success)
            {
                // After a successful Create, the new material is selected and the material tool,
                // query and popup are closed.
                if(material?.Action=="Create"){SelectCatalogMaterial(material.Material!);proMaterialTool=null;proQuery="";proOpen=false;}
            }
            return outcome;
        });
    }
    private string AssignedMaterialSummary()
    {
        var settings=context!.Family.Patterns.Select(p=>MaterialSettings.Read(p.Attributes)).ToArray();
        if(settings.Any(m=>m is null))return T("pro.material.missingAssigned");
        var label=string.Join(", ",settings.Select(m=>m!.DisplayLabel).Distinct());
        return T("pro.material.savedSummary",label)+"\n"+T("pro.material.savedHint");
    }
    private Control BuildExpertToolEditor(ProToolSpec spec,Action close)
    {
        if(!proToolSettings.TryGetValue(spec.Id,out var options))
        {
            // Options are created once per tool. Rows and units are copied only at creation, so
            // later panel changes do not override a value the user changed here.
            proToolSettings[spec.Id]=options=ExpertToolOptions.Defaults(spec.Id,SnapshotRecipe(false));
            // Shared checkboxes should be inherited by new DXF options, but the
            // user may deliberately diverge a following tool afterwards.
            options.Rows=rows;options.DocumentUnits=documentUnits;
        }
        var body=Col(6);var form=new ProCommandForm{panel=this,body=body,o=options,spec=spec};
        body.Items.Add(Txt(T(spec.TitleKey),bold:true));
        if(WorkingFamilies.Supports(spec.Id))body.Items.Add(BuildWorkSetControls());
        if(spec.Id=="strain")
        {
            form.AddChoice("pro.mark.action",ExpertTools.StrainActions.Select(form.ActionText).ToArray(),Array.IndexOf(ExpertTools.StrainActions,options.Action),form.SetStrainAction);
            form.AddNumber(PanelCatalog.StrainLimit.Label,options.Limit,.001,1000,form.SetLimit);
        }
        if(spec.Id=="layout"){form.AddNumber(PanelCatalog.Width.Label,options.Width,0,1e9,form.SetWidth);form.AddNumber(PanelCatalog.Gap.Label,options.Gap,0,1e9,form.SetGap);}
        if(ExpertTools.MeshTool(spec.Id))
        {
            form.AddChoice("pro.tools.source",new[]{T("pro.tools.currentMesh"),T("pro.tools.original")},options.Original?1:0,form.SetOriginal);
            if(spec.Id=="prepare"){form.AddNumber(PanelCatalog.Tolerance.Label,options.Tolerance,1e-6,1000,form.SetTolerance);form.AddNumber(PanelCatalog.MaxEdge.Label,options.MaxEdge,0,1e6,form.SetMaxEdge);}
            if(spec.Id=="closeHole")form.AddNumber("field.hole",options.MaxPerimeter,.001,1e6,form.SetMaxPerimeter);
            // The target is rounded to an int. Math.Round rounds halves to even, so 2.5 becomes 2
            // and 3.5 becomes 4.
            if(spec.Id=="reduce"){form.AddNumber("pro.tools.vertices",options.TargetVertices,3,1500,v=>form.SetTargetVertices(Math.Round(v)));form.AddNumber("pro.tools.deviation",options.MaxDeviation,1e-9,1e6,form.SetMaxDeviation);}
        }
        if(spec.Id=="export")
        {
            form.AddChoice("dxf.mode",new[]{T("dxf.modeCurrent"),T("dxf.modeRows")},options.Rows?1:0,form.SetRows);
            form.AddChoice("dxf.units",new[]{T("dxf.mm"),T("dxf.docUnits",context!.Document.ModelUnitSystem)},options.DocumentUnits!=false?1:0,form.SetDocumentUnits);
            // The file text is trimmed on every keystroke, so stored paths never carry surrounding
            // spaces.
            var path=new TextBox{Text=options.File,ToolTip=T("pro.tools.file"),Enabled=!busy};body.Items.Add(Labeled(T("pro.tools.file"),path));path.TextChanged+=(_,__)=>options.File=path.Text.Trim();
            body.Items.Add(Btn(T("pro.tools.chooseFile"),() =>
            {
                using var dialog=new SaveFileDialog{Title=T("pro.tools.file"),FileName=options.File};dialog.Filters.Add(new FileFilter("DXF (*.dxf)",".dxf"));
                // The folder precedence matches ChooseDxfPath: the default folder first, then the
                // folder of the current file.
                if(!string.IsNullOrWhiteSpace(defaultDxfFolder)&&Directory.Exists(defaultDxfFolder))dialog.Directory=new Uri(defaultDxfFolder);else if(Path.GetDirectoryName(options.File) is {Length:>0} d&&Directory.Exists(d))dialog.Directory=new Uri(d);
                // This picks only the file. Whether it may be replaced is decided by the Overwrite
                // choice below, not by dialog approval.
                if(dialog.ShowDialog(this)==DialogResult.Ok){options.File=dialog.FileName;if(!options.File.EndsWith(".dxf",StringComparison.OrdinalIgnoreCase))options.File+=".dxf";path.Text=options.File;}
            },enabled:!busy));
            form.AddChoice("pro.tools.overwrite",new[]{T("pro.material.no"),T("pro.material.yes")},options.Overwrite?1:0,form.SetOverwrite);
        }
        body.Items.Add(Txt(T("pro.tools.hint."+spec.Id),muted:true));
        if(proToolReports.TryGetValue(spec.Id,out var report))body.Items.Add(ColWith(Txt(T("pro.tools.lastReport"),bold:true),Txt(report,muted:true)));
        body.Items.Add(Btn(T("pro.mark.apply"),form.Launch,true,!busy));
        body.Items.Add(Btn(T("pro.mark.close"),close,false,!busy));
        return Card(body,SoftSurface,CardBorder);
    }
    private Control BuildWorkSetControls()
    {
        var block=Col(6);
        var scope=MakeDropDown(new[]{T("batch.current"),T("batch.workSet")},useWorkSet?1:0,T("batch.scope"));scope.Enabled=!busy;block.Items.Add(Labeled(T("batch.scope"),scope));
        Panel list=new();block.Items.Add(list);
        // Batch reports and the topology overlay describe the old scope, so they are dropped when
        // the scope changes.
        scope.SelectedIndexChanged+=(_,__)=>{useWorkSet=scope.SelectedIndex==1;ClearBatchReports();topologyOverlay.Clear();Render();};
        new BatchListView{list=list,panel=this,scope=scope}.RenderList();return block;
#if false // Left out: the thumbnail list needs family previews, colours and a colour scheme that exist nowhere.
        void Rebuild()
        {
            // Each rebuild recaptures the work set from the document and replaces the field that
            // tools and related searches read.
            workSet=WorkingFamilies.Capture(context!.Document);
            var body=Col(topMargin:2);
            for(var i=0;i<workSet.Length;i++)
            {
                // The item and its index are copied per iteration so each closure keeps its own
                // row. Rows are shown 1-based.
                var captured=workSet[i];var row=i;
                var image=new PictureView{Image=WorkingFamilyPreview.Create(captured,context.Scheme.SoftSurface,context.Scheme.BrandRed992B39),Width=50,Height=50,ToolTip=captured.Source.Name,Cursor=Cursors.Pointer};
                // Clicking a thumbnail replaces the document selection instead of adding to it.
                image.MouseDown+=(_,__)=>{context.Document.Objects.UnselectAll();context.Document.Objects.Select(captured.ToSelection(),true);context.Document.Views.Redraw();Tell("batch.picked",row+1,captured.Source.Name??captured.Source.Id.ToString());};
                var delete=new Button{Text=T("batch.remove"),Width=76,Enabled=!busy,ToolTip=T("batch.remove")};delete.Click+=(_,__)=>DeleteWorkingFamily(captured);
                body.Items.Add(ColWith(image,Txt($"#{row+1}  {captured.Source.Name}\n{T("field.color")}: {WorkingFamilies.Color(captured)}",small:true,wrap:false),delete));
            }
            // An empty work set shows a placeholder instead of an empty list.
            if(workSet.Length==0)body.Items.Add(Txt(T("state.none"),small:true,color:context.Scheme.MediumText));
            list.Content=body;
        }
#endif
    }
    /// <summary>
    /// These are the reports that depend on the batch scope.
    /// </summary>
    private void ClearBatchReports(){foreach(var id in new[]{"check","layout","export"})proToolReports.Remove(id);}
    private void RefreshTopologyOverlay()
    {
        // The overlay is drawn only on the workspace screen with at least one flag set. In every
        // other state it is cleared.
        if(screen==PanelScreen.Workspace&&topologyDisplay!=TopologyDisplay.Off)topologyOverlay.Update(context?.Document,context?.Family,topologyDisplay);else topologyOverlay.Clear();
    }
    private Control BuildTopologyEditor(Action close)
    {
        var body=Col(6);
        body.Items.Add(Txt(T("topology.scope"),muted:true));
        foreach(var kind in new[]{TopologyDisplay.Edges,TopologyDisplay.Seams,TopologyDisplay.SplitPoints})
        {
            var check=new CheckBox{Text=T("topology."+kind),TextColor=Fg,Enabled=!busy,Checked=topologyDisplay.HasFlag(kind)};
            // The box sets or clears only its own flag and keeps the others.
            check.CheckedChanged+=(_,__)=>{topologyDisplay=check.Checked==true?topologyDisplay|kind:topologyDisplay&~kind;RefreshTopologyOverlay();};
            body.Items.Add(check);
        }
        body.Items.Add(Btn(T("pro.mark.close"),close,false,!busy));
        return Card(body,SoftSurface,CardBorder);
    }
    private Control BuildRelatedEditor(Action close)
    {
        var scopes=Enum.GetValues<RelatedScope>();var kinds=Enum.GetValues<RelatedKind>();
        // IndexOf gives -1 for an unknown value. The handlers ignore negative indices, so the
        // stored value is never replaced by an invalid one.
        var scope=MakeDropDown(scopes.Select(value=>T("related.scope."+value)),Array.IndexOf(scopes,relatedScope),T("related.scope"));
        var kind=MakeDropDown(kinds.Select(value=>T("related.kind."+value)),Array.IndexOf(kinds,relatedKind),T("related.kind"));
        scope.Enabled=kind.Enabled=!busy;
        // The previous report belongs to the old scope and kind, so it is discarded.
        scope.SelectedIndexChanged+=(_,__)=>{if(scope.SelectedIndex>=0)relatedScope=scopes[scope.SelectedIndex];relatedReport=null;Render();};
        kind.SelectedIndexChanged+=(_,__)=>{if(kind.SelectedIndex>=0)relatedKind=kinds[kind.SelectedIndex];relatedReport=null;Render();};
        var body=ColWith(Labeled(T("related.scope"),scope),Labeled(T("related.kind"),kind));
        // In work set scope the hint shows the number of families and the total piece count across
        // them.
        body.Items.Add(Txt(T(relatedScope==RelatedScope.WorkSet?"batch.count":"related.hint",workSet.Length,workSet.Sum(f=>f.PieceIds.Length)),muted:true));
        if(relatedReport is not null)body.Items.Add(Txt(relatedReport,muted:true));
        foreach(var action in Enum.GetValues<RelatedAction>())
        {
            body.Items.Add(Btn(T("related.action."+action),()=>RunRelated(action),action==RelatedAction.Find,!busy));
        }
        body.Items.Add(Btn(T("pro.mark.close"),close,false,!busy));
        return Card(body,SoftSurface,CardBorder);
    }
    private void RunRelated(RelatedAction action)
    {
        // Scope, kind, work set and selection are captured before queuing, so the run works on
        // what was shown when the button was pressed.
        var scope=relatedScope;var kind=relatedKind;var captured=workSet;
        var selection=context!.Document.Objects.GetSelectedObjects(false,false).Select(o=>o.Id).ToArray();
        relatedReport=null;
        QueueAction(T("related.action."+action),false,(_,ctx)=>
        {
            // The run is cancelled if the panel was deactivated while the action was waiting.
            if(!Active)return new(RhResult.Cancel,T("state.cancel"));
            // Captured families are rebound to the live document before any geometry is read.
            // Seeds are re-read in the live document: the captured work set, the captured selection,
            // or the current part's source, prepared mesh and pieces.
            var live=ctx.Document;
            var seeds=scope==RelatedScope.WorkSet?WorkingFamilies.Resolve(live,captured):scope==RelatedScope.External?PanelOperations.FreshObjects(live,selection)
                :ctx.Family.Patterns.Concat(new[]{ctx.Family.OriginalSource,ctx.Family.PreparedMesh}.OfType<RhinoObject>()).ToArray();
            var outcome=RelatedObjects.Run(live,seeds,true,kind,action,text!);
            // A report is stored only for Find. The other actions return a status message instead.
            if(action==RelatedAction.Find&&outcome.Result==RhResult.Success)relatedReport=T(outcome.Message!,outcome.Arguments!)+"\n"+outcome.Detail;
            return outcome;
        },false);
    }
    private Control BuildExpertMaterialEditor(ProToolSpec spec,Action close)
    {
        if(!proMaterialSettings.TryGetValue(spec.Id,out var o))proMaterialSettings[spec.Id]=o=ExpertMaterials.Defaults(context!.Document,context,spec.Id,SnapshotRecipe(false));
        var body=Col(6);body.Items.Add(Txt(T(spec.TitleKey),bold:true));
        var actions=ExpertMaterials.Actions(spec.Id);
        // If the stored action is not in this tool's list, the first action is used.
        var action=MakeDropDown(actions.Select(a=>T("pro.material.action."+a)),Math.Max(0,Array.IndexOf(actions,o.Action)),T("pro.mark.action"));action.Enabled=!busy;
        var form=new MaterialForm{panel=this,fields=Col(5),o=o,spec=spec,action=action,actions=actions,hint=Txt(T("pro.material.hint"),muted:true)};
        body.Items.Add(Labeled(T("pro.mark.action"),action));form.run=Btn(T("pro.mark.apply"),form.LaunchTool,true,!busy);
        action.SelectedIndexChanged+=form.OnActionChanged;form.ShowAction();
        body.Items.Add(form.fields);body.Items.Add(form.hint);body.Items.Add(form.run);body.Items.Add(Btn(T("pro.mark.close"),close,false,!busy));
        // This runs only once per request, only for the materials tool, and only when the body is
        // backed by WPF.
        if(revealMaterialEditor&&spec.Id=="materials"&&body.ControlObject is System.Windows.FrameworkElement element)
        {
            // Reveal only the newly produced material-card row, without
            // enabling panel autoscroll.
            revealMaterialEditor=false;form.element=element;
            // Loaded priority defers the call until layout has run, so BringIntoView has a
            // position to scroll to.
            element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,new Action(form.BringIntoViewIfVisible));
        }
        return Card(body,SoftSurface,CardBorder);
#if false // Left out: these material fields name options no ExpertMaterialOptions has; MaterialForm builds the fields.
        void BuildFields()
        {
            // Fields are cleared before rebuilding, so switching the action does not stack old
            // inputs.
            fields.Items.Clear();
            switch(o.Action)
            {
            case "Find":case "Delete":case "Remove":// no extra fields
                break;
            case "Create":
                fields.Items.Add(Labeled(T("pro.material.tag"),Text(o.Tag!,v=>o.Tag=v)));fields.Items.Add(Labeled(T("pro.material.unit"),Text(o.Unit!,v=>o.Unit=v)));fields.Items.Add(Labeled(T("pro.material.qty"),Text(o.Quantity!,v=>o.Quantity=v)));fields.Items.Add(Labeled(T("pro.material.base"),Text(o.Base!,v=>o.Base=v)));fields.Items.Add(Labeled(T("pro.material.supplier"),Text(o.Supplier!,v=>o.Supplier=v)));fields.Items.Add(Labeled(T("pro.material.batch"),Text(o.Batch!,v=>o.Batch=v)));fields.Items.Add(Labeled(T("pro.material.color"),Text(o.Color!,v=>o.Color=v)));fields.Items.Add(Labeled(T("pro.material.kind"),Text(o.Kind!,v=>o.Kind=v)));break;
            case "Apply":case "Save":break;
            case "Check":case "Codes":fields.Items.Add(Labeled(T("pro.material.boardCode"),Text(o.Code!,v=>o.Code=v)));break;
            case "Check3mf":fields.Items.Add(Labeled(T("pro.material.tag"),Text(o.Tag!,v=>o.Tag=v)));fields.Items.Add(Labeled(T("pro.material.unit"),Text(o.Unit!,v=>o.Unit=v)));fields.Items.Add(Labeled(T("pro.material.qty"),Text(o.Quantity!,v=>o.Quantity=v)));fields.Items.Add(Labeled(T("pro.material.base"),Text(o.Base!,v=>o.Base=v)));fields.Items.Add(Labeled(T("pro.material.supplier"),Text(o.Supplier!,v=>o.Supplier=v)));fields.Items.Add(Labeled(T("pro.material.batch"),Text(o.Batch!,v=>o.Batch=v)));fields.Items.Add(Labeled(T("pro.material.color"),Text(o.Color!,v=>o.Color=v)));fields.Items.Add(Labeled(T("pro.material.kind"),Text(o.Kind!,v=>o.Kind=v)));break;
            case "Estimate":fields.Items.Add(Labeled(T("pro.material.board"),Text(o.Board!,v=>o.Board=v)));fields.Items.Add(Labeled(T("pro.material.score"),Text(o.Score!,v=>o.Score=v)));fields.Items.Add(Labeled(T("pro.material.waste"),Text(o.Waste!,v=>o.Waste=v)));fields.Items.Add(Labeled(T("pro.material.kerf"),Text(o.Kerf!,v=>o.Kerf=v)));break;
            default:break;
            }
        }
#endif
    }
    private Control BuildExpertMarkEditor(ProToolSpec spec,Action close)
    {
        // Mark tools need at least one pattern. Otherwise only a hint is shown.
        if(context?.Family.HasPatterns!=true)return Txt(T("state.needPattern"),muted:true);
        if(!proMarkSettings.TryGetValue(spec.Id,out var o)){proMarkSettings[spec.Id]=o=ExpertMarkOptions.Default(spec.Id);}
        // The allowance width is seeded from the panel value only when it is unset, so a width the
        // user chose is kept.
        if(spec.Id=="allowance")o.WidthMm??=Val(PanelCatalog.Allowance);
        var body=Col(6);body.Items.Add(Txt(T(spec.TitleKey),bold:true));
        var actions=ExpertMarks.Actions(spec.Id);
        var action=MakeDropDown(actions.Select(a=>T("pro.mark.action."+a)),Math.Max(0,Array.IndexOf(actions,o.Action)),T("pro.mark.action"));action.Enabled=!busy;
        body.Items.Add(Labeled(T("pro.mark.action"),action));var form=new MarkForm{panel=this,fields=Col(5),spec=spec,o=o,action=action,actions=actions};
        action.SelectedIndexChanged+=form.OnActionChanged;form.BuildFields();
        body.Items.Add(form.fields);body.Items.Add(Txt(T("pro.mark.hint."+spec.Id),muted:true));
        body.Items.Add(Btn(T("pro.mark.apply"),form.LaunchTool,true,!busy));body.Items.Add(Btn(T("pro.mark.close"),close,false,!busy));
        return Card(body,SoftSurface,CardBorder);
#if false // Left out: these mark fields name options no ExpertMarkOptions has; MarkForm builds the fields.
        void BuildFields()
        {
            fields.Items.Clear();
            switch(o.Action)
            {
            // Point is replaced with a new value each time. Each setter keeps the other
            // coordinate.
            case "Line":fields.Items.Add(Labeled("X",Num(o.Point!.X,3,-1e9,1e9,v=>o.Point=new(v,o.Point.Y))));fields.Items.Add(Labeled("Y",Num(o.Point.Y,3,-1e9,1e9,v=>o.Point=new(o.Point.X,v))));fields.Items.Add(Labeled(T("field.angle"),Num(o.Angle!.Value,2,-360,360,v=>o.Angle=v)));fields.Items.Add(Labeled(T("field.length"),Num(o.Length!.Value,3,0.001,1e9,v=>o.Length=v)));break;
            case "Arc":fields.Items.Add(Labeled("X",Num(o.Point!.X,3,-1e9,1e9,v=>o.Point=new(v,o.Point.Y))));fields.Items.Add(Labeled("Y",Num(o.Point.Y,3,-1e9,1e9,v=>o.Point=new(o.Point.X,v))));fields.Items.Add(Labeled(T("field.angle"),Num(o.Angle!.Value,2,-360,360,v=>o.Angle=v)));fields.Items.Add(Labeled(T("field.sweep"),Num(o.Sweep!.Value,2,-180,180,v=>o.Sweep=v)));fields.Items.Add(Labeled(T("field.radius"),Num(o.Radius!.Value,3,0.001,1e9,v=>o.Radius=v)));break;
            case "Cone":fields.Items.Add(Labeled(T("field.single"),ComboChoice(new[]{T("pro.material.no"),T("pro.material.yes")},o.Single!.Value?1:0,v=>o.Single=v==1)));fields.Items.Add(Labeled(T("field.cone1"),Num(o.Cone1!.Value,3,0.001,1e9,v=>o.Cone1=v)));fields.Items.Add(Labeled(T("field.cone2"),Num(o.Cone2!.Value,3,0.001,1e9,v=>o.Cone2=v)));break;
            // Justification is rounded to an int, for example 2.6 becomes 3.
            case "Text":fields.Items.Add(Labeled(T("field.text"),Text(o.Text!,v=>o.Text=v)));fields.Items.Add(Labeled(T("field.size"),Num(o.Size!.Value,3,0.1,1000,v=>o.Size=v)));fields.Items.Add(Labeled(T("field.justify"),Num(o.Justify!.Value,1,0,9,v=>o.Justify=(int)Math.Round(v))));fields.Items.Add(Labeled(T("field.angle"),Num(o.Angle!.Value,2,-360,360,v=>o.Angle=v)));break;
            case "Line2":fields.Items.Add(Labeled("X",Num(o.Point!.X,3,-1e9,1e9,v=>o.Point=new(v,o.Point.Y))));fields.Items.Add(Labeled("Y",Num(o.Point.Y,3,-1e9,1e9,v=>o.Point=new(o.Point.X,v))));fields.Items.Add(Labeled(T("field.angle"),Num(o.Angle!.Value,2,-360,360,v=>o.Angle=v)));fields.Items.Add(Labeled(T("field.length"),Num(o.Length!.Value,3,0.001,1e9,v=>o.Length=v)));break;
            case "Separator":fields.Items.Add(Labeled("X",Num(o.Point!.X,3,-1e9,1e9,v=>o.Point=new(v,o.Point.Y))));fields.Items.Add(Labeled("Y",Num(o.Point.Y,3,-1e9,1e9,v=>o.Point=new(o.Point.X,v))));fields.Items.Add(Labeled(T("field.angle"),Num(o.Angle!.Value,2,-360,360,v=>o.Angle=v)));fields.Items.Add(Labeled(T("field.size"),Num(o.Thickness!.Value,3,0.1,1e9,v=>o.Thickness=v)));break;
            case "SimpleGrain":fields.Items.Add(Labeled("X",Num(o.Point!.X,3,-1e9,1e9,v=>o.Point=new(v,o.Point.Y))));fields.Items.Add(Labeled("Y",Num(o.Point.Y,3,-1e9,1e9,v=>o.Point=new(o.Point.X,v))));break;
            case "Edge":case "Allowance":fields.Items.Add(Labeled(T("field.width"),Num(o.WidthMm!.Value,1,0.001,1e9,v=>o.WidthMm=v)));break;
            }
        }
#endif
    }
    private string ObjectDisplayName(RhinoObject? obj)
    {
        if(obj is null)return "—";
        var name=obj.Name;
        // Replace removes every occurrence of the suffix, ignoring case. For example "Hull (opl
        // prepared)" becomes "Hull".
        if(!string.IsNullOrWhiteSpace(name))return name.Replace(" (OPL prepared)","",StringComparison.OrdinalIgnoreCase);
        // An unnamed object is labelled with the first 8 hex characters of its id.
        return T("field.part",obj.Id.ToString().Substring(0,8));
    }
    private string DisplayName(PanelFamily f)
    {
        // The original source name is preferred. The prepared mesh name is used only when there is
        // no source.
        var name=f.OriginalSource?.Name??f.PreparedMesh?.Name;
        if(!string.IsNullOrWhiteSpace(name))return name.Replace(" (OPL prepared)","",StringComparison.OrdinalIgnoreCase);
        if(!string.IsNullOrWhiteSpace(tag))return tag;
        // Without an anchor a fresh Guid is generated, so the label changes on every call.
        var id=f.AnchorId!=Guid.Empty?f.AnchorId:Guid.NewGuid();
        return T("field.part",id.ToString().Substring(0,8));
    }
}
