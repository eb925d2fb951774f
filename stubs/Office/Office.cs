// Stand-in for Office, not Office: the interop types that the add-ins call (Extensibility,
// Microsoft.Office.Core and, beside this file, Word, Excel and PowerPoint), with only the members
// they use. A document keeps its content, its custom XML parts and its saved state in memory, and
// Open, Save and SaveAs read and write it as a plain XML file of this stand-in's own; no real
// Office file is read or written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_AfterStartup = 0, ext_cm_Startup = 1 }
    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0, ext_dm_UserClosed = 1 }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }

    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }
    public interface IRibbonControl { string Id { get; } }

    public class CustomXMLNode
    {
        public string BaseName { get; internal set; }
    }

    public class CustomXMLPart
    {
        private readonly CustomXMLParts owner;
        public string XML { get; private set; }
        public CustomXMLNode DocumentElement { get; private set; }
        internal CustomXMLPart(CustomXMLParts owner) { this.owner = owner; }

        /// <summary>Takes any well-formed XML, however far its entities expand.</summary>
        public bool LoadXML(string XML)
        {
            var root = new CustomXMLNode();
            using (var r = XmlReader.Create(new StringReader(XML), new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, MaxCharactersFromEntities = 0 }))
            {
                r.MoveToContent();
                root.BaseName = r.LocalName;
                while (r.Read()) { }
            }
            this.XML = XML;
            DocumentElement = root;
            owner.Owner.Dirty = true;
            return true;
        }

        public void Delete() { owner.Parts.Remove(this); owner.Owner.Dirty = true; }
    }

    public class CustomXMLParts : IEnumerable
    {
        internal readonly List<CustomXMLPart> Parts = new List<CustomXMLPart>();
        internal readonly OfficeStubs.StubDocument Owner;
        internal CustomXMLParts(OfficeStubs.StubDocument owner) { Owner = owner; }
        public int Count => Parts.Count;

        public CustomXMLPart Add(string XML)
        {
            var part = new CustomXMLPart(this);
            part.LoadXML(XML);
            Parts.Add(part);
            return part;
        }

        public IEnumerator GetEnumerator() => Parts.ToList().GetEnumerator();
    }
}

namespace OfficeStubs
{
    /// <summary>A host program: its open documents and the active one.</summary>
    public abstract class StubApplication
    {
        internal readonly List<StubDocument> OpenDocuments = new List<StubDocument>();
        public StubDocument Active { get; internal set; }
        protected abstract StubDocument NewDocument();

        /// <summary>
        /// Opens the file and makes it active; with create, a path with no file gives a new document
        /// under that name that has never been saved.
        /// </summary>
        public StubDocument OpenFile(string path, bool create = false)
        {
            var doc = NewDocument();
            doc.App = this;
            doc.FullName = Path.GetFullPath(path);
            if (File.Exists(path))
            {
                var x = XElement.Load(path, LoadOptions.PreserveWhitespace);
                doc.Text = (string)x.Element("text") ?? "";
                foreach (var p in x.Elements("part")) doc.CustomXMLParts.Add(p.Value);
                doc.Dirty = false;
            }
            else if (!create) throw new COMException("Cannot open " + path);
            OpenDocuments.Add(doc);
            Active = doc;
            return doc;
        }

        protected T ActiveAs<T>() where T : StubDocument
        {
            if (Active == null) throw new COMException("No document is open.");
            return (T)Active;
        }
    }

    /// <summary>What the three hosts' documents share: name, parts, saved state and file.</summary>
    public abstract class StubDocument
    {
        internal StubApplication App;
        public bool Dirty { get; internal set; }
        public string FullName { get; internal set; }
        public string Name => Path.GetFileName(FullName);
        public CustomXMLParts CustomXMLParts { get; }
        protected StubDocument() { CustomXMLParts = new CustomXMLParts(this); }

        /// <summary>The content as plain text, as the host window shows it; setting it is an edit.</summary>
        public abstract string Text { get; set; }

        public void Save() => Write(FullName);

        internal void Write(string path)
        {
            new XElement("officeStub", new XElement("text", Text),
                CustomXMLParts.Parts.Select(p => new XElement("part", p.XML))).Save(path, SaveOptions.DisableFormatting);
            FullName = Path.GetFullPath(path);
            Dirty = false;
        }

        public void Activate() => App.Active = this;

        internal void Remove()
        {
            App.OpenDocuments.Remove(this);
            if (App.Active == this) App.Active = App.OpenDocuments.LastOrDefault();
        }

        /// <summary>Splits host text into lines, and lines into blocks at each "[name]" line.</summary>
        internal static List<KeyValuePair<string, List<string>>> Blocks(string text, string firstName)
        {
            var blocks = new List<KeyValuePair<string, List<string>>>();
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) blocks.Add(new KeyValuePair<string, List<string>>(line.Substring(1, line.Length - 2), new List<string>()));
                else
                {
                    if (blocks.Count == 0) blocks.Add(new KeyValuePair<string, List<string>>(firstName, new List<string>()));
                    blocks[blocks.Count - 1].Value.Add(line);
                }
            }
            return blocks;
        }
    }
}
