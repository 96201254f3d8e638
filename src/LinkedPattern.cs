/*
 * Saves, reloads and checks the link between a flattened pattern mesh and the source mesh it was
 * cut from, stored as JSON in a Rhino object user string. Create builds identity mappings for a
 * fresh source, Write validates and saves, and Read loads the JSON or rebuilds an older pattern
 * from its source object. Read then checks indices and face correspondences against the current
 * mesh before upgrading version 1 data. Subset carries the mapping onto one piece of a split
 * pattern, and ParentPoints and MakeMesh turn stored numbers back into geometry.
 */
namespace CynoVel;
using System.Globalization;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

/// <summary>
/// VertexSources maps each pattern vertex to a row of SourceVertices, and FaceSources maps each
/// pattern triangle to a row of SourceFaces. GrainStart and GrainEnd are pattern vertex indices,
/// with -1 meaning no grain line.
/// </summary>
public sealed record LinkedPatternData
    { public int Version; public string GroupId, SourceId; public int Units;
      public double[][] SourceVertices;
      public int[][] SourceFaces, Triangles;
      public int[] VertexSources, FaceSources;
      public int GrainStart, GrainEnd; public int[][] CutPaths;
      public double? AllowanceWidthMm; public bool FullWidthAllowance; public PatternMark[] Marks;
      public bool GrainNeedsReview; public AutoSeamDefinition? AutoSeams; }

