/*
 * Splits each segment of an open guide polyline where it crosses or runs along a mesh edge,
 * inserting the crossing points in order along the segment. Points closer than tolerance to the
 * previous kept point or to the segment end are dropped.
 */
using Rhino.Geometry;
namespace CynoVel;
static class GuideCrossings
{
 internal static Polyline Insert(Point3d[] vertices,int[][] faces,Polyline guide,double tolerance)
 {
  var edges=LinkedCuts.Counts(faces).Keys.OrderBy(e=>e).ToArray();
  var result=new Polyline();
  if(guide.Count<2) throw new ArgumentException("Use an open polyline.");
  result.Add(guide[0]);
  for(int i=1;i<guide.Count;i++)
  {
   var a=guide[i-1];var b=guide[i];var d=b-a;double gl=d.Length;
   if(!(gl>tolerance)) throw new ArgumentException("Guide contains a collapsed segment.");
   double epsilon=tolerance/gl;
   var ts=new List<double>();
   foreach(var encoded in edges)
   {
    // Each edge key holds the first vertex index in its high 32 bits and the second in its low 32
    // bits.
    var e0=vertices[(int)(encoded>>32)];var e1=vertices[(int)(encoded&0xffffffffL)];var e=e1-e0;double el=e.Length;
    if(!(el>0)) throw new ArgumentException("Mesh contains a zero-length edge.");
    var cross=Vector3d.CrossProduct(d,e);double denom=cross.SquareLength;
    if(denom>1e-24*d.SquareLength*e.SquareLength)
    {
     var w=e0-a;double t=Vector3d.CrossProduct(w,e)*cross/denom;double u=Vector3d.CrossProduct(w,d)*cross/denom;
     // Keeps t only when the closest edge parameter u lies on the edge within tolerance and the
     // two closest points are within tolerance.
     if(!(u<-tolerance/el||u>1+tolerance/el)&&!((a+d*t).DistanceTo(e0+e*u)>tolerance))Add(t);
    }
    else if(Vector3d.CrossProduct(e0-a,d).Length/gl<=tolerance&&Vector3d.CrossProduct(e1-a,d).Length/gl<=tolerance){Add((e0-a)*d/d.SquareLength);Add((e1-a)*d/d.SquareLength);}
    void Add(double t){if(t>epsilon&&t<1-epsilon)ts.Add(t);}
   }
   // For example, with gl=10 and tolerance 0.1, sorted ts {0.3, 0.305} keep only 0.3, because the
   // 0.05 gap is below tolerance.
   double last=0;foreach(var t in ts.OrderBy(t=>t))if((t-last)*gl>tolerance&&(1-t)*gl>tolerance){result.Add(a+d*t);last=t;}
   result.Add(b);
  }
  return result;
 }
}
