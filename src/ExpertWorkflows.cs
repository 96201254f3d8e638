/*
 * Runs the material tools of a panel: listing, creating, storing, deleting, importing and
 * exporting entries of a per-document material catalog, or assigning a material to pattern pieces.
 * Run reads the catalog first and answers catalog-only actions at once. Otherwise it resolves the
 * target pieces, checks every one before changing any, then assigns inside an
 * ExpertOperationGuard. The guard snapshots objects, selection and the modified flag when built,
 * Restore rolls back to that snapshot on failure, and Dispose only frees the copied geometry and
 * attributes.
 */
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace CynoVel;
static class ExpertMaterials
{
    internal static bool Supports(string id)=>id is "material" or "materials";
    /// <summary>
    /// The first action is the default chosen in Defaults: "Save" for the "material" tool and
    /// "List" for "materials".
    /// </summary>
    internal static string[] Actions(string id)=>id == "material" ? ["Save"] : ["List","Create","Store","Apply","Delete","Import","Export"];
    /// <summary>
    /// Prefers the first selected pattern, else the first one. If that piece already carries
    /// settings, a JSON write-then-read gives a separate instance. Otherwise the options start from
    /// the recipe values.
    /// </summary>
    internal static ExpertMaterialOptions Defaults(RhinoDoc doc, PanelContext context, string id, BuildRecipe recipe)
    {
        var patch = context.Family.Patterns.FirstOrDefault(p=>p.IsSelected(false)!=0) ?? context.Family.Patterns.FirstOrDefault();
        var existing = patch == null ? null : MaterialSettings.Read(patch.Attributes);
        return new ExpertMaterialOptions{Action=Actions(id)[0],Material=existing == null ? new(){Label=recipe.Label,YoungNPerM=recipe.YoungNPerM,Poisson=recipe.Poisson,ThicknessMm=recipe.ThicknessMm,PreserveBoundaries=recipe.PreserveBoundaries} : PatternJson.Read<MaterialSettings>(PatternJson.Write(existing))};
    }
    internal static PanelOutcome Run(RhinoDoc doc, PanelContext context, ProToolSpec spec, ExpertMaterialOptions options)
    {
        var o=options.Snapshot();
        if(!Actions(spec.Id).Contains(o.Action))throw new SourceCheckException("pro.material.badOptions","Invalid material action.");
        var catalog=DocumentMaterials.Read(doc);
        // Listing exists only for the "materials" tool. The outcome carries the entry count as its
        // argument.
        if(spec.Id=="materials"&&o.Action=="List")
        {
            RhinoApp.WriteLine("CynoVel document materials: {0}",catalog.Materials.Count);
            foreach(var m in catalog.Materials)RhinoApp.WriteLine($"{m.DisplayLabel}: {(m.IsOrthotropic?"Orthotropic":"Isotropic")}; Young/Warp={m.YoungNPerM}, Weft={m.WeftNPerM}, Shear={m.ShearNPerM}, Poisson={m.Poisson}, ThicknessMm={m.ThicknessMm}, PreserveBoundaries={m.PreserveBoundaries}");return new PanelOutcome(Result.Success,"pro.material.listDone",null,null,null,new object[]{catalog.Materials.Count},null,default);
        }
        switch(o.Action)
        {
            case "Import" or "Export":
                // Both file actions need a path. Export writes the current catalog, while Import
                // rejects files over 1,048,576 bytes (1 MiB) before reading them, then merges and
                // saves.
                if(string.IsNullOrWhiteSpace(o.File))return new PanelOutcome(Result.Failure,"pro.material.needFile",null,null,null,null,null,default);
                if(o.Action=="Export")catalog.Export(o.File,o.Replace);
                else
                {
                    var file=new FileInfo(o.File);if(file.Length>1_048_576)throw new ArgumentException("Catalog file is too large.");
                    var imported=MaterialCatalog.Parse(File.ReadAllText(o.File));DocumentMaterials.Save(doc,catalog.Merge(imported,o.Replace));
                }
                return new PanelOutcome(Result.Success,o.Action=="Export"?"pro.material.exportDone":"pro.material.importDone",null,null,null,new object[]{Path.GetFullPath(o.File)},null,default);
            case "Delete":
                // Removes whatever Find returns for the given name, then persists the catalog.
                catalog.Materials.Remove(catalog.Find(o.Name));DocumentMaterials.Save(doc,catalog);return new PanelOutcome(Result.Success,"pro.material.deleted",null,null,null,null,null,default);
            case "Create":
                if(o.Material==null)return new PanelOutcome(Result.Failure,"pro.material.badOptions",null,null,null,null,null,default);
                catalog.Put(o.Material,o.Replace);DocumentMaterials.Save(doc,catalog);return new PanelOutcome(Result.Success,"pro.material.created",null,null,null,new object[]{o.Material.DisplayLabel},null,default);
        }
        // Reaching here means Save, Store or Apply, all of which act on the family's pieces that
        // still exist in the document.
        var pieces=context.Family.Patterns.Select(p=>doc.Objects.FindId(p.Id)).Where(p=>p is not null&&!p.IsDeleted).ToArray();
        // Store always needs exactly one piece, because it reads that piece's saved material. The
        // other actions pick one piece unless WholeFamily is set, and a cancelled pick returns
        // Cancel.
        if(pieces.Length==0)return new PanelOutcome(Result.Failure,"state.needPattern",null,null,null,null,null,default);if(!o.WholeFamily||o.Action=="Store")
        {
            var one=ExpertMarks.PickOne(doc,pieces.Select(p=>p.Id),"pro.mark.pickPiece");if(one==null)return new PanelOutcome(Result.Cancel,null,null,null,null,null,null,default);pieces=new[]{doc.Objects.FindId(one.Value)!};
        }
        if(o.Action=="Store")
        {
            // Copies the piece's material into the catalog, relabelled with Name when one is
            // given.
            var mine=MaterialSettings.Read(pieces[0].Attributes)??throw new SourceCheckException("state.needSaved","Assign a material first.");if(!string.IsNullOrWhiteSpace(o.Name))mine.Label=o.Name;
            catalog.Put(mine,o.Replace);DocumentMaterials.Save(doc,catalog);return new PanelOutcome(Result.Success,"pro.material.stored",null,null,null,null,null,default);
        }
        // Apply takes the catalog entry named by Name, while Save takes the edited options
        // material. Validation happens before any piece is touched.
        var assigned=o.Action=="Apply"?catalog.Find(o.Name):o.Material;if(assigned==null)return new PanelOutcome(Result.Failure,"pro.material.badOptions",null,null,null,null,null,default);assigned.Validate();
        // Every piece is checked first, so a locked, reference or locked-layer piece, or a stale
        // source, stops the run before anything is modified. The source read is disposed at the
        // end of each pass.
        foreach(var item in pieces)
        {
            var data=LinkedPattern.Read(doc,item);
            using var _=CutCommand.ReadSource(doc,data,LinkedPattern.ParentPoints(data,doc));
            if(item.IsLocked||item.IsReference||(doc.Layers.FindIndex(item.Attributes.LayerIndex)?.IsLocked??false))return new PanelOutcome(Result.Failure,"state.editable",null,null,null,null,null,default);
            SourceFreshness.RequireCurrent(doc,doc.Objects.FindId(Guid.Parse(LinkedPattern.Read(doc,item).SourceId)));
        }
        using var checkpoint=new ExpertOperationGuard(doc);
        // Stops at the first piece whose save fails, and an exception also triggers the rollback
        // before it is rethrown. Either way, pieces already saved are undone through the guard.
        try{foreach(var item in pieces)if(MaterialCommand.Save(doc,item,assigned)!=Result.Success){checkpoint.Restore();return new PanelOutcome(Result.Failure,"state.failed",null,null,null,null,null,default);}}
        catch{checkpoint.Restore();throw;}
        return new PanelOutcome(Result.Success,"pro.material.assigned",pieces.Select(p=>p.Id).ToArray(),null,null,null,null,default);
    }
}

