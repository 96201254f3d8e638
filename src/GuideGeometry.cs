/*
 * Flattens a chain of rational Bezier spans into points with matching curve parameters. Each span
 * is weighted into homogeneous form and halved in parameter until its projected control points
 * stay within tolerance of their chord. Only the end point of each accepted piece is appended.
 * Spans must meet within joinTolerance and share parameters at their joins, and the largest
 * accepted bound is returned.
 */
namespace CynoVel;
sealed class GuideBezierSpan{internal P3[] Points=null!;internal double[] Weights=null!;internal double From,To;}
sealed class GuideApproximationResult{internal P3[] Points=null!;internal double[] Parameters=null!;internal double MaximumBound;}
static class GuideApproximation
{
 internal const int MaximumSegments=4096;
 internal static GuideApproximationResult Sample(IEnumerable<GuideBezierSpan> spans,double tolerance,double joinTolerance)
 {
  if(!(tolerance>0&&double.IsFinite(tolerance)&&joinTolerance>0&&double.IsFinite(joinTolerance))) throw new ArgumentException("Invalid guide approximation tolerance.");
  var pts=new List<P3>();var ps=new List<double>();double max=0;
  void Subdivide(double[][]c,double a,double b,int depth)
  {
   var cp=c.Select(x=>new P3(x[0]/x[3],x[1]/x[3],x[2]/x[3])).ToArray();
   if(cp.Any(p=>!Finite(p))) throw new ArgumentException("Nonfinite guide approximation.");
   // With positive weights the curve lies in the hull of its projected control points, so their
   // farthest distance from the chord bounds the chord's error.
   var bound=cp.Max(p=>Distance(p,cp[0],cp[cp.Length-1]));
   if(bound<=tolerance){ if(pts.Count>MaximumSegments) throw new ArgumentException("Guide approximation exceeds 4096 segments; increase ToleranceMm."); pts.Add(cp[^1]);ps.Add(b);max=Math.Max(max,bound);return;}
   if(depth>=24) throw new ArgumentException("Guide approximation did not reach ToleranceMm within the subdivision limit.");
   var work=c.Select(x=>(double[])x.Clone()).ToArray();var right=new double[c.Length][];var leftHalf=new double[c.Length][];
   leftHalf[0]=(double[])work[0].Clone();right[^1]=(double[])work[^1].Clone();
   // During de Casteljau halving, after pass j, work[0] is left control point j and work[n-1-j] is
   // right control point n-1-j.
   for(int j=1;j<c.Length;j++){for(int k=0;k<c.Length-j;k++)for(int t=0;t<4;t++)work[k][t]=work[k][t]*.5+work[k+1][t]*.5;leftHalf[j]=(double[])work[0].Clone();right[c.Length-1-j]=(double[])work[c.Length-1-j].Clone();}
   double mid=a+(b-a)*.5;Subdivide(leftHalf,a,mid,depth+1);Subdivide(right,mid,b,depth+1);
  }
  foreach(var s in spans)
  {
   if(s.Points==null||s.Points.Length<2||s.Weights==null||s.Weights.Length!=s.Points.Length||s.Points.Any(p=>!Finite(p))||s.Weights.Any(w=>!(w>0&&double.IsFinite(w)))||!double.IsFinite(s.From)||!double.IsFinite(s.To)||s.From>=s.To) throw new ArgumentException("Unsupported Bezier guide span or weights.");
   if(pts.Count==0){pts.Add(s.Points[0]);ps.Add(s.From);}else if((pts[^1]-s.Points[0]).Length>joinTolerance||Math.Abs(ps[^1]-s.From)>1e-12*Math.Max(1,Math.Abs(s.From))) throw new ArgumentException("Guide is discontinuous.");
   // Dividing by the largest weight makes the biggest weight 1 without changing the projected
   // curve.
   double scale=s.Weights.Max();var c=new double[s.Points.Length][];
   for(int i=0;i<c.Length;i++){var p=s.Points[i];double ww=s.Weights[i]/scale;if(!(ww>0))throw new ArgumentException("Unsupported guide weight range.");c[i]=new[]{p.X*ww,p.Y*ww,p.Z*ww,ww};}
   Subdivide(c,s.From,s.To,0);
  }
  if(pts.Count<2) throw new ArgumentException("Empty guide approximation.");
  return new GuideApproximationResult{Points=pts.ToArray(),Parameters=ps.ToArray(),MaximumBound=max};
 }
 /// <summary>
 /// Clamping t to [0,1] measures to the segment rather than the line, and a zero-length segment
 /// falls back to the distance from a.
 /// </summary>
 internal static double Distance(P3 p,P3 a,P3 b){var d=b-a;double s=P3.Dot(d,d);double t=s>0?Math.Clamp(P3.Dot(p-a,d)/s,0,1):0;return (p-(a+d*t)).Length;}
 static bool Finite(P3 p)=>double.IsFinite(p.X)&&double.IsFinite(p.Y)&&double.IsFinite(p.Z);
}
