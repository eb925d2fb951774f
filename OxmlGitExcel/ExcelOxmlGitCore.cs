/*
 * Keeps a version history inside an Excel workbook by snapshotting its cell values and, when it
 * can, the saved file, using OxmlGitCore's shared helpers for storage. SaveVersion reads every
 * used cell that holds a value and builds a version from their text form. It attaches a binary
 * copy when OxmlGitCore.SaveDocxBytes succeeds, appends the version to the history from
 * GetVersions and writes the whole history back into the workbook's CustomXMLParts. ApplyRestore
 * prefers the binary copy, opening it as a new workbook that takes the current one's place;
 * otherwise it writes the stored cells back. VerifyRestore then checks the current cells against
 * the version.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using OxmlGit;
using Excel = Microsoft.Office.Interop.Excel;

namespace OxmlGitExcel
{
    /// <summary>
    /// The version history of a workbook, kept as OxmlGitCore keeps a Word document's: the same
    /// "versions" part, with the used cells for the text mode and the file's bytes for the binary one.
    /// </summary>
    public class ExcelOxmlGitCore
    {
        private readonly Excel.Application app;
        /// <summary>
        /// Not readonly: a binary restore replaces this with the restored workbook, and every later
        /// call works on that one.
        /// </summary>
        private Excel.Workbook workbook;
        public ExcelOxmlGitCore(Excel.Application app, Excel.Workbook workbook) { this.app = app; this.workbook = workbook; }

        /// <summary>
        /// Only this method tolerates a null workbook. Every other member dereferences it.
        /// </summary>
        public XElement GetVersions() { return OxmlGitCore.GetVersions(workbook?.CustomXMLParts); }

        public void SaveVersion(string comment)
        {
            var cells = ReadCells();
            var ver = OxmlGitCore.NewVersion(comment, workbook.Name, CellsText(cells), cells);
            // Only a workbook on disk gets the binary backup; a never-saved one keeps the cells.
            try { ver.Add(new XElement("docx", OxmlGitCore.SaveDocxBytes(workbook.FullName, () => ((Excel._Workbook)workbook).Saved, () => workbook.Save()))); }
            catch (Exception ex) { Logger.Log("SaveVersion", "binary backup skipped: " + ex.Message); }
            // The history is read fresh, the new version is appended, and the whole history is
            // written back, so earlier versions stay.
            var versions = GetVersions();
            versions.Add(ver);
            OxmlGitCore.WriteVersions(workbook.CustomXMLParts, versions);
            Logger.Log("SaveVersion", "saved: " + comment + " (" + workbook.Name + ")");
        }

        public void DeleteVersion(string time)
        {
            OxmlGitCore.DeleteVersion(workbook.CustomXMLParts, time);
            Logger.Log("DeleteVersion", "deleted: " + time + " (" + workbook.Name + ")");
        }

        public void ApplyRestore(XElement v, bool preserveHistory = true)
        {
            // The binary copy sits under a "docx" element even for a workbook, matching what
            // SaveVersion writes.
            string docx = v.Element("docx")?.Value ?? "";
            string time = v.Attribute("time")?.Value ?? "";
            if (!string.IsNullOrEmpty(docx))
            {
                // A GUID-named .xlsx in the temp folder, so that Excel opens it as a workbook. The
                // finally block removes it.
                string tmp = Path.Combine(Path.GetTempPath(), "oxmlgit_restore_" + Guid.NewGuid().ToString("N") + ".xlsx");
                try
                {
                    File.WriteAllBytes(tmp, OxmlGitCore.DecompressB64(docx));
                    // The copy is opened, and the current path and history are read, before the
                    // current workbook closes, because none of them can be read from it
                    // afterwards.
                    Excel.Workbook restored = app.Workbooks.Open(tmp);
                    string currentFull = workbook.FullName;
                    // A workbook with no custom XML parts carries an empty history string.
                    string savedHistory = workbook.CustomXMLParts.Count > 0 ? GetVersions().ToString() : "";
                    // Closing with false discards unsaved changes, which the restore dialog warns
                    // about.
                    workbook.Close(false);
                    restored.Activate();
                    // OxmlGitCore is given the current path, the version's comment and the
                    // extension to save the restored copy under.
                    OxmlGitCore.TrySaveAsWithCommitName(t => restored.SaveAs(t), currentFull, v.Element("comment")?.Value ?? "", ".xlsx");
                    workbook = restored;
                    // The saved history and preserveHistory go to CarryHistory, which decides what
                    // history the restored workbook keeps.
                    OxmlGitCore.CarryHistory(workbook.CustomXMLParts, savedHistory, preserveHistory);
                    Logger.Log("ApplyRestore", "restored(binary): " + time);
                }
                finally
                {
                    // A failed temp-file delete is swallowed, so it cannot mask the restore's own
                    // result or exception.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
                return;
            }

            string content = v.Element("contentXml")?.Value ?? "";
            if (!string.IsNullOrEmpty(content))
            {
                // PreserveWhitespace keeps leading and trailing spaces of cell values.
                var cells = XElement.Parse(Encoding.UTF8.GetString(OxmlGitCore.DecompressB64(content)), LoadOptions.PreserveWhitespace);
                var sheets = workbook.Worksheets.Cast<Excel.Worksheet>().ToDictionary(s => s.Name);
                // Clearing first means cells that were empty in the version end up empty. If the
                // version holds only Sheet1 A1 and the sheet now has A1 and B2, then B2 is cleared
                // and A1 is rewritten.
                foreach (var sheet in sheets.Values) sheet.UsedRange.ClearContents();
                // A cell of a sheet that no longer exists is not written; VerifyRestore reports it.
                foreach (var c in cells.Elements("c"))
                    if (sheets.TryGetValue((string)c.Attribute("sheet"), out var sheet)) sheet.Cells[(int)c.Attribute("row"), (int)c.Attribute("col")].Value2 = c.Value;
                Logger.Log("ApplyRestore", "restored(text): " + time);
                return;
            }

            // A version with neither a binary copy nor cells cannot be restored.
            throw new Exception(Lang.T("err.versionNoContent", time));
        }

        public string VerifyRestore(XElement v)
        {
            // Compares the current cells, in the same text form SaveVersion used, with the
            // version.
            return OxmlGitCore.VerifyText(v, CellsText(ReadCells()));
        }

        /// <summary>Every used cell that holds a value, with its sheet, row and column.</summary>
        private XElement ReadCells()
        {
            var cells = new XElement("cells");
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
                foreach (Excel.Range cell in sheet.UsedRange.Cells)
                {
                    // The invariant culture keeps the text form independent of locale: 1.5 gives
                    // "1.5" everywhere. An empty cell converts to "" and is skipped.
                    string value = Convert.ToString(cell.Value2, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(value))
                        cells.Add(new XElement("c", new XAttribute("sheet", sheet.Name), new XAttribute("row", cell.Row), new XAttribute("col", cell.Column), value));
                }
            return cells;
        }

        private static string CellsText(XElement cells)
        {
            // One line per cell: the value x in row 2, column 3 of Sheet1 gives
            // "Sheet1!R2C3\tx\n", in the order ReadCells added the cells.
            return string.Concat(cells.Elements("c").Select(c =>
                (string)c.Attribute("sheet") + "!R" + (string)c.Attribute("row") + "C" + (string)c.Attribute("col") + "\t" + c.Value + "\n"));
        }
    }
}