sealed class ExpertOperationGuard : IDisposable
{
    private readonly RhinoDoc doc;
    private readonly Saved[] saved;
    private readonly HashSet<Guid> ids;
    private readonly Guid[] selected;
    private readonly bool modified;
    internal ExpertOperationGuard(RhinoDoc doc)
    {
        this.doc=doc;modified=doc.Modified;selected=doc.Objects.GetSelectedObjects(false,false).Select(o=>o.Id).ToArray();
        // Keeps a duplicate of each object plus text stamps, so Restore rewrites only objects
        // whose stamp differs.
        saved=CalculationSnapshot.Objects(doc).Select(o=>new Saved(o.Id,o.RuntimeSerialNumber,o.Geometry.Duplicate(),o.Attributes.Duplicate(),CalculationSnapshot.Geometry(doc,o.Geometry),CalculationSnapshot.Attributes(o.Attributes))).ToArray();ids=saved.Select(o=>o.Id).ToHashSet();
    }
    internal void Restore()
    {
        // Objects absent from the snapshot were added after it was taken, and are deleted quietly.
        foreach(var extra in CalculationSnapshot.Objects(doc).Where(o=>!ids.Contains(o.Id)))if(!doc.Objects.Delete(extra.Id,true))throw new InvalidOperationException("Could not remove an abandoned cut result; use Undo.");
        foreach(var item in saved)
        {
            var current=doc.Objects.FindId(item.Id);
            // Deleted objects come back through their runtime serial number, then are looked up
            // again by id.
            if(current is null||current.IsDeleted){if(!doc.Objects.Undelete(item.Serial))throw new InvalidOperationException("Could not restore an abandoned cut; use Undo.");current=doc.Objects.FindId(item.Id);}
            if(CalculationSnapshot.Geometry(doc,current.Geometry)!=item.GeometryStamp)
            {
                // Only mesh, curve, text and brep geometry can be put back. Any other changed type
                // throws.
                if(!(item.Geometry switch{global::Rhino.Geometry.Mesh m=>doc.Objects.Replace(item.Id,m),global::Rhino.Geometry.Curve c=>doc.Objects.Replace(item.Id,c),global::Rhino.Geometry.TextEntity t=>doc.Objects.Replace(item.Id,t),global::Rhino.Geometry.Brep b=>doc.Objects.Replace(item.Id,b),_=>throw new InvalidOperationException("Unexpected geometry changed during a cut; use Undo.")}))throw new InvalidOperationException("Could not restore cut geometry; use Undo.");
                current=doc.Objects.FindId(item.Id);
            }
            if(CalculationSnapshot.Attributes(current.Attributes)!=item.AttributeStamp&&!doc.Objects.ModifyAttributes(item.Id,item.Attributes,true))throw new InvalidOperationException("Could not restore cut attributes; use Undo.");
        }
        // Restoring the selection and the Modified flag means a rolled-back run leaves the
        // document looking untouched.
        doc.Objects.UnselectAll();doc.Objects.Select(selected);doc.Modified=modified;doc.Views.Redraw();
    }
    /// <summary>
    /// Frees only the snapshot copies and never restores, so a successful run keeps its changes.
    /// </summary>
    public void Dispose(){foreach(var item in saved){item.Geometry.Dispose();item.Attributes.Dispose();}}
    private sealed record Saved(Guid Id,uint Serial,global::Rhino.Geometry.GeometryBase Geometry,ObjectAttributes Attributes,string GeometryStamp,string AttributeStamp);
}
