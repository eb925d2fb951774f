/*
 * Keeps a version history inside a PowerPoint presentation, following the same shape as the Excel
 * history but snapshotting shape texts instead of cells. SaveVersion records the text of every
 * shape with a text frame and, when OxmlGitCore.SaveDocxBytes succeeds, a binary copy under
 * "pptx". It then appends the version and writes the whole history back into CustomXMLParts.
 * ApplyRestore prefers the binary copy and swaps the presentation field to the reopened copy.
 * Failing that, it writes each stored text back to the shape at the same slide and shape position.
 * VerifyRestore compares the resulting texts with the version.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using OxmlGit;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace OxmlGitPowerPoint
{
    /// <summary>
    /// The version history of a presentation, kept as OxmlGitCore keeps a Word document's: the
    /// same "versions" part, with the shape texts for the text mode and the file's bytes for the
    /// binary one.
    /// </summary>
    public class PowerPointOxmlGitCore
    {
        private readonly PowerPoint.Application app;
        /// <summary>
        /// A binary restore replaces this with the restored presentation, and every later call
        /// works on that one.
        /// </summary>
        private PowerPoint.Presentation presentation;
        public PowerPointOxmlGitCore(PowerPoint.Application app, PowerPoint.Presentation presentation) { this.app = app; this.presentation = presentation; }

        public XElement GetVersions() { return OxmlGitCore.GetVersions(presentation?.CustomXMLParts); }

        public void SaveVersion(string comment)
        {
            var texts = ReadTexts();
            var ver = OxmlGitCore.NewVersion(comment, presentation.Name, TextsText(texts), texts);
            // Only a presentation on disk gets the binary backup; a never-saved one keeps the texts.
            try { ver.Add(new XElement("pptx", OxmlGitCore.SaveDocxBytes(presentation.FullName, () => presentation.Saved == Office.MsoTriState.msoTrue, () => presentation.Save()))); }
            catch (Exception ex) { Logger.Log("SaveVersion", "binary backup skipped: " + ex.Message); }
            var versions = GetVersions();
            versions.Add(ver);
            OxmlGitCore.WriteVersions(presentation.CustomXMLParts, versions);
            Logger.Log("SaveVersion", "saved: " + comment + " (" + presentation.Name + ")");
        }

        public void DeleteVersion(string time)
        {
            OxmlGitCore.DeleteVersion(presentation.CustomXMLParts, time);
            Logger.Log("DeleteVersion", "deleted: " + time + " (" + presentation.Name + ")");
        }

        public void ApplyRestore(XElement v, bool preserveHistory = true)
        {
            string pptx = v.Element("pptx")?.Value ?? "";
            string time = v.Attribute("time")?.Value ?? "";
            if (!string.IsNullOrEmpty(pptx))
            {
                // A .pptx extension so that PowerPoint opens the temp copy as a presentation. The
                // finally block deletes it.
                string tmp = Path.Combine(Path.GetTempPath(), "oxmlgit_restore_" + Guid.NewGuid().ToString("N") + ".pptx");
                try
                {
                    File.WriteAllBytes(tmp, OxmlGitCore.DecompressB64(pptx));
                    PowerPoint.Presentation restored = app.Presentations.Open(tmp);
                    string currentFull = presentation.FullName;
                    // The path and history are read before Close, since the closed presentation
                    // can no longer be queried.
                    string savedHistory = presentation.CustomXMLParts.Count > 0 ? GetVersions().ToString() : "";
                    presentation.Close();
                    // Unlike the Excel restore, there is no activation step before saving the
                    // restored copy.
                    OxmlGitCore.TrySaveAsWithCommitName(t => restored.SaveAs(t), currentFull, v.Element("comment")?.Value ?? "", ".pptx");
                    presentation = restored;
                    // What history the restored presentation keeps is left to CarryHistory and the
                    // preserveHistory flag.
                    OxmlGitCore.CarryHistory(presentation.CustomXMLParts, savedHistory, preserveHistory);
                    Logger.Log("ApplyRestore", "restored(binary): " + time);
                }
                finally
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
                return;
            }

            string content = v.Element("contentXml")?.Value ?? "";
            if (!string.IsNullOrEmpty(content))
            {
                var texts = XElement.Parse(Encoding.UTF8.GetString(OxmlGitCore.DecompressB64(content)), LoadOptions.PreserveWhitespace);
                // A text whose slide or shape no longer exists is not written; VerifyRestore reports it.
                foreach (var s in texts.Elements("s"))
                {
                    // Positions are 1-based and were recorded by ReadTexts.
                    int slide = (int)s.Attribute("slide"), shape = (int)s.Attribute("shape");
                    // The slide test runs first, so Slides[slide] is only indexed once that slide
                    // exists. With 3 slides, a text stored for slide 5 is skipped.
                    if (slide > presentation.Slides.Count || shape > presentation.Slides[slide].Shapes.Count) continue;
                    var target = presentation.Slides[slide].Shapes[shape];
                    // Nothing is cleared beforehand, so a shape not listed in the version keeps
                    // its current text. A shape that has since lost its text frame is left as it
                    // is.
                    if (target.HasTextFrame == Office.MsoTriState.msoTrue) target.TextFrame.TextRange.Text = s.Value;
                }
                Logger.Log("ApplyRestore", "restored(text): " + time);
                return;
            }

            // A version with neither a binary copy nor texts cannot be restored.
            throw new Exception(Lang.T("err.versionNoContent", time));
        }

        public string VerifyRestore(XElement v)
        {
            return OxmlGitCore.VerifyText(v, TextsText(ReadTexts()));
        }

        /// <summary>The text of every shape with a text frame, with its slide and shape position.</summary>
        private XElement ReadTexts()
        {
            var texts = new XElement("texts");
            // Slides and shapes are walked by 1-based index, the same positions ApplyRestore
            // writes back to.
            for (int slide = 1; slide <= presentation.Slides.Count; slide++)
            {
                var shapes = presentation.Slides[slide].Shapes;
                for (int shape = 1; shape <= shapes.Count; shape++)
                    if (shapes[shape].HasTextFrame == Office.MsoTriState.msoTrue)
                        texts.Add(new XElement("s", new XAttribute("slide", slide), new XAttribute("shape", shape), shapes[shape].TextFrame.TextRange.Text));
            }
            return texts;
        }

        private static string TextsText(XElement texts)
        {
            // The text "Hi" in shape 3 of slide 2 gives the line "S2.3\tHi\n".
            return string.Concat(texts.Elements("s").Select(s =>
                "S" + (string)s.Attribute("slide") + "." + (string)s.Attribute("shape") + "\t" + s.Value + "\n"));
        }
    }
}
