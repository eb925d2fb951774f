// Stand-in for Word's interop types, not Word: only the members the add-in calls. A document is a
// list of paragraphs that holds text only, with no shapes; Content.Text ends each paragraph with
// "\r", and Content.WordOpenXML and Selection.InsertXML carry the paragraphs as w:p elements.
using System;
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

        public Range Content => new Range(this, 0, Paras.Sum(p => p.Length + 1));
        public Range Range(object Start, object End) => new Range(this, (int)Start, (int)End);
        public Paragraphs Paragraphs => new Paragraphs(this);
        public Shapes InlineShapes => new Shapes();
        public Shapes Shapes => new Shapes();
        public bool Saved { get => !Dirty; set => Dirty = !value; }
        public void SaveAs2(string FileName) => Write(FileName);
        public void Close(WdSaveOptions SaveChanges) => Remove();
    }

    /// <summary>The characters from Start to End of the document's text, each paragraph ending in "\r".</summary>
    public class Range
    {
        internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private readonly Document doc;
        public int Start { get; }
        public int End { get; }
        internal Range(Document doc, int start, int end) { this.doc = doc; Start = start; End = end; }
        private string All => string.Concat(doc.Paras.Select(p => p + "\r"));

        public string Text => All.Substring(Start, End - Start);

        public string WordOpenXML => new XElement(W + "document", new XElement(W + "body",
            Text.Remove(Text.Length - 1).Split('\r').Select(p => new XElement(W + "p", new XElement(W + "r", new XElement(W + "t", p)))))).ToString();

        /// <summary>Removes the characters, save the document's final paragraph mark, which Word keeps.</summary>
        public void Delete()
        {
            string all = All;
            all = all.Remove(Start, Math.Max(0, Math.Min(End, all.Length - 1) - Start));
            doc.Paras.Clear();
            doc.Paras.AddRange(all.Substring(0, all.Length - 1).Split('\r'));
            doc.Dirty = true;
        }
    }

    public class Paragraphs
    {
        private readonly Document doc;
        internal Paragraphs(Document doc) { this.doc = doc; }
        public int Count => doc.Paras.Count;
        public Paragraph this[int Index]
        {
            get
            {
                int start = doc.Paras.Take(Index - 1).Sum(p => p.Length + 1);
                return new Paragraph { Range = new Range(doc, start, start + doc.Paras[Index - 1].Length + 1) };
            }
        }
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
