// Stand-in for Excel's interop types, not Excel: only the members the add-in calls. A workbook is
// a list of worksheets whose cells hold text; the host shows each sheet as a "[name]" line and
// then its rows, cells apart by tabs.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OfficeStubs;

namespace Microsoft.Office.Interop.Excel
{
    public class Application : StubApplication
    {
        public Workbooks Workbooks { get; }
        public Application() { Workbooks = new Workbooks(this); }
        public Workbook ActiveWorkbook => ActiveAs<Workbook>();
        protected override StubDocument NewDocument() => new Workbook();
    }

    public class Workbooks
    {
        private readonly Application app;
        internal Workbooks(Application app) { this.app = app; }
        public Workbook Open(string Filename) => (Workbook)app.OpenFile(Filename);
    }

    public interface _Workbook { bool Saved { get; set; } }

    public class Workbook : StubDocument, _Workbook
    {
        internal readonly List<Worksheet> Sheets = new List<Worksheet>();
        public Workbook() { Sheets.Add(new Worksheet(this, "Sheet1")); }

        public override string Text
        {
            get => string.Join("\n", Sheets.Select(s => "[" + s.Name + "]\n" + s.Rows()));
            set
            {
                Sheets.Clear();
                foreach (var block in Blocks(value, "Sheet1"))
                {
                    var sheet = new Worksheet(this, block.Key);
                    for (int r = 0; r < block.Value.Count; r++)
                    {
                        var cells = block.Value[r].Split('\t');
                        for (int c = 0; c < cells.Length; c++) if (cells[c].Length > 0) sheet.Cells_[(r + 1, c + 1)] = cells[c];
                    }
                    Sheets.Add(sheet);
                }
                Dirty = true;
            }
        }

        public Sheets Worksheets => new Sheets(this);
        public bool Saved { get => !Dirty; set => Dirty = !value; }
        public void SaveAs(string Filename) => Write(Filename);
        public void Close(bool SaveChanges) { if (SaveChanges) Save(); Remove(); }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook book;
        internal Sheets(Workbook book) { this.book = book; }
        public IEnumerator GetEnumerator() => book.Sheets.ToList().GetEnumerator();
    }

    public class Worksheet
    {
        internal readonly Workbook Book;
        internal readonly Dictionary<(int, int), string> Cells_ = new Dictionary<(int, int), string>();
        internal Worksheet(Workbook book, string name) { Book = book; Name = name; }
        public string Name { get; }

        public Range Cells => new Range(this, 1, 1, 1048576, 16384);

        /// <summary>From the first to the last row and column that hold a value; A1 when none does.</summary>
        public Range UsedRange => Cells_.Count == 0 ? new Range(this, 1, 1, 1, 1)
            : new Range(this, Cells_.Keys.Min(k => k.Item1), Cells_.Keys.Min(k => k.Item2), Cells_.Keys.Max(k => k.Item1), Cells_.Keys.Max(k => k.Item2));

        internal string Rows()
        {
            int rows = Cells_.Count == 0 ? 0 : Cells_.Keys.Max(k => k.Item1), cols = Cells_.Count == 0 ? 0 : Cells_.Keys.Max(k => k.Item2);
            return string.Join("\n", Enumerable.Range(1, rows).Select(r =>
                string.Join("\t", Enumerable.Range(1, cols).Select(c => Cells_.TryGetValue((r, c), out var v) ? v : "")).TrimEnd('\t')));
        }
    }

    /// <summary>A rectangle of cells; enumerating it gives its cells row by row.</summary>
    public class Range : IEnumerable
    {
        private readonly Worksheet sheet;
        private readonly int r1, c1, r2, c2;
        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2) { this.sheet = sheet; this.r1 = r1; this.c1 = c1; this.r2 = r2; this.c2 = c2; }
        public int Row => r1;
        public int Column => c1;
        public Range Cells => this;
        public Range this[int RowIndex, int ColumnIndex] => new Range(sheet, r1 + RowIndex - 1, c1 + ColumnIndex - 1, r1 + RowIndex - 1, c1 + ColumnIndex - 1);

        /// <summary>The first cell's value, null when it is empty; setting it sets every cell.</summary>
        public object Value2
        {
            // For a range of many cells this stub gives the first cell's value, and always as a
            // string. Excel gives a two-dimensional array for such a range and a double for a
            // number cell.
            get => sheet.Cells_.TryGetValue((r1, c1), out var v) ? v : null;
            set
            {
                foreach (Range c in this)
                    if (value == null || value.ToString().Length == 0) sheet.Cells_.Remove((c.r1, c.c1)); else sheet.Cells_[(c.r1, c.c1)] = value.ToString();
                sheet.Book.Dirty = true;
            }
        }

        public object ClearContents() { Value2 = null; return true; }

        public IEnumerator GetEnumerator()
        {
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++) yield return new Range(sheet, r, c, r, c);
        }
    }
}
