using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CynoVel{
public static partial class PatternCore{
 /// <summary>
 /// Order-independent key with min in the high 32 bits. EdgeKey(5,2) == EdgeKey(2,5) ==
 /// (2&lt;&lt;32)|5.
 /// </summary>
 internal static long EdgeKey(int a,int b)=>((long)Math.Min(a,b)<<32)|(uint)Math.Max(a,b);
 public static CoreResult Flatten(P3[] p,int[][] faces,string method){return Flatten(p,faces,method,0.196);}
 public static CoreResult Flatten(P3[] p,int[][] faces,string method,double poisson){return Flatten(p,faces,method,poisson,0);}
 public static CoreResult Flatten(P3[] p,int[][] faces,string method,double poisson,double thickness){return Flatten(p,faces,method,poisson,thickness,false);}
 public static CoreResult Flatten(P3[] p,int[][] faces,string method,double poisson,double thickness,bool preserveBoundaries){return Flatten(p,faces,method,poisson,thickness,null,-1,-1,preserveBoundaries,false,default);}
 public static CoreResult FlattenOrthotropic(P3[] points,int[][] faces,OrthotropicMaterial material,double thickness,int grainStart=-1,int grainEnd=-1){return FlattenOrthotropic(points,faces,material,thickness,grainStart,grainEnd,false);}
 public static CoreResult FlattenOrthotropic(P3[] points,int[][] faces,OrthotropicMaterial material,double thickness,int grainStart,int grainEnd,bool preserveBoundaries){
  if(material==null)throw new ArgumentNullException("material");return Flatten(points,faces,"OrthotropicSpring",0,thickness,material,grainStart,grainEnd,preserveBoundaries,false,default);
 }
 internal static CoreResult FlattenAutomaticSeamPanel(P3[] points,int[][] faces,double poisson,System.Threading.CancellationToken cancellation){return Flatten(points,faces,"IsotropicSpring",poisson,0,null,-1,-1,true,true,cancellation);}
 /// <summary>
 /// Checks the prepared mesh, then flattens it. The local methods solve each connected component
 /// (faces joined through shared vertices) on its own and set the components side by side along
 /// x, one longest 3D edge apart. The spring methods send the whole mesh, offset by half the
 /// thickness, to the remote membrane solver as one panel, anchored by the grain edge when an
 /// orthotropic material has both ends and by the reference anchors otherwise, exactly as
 /// RemoteMembrane's batches key it. automaticPanel marks the automatic-seam panel, which reaches
 /// that same solve (no material, no grain, boundaries preserved) inside its batch.
 /// </summary>
 static CoreResult Flatten(P3[] p,int[][] faces,string method,double poisson,double thickness,OrthotropicMaterial material,int grainStart,int grainEnd,bool preserveBoundaries,bool automaticPanel,System.Threading.CancellationToken cancellation){
  if(p.Length is <3 or >1500||faces.Length==0)throw new ArgumentException("Flattening requires faces and 3 to 1500 prepared vertices");
  var list=new List<int[]>(faces);var use=new Dictionary<long,int>();var root=Enumerable.Range(0,p.Length).ToArray();
  int Find(int v){while(root[v]!=v)v=root[v]=root[root[v]];return v;}
  foreach(var f in list){
   if(f==null||f.Length!=3||f.Any(i=>i<0||i>=p.Length)||f[0]==f[1]||f[1]==f[2]||f[2]==f[0])throw new ArgumentException("Faces must be triangles of valid vertex indices");
   // The same scaled test as OPLMeshCheck; the negated form also rejects NaN coordinates.
   var e0=p[f[1]]-p[f[0]];var e1=p[f[2]]-p[f[0]];double s=Math.Max(e0.Length,e1.Length);
   if(!(s>=1e-12)||!(P3.Cross(e0,e1).Length>=1e-12*s*s))throw new ArgumentException("Degenerate triangle: check the mesh with OPLMeshCheck");
   for(int k=0;k<3;k++){var e=EdgeKey(f[k],f[(k+1)%3]);use.TryGetValue(e,out int c);use[e]=c+1;}
   root[Find(f[0])]=Find(f[1]);root[Find(f[1])]=Find(f[2]);
  }
  if(use.Values.Any(c=>c>2))throw new ArgumentException("Nonmanifold edge: check the mesh with OPLMeshCheck");
  var open=use.Where(e=>e.Value==1).Select(e=>Find((int)(e.Key>>32))).ToHashSet();var groups=list.GroupBy(f=>Find(f[0])).ToList();
  if(groups.Any(g=>!open.Contains(g.Key)))throw new ArgumentException("Closed component: add a seam before flattening");
  var result=new CoreResult{Components=groups.Count,Converged=true};var target=p;
  if(method is "IsotropicSpring" or "OrthotropicSpring"){
   if(method=="OrthotropicSpring"&&material==null)throw new ArgumentException("OrthotropicSpring requires an orthotropic material");
   target=ThicknessOffset.Apply(p,list,thickness);int a=grainStart,b=grainEnd;bool grain=material!=null&&a>=0&&b>=0;
   if(!grain)ChooseReferenceAnchors(list,out a,out b);
   var r=RemoteMembrane.Solve(target,list,material?.Poisson??poisson,material,a,b,grain,preserveBoundaries,cancellation);
   result.UV=r.UV;result.Converged=r.Converged;result.Iterations=r.Iterations;result.EnergyPerYoung=r.AverageEnergyPerYoung;result.GradientMaximum=r.GradientMaximum;
   result.BoundaryMaximumError=r.BoundaryMaximumError;result.QuadraticSteps=r.QuadraticCommitted?1:0;result.QuadraticResidualImprovements=r.QuadraticResidualImproved?1:0;
  }else{
   if(method is not ("Conformal" or "EdgeSpring" or "Projection" or "ReferenceConformal"))throw new ArgumentException("Unknown flattening method: "+method);
   result.UV=new double[p.Length,2];double gap=use.Keys.Max(e=>(p[(int)(e>>32)]-p[(int)(e&uint.MaxValue)]).Length),cursor=double.NaN;
   foreach(var g in groups){
    // Each component is renumbered in ascending vertex order, so its anchors do not depend on
    // the other components.
    var vertices=g.SelectMany(f=>f).Distinct().OrderBy(v=>v).ToArray();var local=new Dictionary<int,int>();for(int i=0;i<vertices.Length;i++)local[vertices[i]]=i;
    var q=vertices.Select(v=>p[v]).ToArray();var fl=g.Select(f=>new[]{local[f[0]],local[f[1]],local[f[2]]}).ToList();
    ChooseAnchors(q,fl,out int a,out int b);if(method=="ReferenceConformal")ChooseReferenceAnchors(fl,out a,out b);
    double[,] uv;
    if(method=="Projection"){uv=Project(q,fl);RestoreArea(q,fl,uv);}
    else{uv=Conformal(q,fl,a,b);RestoreScale(q,fl,uv);
     // Scaling keeps anchor a at the origin and b on the x-axis, the frame Relax pins.
     if(method=="EdgeSpring"){int it=Relax(q,fl,uv,a,b);result.Iterations+=it;if(it>=1000)result.Converged=false;}}
    double min=double.PositiveInfinity,max=double.NegativeInfinity;for(int i=0;i<q.Length;i++){min=Math.Min(min,uv[i,0]);max=Math.Max(max,uv[i,0]);}
    double shift=double.IsNaN(cursor)?0:cursor-min;cursor=max+shift+gap;
    for(int i=0;i<q.Length;i++){result.UV[vertices[i],0]=uv[i,0]+shift;result.UV[vertices[i],1]=uv[i,1];}
   }
  }
  // Metrics against the surface actually flattened: edge-length RMS change in percent over
  // unique edges, the largest boundary length error, and triangles not positively oriented.
  double sum=0;foreach(var e in use){int a=(int)(e.Key>>32),b=(int)(e.Key&uint.MaxValue);double l=(target[a]-target[b]).Length,d=Distance(result.UV,a,b);sum+=(d/l-1)*(d/l-1);
   if(e.Value==1&&!(method is "IsotropicSpring" or "OrthotropicSpring"))result.BoundaryMaximumError=Math.Max(result.BoundaryMaximumError,Math.Abs(d-l));}
  result.EdgeRmsPercent=100*Math.Sqrt(sum/use.Count);foreach(var f in list)if(!(SignedArea(result.UV,f)>0))result.FlippedTriangles++;
  return result;
 }
 /// <summary>
 /// Boundary edges are used by exactly one face. SortedSet fixes the scan order, so the farthest
 /// pair is chosen deterministically and ties keep the first pair found.
 /// </summary>
 static void ChooseAnchors(P3[] p,List<int[]> faces,out int a,out int b){var counts=new Dictionary<long,int>();foreach(var f in faces)for(int k=0;k<3;k++){var e=EdgeKey(f[k],f[(k+1)%3]);counts.TryGetValue(e,out int c);counts[e]=c+1;}var ends=new SortedSet<int>();foreach(var e in counts)if(e.Value==1){ends.Add((int)(e.Key>>32));ends.Add((int)(e.Key&uint.MaxValue));}if(ends.Count<2)throw new ArgumentException("Closed component: add a seam before flattening");a=0;b=0;double best=-1;foreach(int i in ends)foreach(int j in ends)if(i<j){double d=P3.Dot(p[i]-p[j],p[i]-p[j]);if(d>best){a=i;b=j;best=d;}}}
 static double[,] Project(P3[] p,List<int[]> faces){
  P3 n=new P3(0,0,0);foreach(var f in faces){var c=P3.Cross(p[f[1]]-p[f[0]],p[f[2]]-p[f[0]]);n=new P3(n.X+c.X,n.Y+c.Y,n.Z+c.Z);}n=n.Unit();
  // Swaps the helper axis when the normal is near Z, keeping the cross product away from zero.
  var u=P3.Cross(Math.Abs(n.Z)<.9?new P3(0,0,1):new P3(1,0,0),n).Unit();var v=P3.Cross(n,u).Unit();
  var q=new double[p.Length,2];for(int i=0;i<p.Length;i++){q[i,0]=P3.Dot(p[i]-p[0],u);q[i,1]=P3.Dot(p[i]-p[0],v);}return q;
 }
 internal static void ChooseReferenceAnchors(List<int[]> faces,out int a,out int b){
  if(faces.Count==1){a=faces[0][0];b=faces[0][1];return;}
  var use=new Dictionary<long,int>();foreach(var f in faces)for(int k=0;k<3;k++){var e=EdgeKey(f[k],f[(k+1)%3]);use.TryGetValue(e,out int c);use[e]=c+1;}
  var seam=new List<int[]>();var by=new Dictionary<int,int[]>();
  // Boundary half-edges are keyed by their start vertex. A vertex that starts two boundary edges
  // cannot be walked, so it throws.
  for(int t=0;t<faces.Count;t++)for(int k=0;k<3;k++){var from=faces[t][k];var to=faces[t][(k+1)%3];if(use[EdgeKey(from,to)]==1){var o=new[]{from,to,t};seam.Add(o);if(by.ContainsKey(from))throw new ArgumentException("Ambiguous boundary vertex");by[from]=o;}}
  if(seam.Count==0)throw new ArgumentException("Closed component requires seam");
  var first=seam[0];var current=first;
  for(int step=0;step<seam.Count;step++){if(!by.TryGetValue(current[1],out var next))throw new ArgumentException("Inconsistent boundary orientation");current=next;
   // Walks the boundary to the first edge on a face other than the seed's. It then returns the
   // last seam edge listed for that face.
   if(current[2]!=first[2]){var candidate=current;foreach(var o in seam)if(o[2]==current[2])candidate=o;a=candidate[0];b=candidate[1];return;}
  }
  throw new ArgumentException("Boundary seed not found");
 }
 sealed class Row{public int[] I;public double[] W;}
 static double[,] Conformal(P3[] p,List<int[]> faces,int anchorA,int anchorB){
  int n=p.Length;var rows=new List<Row>();
  // Local triangle frame: e0 lies on the x-axis with length a, and the third vertex sits at (b,
  // h), and area is twice the triangle area. du and dv are
  // the x and y gradients of the linear hat functions. Each row pair is a Cauchy-Riemann residual
  // weighted by sqrt(triangle area).
  foreach(var f in faces){var e0=p[f[1]]-p[f[0]];var e1=p[f[2]]-p[f[0]];double a=e0.Length;double b=P3.Dot(e0,e1)/a;var cr=P3.Cross(e0,e1);double height=cr.Length/a;double area=a*height;double alpha=Math.Sqrt(area/2);
   var du=new[]{-height/area,height/area,0.0};var dv=new[]{(b-a)/area,-b/area,a/area};
   var ru=new Row{I=new int[6],W=new double[6]};var rv=new Row{I=new int[6],W=new double[6]};
   // Column i holds the u coordinate of vertex i and column i+n holds its v coordinate. ru is du·U
   // - dv·V and rv is dv·U + du·V.
   for(int k=0;k<3;k++){ru.I[k]=rv.I[k]=f[k];ru.I[k+3]=rv.I[k+3]=f[k]+n;ru.W[k]=alpha*du[k];ru.W[k+3]=-alpha*dv[k];rv.W[k]=alpha*dv[k];rv.W[k+3]=alpha*du[k];}
   rows.Add(ru);rows.Add(rv);
  }
  var fixedMask=new bool[2*n];var value=new double[2*n];
  // Anchor A is pinned at the origin and anchor B at (|AB|, 0). This fixes translation, rotation
  // and scale, so the true 3D anchor distance lies along x.
  fixedMask[anchorA]=fixedMask[anchorA+n]=fixedMask[anchorB]=fixedMask[anchorB+n]=true;value[anchorB]=(p[anchorB]-p[anchorA]).Length;
  var diagonal=new double[2*n];var rhs=new double[2*n];
  // Moves the pinned columns to the right-hand side and gathers the Jacobi diagonal of the free
  // normal equations. Pinned entries keep a zero rhs, so the solver leaves them at zero.
  foreach(var row in rows){double h=0;for(int k=0;k<6;k++)h+=row.W[k]*value[row.I[k]];for(int k=0;k<6;k++){int i=row.I[k];if(fixedMask[i])continue;rhs[i]-=row.W[k]*h;diagonal[i]+=row.W[k]*row.W[k];}}
  var solution=ConjugateGradient(x=>{var y=new double[2*n];foreach(var row in rows){double h=0;for(int k=0;k<6;k++)if(!fixedMask[row.I[k]])h+=row.W[k]*x[row.I[k]];for(int k=0;k<6;k++)if(!fixedMask[row.I[k]])y[row.I[k]]+=row.W[k]*h;}return y;},rhs,diagonal);
  var q=new double[n,2];for(int i=0;i<n;i++){q[i,0]=value[i]+solution[i];q[i,1]=value[i+n]+solution[i+n];}return q;
 }
 static double[] ConjugateGradient(Func<double[],double[]> multiply,double[] rhs,double[] diagonal){
  // Jacobi-preconditioned conjugate gradient. A zero rhs returns zero. Success means a relative
  // residual of 1e-11; after the iteration cap or a breakdown, up to 1e-7 is still accepted.
  int n=rhs.Length;var x=new double[n];var r=(double[])rhs.Clone();var z=new double[n];double scale=Dot(rhs,rhs);if(scale<1e-30)return x;
  for(int i=0;i<n;i++)z[i]=r[i]/Math.Max(diagonal[i],1e-30);var p=(double[])z.Clone();double rz=Dot(r,z);
  for(int it=0;it<Math.Max(200,6*n);it++){var ap=multiply(p);double denominator=Dot(p,ap);if(denominator<=1e-30)break;double step=rz/denominator;
   for(int i=0;i<n;i++){x[i]+=step*p[i];r[i]-=step*ap[i];}
   if(Dot(r,r)<=1e-22*scale)return x;
   for(int i=0;i<n;i++)z[i]=r[i]/Math.Max(diagonal[i],1e-30);double next=Dot(r,z);double beta=next/rz;
   for(int i=0;i<n;i++)p[i]=z[i]+beta*p[i];rz=next;
  }
  if(Dot(r,r)>1e-14*scale)throw new InvalidOperationException("Conformal solve did not converge");return x;
 }
 static double Dot(double[] a,double[] b){double sum=0;for(int i=0;i<a.Length;i++)sum+=a[i]*b[i];return sum;}
 static double Distance(double[,] p,int a,int b){double dx=p[a,0]-p[b,0],dy=p[a,1]-p[b,1];return Math.Sqrt(dx*dx+dy*dy);}
 static double SignedArea(double[,] p,int[] f){
  return (p[f[1],0]-p[f[0],0])*(p[f[2],1]-p[f[0],1])-(p[f[1],1]-p[f[0],1])*(p[f[2],0]-p[f[0],0]);
 }
 // E(Q)=sum_e (||Q_i-Q_j||/L_e - 1)^2. No norm/field normalization is applied.
 static int Relax(P3[] p,List<int[]> faces,double[,] uv,int a,int b){
  // All triangles must start counter-clockwise with positive area. The line search only keeps this
  // orientation and cannot repair it.
  foreach(var f in faces)if(SignedArea(uv,f)<=1e-12)throw new ArgumentException("Initial mapping has flipped/degenerate triangles");
  var edges=new List<Edge>();var seen=new HashSet<long>();
  foreach(var f in faces)for(int i=0;i<3;i++){int u=f[i],v=f[(i+1)%3];if(seen.Add(EdgeKey(u,v)))edges.Add(new Edge{A=u,B=v,L=(p[u]-p[v]).Length});}
  double scale=0;foreach(var e in edges)scale+=e.L*e.L;scale/=edges.Count*8;double objective=Energy(uv,edges);
  int iterations=0;
  while(iterations<1000){
   var gradient=new double[p.Length,2];
   // Minimise each squared edge error `(distance / length - 1)^2`.
   // d/dQi [(dist/L-1)^2] = 2 * (dist/L-1) * (Qi-Qj)/(L*dist).
   foreach(var e in edges){
    double dx=uv[e.A,0]-uv[e.B,0],dy=uv[e.A,1]-uv[e.B,1];double dist=Math.Sqrt(dx*dx+dy*dy);if(dist<1e-15)throw new InvalidOperationException("Collapsed edge");
    // Equals 2(dist/L - 1)/(L·dist), the derivative in the comment above.
    var factor=2*(dist-e.L)/(e.L*e.L*dist);
    gradient[e.A,0]+=factor*dx;gradient[e.A,1]+=factor*dy;gradient[e.B,0]-=factor*dx;gradient[e.B,1]-=factor*dy;
   }
   // Pins both coordinates of a and only the y of b, so b can still slide along x. Rigid motion is
   // removed while stretching stays allowed.
   gradient[a,0]=gradient[a,1]=gradient[b,1]=0;
   double gradientSquared=0;foreach(var g in gradient)gradientSquared+=g*g;if(gradientSquared<1e-22)break;
   bool accepted=false;double step=scale;
   for(int ls=0;ls<30;ls++){var candidate=(double[,])uv.Clone();
    for(int i=0;i<p.Length;i++)for(int d=0;d<2;d++)candidate[i,d]-=step*gradient[i,d];
    // A flipped or degenerate candidate gets infinite energy, so the step halves, up to 30 times.
    // The map stays positively oriented throughout.
    bool flipped=false;foreach(var f in faces)if(SignedArea(candidate,f)<=1e-12){flipped=true;break;}
    double next=flipped?double.PositiveInfinity:Energy(candidate,edges);
    // Armijo sufficient-decrease test with c = 1e-4. After a success the next trial step grows by
    // 1.3x. An energy drop below 1e-14 counts as converged.
    if(next<=objective-1e-4*step*gradientSquared){double delta=objective-next;Array.Copy(candidate,uv,uv.Length);objective=next;scale=step*1.3;accepted=true;if(delta<1e-14)return iterations+1;break;}
    step*=0.5;
   }
   if(!accepted)break;iterations++;
  }
  return iterations;

 }
 static double Energy(double[,] uv,List<Edge> edges){
  // Minimise each squared edge error, `(distance / length - 1)^2`.
  double sum=0;foreach(var e in edges){double x=Distance(uv,e.A,e.B)/e.L-1;sum+=x*x;}return sum;
 }
 /// <summary>
 /// Least-squares uniform scale minimising sum (s·r - 1)^2 gives s = Σr/Σr². For ratios 2 and 2, s
 /// = 4/8 = 0.5. Interior edges are counted once per adjacent face.
 /// </summary>
 static void RestoreScale(P3[] p,List<int[]> faces,double[,] uv){double n=0,d=0;foreach(var f in faces)for(int i=0;i<3;i++){int a=f[i],b=f[(i+1)%3];double r=Distance(uv,a,b)/(p[a]-p[b]).Length;n+=r;d+=r*r;}if(d<1e-30)throw new InvalidOperationException("Collapsed conformal map");double s=n/d;for(int i=0;i<p.Length;i++){uv[i,0]*=s;uv[i,1]*=s;}}
 /// <summary>
 /// Matches total flat area to 3D area. For 3D area 4 and flat area 1, s = 2. Both sides are
 /// halved, so SignedArea's doubling cancels.
 /// </summary>
 static void RestoreArea(P3[] p,List<int[]> faces,double[,] uv){double a=0,b=0;foreach(var f in faces){a+=P3.Cross(p[f[1]]-p[f[0]],p[f[2]]-p[f[0]]).Length/2;b+=Math.Abs(SignedArea(uv,f))/2;}if(b<1e-30)throw new InvalidOperationException("Collapsed conformal map");double s=Math.Sqrt(a/b);for(int i=0;i<p.Length;i++){uv[i,0]*=s;uv[i,1]*=s;}}
 sealed class Edge{public int A,B;public double L;}
}
internal static class PatternJson{
 /// <summary>
 /// IncludeFields is required because these types expose public fields, not properties.
 /// </summary>
 static readonly JsonSerializerOptions Options=new()
  {IncludeFields=true,PropertyNameCaseInsensitive=true};
 internal static string Write<T>(T value)=>JsonSerializer.Serialize(value,Options);
 internal static T Read<T>(string value)=>JsonSerializer.Deserialize<T>(value,Options);

 // Match the former reviewed-settings implementation exactly:
 // [units, state text, state height, first state point, state axes] as a comma-separated
 // invariant-culture array, SHA-256 hashed after UTF-8 encoding.
 static string LegacyNumber(double value)
 {
  // Also catches -0.0, so it hashes as "0".
  if(value==0)return "0";
  var culture=System.Globalization.CultureInfo.InvariantCulture;
  var candidate=value.ToString("G15",culture);
  // Uses the short G15 form only when it round-trips exactly, otherwise G17. Changing this changes
  // every stored fingerprint.
  return double.Parse(candidate,culture)==value?candidate:value.ToString("G17",culture);
 }
 internal static string LegacyTextFingerprint(int units,MarkGeometryState state)
 {
  var builder=new StringBuilder().Append('[').Append(units.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"");
  var text=state.Text;
  // Every escape form, including lowercase four-digit hex, feeds the hash. Any change stops old
  // fingerprints from matching.
  for(int index=0;index<text.Length;index++){char c=text[index];switch(c){
   case '"':builder.Append("\\\"");break;
   case '\\':builder.Append("\\\\");break;
   case '\t':builder.Append("\\t");break;
   case '\r':builder.Append("\\r");break;
   case '\n':builder.Append("\\n");break;
   case '\b':builder.Append("\\b");break;
   case '\f':builder.Append("\\f");break;
   case '\u0085':case '\u2028':case '\u2029':case '<':case '>':case '&':case '\'':builder.Append("\\u").Append(((int)c).ToString("x4",System.Globalization.CultureInfo.InvariantCulture));break;
   default:if(c<(char)32)builder.Append("\\u").Append(((int)c).ToString("x4",System.Globalization.CultureInfo.InvariantCulture));else builder.Append(c);break;}}
  builder.Append('"').Append(',').Append(LegacyNumber(state.Height));
  // Only the first point contributes to the fingerprint.
  foreach(var value in state.Points[0])builder.Append(',').Append(LegacyNumber(value));
  foreach(var value in state.Axes)builder.Append(',').Append(LegacyNumber(value));
  builder.Append(']');
  return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
 }

 internal static bool DefinitionMatches(string saved,PatternMark[] marks,
  int grainStart,int grainEnd,bool grainNeedsReview,double? width)
 {
  if(string.IsNullOrEmpty(saved))return false;
  try
  {
   using var document=JsonDocument.Parse(saved);
   var root=document.RootElement;
   if(root.ValueKind!=JsonValueKind.Array||root.GetArrayLength()!=5)return false;
   // Compare semantic values rather than serialized text. Producing the current
   // object graph and comparing its JSON string preserves the same field order,
   // nulls, booleans and arrays while ignoring formatting differences.
   return root[1].GetInt32()==grainStart&&
    root[2].GetInt32()==grainEnd&&
    root[3].GetBoolean()==grainNeedsReview&&
    (root[4].ValueKind==JsonValueKind.Null?
     (double?)null:root[4].GetDouble())==width&&
    Write(JsonSerializer.Deserialize<PatternMark[]>(root[0],Options))==Write(marks);
  }
  // Malformed historical state is not evidence of review and must never
  // accidentally match the current source.
  catch(JsonException){return false;}
  catch(InvalidOperationException){return false;}
  catch(FormatException){return false;}
 }
}
// Rhino-independent strip placement. Each box is an axis-aligned
// [MinX..MaxX] x [MinY..MaxY] in the solved pattern's 2D plane. The returned
// offsets translate that piece's own minimum corner into its non-overlapping slot.
// A width of zero disables row wrapping. A piece which is itself too wide
// cannot wrap without changing its internal solved geometry, so it is rejected.
public struct LayoutBounds{public double MinX,MinY,MaxX,MaxY;public LayoutBounds(double minX,double minY,double maxX,double maxY){MinX=minX;MinY=minY;MaxX=maxX;MaxY=maxY;}}
public sealed class LayoutPlacement{public double X,Y,Width,Height,Dx,Dy;}
public static class PatternLayout{
 static bool Finite(double value)=>!double.IsInfinity(value)&&!double.IsNaN(value);
 public static List<LayoutPlacement> Pack(IList<LayoutBounds> boxes,double gap,double rowWidth){
  if(boxes==null||boxes.Count==0||!Finite(gap)||gap<0||!Finite(rowWidth)||rowWidth<0)
   throw new ArgumentException("Invalid layout settings");
  var result=new List<LayoutPlacement>();double cursorX=0,cursorY=0,rowHeight=0;
  foreach(var box in boxes){
   if(!Finite(box.MinX)||!Finite(box.MinY)||!Finite(box.MaxX)||!Finite(box.MaxY)||
    box.MaxX<=box.MinX||box.MaxY<=box.MinY)throw new ArgumentException("Invalid piece bounds");
   double width=box.MaxX-box.MinX,height=box.MaxY-box.MinY;
   if(rowWidth>0&&width>rowWidth+1e-10)throw new ArgumentException("A piece is wider than WidthMm; no layout was applied");
   // Wraps only when the row already holds a piece and the piece would pass the width. Width 100
   // and gap 5 with widths 60 and 40 give 65 + 40 > 100, so the second piece wraps.
   if(rowWidth>0&&cursorX>0&&cursorX+width>rowWidth+1e-10){cursorX=0;cursorY+=rowHeight+gap;rowHeight=0;}
   result.Add(new LayoutPlacement{X=cursorX,Y=cursorY,Width=width,Height=height,
    Dx=cursorX-box.MinX,Dy=cursorY-box.MinY});
   cursorX+=width+gap;rowHeight=Math.Max(rowHeight,height);
  }
  return result;
 }
}
public sealed class MarkGeometryState{public int Version=1;public string Text;public double Height;public double[][] Points;public double[] Axes;public bool Closed;
 // Some Rhino document/NURBS round trips leave otherwise unchanged numeric values one or two ULPs
 // away. Use a small tolerance instead of exact floating equality; still compare
 // text, height, points and projection axes independently.
 public static bool Equivalent(MarkGeometryState first,MarkGeometryState last,double tolerance)
 {
  if(first==null||last==null||first.Version!=1||last.Version!=1||first.Text!=last.Text||
   first.Closed!=last.Closed||first.Points==null||last.Points==null||
   first.Points.Length!=last.Points.Length)return false;
  for(int pointIndex=0;pointIndex<first.Points.Length;pointIndex++)
  {
   if(first.Points[pointIndex]==null||last.Points[pointIndex]==null||
    first.Points[pointIndex].Length!=3||last.Points[pointIndex].Length!=3)return false;
   for(int axis=0;axis<3;axis++)
    if(!(Math.Abs(first.Points[pointIndex][axis]-last.Points[pointIndex][axis])<=tolerance))return false;
  }
  // Text is already known to be equal, so height and axes are checked only for text marks.
  if(first.Text!=null)
  {
   if(!(Math.Abs(first.Height-last.Height)<=tolerance)||first.Axes==null||last.Axes==null||
    first.Axes.Length!=6||last.Axes.Length!=6)return false;
   // Axes use a fixed 1e-12 bound rather than the caller's tolerance.
   for(int axis=0;axis<6;axis++)if(!(Math.Abs(first.Axes[axis]-last.Axes[axis])<=1e-12))return false;
  }
  return true;
 }
}
/// <summary>
/// VNotch is omitted when false, so saved marks with or without it serialise identically.
/// </summary>
public sealed class PatternMark{public string Id;public string Kind;public int Face=-1;public int A=-1;public int B=-1;public double T=.5;public double U,V;public double HeightMm=3;public string Text;[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]public bool VNotch;public double LengthMm;}
}
