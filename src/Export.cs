/*
 * Validates linked pattern meshes against their generated outline and mark objects, turns each one
 * into a DxfPiece of scaled 2D items, and writes those pieces to a DXF file. ExportCommand
 * collects the selection and options, and Save converts units and calls LinkedExport.Piece for
 * each distinct pattern. Piece calls Validate, which compares the stored user strings,
 * fingerprints and expected counts with the pattern data. SaveNativeRhinoDxf then rebuilds the
 * items in a headless document on fixed layers, writes a temporary file, and moves it onto the
 * target path.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.IO; using System.Linq; using System.Text;
using Rhino; using Rhino.Commands; using Rhino.Geometry; using Rhino.DocObjects; using Rhino.FileIO; using Rhino.Input; using Rhino.Input.Custom; using Rhino.UI;
namespace CynoVel{
static class LinkedExport{
 /// <summary>
 /// Every validation failure becomes an ArgumentException with the rebuild hint appended;
 /// RunCommand catches it and prints the message.
 /// </summary>
 static void Require(bool condition,string message){ if(!condition)throw new ArgumentException(message+"; rebuild OPLAllowance/OPLMarks before export"); }
 /// <summary>
 /// An annotation is current only when its status, pattern fingerprint, geometry check and stored
 /// definition all match the pattern data.
 /// </summary>
 static bool AnnotationCurrent(RhinoDoc doc,RhinoObject obj,string fingerprint,LinkedPatternData data){
  if(obj==null)return false;
  var attrs=obj.Attributes; const string ns="CynoVel.Mark";
  return attrs.GetUserString(ns+"Status")=="Current"&&attrs.GetUserString(ns+"PatternFingerprint")==fingerprint&&LinkedMarks.GeometryMatches(doc,obj)&&LinkedMarks.DefinitionMatches(attrs.GetUserString(ns+"Definition"),data);
 }
 /// <summary>
 /// Returns the pattern's outline objects followed by its annotation objects. It returns only
 /// outlines when checkMarks is false, and that list is empty if checkOutlines is also false.
 /// </summary>
 internal static List<RhinoObject> Validate(RhinoDoc doc,RhinoObject pattern,LinkedPatternData data,bool checkOutlines=true,bool checkMarks=true){
  // Both calls run before any outline or mark check; the source is held only so it is disposed on
  // return.
  using var source=CutCommand.ReadSource(doc,data,LinkedPattern.ParentPoints(data,doc)); AutoSeamRules.RequirePaths(doc,data,paths=>paths);
  if(checkMarks)Require(!data.GrainNeedsReview,"Grain reference requires explicit assignment or deletion");
  var outlines=new List<RhinoObject>();var fingerprint=LinkedOutline.Fingerprint(doc,pattern.Geometry);
  if(checkOutlines){
   if(!data.AllowanceWidthMm.HasValue)throw new SourceCheckException("outline.missing","Pattern has no allowance settings; rebuild OPLAllowance/OPLMarks before export");
   var xy=LinkedMarks.XY(doc,(Mesh)pattern.Geometry);
   var allowance=RhinoPatternOutline.Rebuild(doc,xy,data);
   if(data.AutoSeams?.MaterialWidthMm>0){Require(data.GrainStart>=0&&data.GrainEnd>=0,"Material width requires a grain reference");
    // Grain vector between the two reference vertices in XY; for example, (0,0) to (0,10) gives
    // gx=0, gy=10 and length 10.
    double gx=xy[data.GrainEnd,0]-xy[data.GrainStart,0],gy=xy[data.GrainEnd,1]-xy[data.GrainStart,1],length=Math.Sqrt(gx*gx+gy*gy);
    Require(length>doc.ModelAbsoluteTolerance,"Invalid grain reference");
    // Signed distance of each cut point across the grain. With the example vector this reduces to
    // p.X, so the width is the panel's X extent.
    var cross=allowance.SelectMany(l=>l.Cut).Select(p=>(gy*p.X-gx*p.Y)/length).ToArray();
    // The extent is converted from document units to millimetres before it is compared with the
    // material width, which allows 0.001 mm of slack.
    double width=(cross.Max()-cross.Min())*RhinoMath.UnitScale(doc.ModelUnitSystem,UnitSystem.Millimeters);
    Require(width<=data.AutoSeams.MaterialWidthMm+0.001,"Panel including allowance exceeds material width across the grain");
   }
   outlines=LinkedOutline.Objects(doc).FindAll(o=>o.Attributes.GetUserString("CynoVel.OutlinePatternId")==pattern.Id.ToString());
   // Each rebuilt allowance loop needs exactly one Sew and one Cut curve; with the role/index set
   // below, this count rules out both gaps and duplicates.
   Require(outlines.Count==allowance.Count*2,"Incomplete or duplicated sewing/cutting outlines");var seen=new HashSet<string>();
   foreach(var obj in outlines){var attrs=obj.Attributes;const string ns="CynoVel.Outline";var role=attrs.GetUserString(ns+"Role");
    Require(attrs.GetUserString(ns+"Status")=="Current"&&attrs.GetUserString(ns+"PatternFingerprint")==fingerprint&&attrs.GetUserString(ns+"CurveFingerprint")==LinkedOutline.Fingerprint(doc,obj.Geometry),"Stale or manually edited outline");
    // The loop index must fall inside the rebuilt loop range, and each role/index pair may appear
    // only once.
    Require(int.TryParse(attrs.GetUserString(ns+"Loop"),out int index)&&index>=0&&index<allowance.Count&&(role=="Sew"||role=="Cut")&&seen.Add(role+"/"+index),"Invalid outline composition");
    // Width is compared as a round-trip invariant string, so any change to the allowance width
    // marks the outlines as differing.
    Require(attrs.GetUserString(ns+"GroupId")==data.GroupId&&attrs.GetUserString(ns+"SourceId")==data.SourceId&&attrs.GetUserString(ns+"WidthMm")==data.AllowanceWidthMm.Value.ToString("R",CultureInfo.InvariantCulture),"Outline settings differ from the pattern");
   }
  }
  if(!checkMarks)return outlines;
  var annotations=LinkedMarks.Objects(doc).FindAll(o=>o.Attributes.GetUserString("CynoVel.MarkPatternId")==pattern.Id.ToString());var expected=new Dictionary<string,int>();
  // Expected annotation counts per role/id: one tag for each visible Piece mark, and for a notch
  // one tag per boundary crossing plus one notch geometry per crossing unless it is a V-notch.
  foreach(var mark in data.Marks??[]){if(mark.Kind=="Piece"&&LinkedMarks.Visible(data,mark))expected["PieceTag/"+mark.Id]=1;if(mark.Kind=="Notch"){int n=PatternMarks.Boundaries(data.Triangles,data.VertexSources,mark.A,mark.B).Count;if(n>0){if(!mark.VNotch)expected["Notch/"+mark.Id]=n;expected["NotchTag/"+mark.Id]=n;}}}
  // Members must be unique across the pattern's annotations, independent of the role/id counts.
  if(data.GrainStart>=0&&data.GrainEnd>=0)expected["Grain/grain"]=1;var seenMembers=new HashSet<string>();
  foreach(var obj in annotations){const string ns="CynoVel.Mark";
   // Accepted if either the passed object or the object found in the document by the same id
   // passes the currency check.
   Require(AnnotationCurrent(doc,obj,fingerprint,data)||AnnotationCurrent(doc,doc.Objects.FindId(obj.Id),fingerprint,data),"Stale or manually edited annotation");
   Require(obj.Attributes.GetUserString(ns+"GroupId")==data.GroupId&&obj.Attributes.GetUserString(ns+"SourceId")==data.SourceId&&seenMembers.Add(obj.Attributes.GetUserString(ns+"Member")),"Invalid annotation composition");
   // Each annotation consumes one expected slot, so an extra copy hits zero and fails here.
   string key=obj.Attributes.GetUserString(ns+"Role")+"/"+obj.Attributes.GetUserString(ns+"Id");Require(expected.TryGetValue(key,out int count)&&count>0,"Unexpected or duplicated annotation");expected[key]=count-1;}
  // Any slot left above zero means generated geometry was deleted.
  foreach(int remaining in expected.Values)Require(remaining==0,"Missing annotation geometry");outlines.AddRange(annotations);return outlines;
 }
 internal static DxfPiece Piece(RhinoDoc doc,RhinoObject pattern,double scale){
  // Items are sorted by object id so the DXF item order does not depend on document order.
  var data=LinkedPattern.Read(doc,pattern);var items=Validate(doc,pattern,data);items.Sort((first,last)=>first.Id.CompareTo(last.Id));
  // Bounds start at opposite infinities so the first item's box replaces them.
  var piece=new DxfPiece{Id=pattern.Id.ToString(),MinX=double.PositiveInfinity,MinY=double.PositiveInfinity,MaxX=double.NegativeInfinity,MaxY=double.NegativeInfinity};
  // Layer comes from the outline role or else the mark role: Sew maps to SEAM, PieceTag to
  // PIECETAG, NotchTag to NOTCHTAG, and other roles are upper-cased, so Cut becomes CUT.
  foreach(var obj in items){string role=obj.Attributes.GetUserString("CynoVel.OutlineRole")??obj.Attributes.GetUserString("CynoVel.MarkRole");var item=new DxfItem{Layer=role=="Sew"?"SEAM":role=="PieceTag"?"PIECETAG":role=="NotchTag"?"NOTCHTAG":role.ToUpperInvariant()};
   // Rotation is the angle of the text plane's X axis in degrees; the origin is the insertion
   // point scaled to output units.
   if(obj.Geometry is TextEntity text){item.Text=text.PlainTextWithFields;item.Height=text.TextHeight*scale;item.Rotation=Math.Atan2(text.Plane.XAxis.Y,text.Plane.XAxis.X)*180/Math.PI;item.Points=new[]{new OutlinePoint(text.Plane.OriginX*scale,text.Plane.OriginY*scale)};}
   else{Require(((Curve)obj.Geometry).TryGetPolyline(out Polyline polyline),"Non-polyline linked geometry");item.Closed=polyline.IsClosed;int count=polyline.Count-(item.Closed?1:0);item.Points=new OutlinePoint[count];for(int i=0;i<count;i++)item.Points[i]=new OutlinePoint(polyline[i].X*scale,polyline[i].Y*scale);}piece.Items.Add(item);
   // Bounds are accumulated in output units so row layout can shift each piece to its minimum
   // corner.
   var bounds=obj.Geometry.GetBoundingBox(true);piece.MinX=Math.Min(piece.MinX,bounds.Min.X*scale);piece.MaxX=Math.Max(piece.MaxX,bounds.Max.X*scale);piece.MinY=Math.Min(piece.MinY,bounds.Min.Y*scale);piece.MaxY=Math.Max(piece.MaxY,bounds.Max.Y*scale);}return piece;
 }
 /// <summary>
 /// Maps the supported unit systems to integer codes and rejects every other system.
 /// </summary>
 internal static int Units(UnitSystem units)=>units switch{UnitSystem.Inches=>1,UnitSystem.Feet=>2,UnitSystem.Miles=>3,UnitSystem.Millimeters=>4,UnitSystem.Centimeters=>5,UnitSystem.Meters=>6,UnitSystem.Kilometers=>7,UnitSystem.Yards=>10,UnitSystem.Microns=>13,_=>throw new ArgumentException("DXF Document units are unsupported; use Units=Millimeters")};
}
[System.Runtime.InteropServices.Guid("e6d59b6d-f7aa-4d08-bd0b-295c3ae86ff7")]public sealed class ExportCommand:Command{
 public override string EnglishName=>"OPLExport";protected override Result RunCommand(RhinoDoc doc,RunMode mode){try{
  using GetObject go=new GetObject();go.SetCommandPrompt("Select linked pieces for DXF export");go.GeometryFilter=ObjectType.Mesh;go.SubObjectSelect=false;
  // Units index 0 means millimetres and 1 keeps document units; Layout index 0 places pieces in a
  // row and 1 keeps current positions.
  int fileOption=go.AddOption("File");int unitsOption=go.AddOptionList("Units",new[]{"Millimeters","Document"},0);int layoutOption=go.AddOptionList("Layout",new[]{"Row","Current"},0);OptionToggle overwrite=new OptionToggle(false,"No","Yes");go.AddOptionToggle("Overwrite",ref overwrite);
  string path="";int units=0,layout=0;GetResult result;
  // Choosing an option re-runs the selection prompt; cancelling the path prompt ends the command.
  while(true){result=go.GetMultiple(1,0);if(result!=GetResult.Option)break;int option=go.Option().Index;if(option==fileOption&&RhinoGet.GetString("DXF output path",false,ref path)!=Result.Success)return Result.Cancel;if(option==unitsOption)units=go.Option().CurrentListOptionIndex;if(option==layoutOption)layout=go.Option().CurrentListOptionIndex;}
  if(result!=GetResult.Object)return go.CommandResult();
  // A path is requested after selection if the File option was never used.
  if(string.IsNullOrWhiteSpace(path)&&RhinoGet.GetString("DXF output path",false,ref path)!=Result.Success)return Result.Cancel;
  var selected=new List<RhinoObject>();for(int i=0;i<go.ObjectCount;i++)selected.Add(go.Object(i).Object());Save(doc,selected,path,units,layout,overwrite.CurrentValue);
  return Result.Success;
 }catch(Exception exception){RhinoApp.WriteLine("CynoVel: "+exception.Message);return Result.Failure;}}
 internal static void Save(RhinoDoc doc,IEnumerable<RhinoObject> selection,string path,int units,int layout,bool overwrite){
  if(!LinkedPattern.StandardUnits(doc.ModelUnitSystem))throw new ArgumentException("DXF requires standard document units");
  // Scale from model units to output units, for example 25.4 when the model is in inches and the
  // output is millimetres.
  UnitSystem outputUnits=units==0?UnitSystem.Millimeters:doc.ModelUnitSystem;double scale=RhinoMath.UnitScale(doc.ModelUnitSystem,outputUnits);
  // Duplicate selections are skipped by id, and pieces are ordered by id string so the row order
  // is stable.
  var pieces=new List<DxfPiece>();var seen=new HashSet<Guid>();foreach(var obj in selection)if(seen.Add(obj.Id))pieces.Add(LinkedExport.Piece(doc,obj,scale));pieces.Sort((first,last)=>string.CompareOrdinal(first.Id,last.Id));
  // Overlap is checked only for Current layout, because Row layout moves every piece apart.
  if(layout==1&&HasOverlap(doc,seen))throw new SourceCheckException("export.overlap","Current cutting outlines overlap or touch; use Layout=Row or separate the pieces");
  // Called only so unsupported output units throw before any file is written; the code is
  // discarded.
  LinkedExport.Units(outputUnits);
  // The row gap is 20 mm expressed in output units, about 0.787 when writing inches.
  SaveNativeRhinoDxf(path,pieces,outputUnits,layout==0,20*RhinoMath.UnitScale(UnitSystem.Millimeters,outputUnits),overwrite);
  RhinoApp.WriteLine($"CynoVel DXF: {pieces.Count} linked pieces, units {outputUnits}, layout {(layout==0?"Row (20 mm gap)":"Current")}, file {Path.GetFullPath(path)}");
 }
 internal static bool HasOverlap(RhinoDoc doc,IEnumerable<Guid> ids){const string ns="CynoVel.Outline";var selected=new HashSet<string>(ids.Select(id=>id.ToString()));
  // Only outer cutting outlines (Hole "No") that belong to selected patterns are compared.
  var cuts=LinkedOutline.Objects(doc).Where(obj=>selected.Contains(obj.Attributes.GetUserString(ns+"PatternId"))&&obj.Attributes.GetUserString(ns+"Role")=="Cut"&&obj.Attributes.GetUserString(ns+"Hole")=="No").Select(obj=>(Pattern:obj.Attributes.GetUserString(ns+"PatternId"),Curve:(Curve)obj.Geometry)).ToArray();
  // Pairs from the same pattern are skipped; any relation other than disjoint, including
  // containment or touching, counts as overlap.
  for(int i=0;i<cuts.Length;i++)for(int j=i+1;j<cuts.Length;j++)if(cuts[i].Pattern!=cuts[j].Pattern&&Curve.PlanarClosedCurveRelationship(cuts[i].Curve,cuts[j].Curve,Plane.WorldXY,doc.ModelAbsoluteTolerance)!=RegionContainment.Disjoint)return true;return false;}
 internal static void SaveNativeRhinoDxf(string path,IList<DxfPiece> pieces,UnitSystem outputUnits,bool row,double gap,bool overwrite){
  if(string.IsNullOrWhiteSpace(path))throw new ArgumentException("Choose a .dxf file");
  path=Path.GetFullPath(path);if(!string.Equals(Path.GetExtension(path),".dxf",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Choose a .dxf file");
  string directory=Path.GetDirectoryName(path);if(string.IsNullOrEmpty(directory)||!Directory.Exists(directory))throw new ArgumentException("Output directory does not exist");if(File.Exists(path)&&!overwrite)throw new ArgumentException("File exists; choose another path or Overwrite=Yes");
  // Empty piece lists and negative or non-finite gaps are rejected before any file work.
  if(pieces==null||pieces.Count==0||gap<0||double.IsNaN(gap)||double.IsInfinity(gap))throw new ArgumentException("Invalid DXF export settings");
  // A uniquely named temporary file in the target directory keeps a partly written DXF off the
  // real path.
  string tempPath=Path.Combine(directory,Path.GetFileNameWithoutExtension(path)+"."+Guid.NewGuid().ToString("N")+".tmp.dxf");
  // The headless document takes the output units and a tolerance of 0.001 mm in those units.
  try{using(RhinoDoc headless=RhinoDoc.CreateHeadless(null)){headless.ModelUnitSystem=outputUnits;headless.ModelAbsoluteTolerance=0.001*RhinoMath.UnitScale(UnitSystem.Millimeters,outputUnits);
   // In a row, each piece is moved so its minimum corner sits at (x,0). For example, a piece with
   // MinX=5, MaxX=105 and MinY=-3 gets dx=-5 and dy=3, and x then advances by 100+20.
   var layers=CreateStandardExportLayers(headless);double x=0;foreach(var piece in pieces){double dx=row?x-piece.MinX:0,dy=row?-piece.MinY:0;foreach(var item in piece.Items)AddExportItem(headless,layers,item,dx,dy);x+=piece.MaxX-piece.MinX+gap;}
   // Polylines and polycurves are written as lightweight polyline entities and colours come from
   // layers; curves are neither simplified nor split.
   var options=new FileDwgWriteOptions{Version=FileDwgWriteOptions.AutocadVersion.Acad2007,UseLWPolylines=true,ExportPolylinesAs=FileDwgWriteOptions.ExportPolylineMode.ExportPolylinesAsPolylineEntity,ExportPolycurvesAs=FileDwgWriteOptions.ExportPolycurveMode.ExportPolycurvesAsPolylineEntity,ExportLinesAs=FileDwgWriteOptions.ExportLineMode.SaveAsLineEntity,Flatten=FileDwgWriteOptions.FlattenMode.Unflatten,ColorMethod=FileDwgWriteOptions.ColorMethodType.SaveAsLayerInformation,Simplify=false,SplitPolycurves=false};
   if(!FileDwg.Write(tempPath,headless,options)||!File.Exists(tempPath))throw new InvalidOperationException("Rhino DXF exporter failed to write the file.");
  }
  // Existence is checked again after writing, so a file that appeared meanwhile is replaced only
  // when overwriting is allowed.
  if(File.Exists(path)){if(!overwrite)throw new ArgumentException("Output file appeared during export; it was not overwritten");File.Replace(tempPath,path,null);}else File.Move(tempPath,path);}
  finally{if(File.Exists(tempPath))File.Delete(tempPath);}
 }
 /// <summary>
 /// All six standard layers are created up front so every piece's items resolve through the map.
 /// </summary>
 static Dictionary<string,int> CreateStandardExportLayers(RhinoDoc doc){string[] logical={"GRAIN","CUT","SEAM","PIECETAG","NOTCH","NOTCHTAG"};var map=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);foreach(string layer in logical)map[layer]=EnsureExportLayer(doc,layer);return map;}
 /// <summary>
 /// CUT is red, SEAM blue and every other layer green; if adding a layer fails, the current layer
 /// index is used instead.
 /// </summary>
 static int EnsureExportLayer(RhinoDoc doc,string layerName){string name=string.IsNullOrWhiteSpace(layerName)?"Default":layerName;int index=doc.Layers.FindByFullPath(name,-1);if(index>=0)return index;Color color=string.Equals(name,"CUT",StringComparison.OrdinalIgnoreCase)?Color.Red:string.Equals(name,"SEAM",StringComparison.OrdinalIgnoreCase)?Color.Blue:Color.FromArgb(0,255,0);index=doc.Layers.Add(name,color);return index<0?doc.Layers.CurrentLayerIndex:index;}
 static Point3d ExportPoint(OutlinePoint pt,double dx,double dy){double x=pt.X+dx,y=pt.Y+dy;if(double.IsNaN(x)||double.IsInfinity(x)||double.IsNaN(y)||double.IsInfinity(y))throw new ArgumentException("Nonfinite DXF coordinate");return new Point3d(x,y,0);}
 static void AddExportItem(RhinoDoc doc,Dictionary<string,int> layerMap,DxfItem item,double dx,double dy){
  if(item==null||item.Points==null||item.Points.Length==0)throw new ArgumentException("Empty DXF item");
  // Layer names outside the standard set are created on first use and cached in the map.
  string layerName=string.IsNullOrWhiteSpace(item.Layer)?"Default":item.Layer;if(!layerMap.TryGetValue(layerName,out int layerIndex)){layerIndex=EnsureExportLayer(doc,layerName);layerMap[layerName]=layerIndex;}
  using var attributes=new ObjectAttributes{LayerIndex=layerIndex};
  // Text must be a single nonempty line with a finite positive height; the plane is rotated about
  // its origin only when the angle is not negligible.
  if(item.Text!=null){if(string.IsNullOrEmpty(item.Text)||item.Text.IndexOfAny(new[]{'\r','\n','\0'})>=0)throw new ArgumentException("DXF text must be one nonempty line");if(item.Height<=0||double.IsNaN(item.Height)||double.IsInfinity(item.Height)||double.IsNaN(item.Rotation)||double.IsInfinity(item.Rotation))throw new ArgumentException("Invalid DXF text height");Plane plane=new Plane(ExportPoint(item.Points[0],dx,dy),Vector3d.ZAxis);if(Math.Abs(item.Rotation)>1e-9)plane.Rotate(item.Rotation*Math.PI/180,Vector3d.ZAxis,plane.Origin);
   using var text=new TextEntity{DimensionStyleId=doc.DimStyles.Current.Id,PlainText=item.Text,Plane=plane,TextHeight=item.Height,Justification=TextJustification.Middle|TextJustification.Left};if(doc.Objects.AddText(text,attributes)==Guid.Empty)throw new InvalidOperationException("Could not add DXF text entity.");return;}
  // An open item with exactly two points becomes a line entity instead of a polyline.
  if(item.Points.Length==2&&!item.Closed){var first=ExportPoint(item.Points[0],dx,dy);var second=ExportPoint(item.Points[1],dx,dy);if(doc.Objects.AddLine(first,second,attributes)==Guid.Empty)throw new InvalidOperationException("Could not add DXF line entity.");return;}
  // Apart from the two-point line case, fewer than three points cannot form a polyline.
  if(item.Points.Length<3)throw new ArgumentException("Invalid DXF polyline");
  // Closed items get their first point appended so the polyline closes.
  var polyline=new Polyline(item.Points.Length+(item.Closed?1:0));foreach(var point in item.Points)polyline.Add(ExportPoint(point,dx,dy));if(item.Closed)polyline.Add(polyline[0]);
  if(doc.Objects.AddPolyline(polyline,attributes)==Guid.Empty)throw new InvalidOperationException("Could not add DXF polyline entity.");
 }
}
}
