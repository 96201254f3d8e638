/*
 * Decides whether a prepared object still matches what it was prepared from, following a chain of
 * PreparedFrom user strings back to a root object.
 */
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;

namespace CynoVel
{
    internal static class SourceFreshness
    {
        internal const string Key = "CynoVel.SourceGeometryStamp";
        /// <summary>
        /// The stamp combines unit system, geometry type name and geometry fingerprint, so changing
        /// units alone makes every stored stamp stale.
        /// </summary>
        internal static string Stamp(RhinoDoc doc, RhinoObject source) => $"{(int)doc.ModelUnitSystem}:{source.Geometry.GetType().Name}:{CalculationSnapshot.Geometry(doc, source.Geometry)}";

        internal static bool Current(RhinoDoc doc, RhinoObject prepared) => Current(doc, prepared, new HashSet<Guid>());
        private static bool Current(RhinoDoc doc, RhinoObject prepared, HashSet<Guid> visited)
        {
            // visited breaks cycles in the chain, so a repeated ID returns false.
            if (prepared == null || prepared.IsDeleted || !visited.Add(prepared.Id)) return false;
            string sourceId = prepared?.Attributes.GetUserString("CynoVel.PreparedFrom");
            // An object with no PreparedFrom string is the root of the chain and counts as current
            // while it exists.
            if (string.IsNullOrEmpty(sourceId)) return prepared != null && !prepared.IsDeleted;
            if (!Guid.TryParse(sourceId, out Guid id)) return false;
            RhinoObject source = doc.Objects.FindId(id);
            // Every link must be current and must hold the stamp of its direct source. For
            // example, if A was prepared from B and B from C, A needs B's stamp and B needs C's
            // stamp.
            return source != null && Current(doc, source, visited) && prepared.Attributes.GetUserString(Key) == Stamp(doc, source);
        }
        internal static void RequireCurrent(RhinoDoc doc, RhinoObject prepared)
        {
            if (!Current(doc, prepared)) throw new SourceCheckException("source.changed", "The 3D source changed, is missing, or its saved revision is unknown. Rebuild explicitly from 3D; protect manual work in a copy first.");
        }
    }
}
