/*
 * Keeps a linked piece's cut paths as vertex sequences in source-mesh indices, each stored in one
 * orientation. Canonical picks the lexicographically smaller of a path and its reverse, so [5,2,3]
 * becomes [3,2,5], and Key matches a path in either direction. A seam edge is one used by one
 * piece triangle and by two source faces. Infer chains these edges into paths, Trim drops stale
 * paths, and Union and Append merge paths without duplicates.
 */
namespace CynoVel{internal static class LinkedCuts{internal static int[] Canonical(int[]path){int[]r=(int[])path.Clone();for(int i=0;i<path.Length;i++){int other=path[path.Length-1-i];if(path[i]<other)break;if(path[i]>other){System.Array.Reverse(r);break;}}return r;}
internal static string Key(int[]path){return string.Join(",",Canonical(path));}
/// <summary>
/// Scans consecutive vertex pairs; a path with fewer than two vertices contains no edge.
/// </summary>
internal static bool Contains(int[]path,int a,int b){long key=PatternCore.EdgeKey(a,b);for(int i=1;i<path.Length;i++)if(PatternCore.EdgeKey(path[i-1],path[i])==key)return true;return false;}
/// <summary>
/// Duplicates overwrite an entry with the same canonical array, and the result comes out ordered by
/// key string.
/// </summary>
internal static int[][] Union(System.Collections.Generic.IEnumerable<LinkedPatternData>patterns){var by=new System.Collections.Generic.SortedDictionary<string,int[]>();foreach(LinkedPatternData p in patterns)foreach(int[]path in p.CutPaths)by[Key(path)]=Canonical(path);return new System.Collections.Generic.List<int[]>(by.Values).ToArray();}
/// <summary>
/// localPath holds piece-vertex indices mapped through VertexSources; Key comparison means a stored
/// path in either orientation blocks the new one.
/// </summary>
internal static int[][] Append(LinkedPatternData data,int[]localPath){int[]source=new int[localPath.Length];for(int i=0;i<source.Length;i++)source[i]=data.VertexSources[localPath[i]];var paths=new System.Collections.Generic.List<int[]>(data.CutPaths);string key=Key(source);if(!paths.Exists(p=>Key(p)==key))paths.Add(Canonical(source));return paths.ToArray();}
/// <summary>
/// A path survives if any one of its edges is still a seam edge.
/// </summary>
internal static void Trim(LinkedPatternData data){var boundary=BoundaryEdges(data);var kept=new System.Collections.Generic.List<int[]>();foreach(int[]path in data.CutPaths){bool touches=false;for(int i=1;i<path.Length;i++)touches|=boundary.Contains(PatternCore.EdgeKey(path[i-1],path[i]));if(touches)kept.Add(path);}data.CutPaths=kept.ToArray();}
/// <summary>
/// Triangle edges are mapped from piece to source indices; the count lookup throws if a mapped edge
/// is absent from SourceFaces.
/// </summary>
internal static System.Collections.Generic.HashSet<long>BoundaryEdges(LinkedPatternData data){var sourceCounts=Counts(data.SourceFaces);var result=new System.Collections.Generic.HashSet<long>();foreach(var pair in Counts(data.Triangles))if(pair.Value==1){int a=data.VertexSources[(int)(pair.Key>>32)],b=data.VertexSources[(int)(pair.Key&0xffffffff)];long key=PatternCore.EdgeKey(a,b);if(sourceCounts[key]==2)result.Add(key);}return result;}
internal static int[][] Infer(LinkedPatternData data){
// Sorted collections keep traversal order and output stable for the same input.
var sourceCounts=Counts(data.SourceFaces);var triangleCounts=Counts(data.Triangles);var boundary=new System.Collections.Generic.SortedSet<long>();
foreach(var pair in triangleCounts)if(pair.Value==1){int a=data.VertexSources[(int)(pair.Key>>32)],b=data.VertexSources[(int)(pair.Key&0xffffffff)];long key=PatternCore.EdgeKey(a,b);if(sourceCounts[key]==2)boundary.Add(key);}
var graph=new System.Collections.Generic.SortedDictionary<int,System.Collections.Generic.SortedSet<int>>();
foreach(long key in boundary){int a=(int)(key>>32),b=(int)(key&0xffffffff);if(!graph.ContainsKey(a))graph[a]=new System.Collections.Generic.SortedSet<int>();if(!graph.ContainsKey(b))graph[b]=new System.Collections.Generic.SortedSet<int>();graph[a].Add(b);graph[b].Add(a);}
// Removing each walked edge from remaining puts every seam edge in exactly one path.
var remaining=new System.Collections.Generic.HashSet<long>(boundary);var result=new System.Collections.Generic.List<int[]>();
// start at branch vertices and at one endpoint of isolated open paths
foreach(var pair in graph)if(pair.Value.Count!=2)foreach(int other in pair.Value)if(remaining.Contains(PatternCore.EdgeKey(pair.Key,other)))result.Add(Follow(pair.Key,other,graph,remaining));
// Leftover edges lie on closed loops of degree-two vertices, each started from its smallest
// remaining key.
foreach(long key in boundary)if(remaining.Contains(key))result.Add(Follow((int)(key>>32),(int)(key&0xffffffff),graph,remaining));
return result.ToArray();}
static int[] Follow(int first,int next,System.Collections.Generic.SortedDictionary<int,System.Collections.Generic.SortedSet<int>>graph,System.Collections.Generic.HashSet<long>remaining){
var path=new System.Collections.Generic.List<int>{first};int prev=first,current=next;
// Stops on an already taken edge, on a return to first, or at a vertex that does not have two
// neighbours. A closed loop repeats first at both ends, e.g. 1,2,3,1.
while(remaining.Remove(PatternCore.EdgeKey(prev,current))){path.Add(current);if(current==first||graph[current].Count!=2)break;int following=-1;foreach(int other in graph[current])if(other!=prev)following=other;prev=current;current=following;}
return Canonical(path.ToArray());}
/// <summary>
/// Value 1 marks an edge of one face, 2 an edge shared by two.
/// </summary>
internal static System.Collections.Generic.Dictionary<long,int>Counts(int[][]faces){var result=new System.Collections.Generic.Dictionary<long,int>();foreach(int[]face in faces){for(int i=0;i<3;i++){long key=PatternCore.EdgeKey(face[i],face[(i+1)%3]);int count;result.TryGetValue(key,out count);result[key]=count+1;}}return result;}
/// <summary>
/// Vertex coordinates must match exactly and face indices in order, so any rounding or reordering
/// throws.
/// </summary>
internal static void RequireSameSource(LinkedPatternData first,LinkedPatternData second){AutoSeamRules.Same(first,second);if(first.GroupId!=second.GroupId||first.SourceId!=second.SourceId||first.Units!=second.Units||first.SourceVertices.Length!=second.SourceVertices.Length||first.SourceFaces.Length!=second.SourceFaces.Length)throw new System.ArgumentException("Select pieces from the same linked source");for(int v=0;v<first.SourceVertices.Length;v++)for(int axis=0;axis<3;axis++)if(first.SourceVertices[v][axis]!=second.SourceVertices[v][axis])throw new System.ArgumentException("Linked source snapshots differ");for(int f=0;f<first.SourceFaces.Length;f++)for(int i=0;i<3;i++)if(first.SourceFaces[f][i]!=second.SourceFaces[f][i])throw new System.ArgumentException("Linked source topology differs");}
}}
