/*
 * Writes pattern pieces as an ASCII DXF with an AC1024 header. Each piece becomes its own block on
 * a fixed set of layers and is placed by one INSERT in model space, either all at the origin or in
 * a row separated by the gap. Handles come from one running counter, so the header, tables, blocks
 * and entities must be written in a single pass in this order. Save writes to a temporary file
 * beside the target, flushes it to disk, then moves it into place or replaces the existing file.
 */
using System.IO;
using System.Globalization;
using System.Text;

namespace CynoVel;

public sealed class PatternDxfWriter
{
    private readonly TextWriter writer;
    /// <summary>
    /// Each Handle call returns the next value as uppercase hex: 0x20 gives "20", then "21", and so
    /// on.
    /// </summary>
    private int handle = 0x20;
    private PatternDxfWriter(TextWriter writer) => this.writer = writer;
    private string Handle() => handle++.ToString("X", CultureInfo.InvariantCulture);
    /// <summary>
    /// A group is two lines, the code and then its value, formatted with the invariant culture so
    /// decimals always use a point.
    /// </summary>
    private void Code(int code, object value)
    {
        writer.WriteLine(code.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine(Convert.ToString(value, CultureInfo.InvariantCulture));
    }
    private void Number(int code, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("Nonfinite DXF coordinate");
        // The "R" format round-trips the double, so coordinates keep full precision.
        Code(code, value.ToString("R", CultureInfo.InvariantCulture));
    }
    private void Point(int code, double x, double y)
    {
        // The Y and Z codes are the X code plus 10 and plus 20, so 10 gives 10/20/30 and 11 gives
        // 11/21/31; Z is always 0.
        Number(code, x); Number(code + 10, y); Number(code + 20, 0);
    }
    private void Entity(string type, string owner, string layer, string subclass)
    {
        Code(0, type); Code(5, Handle()); Code(330, owner); Code(100, "AcDbEntity"); Code(8, layer); Code(100, subclass);
    }
    private string Table(string name, int count)
    {
        // Returns the table's handle so its records can name it as their owner under code 330.
        string id = Handle(); Code(0, "TABLE"); Code(2, name); Code(5, id); Code(330, "0"); Code(100, "AcDbSymbolTable"); Code(70, count); return id;
    }
    private void Record(string name, string id, string owner, string subclass)
    {
        Code(0, name); Code(5, id); Code(330, owner); Code(100, "AcDbSymbolTableRecord"); Code(100, subclass);
    }
    private void Block(string name, string owner)
    {
        Entity("BLOCK", owner, "0", "AcDbBlockBegin"); Code(2, name); Code(70, 0); Point(10, 0, 0); Code(3, name); Code(1, "");
    }
    private void EndBlock(string owner) => Entity("ENDBLK", owner, "0", "AcDbBlockEnd");
    private static string Text(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOfAny(['\r', '\n', '\0']) >= 0) throw new ArgumentException("DXF text must be one nonempty line");
        // Backslash and percent are written as \U+ escapes so they reach the drawing as literal
        // characters.
        return text.Replace("\\", "\\U+005C").Replace("%", "\\U+0025");
    }
    private void Item(DxfItem item, string owner, double dx, double dy)
    {
        if (item.Points == null || item.Points.Length == 0) throw new ArgumentException("Empty DXF item");
        if (item.Text != null)
        {
            // Text is placed at the first point only; any further points are ignored.
            if (!(item.Height > 0)) throw new ArgumentException("Invalid DXF text height");
            Entity("TEXT", owner, item.Layer, "AcDbText");
            Point(10, item.Points[0].X + dx, item.Points[0].Y + dy);
            Number(40, item.Height); Code(1, Text(item.Text)); Number(50, item.Rotation);
            Number(41, 1); Code(7, "Standard"); Code(71, 0); Code(72, 0); Code(100, "AcDbText"); Code(73, 0);
            return;
        }
        // Two open points become a LINE, while three or more become an LWPOLYLINE; two closed
        // points, or a single point, throw.
        if (item.Points.Length == 2 && !item.Closed)
        {
            Entity("LINE", owner, item.Layer, "AcDbLine");
            Point(10, item.Points[0].X + dx, item.Points[0].Y + dy);
            Point(11, item.Points[1].X + dx, item.Points[1].Y + dy);
            return;
        }
        if (item.Points.Length < 3) throw new ArgumentException("Invalid DXF polyline");
        Entity("LWPOLYLINE", owner, item.Layer, "AcDbPolyline");
        Code(90, item.Points.Length); Code(70, item.Closed ? 1 : 0);
        // LWPOLYLINE vertices are repeated 10/20 pairs with no Z.
        foreach (OutlinePoint point in item.Points) { Number(10, point.X + dx); Number(20, point.Y + dy); }
    }
    private void Write(IList<DxfPiece> pieces, int units, bool row, double gap)
    {
        // Units are written to $INSUNITS and to every block record, and zero is rejected.
        if (pieces == null || pieces.Count == 0 || units == 0 || gap < 0) throw new ArgumentException("Invalid DXF export settings");
        Code(0, "SECTION"); Code(2, "HEADER");
        Code(9, "$ACADVER"); Code(1, "AC1024");
        Code(9, "$DWGCODEPAGE"); Code(3, "ANSI_1252");
        Code(9, "$HANDSEED"); Code(5, "FFFFFF");
        Code(9, "$INSUNITS"); Code(70, units);
        Code(9, "$INSBASE"); Point(10, 0, 0);
        Code(9, "$LUNITS"); Code(70, 2); Code(9, "$LUPREC"); Code(70, 8); Code(0, "ENDSEC");
        Code(0, "SECTION"); Code(2, "TABLES");
        string table = Table("LTYPE", 1); Record("LTYPE", Handle(), table, "AcDbLinetypeTableRecord");
        Code(2, "CONTINUOUS"); Code(70, 0); Code(3, "Solid line"); Code(72, 65); Code(73, 0); Number(40, 0); Code(0, "ENDTAB");
        string[] layers = ["0", "GRAIN", "CUT", "SEAM", "PIECETAG", "NOTCH", "NOTCHTAG"];
        table = Table("LAYER", layers.Length);
        foreach (string layer in layers)
        {
            Record("LAYER", Handle(), table, "AcDbLayerTableRecord"); Code(2, layer); Code(70, 0);
            // CUT gets colour 1 (red), SEAM gets 5 (blue), and every other layer gets 3 (green).
            Code(62, layer == "CUT" ? 1 : layer == "SEAM" ? 5 : 3); Code(6, "CONTINUOUS");
        }
        Code(0, "ENDTAB");
        table = Table("STYLE", 1); Record("STYLE", Handle(), table, "AcDbTextStyleTableRecord"); Code(2, "Standard"); Code(70, 0);
        Number(40, 0); Number(41, 1); Number(50, 0); Code(71, 0); Number(42, 3); Code(3, "arial.ttf"); Code(4, ""); Code(0, "ENDTAB");
        // The count is two higher than the number of pieces, for the model space and paper space
        // records.
        table = Table("BLOCK_RECORD", pieces.Count + 2);
        var owners = new List<string>(); var names = new List<string> { "*Model_Space", "*Paper_Space" };
        // Piece 1 with Id "a1b2c3d4-..." becomes "OPL_0001_a1b2c3d4"; the Id needs at least eight
        // characters once its hyphens are removed.
        for (int i = 0; i < pieces.Count; i++) names.Add("OPL_" + (i + 1).ToString("D4", CultureInfo.InvariantCulture) + "_" + pieces[i].Id.Replace("-", "")[..8]);
        foreach (string name in names)
        {
            // owners[i] holds the handle of block record i, and owners[0] is model space, which
            // owns the INSERTs.
            string id = Handle(); owners.Add(id); Record("BLOCK_RECORD", id, table, "AcDbBlockTableRecord");
            Code(2, name); Code(70, units); Code(280, 1); Code(281, 0);
        }
        Code(0, "ENDTAB"); Code(0, "ENDSEC"); Code(0, "SECTION"); Code(2, "BLOCKS");
        for (int i = 0; i < names.Count; i++)
        {
            Block(names[i], owners[i]);
            // The first two blocks, model space and paper space, are written empty.
            if (i >= 2)
            {
                DxfPiece piece = pieces[i - 2];
                // In row mode, each piece is shifted so its minimum corner sits at the block
                // origin; MinX 12 and MinY -3 give offsets -12 and 3.
                foreach (DxfItem item in piece.Items) Item(item, owners[i], row ? -piece.MinX : 0, row ? -piece.MinY : 0);
            }
            EndBlock(owners[i]);
        }
        Code(0, "ENDSEC"); Code(0, "SECTION"); Code(2, "ENTITIES");
        double origin = 0;
        for (int i = 0; i < pieces.Count; i++)
        {
            Entity("INSERT", owners[0], "0", "AcDbBlockReference"); Code(2, names[i + 2]); Point(10, row ? origin : 0, 0);
            Number(41, 1); Number(42, 1); Number(43, 1); Number(50, 0);
            // With widths 100 and 50 and gap 10, the inserts land at 0 and 110; outside row mode
            // the origin still advances but is not used.
            origin += pieces[i].MaxX - pieces[i].MinX + gap;
        }
        Code(0, "ENDSEC"); Code(0, "EOF");
    }
    public static void Save(string path, IList<DxfPiece> pieces, int units, bool row, double gap, bool overwrite)
    {
        // The checks below run on the resolved absolute path.
        path = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Choose a .dxf file");
        if (!Directory.Exists(Path.GetDirectoryName(path))) throw new ArgumentException("Output directory does not exist");
        if (File.Exists(path) && !overwrite) throw new ArgumentException("File exists; choose another path or Overwrite=Yes");
        // A unique name in the same directory, opened with CreateNew, so an existing file is never
        // reused.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            using (var textWriter = new StreamWriter(file, new UTF8Encoding(false), 4096, true))
            {
                textWriter.NewLine = "\r\n";
                new PatternDxfWriter(textWriter).Write(pieces, units, row, gap);
                // Flush(true) pushes the data to disk before the file is moved over the target.
                textWriter.Flush(); file.Flush(true);
            }
            // Existence is checked again because a file may have appeared while the DXF was being
            // written; Replace is used with no backup file.
            if (File.Exists(path))
            {
                if (!overwrite) throw new ArgumentException("Output file appeared during export; it was not overwritten");
                File.Replace(temporary, path, null);
            }
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
