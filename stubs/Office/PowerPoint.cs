// Stand-in for PowerPoint's interop types, not PowerPoint: only the members the add-in calls. A
// presentation is a list of slides, each a list of text shapes; the host shows each slide as a
// "[Slide n]" line and then one line per shape.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using OfficeStubs;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application : StubApplication
    {
        public Presentations Presentations { get; }
        public Application() { Presentations = new Presentations(this); }
        public Presentation ActivePresentation => ActiveAs<Presentation>();
        protected override StubDocument NewDocument() => new Presentation();
    }

    public class Presentations
    {
        private readonly Application app;
        internal Presentations(Application app) { this.app = app; }
        public Presentation Open(string FileName) => (Presentation)app.OpenFile(FileName);
    }

    public class Presentation : StubDocument
    {
        internal readonly List<List<string>> Texts = new List<List<string>> { new List<string>() };

        public override string Text
        {
            get => string.Join("\n", Texts.Select((s, i) => string.Join("\n", new[] { "[Slide " + (i + 1) + "]" }.Concat(s))));
            set { Texts.Clear(); Texts.AddRange(Blocks(value, "").Select(b => b.Value)); Dirty = true; }
        }

        public Slides Slides => new Slides(this);
        public MsoTriState Saved { get => Dirty ? MsoTriState.msoFalse : MsoTriState.msoTrue; set => Dirty = value == MsoTriState.msoFalse; }
        public void SaveAs(string FileName) => Write(FileName);
        public void Close() => Remove();
    }

    public class Slides
    {
        private readonly Presentation pres;
        internal Slides(Presentation pres) { this.pres = pres; }
        public int Count => pres.Texts.Count;
        /// <summary>
        /// Index is not checked here. PowerPoint throws at once for a slide outside 1..Count, but
        /// this stub fails only when the slide's shapes are read.
        /// </summary>
        public Slide this[int Index] => new Slide(pres, Index - 1);
    }

    public class Slide
    {
        private readonly Presentation pres;
        private readonly int index;
        internal Slide(Presentation pres, int index) { this.pres = pres; this.index = index; }
        public Shapes Shapes => new Shapes(pres, index);
    }

    public class Shapes
    {
        private readonly Presentation pres;
        private readonly int slide;
        internal Shapes(Presentation pres, int slide) { this.pres = pres; this.slide = slide; }
        public int Count => pres.Texts[slide].Count;
        public Shape this[int Index] => new Shape { TextFrame = new TextFrame { TextRange = new TextRange(pres, slide, Index - 1) } };
    }

    /// <summary>Every stand-in shape is a text box.</summary>
    public class Shape
    {
        /// <summary>
        /// Always msoTrue in this stub, whereas in PowerPoint shapes without text, such as
        /// pictures, give msoFalse.
        /// </summary>
        public MsoTriState HasTextFrame => MsoTriState.msoTrue;
        public TextFrame TextFrame { get; internal set; }
    }

    public class TextFrame
    {
        public TextRange TextRange { get; internal set; }
    }

    public class TextRange
    {
        private readonly Presentation pres;
        private readonly int slide, shape;
        internal TextRange(Presentation pres, int slide, int shape) { this.pres = pres; this.slide = slide; this.shape = shape; }

        public string Text
        {
            get => pres.Texts[slide][shape];
            set { pres.Texts[slide][shape] = value; pres.Dirty = true; }
        }
    }
}
