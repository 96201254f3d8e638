/*
 * Provides Rhino commands that open one dockable panel, a hidden command that runs a panel
 * button's queued action, a check of linked pattern meshes, and small geometry and material types.
 * Three commands share OpenNativePanel, which uses reflection on internal Rhino.UI types to pull
 * the panel out of a different dock bar before opening it beside Layers or Object Properties. A
 * panel button stores an action under the document's serial number, and OPLPanelAction takes it
 * out and runs it once. OPLPatternCheck runs Inspect on each selected mesh and prints its issues.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Net.Http;
using System.Net.NetworkInformation;
using SysTimer=System.Windows.Threading.DispatcherTimer;
using Plane=Rhino.Geometry.Plane;
using Point=System.Windows.Point;
using Size=System.Windows.Size;

namespace CynoVel{
[System.Runtime.InteropServices.Guid("51ff8594-fd46-47b6-91f0-bb2bb13136ba")]
public sealed class PatternPanelCommand : Command{
public override string EnglishName=>"OPLPanel";
/// <summary>
/// Picks the target bar: the one holding Layers, else the one holding Object Properties, else a
/// fixed id. An exception anywhere in the reflection path falls through to a plain OpenPanel, so
/// the panel still opens without the relocation. With no active document the serial is 0 and the
/// old bar is not hidden.
/// </summary>
internal static void OpenNativePanel(){var id=typeof(PatternPanel).GUID;var preferred=Panels.PanelDockBar(PanelIds.Layers);if(preferred==Guid.Empty)preferred=Panels.PanelDockBar(PanelIds.ObjectProperties);if(preferred==Guid.Empty)preferred=new Guid("5a5b89a0-830f-c90d-5f60-35c2e907e18c");try{var collectionsType=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="Rhino.UI")?.GetType("Rhino.UI.Internal.TabPanels.TabPanelCollections");var fromBar=collectionsType?.GetMethod("FromDockBarId",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);var serial=Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber??0U;
// Drop the obsolete dock bar that still holds this panel.
var old=Panels.PanelDockBar(id);
// Relocation runs only when the panel sits in some other bar and the internal lookup method was
// found.
if(old!=Guid.Empty&&old!=preferred&&fromBar!=null){
var collection=fromBar.Invoke(null,new object[]{old});
if(collection!=null){
var bar=collection.GetType().GetProperty("DockBar",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)?.GetValue(collection);
// The Visible overload is picked by its exact (uint, bool) signature; if it is absent, the
// null-conditional calls skip hiding.
if(serial!=0)bar?.GetType().GetMethod("Visible",new Type[]{typeof(uint),typeof(bool)})?.Invoke(bar,new object[]{serial,false});
collection.GetType().GetMethod("RemoveTabPanel",new Type[]{typeof(Guid),typeof(bool)})?.Invoke(collection,new object[]{id,false});
collectionsType.GetMethod("Remove",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.Invoke(null,new object[]{collection});
}}
Panels.OpenPanel(preferred,id,true);
}catch{Panels.OpenPanel(preferred,id,true);}}
/// <summary>
/// CynoVel and JalteRo below route to the same method, so all three names open the same panel.
/// </summary>
protected override Result RunCommand(RhinoDoc doc,RunMode mode){OpenNativePanel();return Result.Success;}}

[System.Runtime.InteropServices.Guid("62ff8594-fd46-47b6-91f0-bb2bb13136bb")]
public sealed class CynoVelWindowCommand : Command{
public override string EnglishName=>"CynoVel";
protected override Result RunCommand(RhinoDoc doc,RunMode mode){PatternPanelCommand.OpenNativePanel();return Result.Success;}}
[System.Runtime.InteropServices.Guid("73ff8594-fd46-47b6-91f0-bb2bb13136bc")]
public sealed class JalteRoPanelCommand : Command{
public override string EnglishName=>"JalteRo";
protected override Result RunCommand(RhinoDoc doc,RunMode mode){PatternPanelCommand.OpenNativePanel();return Result.Success;}}

// Per-document slot that carries the clicked panel button's action across the
// command dispatch.
[System.Runtime.InteropServices.Guid("d8cf2093-e2ae-4db7-a275-dfa85cafb2f7")]
[CommandStyle(Rhino.Commands.Style.Hidden|Rhino.Commands.Style.ScriptRunner|Rhino.Commands.Style.DoNotRepeat)]
public sealed class PanelActionCommand : Command{
/// <summary>
/// Keyed by RuntimeSerialNumber, so each document holds at most one pending action, and a later Set
/// replaces an earlier one.
/// </summary>
static readonly Dictionary<uint,Action<RhinoDoc>> Pending=new Dictionary<uint,Action<RhinoDoc>>();
public override string EnglishName=>"OPLPanelAction";
internal static void Set(uint serial,Action<RhinoDoc> callback){Pending[serial]=callback;}
internal static void Clear(uint serial){Pending.Remove(serial);}
protected override Result RunCommand(RhinoDoc doc,RunMode mode){
// When nothing is pending, for example when the command name is typed directly, the command
// cancels and does nothing.
Action<RhinoDoc> a;if(!Pending.TryGetValue(doc.RuntimeSerialNumber,out a))return Result.Cancel;
// The entry is removed before the action runs, so it runs once even if it throws or dispatches
// this command again.
Pending.Remove(doc.RuntimeSerialNumber);a(doc);
return Result.Success;}}

[System.Runtime.InteropServices.Guid("3ccca570-e29a-4b22-a1ae-edc23509e9a3")]
public sealed class PatternCheckCommand : Command{
public override string EnglishName=>"OPLPatternCheck";
protected override Result RunCommand(RhinoDoc doc,RunMode mode){
using(var go=new Rhino.Input.Custom.GetObject()){
go.SetCommandPrompt("Select linked patterns to check before calculation or export");
go.GeometryFilter=ObjectType.Mesh;
go.SubObjectSelect=false;
// GetMultiple(1,0) needs at least one mesh and sets no upper limit.
if(go.GetMultiple(1,0)!=Rhino.Input.GetResult.Object)return go.CommandResult();
bool ok=true;
for(int i=0;i<go.ObjectCount;i++){var obj=go.Object(i).Object();var issues=Inspect(doc,obj);
if(issues.Count==0)RhinoApp.WriteLine($"{obj.Id} PASS: link, geometry, material and DXF preparation.");
else{ok=false;foreach(var issue in issues)RhinoApp.WriteLine($"{obj.Id} REVIEW: {issue.Category}: {issue.Detail}");}}
return ok?Result.Success:Result.Failure;}}
internal sealed record Issue(string Category,string Code,string Detail);
internal static List<Issue> Inspect(RhinoDoc doc,RhinoObject obj){
// Wraps each check so that one failing category does not stop the later ones. A
// SourceCheckException supplies its own code, and any other exception is filed under the fallback
// code.
var issues=new List<Issue>();Action<string,string,Action> add=(category,fallback,test)=>{
try{test();}catch(SourceCheckException e){issues.Add(new Issue(category,e.Code,e.Message));}
catch(Exception e){issues.Add(new Issue(category,fallback,e.Message));}};
// If the link data or parent points cannot be read, the object gets a single Link issue and no
// other category runs.
try{var data=LinkedPattern.Read(doc,obj);var p=LinkedPattern.ParentPoints(data,doc);
// The source is disposed at once, because only whether ReadSource throws matters here.
add("Source","source.invalid",()=>{using(CutCommand.ReadSource(doc,data,p)){}});
add("Pattern geometry","pattern.invalid",()=>{
var xy=LinkedMarks.XY(doc,(Mesh)obj.Geometry);
// A face passes only when the z of (t1−t0)×(t2−t0) is positive. With t0=(0,0), t1=(1,0), t2=(0,1),
// 1·1 > 0·0 passes; swapping t1 and t2 gives 0 > 1, so the face is reported, and so is a zero-area
// face.
var reversed=Enumerable.Range(0,data.Triangles.Length)
.Where(i=>{var t=data.Triangles[i];return !((xy[t[1],0]-xy[t[0],0])*(xy[t[2],1]-xy[t[0],1])
>(xy[t[1],1]-xy[t[0],1])*(xy[t[2],0]-xy[t[0],0]));})
.Select(i=>data.FaceSources[i]).ToArray();
// The message lists the face-source ids of the first 12 failing faces and the total count.
if(reversed.Length>0)throw new ArgumentException($"Reversed or collapsed source faces ({reversed.Length}): {string.Join(", ",reversed.Take(12))}");
// The outline is built only when no face is reversed, and any exception it throws is reported as
// pattern.invalid.
PatternOutline.Build(xy,data.Triangles,0,doc.ModelAbsoluteTolerance);
});
add("Material","material.invalid",()=>{MaterialCompatibility.Require(new ObjectAttributes[]{obj.Attributes});
var material=MaterialSettings.Read(obj.Attributes);
// Grain is demanded only when the link flags grain review and the object is orthotropic, either by
// material or by the OrthotropicSpring method string. With no material settings, the null check
// falls back to the string test.
if(data.GrainNeedsReview&&(material?.IsOrthotropic==true
||obj.Attributes.GetUserString("CynoVel.Method")=="OrthotropicSpring"))
 throw new SourceCheckException("grain.required","Assign a valid grain edge with OPLGrain.");});
add("DXF preparation","outline.stale",()=>{
// Units are checked before export validation, so a nonstandard unit reports units.invalid instead
// of a validation error.
if(!LinkedPattern.StandardUnits(doc.ModelUnitSystem))throw new SourceCheckException("units.invalid","Use standard length units.");
LinkedExport.Validate(doc,obj,data,true,true);});}
catch(Exception e){issues.Add(new Issue("Link","link.invalid",e.Message));}
return issues;}}
public struct P3{public double X,Y,Z;public P3(double x,double y,double z){X=x;Y=y;Z=z;}
public static P3 operator+(P3 a,P3 b){return new P3(a.X+b.X,a.Y+b.Y,a.Z+b.Z);}
public static P3 operator-(P3 a,P3 b){return new P3(a.X-b.X,a.Y-b.Y,a.Z-b.Z);}
public static P3 operator*(P3 a,double s){return new P3(a.X*s,a.Y*s,a.Z*s);}
/// <summary>
/// Right-handed: Cross((1,0,0),(0,1,0)) is (0,0,1).
/// </summary>
public static P3 Cross(P3 a,P3 b){return new P3(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);}
public static double Dot(P3 a,P3 b){return a.X*b.X+a.Y*b.Y+a.Z*b.Z;}
public double Length{get{return Math.Sqrt(Dot(this,this));}}
/// <summary>
/// Normalises by length: (3,4,0) has length 5 and gives (0.6,0.8,0). Lengths below 1e-14 throw
/// instead of dividing.
/// </summary>
public P3 Unit(){double l=Length;if(l<1e-14)throw new ArgumentException("Undefined direction");return new P3(X/l,Y/l,Z/l);}}

public sealed class CoreResult{public double[,] UV;public int Components;public double EdgeRmsPercent;
public int FlippedTriangles;public int Iterations;public bool Converged;public double EnergyPerYoung;
public double GradientMaximum;public double BoundaryMaximumError;
public int QuadraticSteps,QuadraticResidualImprovements;}
/// <summary>
/// Warp, weft and shear stiffness in N/m, Poisson for the warp direction. The stiffnesses must be
/// finite and positive, and the plane-stress stiffness positive definite: Poisson²·Weft &lt; Warp.
/// </summary>
public sealed class OrthotropicMaterial{public double Warp{get;}public double Weft{get;}public double Shear{get;}public double Poisson{get;}
public OrthotropicMaterial(double warp,double weft,double shear,double poisson){
// A NaN stiffness fails the positive test, because comparisons with NaN are false. Infinity passes
// that test but fails IsFinite. Example: warp 1000, weft 800, Poisson 0.3 gives 0.09·800 = 72 <
// 1000, which is accepted.
if(!(warp>0&&weft>0&&shear>0)||!double.IsFinite(warp)||!double.IsFinite(weft)||!double.IsFinite(shear)||!double.IsFinite(poisson)||poisson*poisson*weft>=warp)
 throw new ArgumentException("Invalid orthotropic material parameters.");
Warp=warp;Weft=weft;Shear=shear;Poisson=poisson;}}
}
