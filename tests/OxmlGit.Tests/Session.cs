using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using OfficeStubs;
using OxmlGit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OxmlGit.Tests
{
    /// <summary>
    /// One add-in joined to the stand-in Office as OfficeHost joins it, with a document in a
    /// temporary folder; the per-user DocSnap folder is a temporary one too.
    /// </summary>
    sealed class Session
    {
        public static readonly string DataHome = Temp();
        public static string KeyFile => Path.Combine(DataHome, "DocSnap", "license.key");
        static Session() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome); }
        static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "docsnap-" + Guid.NewGuid().ToString("N"))).FullName;

        public readonly string Folder = Temp();
        public readonly StubApplication App;
        public readonly object AddIn;
        public readonly List<string> Messages = new List<string>();

        public Session(string host, string text, bool onDisk)
        {
            App = host == "word" ? new Microsoft.Office.Interop.Word.Application()
                : host == "excel" ? (StubApplication)new Microsoft.Office.Interop.Excel.Application()
                : new Microsoft.Office.Interop.PowerPoint.Application();
            AddIn = host == "word" ? new OxmlGit.ThisAddIn()
                : host == "excel" ? (object)new OxmlGitExcel.ThisAddIn()
                : new OxmlGitPowerPoint.ThisAddIn();
            var doc = App.OpenFile(Path.Combine(Folder, "doc" + Ext(host)), true);
            doc.Text = text;
            if (onDisk) doc.Save();
            Array custom = new object[0];
            ((IDTExtensibility2)AddIn).OnConnection(App, ext_ConnectMode.ext_cm_Startup, AddIn, ref custom);
        }

        public static string Ext(string host) => host == "word" ? ".docx" : host == "excel" ? ".xlsx" : ".pptx";
        public StubDocument Doc => App.Active;
        public List<XElement> Versions => OxmlGitCore.GetVersions(Doc.CustomXMLParts).Elements("version").ToList();

        /// <summary>
        /// Clicks the ribbon button with that id. Each dialog that comes to the top takes the next
        /// answer: "OK", "Yes", "No" or "Cancel" closes it so; "text:..." fills its text box and
        /// "row:N" (with "+checkout", ticks its box too) picks a row, then OK; "click:label" presses
        /// that button. Message box texts are kept in Messages.
        /// </summary>
        public void Click(string id, params string[] answers)
        {
            var ui = XElement.Parse(((IRibbonExtensibility)AddIn).GetCustomUI(""));
            string onAction = ui.Descendants().Single(e => (string)e.Attribute("id") == id).Attribute("onAction").Value;
            var queue = new Queue<string>(answers);
            Messages.Clear();
            Form top = null;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (form == null || form == top) return;
                top = form;
                if (form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) is string text) Messages.Add(text);
                string answer = queue.Count > 0 ? queue.Dequeue() : "Cancel";
                if (answer.StartsWith("click:")) { form.BeginInvoke((Action)form.Controls.OfType<Button>().Single(b => b.Text == answer.Substring(6)).PerformClick); return; }
                if (answer.StartsWith("text:")) form.Controls.OfType<TextBox>().Single().Text = answer.Substring(5);
                if (answer.StartsWith("row:"))
                {
                    form.Controls.OfType<ListView>().Single().Items[answer[4] - '0'].Selected = true;
                    if (answer.EndsWith("+checkout")) form.Controls.OfType<CheckBox>().Single().Checked = true;
                }
                form.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), answer.Contains(":") ? "OK" : answer);
            };
            timer.Start();
            try { AddIn.GetType().GetMethod(onAction).Invoke(AddIn, new object[] { null }); }
            finally { timer.Dispose(); }
            Assert.Empty(queue);
        }
    }
}
