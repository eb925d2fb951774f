// Stand-in for Office's own part, not Office: `OfficeHost word|excel|powerpoint FILE` creates the
// stand-in application, opens FILE (a new, never-saved document under that name when there is no
// such file), loads the add-in by its ProgId, builds its ribbon tab from GetCustomUI and calls a
// button's onAction method on a click. The window shows the active document's content in an
// editable text box and has the host's own Save button.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using OfficeStubs;

namespace OfficeHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            StubApplication app;
            string progId, ribbonId;
            switch (args.Length == 2 ? args[0] : "")
            {
                case "word": app = new Microsoft.Office.Interop.Word.Application(); progId = "OxmlGit.AddIn"; ribbonId = "Microsoft.Word.Document"; break;
                case "excel": app = new Microsoft.Office.Interop.Excel.Application(); progId = "OxmlGitExcel.AddIn"; ribbonId = "Microsoft.Excel.Workbook"; break;
                case "powerpoint": app = new Microsoft.Office.Interop.PowerPoint.Application(); progId = "OxmlGitPowerPoint.AddIn"; ribbonId = "Microsoft.PowerPoint.Presentation"; break;
                default: Console.Error.WriteLine("usage: OfficeHost word|excel|powerpoint FILE"); return 2;
            }
            app.OpenFile(args[1], true);
            Application.Run(new HostWindow(app, CreateAddIn(progId), args[0], ribbonId));
            return 0;
        }

        /// <summary>Office finds the add-in class by its ProgId; here, among the assemblies beside this program.</summary>
        static object CreateAddIn(string progId)
        {
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); } catch { continue; }
                var type = types.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
                if (type != null) return Activator.CreateInstance(type);
            }
            throw new TypeLoadException("No add-in has the ProgId " + progId);
        }
    }

    /// <summary>
    /// Gives the callback only Id, while Office's IRibbonControl also carries Context and Tag.
    /// </summary>
    class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
    }

    class HostWindow : Form
    {
        private readonly StubApplication app;
        private readonly string host;
        private readonly TextBox content = new TextBox { Multiline = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private bool showing;

        public HostWindow(StubApplication app, object addIn, string host, string ribbonId)
        {
            this.app = app;
            this.host = host;
            ClientSize = new System.Drawing.Size(720, 480);
            Array custom = new object[0];
            var ext = (IDTExtensibility2)addIn;
            // Passes the add-in object itself as AddInInst, where Office passes its COMAddIn
            // object for the add-in.
            ext.OnConnection(app, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
            ext.OnStartupComplete(ref custom);
            FormClosed += (s, e) => { ext.OnBeginShutdown(ref custom); ext.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom); };

            var ribbon = new TabControl { Dock = DockStyle.Top, Height = 110 };
            var home = new TabPage("Home");
            var save = new Button { Text = "Save", Location = new System.Drawing.Point(8, 8), Size = new System.Drawing.Size(90, 50) };
            save.Click += (s, e) => { app.Active?.Save(); ShowDocument(); };
            home.Controls.Add(save);
            ribbon.TabPages.Add(home);

            var ui = XElement.Parse(((IRibbonExtensibility)addIn).GetCustomUI(ribbonId));
            var ns = ui.Name.Namespace;
            foreach (var tab in ui.Descendants(ns + "tab"))
            {
                var page = new TabPage((string)tab.Attribute("label"));
                int x = 4;
                foreach (var group in tab.Elements(ns + "group"))
                {
                    var buttons = group.Elements(ns + "button").ToList();
                    var box = new GroupBox { Text = (string)group.Attribute("label"), Location = new System.Drawing.Point(x, 0), Size = new System.Drawing.Size(12 + 116 * buttons.Count, 78) };
                    for (int i = 0; i < buttons.Count; i++)
                    {
                        var control = new RibbonControl { Id = (string)buttons[i].Attribute("id") };
                        var onAction = addIn.GetType().GetMethod((string)buttons[i].Attribute("onAction"));
                        var button = new Button { Text = (string)buttons[i].Attribute("label"), Location = new System.Drawing.Point(8 + 116 * i, 20), Size = new System.Drawing.Size(110, 50) };
                        // An exception thrown by a callback here goes on to Windows Forms'
                        // unhandled-exception handling, whereas Office by default catches
                        // exceptions from ribbon callbacks without showing them.
                        button.Click += (s, e) => { onAction.Invoke(addIn, new object[] { control }); ShowDocument(); };
                        box.Controls.Add(button);
                    }
                    page.Controls.Add(box);
                    x += box.Width + 4;
                }
                ribbon.TabPages.Add(page);
                ribbon.SelectedTab = page;
            }

            content.TextChanged += (s, e) => { if (!showing && app.Active != null) { app.Active.Text = content.Text; ShowTitle(); } };
            Controls.Add(content);
            Controls.Add(ribbon);
            ShowDocument();
        }

        /// <summary>Shows the active document, which a callback may have switched or changed.</summary>
        private void ShowDocument()
        {
            showing = true;
            content.Text = app.Active?.Text.Replace("\n", "\r\n") ?? "";
            content.Enabled = app.Active != null;
            showing = false;
            ShowTitle();
        }

        private void ShowTitle()
        {
            var doc = app.Active;
            Text = (doc == null ? "(no document)" : doc.Name + (doc.Dirty ? " *" : "")) + " - " + host + " (stand-in for Office)";
        }
    }
}
