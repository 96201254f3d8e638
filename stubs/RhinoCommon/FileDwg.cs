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
        /// <summary>
        /// Of the options, only Version is read here. Rhino's exporter also honours the polyline,
        /// polycurve, line, flatten, colour-method, simplify and split settings. It writes a binary
        /// DWG when the path ends in .dwg, while this stub always writes ASCII DXF text.
        /// </summary>
        public static bool Write(string path, RhinoDoc doc, FileDwgWriteOptions options)
        {
            var culture = CultureInfo.InvariantCulture;
            var text = new StringBuilder();
            void Pair(int code, object value) => text.Append(code).Append('\n').Append(Convert.ToString(value, culture)).Append('\n');
            // From R13 on a reader wants a handle and the subclass markers on every table record and entity.
            int handle = 0x20;
            void Head(string type, params string[] subclasses) { Pair(0, type); Pair(5, (handle++).ToString("X", culture)); foreach (var subclass in subclasses) Pair(100, subclass); }
            string version = options.Version switch { FileDwgWriteOptions.AutocadVersion.Acad12 => "AC1009", FileDwgWriteOptions.AutocadVersion.Acad14 => "AC1014", FileDwgWriteOptions.AutocadVersion.Acad2000 => "AC1015", FileDwgWriteOptions.AutocadVersion.Acad2004 => "AC1018", FileDwgWriteOptions.AutocadVersion.Acad2010 => "AC1024", FileDwgWriteOptions.AutocadVersion.Acad2013 => "AC1027", FileDwgWriteOptions.AutocadVersion.Acad2018 => "AC1032", _ => "AC1021" };
            int units = doc.ModelUnitSystem switch { UnitSystem.Inches => 1, UnitSystem.Feet => 2, UnitSystem.Millimeters => 4, UnitSystem.Centimeters => 5, UnitSystem.Meters => 6, _ => 0 };
            Pair(0, "SECTION"); Pair(2, "HEADER"); Pair(9, "$ACADVER"); Pair(1, version); Pair(9, "$HANDSEED"); Pair(5, "FFFFF"); Pair(9, "$INSUNITS"); Pair(70, units); Pair(0, "ENDSEC");
            Pair(0, "SECTION"); Pair(2, "TABLES"); Pair(0, "TABLE"); Pair(2, "LAYER"); Pair(5, "2"); Pair(100, "AcDbSymbolTable"); Pair(70, doc.Layers.Count);
            foreach (var layer in doc.Layers)
            {
                // Colours go by layer: the nearest of the basic colour numbers red 1, yellow 2, green 3, cyan 4, blue 5, magenta 6, else 7.
                var c = layer.Color; int aci = (c.R > 127 ? 1 : 0) | (c.G > 127 ? 2 : 0) | (c.B > 127 ? 4 : 0);
                Head("LAYER", "AcDbSymbolTableRecord", "AcDbLayerTableRecord"); Pair(2, layer.Name); Pair(70, 0); Pair(62, new[] { 7, 1, 3, 2, 5, 6, 4, 7 }[aci]); Pair(6, "CONTINUOUS");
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
                        Head("TEXT", "AcDbEntity"); Pair(8, layerName); Pair(100, "AcDbText");
                        Pair(10, plane.Origin.X); Pair(20, plane.Origin.Y); Pair(30, plane.Origin.Z);
                        Pair(40, entity.TextHeight);
                        Pair(1, entity.PlainText.Replace('\n', ' '));
                        Pair(50, Math.Atan2(plane.XAxis.Y, plane.XAxis.X) * 180 / Math.PI); Pair(100, "AcDbText");
                        break;
                    // Here every curve that is not already a polyline is approximated within the
                    // model tolerance, and meshes, Breps and other geometry match no case and are
                    // skipped. Rhino's exporter writes free-form curves and those other objects as
                    // entities of their own.
                    case Curve curve when curve.TryGetPolyline(out var polyline) || curve.ToPolyline(doc.ModelAbsoluteTolerance, 0, 0, 0).TryGetPolyline(out polyline):
                        bool closed = polyline.IsClosed && polyline.Count > 3;
                        var points = closed ? polyline.Take(polyline.Count - 1).ToArray() : polyline.ToArray();
                        if (points.Length == 2 && !closed)
                        {
                            Head("LINE", "AcDbEntity"); Pair(8, layerName); Pair(100, "AcDbLine");
                            Pair(10, points[0].X); Pair(20, points[0].Y); Pair(30, points[0].Z);
                            Pair(11, points[1].X); Pair(21, points[1].Y); Pair(31, points[1].Z);
                            break;
                        }
                        Head("LWPOLYLINE", "AcDbEntity"); Pair(8, layerName); Pair(100, "AcDbPolyline"); Pair(90, points.Length); Pair(70, closed ? 1 : 0);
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
