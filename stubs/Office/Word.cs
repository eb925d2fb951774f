// Stand-in for Word's interop types, not Word: only the members the add-in calls. A document is a
// list of paragraphs that holds text only, with no shapes; Content.Text ends each paragraph with
// "\r", and Content.WordOpenXML and Selection.InsertXML carry the paragraphs as w:p elements.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using OfficeStubs;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveOptions { wdDoNotSaveChanges = 0 }
    public enum WdCollapseDirection { wdCollapseStart = 1 }

    public class Application : StubApplication
    {
        public Documents Documents { get; }
        public Selection Selection { get; }
        public Application() { Documents = new Documents(this); Selection = new Selection(this); }
        public Document ActiveDocument => ActiveAs<Document>();
        protected override StubDocument NewDocument() => new Document();
    }

    public class Documents
    {
        private readonly Application app;
        internal Documents(Application app) { this.app = app; }
        public Document Open(string FileName) => (Document)app.OpenFile(FileName);
    }

    public class Document : StubDocument
    {
        internal readonly List<string> Paras = new List<string> { "" };

        public override string Text
        {
            get => string.Join("\n", Paras);
            set { Paras.Clear(); Paras.AddRange(value.Replace("\r", "").Split('\n')); Dirty = true; }
        }

        public Range Content => new Range(this, 0, Paras.Count);
        public Paragraphs Paragraphs => new Paragraphs(this);
        public Shapes InlineShapes => new Shapes();
        public Shapes Shapes => new Shapes();
        public bool Saved { get => !Dirty; set => Dirty = !value; }
        public void SaveAs2(string FileName) => Write(FileName);
        public void Close(WdSaveOptions SaveChanges) => Remove();
    }

    /// <summary>A run of whole paragraphs.</summary>
    public class Range
    {
        internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private readonly Document doc;
        private readonly int start, count;
        internal Range(Document doc, int start, int count) { this.doc = doc; this.start = start; this.count = count; }
        private IEnumerable<string> Paras => doc.Paras.Skip(start).Take(count);

        public string Text => string.Concat(Paras.Select(p => p + "\r"));

        public string WordOpenXML => new XElement(W + "document", new XElement(W + "body",
            Paras.Select(p => new XElement(W + "p", new XElement(W + "r", new XElement(W + "t", p)))))).ToString();

        /// <summary>Removes the paragraphs; a document always keeps one, empty if need be.</summary>
        public void Delete()
        {
            doc.Paras.RemoveRange(start, count);
            if (doc.Paras.Count == 0) doc.Paras.Add("");
            doc.Dirty = true;
        }
    }

    public class Paragraphs
    {
        private readonly Document doc;
        internal Paragraphs(Document doc) { this.doc = doc; }
        public int Count => doc.Paras.Count;
        public Paragraph this[int Index] => new Paragraph { Range = new Range(doc, Index - 1, 1) };
    }

    public class Paragraph
    {
        public Range Range { get; internal set; }
    }

    /// <summary>The stand-in's documents hold text only, so they have no shapes.</summary>
    public class Shapes
    {
        public int Count => 0;
    }

    /// <summary>The stand-in's selection is an insertion point at the start of the active document.</summary>
    public class Selection
    {
        private readonly Application app;
        internal Selection(Application app) { this.app = app; }
        public void Collapse(WdCollapseDirection Direction) { }

        public void InsertXML(string XML)
        {
            var body = XElement.Parse(XML, LoadOptions.PreserveWhitespace);
            var doc = app.ActiveDocument;
            doc.Paras.InsertRange(0, body.Descendants(Range.W + "p").Select(p => string.Concat(p.Descendants(Range.W + "t").Select(t => t.Value))));
            doc.Dirty = true;
        }
    }
}