internal static class LinkedPattern
{
    /// <summary>
    /// User string key that holds the whole record as JSON.
    /// </summary>
    const string DataKey = "CynoVel.PatternData";
    /// <summary>
    /// Pattern vertex i starts as source vertex i and triangle t as source face t. With 4 vertices,
    /// VertexSources is [0,1,2,3].
    /// </summary>
    internal static LinkedPatternData Create(P3[] vertices, int[][] faces, Guid sourceId, UnitSystem units)
    {
        double[][] source = new double[vertices.Length][]; int[] owners = new int[vertices.Length];
        for (int i = 0; i < source.Length; i++) { source[i] = [vertices[i].X, vertices[i].Y, vertices[i].Z]; owners[i] = i; }
        int[] triangleOwners = new int[faces.Length]; for (int i = 0; i < faces.Length; i++) {
        triangleOwners[i] = i;}
        // Triangles and SourceFaces are the same array here. A new record is version 2 with no
        // grain and no cut paths.
        return new LinkedPatternData { Version = 2, GroupId = Guid.NewGuid().ToString(), SourceId = sourceId.ToString(), Units = (int)units, SourceVertices = source, SourceFaces = faces, Triangles = faces, VertexSources = owners, FaceSources = triangleOwners, GrainStart = -1, GrainEnd = -1, CutPaths=Array.Empty<int[]>() };
    }
    /// <summary>
    /// Seam rules are checked before saving. The separate CynoVel.AutoSeams.M2 string is then
    /// deleted.
    /// </summary>
    internal static void Write(ObjectAttributes attributes, LinkedPatternData data)
    { AutoSeamRules.Validate(data); attributes.SetUserString(DataKey, PatternJson.Write(data)); attributes.DeleteUserString("CynoVel.AutoSeams.M2"); }
    internal static LinkedPatternData Read(RhinoDoc doc, RhinoObject pattern)
    {
        if (pattern.Geometry is not Mesh mesh) throw new ArgumentException("Select a pattern mesh");
        string? json = pattern.Attributes.GetUserString(DataKey);
        // A missing or empty JSON string marks a pattern saved before this format, which is
        // rebuilt from its source object.
        LinkedPatternData data = string.IsNullOrEmpty(json) ? ReadLegacy(doc, pattern, mesh) : PatternJson.Read<LinkedPatternData>(json!);
        data.AutoSeams ??= AutoSeamRules.Legacy(pattern.Attributes);
        // Validation runs before the upgrade below, so version 1 data without cut paths is
        // accepted and then gets inferred paths.
        Validate(data, mesh); AutoSeamRules.Validate(data);
        if (data.Version == 1) { data.CutPaths = LinkedCuts.Infer(data); data.Version = 2; }
        return data;
    }
    static LinkedPatternData ReadLegacy(RhinoDoc doc, RhinoObject pattern, Mesh mesh)
    {
        // Legacy patterns only keep the source object id, so that mesh must still be in the
        // document.
        if (!Guid.TryParse(pattern.Attributes.GetUserString("CynoVel.SourceId"), out Guid sourceId))
            throw new ArgumentException("Run OPLFlatten to create a linked pattern");
        RhinoObject? sourceObject = doc.Objects.FindId(sourceId);
        if (sourceObject?.Geometry is not Mesh source) throw new ArgumentException("This legacy pattern needs its original source mesh");
        using Mesh clean = source.DuplicateMesh();
        // The source is triangulated, merged, culled and compacted so the indices match those of
        // the flattened pattern, and GetFaces sees only triangles.
        clean.Faces.ConvertQuadsToTriangles(); clean.Vertices.CombineIdentical(true, true);
        clean.Vertices.CullUnused(); clean.Compact();
        P3[] vertices = new P3[clean.Vertices.Count];
        for (int i = 0; i < vertices.Length; i++) { Point3d p = clean.Vertices.Point3dAt(i); vertices[i] = new P3(p.X, p.Y, p.Z); }
        LinkedPatternData data = Create(vertices, GetFaces(clean), sourceId, doc.ModelUnitSystem);
        // Legacy grain indices refer to the uncleaned source mesh. Each is matched to a cleaned
        // vertex by exact point equality, and truncated to int when read.
        int start = (int)Number(pattern.Attributes, "GrainStart", -1), end = (int)Number(pattern.Attributes, "GrainEnd", -1);
        if (start >= 0 || end >= 0)
        {
            // Either both grain ends are set or neither. Index 0 for one and -1 for the other
            // throws.
            if (start < 0 || end < 0 || start >= source.Vertices.Count || end >= source.Vertices.Count)
                throw new ArgumentException("Invalid legacy grain vertices");
            Point3d a = source.Vertices.Point3dAt(start), b = source.Vertices.Point3dAt(end);
            for (int i = 0; i < clean.Vertices.Count; i++) { Point3d p = clean.Vertices.Point3dAt(i); if (p == a) data.GrainStart = i; if (p == b) data.GrainEnd = i; }
            if (data.GrainStart < 0 || data.GrainEnd < 0) throw new ArgumentException("Legacy grain vertices did not survive cleanup");
        }
        // The group id becomes the pattern object's own id, replacing the random one Create made.
        data.GroupId = pattern.Id.ToString(); return data;
    }
    /// <summary>
    /// Any quad face throws, because every mapping here assumes three corners per face.
    /// </summary>
    internal static int[][] GetFaces(Mesh mesh)
    { var faces = new int[mesh.Faces.Count][]; for (int i=0;i<faces.Length;i++){MeshFace f=mesh.Faces[i]; if(!f.IsTriangle) throw new ArgumentException("Pattern topology changed; triangle faces required"); faces[i]=[f.A,f.B,f.C];} return faces; }
    static void Validate(LinkedPatternData data, Mesh mesh)
    {
        if (data == null || data.Version != 1 && data.Version != 2) throw new ArgumentException("Unsupported linked pattern data version");
        if (data.AllowanceWidthMm is { } width && (width < 0 || double.IsNaN(width) || double.IsInfinity(width))) throw new ArgumentException("Invalid saved allowance width");
        if (!Guid.TryParse(data.GroupId, out _) || !Guid.TryParse(data.SourceId, out _) || data.SourceVertices == null || data.SourceFaces == null || data.Triangles == null || data.VertexSources == null || data.FaceSources == null) throw new ArgumentException("Incomplete linked pattern data");
        // The source must have 3 to 1500 vertices. The mapping lengths must equal the current
        // mesh's vertex and face counts, so an edited mesh is caught.
        if (data.SourceVertices.Length < 3 || data.SourceVertices.Length > 1500 || data.VertexSources.Length != mesh.Vertices.Count || data.Triangles.Length != mesh.Faces.Count || data.FaceSources.Length != mesh.Faces.Count) throw new ArgumentException("Pattern topology differs from its saved source mapping");
        foreach(double[] v in data.SourceVertices){if(v==null||v.Length!=3)throw new ArgumentException("Invalid source vertex");foreach(double x in v)if(double.IsNaN(x)||double.IsInfinity(x))throw new ArgumentException("Nonfinite source vertex");}
        foreach(int o in data.VertexSources) if(o<0||o>=data.SourceVertices.Length) throw new ArgumentException("Invalid source vertex mapping");
        if(data.GrainStart<-1||data.GrainEnd<-1||data.GrainStart>=data.VertexSources.Length||data.GrainEnd>=data.VertexSources.Length)throw new ArgumentException("Invalid saved grain vertices");
        foreach(int[] f in data.SourceFaces){if(f==null||f.Length!=3)throw new ArgumentException("Invalid source face");foreach(int i in f) if(i<0||i>=data.SourceVertices.Length) throw new ArgumentException("Invalid source face vertex");}
        // Each saved cut path must step only along source edges. For example, [2,5,8] needs edges
        // 2-5 and 5-8 in SourceFaces, and repeating a vertex in a row throws.
        if(data.Version==2){if(data.CutPaths==null)throw new ArgumentException("Missing cut history");var allowed=LinkedCuts.Counts(data.SourceFaces);foreach(int[] p in data.CutPaths){if(p==null||p.Length<2)throw new ArgumentException("Invalid saved cut path");for(int j=1;j<p.Length;j++)if(!allowed.ContainsKey(PatternCore.EdgeKey(p[j-1],p[j]))||p[j-1]==p[j])throw new ArgumentException("Saved cut does not follow source edges");}}
        var seen=new HashSet<int>(); var faces=GetFaces(mesh);
        // No two pattern triangles may map to the same source face. Each corner must match the
        // mesh face and map to the source face corner in the same order.
        for(int t=0;t<data.Triangles.Length;t++){int s=data.FaceSources[t];if(s<0||s>=data.SourceFaces.Length||!seen.Add(s))throw new ArgumentException("Invalid source face mapping");int[]f=data.Triangles[t];if(f==null||f.Length!=3)throw new ArgumentException("Invalid pattern face");for(int j=0;j<3;j++){int v=f[j];if(v!=faces[t][j]||v<0||v>=data.VertexSources.Length||data.VertexSources[v]!=data.SourceFaces[s][j])throw new ArgumentException("Pattern face correspondence changed");}}
        PatternMarks.Validate(data.Marks, data.SourceFaces, data.SourceVertices.Length);
    }
    /// <summary>
    /// Source coordinates are scaled into the document's units. A record saved in millimetres and
    /// read in metres scales by 0.001, while Unset, None or custom units on either side throw.
    /// </summary>
    internal static P3[] ParentPoints(LinkedPatternData data, RhinoDoc doc)
    { UnitSystem sourceUnits=(UnitSystem)(byte)data.Units; double scale=1; if(sourceUnits!=doc.ModelUnitSystem){if(!StandardUnits(sourceUnits)||!StandardUnits(doc.ModelUnitSystem))throw new ArgumentException("Cannot convert linked source units");scale=RhinoMath.UnitScale(sourceUnits,doc.ModelUnitSystem);} var p=new P3[data.SourceVertices.Length];for(int i=0;i<p.Length;i++){double[]v=data.SourceVertices[i];p[i]=new P3(v[0]*scale,v[1]*scale,v[2]*scale);}return p; }
    internal static bool StandardUnits(UnitSystem units)=>units is not (UnitSystem.None or UnitSystem.Unset or UnitSystem.CustomUnits);
    /// <summary>
    /// The piece's Vertices and Faces hold parent indices, so each is mapped through the parent's
    /// tables. The piece's Triangles use piece-local indices.
    /// </summary>
    internal static LinkedPatternData Subset(LinkedPatternData data, PatternPiece piece)
    {
        int[] vertices=new int[piece.Vertices.Length],faces=new int[piece.Faces.Length];
        for(int i=0;i<vertices.Length;i++)vertices[i]=data.VertexSources[piece.Vertices[i]];
        for(int t=0;t<faces.Length;t++)faces[t]=data.FaceSources[piece.Faces[t]];
        // The grain survives only if both ends are in the piece and form an edge of one of its
        // triangles. For piece vertices [7,3,9] and grain 3→9, start is 1 and end is 2, and
        // triangle [0,1,2] keeps it.
        int start=Array.IndexOf(piece.Vertices,data.GrainStart), end=Array.IndexOf(piece.Vertices,data.GrainEnd);
        bool kept=false;
        foreach(int[] tri in piece.Triangles) for(int j=0;j<3;j++) kept|=(tri[j]==start&&tri[(j+1)%3]==end)||(tri[j]==end&&tri[(j+1)%3]==start);
        // Source arrays, cuts, marks and seams are the parent's own references. A grain lost from
        // a parent that had one sets GrainNeedsReview.
        var subset=new LinkedPatternData{Version=data.Version,GroupId=data.GroupId,SourceId=data.SourceId,Units=data.Units,SourceVertices=data.SourceVertices,SourceFaces=data.SourceFaces,VertexSources=vertices,FaceSources=faces,Triangles=piece.Triangles,GrainStart=kept?start:-1,GrainEnd=kept?end:-1,CutPaths=data.CutPaths,AllowanceWidthMm=data.AllowanceWidthMm,FullWidthAllowance=data.FullWidthAllowance,Marks=data.Marks,AutoSeams=data.AutoSeams,GrainNeedsReview=data.GrainNeedsReview||(data.GrainStart>=0&&!kept)};
        LinkedCuts.Trim(subset); return subset; }
    /// <summary>
    /// Reads user string "CynoVel."+name with invariant culture. A missing or empty value gives the
    /// fallback, while text that is not a finite number throws.
    /// </summary>
    internal static double Number(ObjectAttributes attributes,string name,double fallback)
    {string? s=attributes.GetUserString("CynoVel."+name);if(string.IsNullOrEmpty(s))return fallback;if(!double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out double v)||double.IsNaN(v)||double.IsInfinity(v))throw new ArgumentException("Invalid saved material parameter "+name);return v;}
    /// <summary>
    /// Each uv row becomes a double-precision vertex at z = 0. An invalid result is disposed before
    /// throwing, so callers own only valid meshes.
    /// </summary>
    internal static Mesh MakeMesh(double[,] uv,int[][] faces)
    {var mesh=new Mesh();mesh.Vertices.UseDoublePrecisionVertices=true;for(int i=0;i<uv.GetLength(0);i++)mesh.Vertices.Add(uv[i,0],uv[i,1],0);foreach(int[] f in faces)mesh.Faces.AddFace(f[0],f[1],f[2]);mesh.Normals.ComputeNormals();if(!mesh.IsValid){mesh.Dispose();throw new ArgumentException("Invalid output mesh");}return mesh;}
}
