// Stand-in for Rhino's DXF exporter (part of the host program, not rebuilt): writes the headless
// document's lines, polylines and texts on their layers to a plain ASCII DXF: lines as LINE,
// polylines as LWPOLYLINE, colours by layer, unflattened, as the plug-in's export asks.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class FileDwgWriteOptions
    {
        public enum AutocadVersion { Acad12 = 0, Acad14 = 1, Acad2000 = 2, Acad2004 = 3, Acad2007 = 4, Acad2010 = 5, Acad2013 = 6, Acad2018 = 7 }
        public enum ExportPolylineMode { ExportPolylinesAsPolylineEntity = 0, ExportPolylinesAsLines = 1 }
        public enum ExportPolycurveMode { ExportPolycurvesAsPolylineEntity = 0, ExportPolycurvesAsSplineEntity = 1 }
        public enum ExportLineMode { SaveAsLineEntity = 0, SaveAsPolylineEntity = 1 }
        public enum FlattenMode { Unflatten = 0, FlattenToPlane = 1 }
        public enum ColorMethodType { SaveAsLayerInformation = 0, SaveAsObjectColor = 1 }
        public AutocadVersion Version { get; set; } = AutocadVersion.Acad2007;
        public bool UseLWPolylines { get; set; }
        public ExportPolylineMode ExportPolylinesAs { get; set; }
        public ExportPolycurveMode ExportPolycurvesAs { get; set; }
        public ExportLineMode ExportLinesAs { get; set; }
        public FlattenMode Flatten { get; set; }
        public ColorMethodType ColorMethod { get; set; }
        public bool Simplify { get; set; }
        public bool SplitPolycurves { get; set; }
    }

    public static class FileDwg
    {
        public static bool Write(string path, RhinoDoc doc, FileDwgWriteOptions options)
        {
            var culture = CultureInfo.InvariantCulture;
            var text = new StringBuilder();
            void Pair(int code, object value) => text.Append(code).Append('\n').Append(Convert.ToString(value, culture)).Append('\n');
            int units = doc.ModelUnitSystem switch { UnitSystem.Inches => 1, UnitSystem.Feet => 2, UnitSystem.Millimeters => 4, UnitSystem.Centimeters => 5, UnitSystem.Meters => 6, _ => 0 };
            Pair(0, "SECTION"); Pair(2, "HEADER"); Pair(9, "$INSUNITS"); Pair(70, units); Pair(0, "ENDSEC");
            Pair(0, "SECTION"); Pair(2, "TABLES"); Pair(0, "TABLE"); Pair(2, "LAYER");
            foreach (var layer in doc.Layers)
            {
                Pair(0, "LAYER"); Pair(2, layer.Name); Pair(70, 0); Pair(62, 7); Pair(6, "CONTINUOUS");
            }
            Pair(0, "ENDTAB"); Pair(0, "ENDSEC");
            Pair(0, "SECTION"); Pair(2, "ENTITIES");
            foreach (var obj in doc.Objects)
            {
                string layerName = doc.Layers.FindIndex(obj.Attributes.LayerIndex)?.Name ?? "0";
                switch (obj.Geometry)
                {
                    case TextEntity entity:
                        var plane = entity.Plane;
                        Pair(0, "TEXT"); Pair(8, layerName);
                        Pair(10, plane.Origin.X); Pair(20, plane.Origin.Y); Pair(30, plane.Origin.Z);
                        Pair(40, entity.TextHeight);
                        Pair(1, entity.PlainText.Replace('\n', ' '));
                        Pair(50, Math.Atan2(plane.XAxis.Y, plane.XAxis.X) * 180 / Math.PI);
                        break;
                    case Curve curve when curve.TryGetPolyline(out var polyline) || curve.ToPolyline(doc.ModelAbsoluteTolerance, 0, 0, 0).TryGetPolyline(out polyline):
                        bool closed = polyline.IsClosed && polyline.Count > 3;
                        var points = closed ? polyline.Take(polyline.Count - 1).ToArray() : polyline.ToArray();
                        if (points.Length == 2 && !closed)
                        {
                            Pair(0, "LINE"); Pair(8, layerName);
                            Pair(10, points[0].X); Pair(20, points[0].Y); Pair(30, points[0].Z);
                            Pair(11, points[1].X); Pair(21, points[1].Y); Pair(31, points[1].Z);
                            break;
                        }
                        Pair(0, "LWPOLYLINE"); Pair(8, layerName); Pair(90, points.Length); Pair(70, closed ? 1 : 0);
                        foreach (var p in points) { Pair(10, p.X); Pair(20, p.Y); }
                        break;
                }
            }
            Pair(0, "ENDSEC"); Pair(0, "EOF");
            try { File.WriteAllText(path, text.ToString(), Encoding.ASCII); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
