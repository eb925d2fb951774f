/*
 * Keeps a history of a Word document's versions inside the document itself, as "version" elements
 * under one custom XML part whose root is named "versions". Saving reads that list, builds a new
 * entry and rewrites the whole part. Each entry holds the text hash, the Word XML compressed as
 * base64 and the paragraph count, plus a compressed copy of the saved file and its shape counts
 * when a file exists. Restoring prefers that file copy, reopening it and carrying the history
 * across; otherwise it reinserts the XML into the current document, and VerifyRestore compares
 * hashes and counts afterwards. Static overloads take a CustomXMLParts collection directly, so
 * other callers can share the storage format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;

namespace OxmlGit
{
    public class OxmlGitCore
    {
        private const string NS = "urn:oxmlgit:versions";
        private readonly Microsoft.Office.Interop.Word.Application app;
        /// <summary>
        /// Not readonly because a binary restore swaps in the reopened document, so every later
        /// call on this instance acts on that one.
        /// </summary>
        private Document doc;
        public OxmlGitCore(Microsoft.Office.Interop.Word.Application app, Document doc) { this.app = app; this.doc = doc; }

        /// <summary>
        /// A read-modify-write of the whole list; errors from writing propagate to the caller, and
        /// a null comment is stored as an empty one.
        /// </summary>
        public void SaveVersion(string comment)
        {
            var versions = GetVersions();
            versions.Add(BuildVersionElement(comment));
            WriteVersions(versions);
            Logger.Log("SaveVersion", "saved: " + comment + " (" + doc.Name + ")");
        }

        private void WriteVersions(XElement versions) { WriteVersions(doc.CustomXMLParts, versions); }

        /// <summary>
        /// Replaces the existing part's content in place when it can; if LoadXML throws, the part
        /// is deleted (a failed delete is only logged) and a new part is added instead.
        /// </summary>
        public static void WriteVersions(CustomXMLParts parts, XElement versions)
        {
            var text = versions.ToString();
            var part = FindVersionPart(parts);
            if (part != null)
            {
                try { part.LoadXML(text); return; }
                catch (Exception xe)
                {
                    Logger.Log("WriteVersions", "LoadXML failed (" + xe.GetType().Name + "), recreating part: " + xe.Message);
                    try { part.Delete(); } catch (Exception de) { Logger.Log("WriteVersions", "delete failed: " + de.Message); }
                }
            }
            Exception last = null;
            // Three attempts with a 500 ms pause after each failure, the last one included, so a
            // complete failure takes about 1.5 s before the third error is thrown.
            for (int i = 0; i < 3; i++)
            {
                try { parts.Add(text); return; }
                catch (Exception ex)
                {
                    last = ex;
                    Logger.Log("WriteVersions", "Add failed (try " + (i + 1) + "): " + ex.Message);
                    System.Threading.Thread.Sleep(500);
                }
            }
            throw last ?? new Exception(Lang.T("err.writeFailed"));
        }

        /// <summary>
        /// A null doc gives null parts, which FindVersionPart treats as no part, so the result is
        /// an empty list.
        /// </summary>
        public XElement GetVersions() { return GetVersions(doc?.CustomXMLParts); }

        /// <summary>
        /// A missing part and an unparsable one both yield an empty "versions" element; only the
        /// log tells them apart, and the next save would write a one-entry list over the unreadable
        /// part.
        /// </summary>
        public static XElement GetVersions(CustomXMLParts parts)
        {
            var part = FindVersionPart(parts);
            if (part == null) return new XElement("versions");
            try { return XElement.Parse(part.XML); }
            catch (Exception ex) { Logger.Log("GetVersions", ex.Message); return new XElement("versions"); }
        }

        /// <summary>
        /// Matches on the root's local name only, ignoring its namespace, and the first match wins;
        /// parts whose DocumentElement throws are skipped.
        /// </summary>
        private static CustomXMLPart FindVersionPart(CustomXMLParts parts)
        {
            if (parts == null) return null;
            foreach (CustomXMLPart p in parts)
            {
                try
                {
                    var de = p.DocumentElement;
                    if (de != null && de.BaseName == "versions") return p;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// hashText is the SHA-256 of the base64 of the plain text, while hashXml hashes the
        /// already compressed content string. The time, kept to the second, is the key FindVersion
        /// and DeleteVersion use, so two saves in the same second share a key.
        /// </summary>
        private XElement BuildVersionElement(string comment)
        {
            var textB64 = B64(GetDocumentText());
            var xml = GetDocumentXml();
            var contentB64 = CompressB64(Encoding.UTF8.GetBytes(xml));
            int paraCount = GetParagraphCount();
            var ver = new XElement("version",
                new XAttribute("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new XAttribute("user", Environment.UserName),
                new XElement("comment", comment ?? ""),
                new XElement("docName", SafeDocName()),
                new XElement("hashText", Sha256(textB64)),
                new XElement("contentXml", contentB64),
                new XElement("hashXml", Sha256(contentB64)),
                new XElement("paraCount", paraCount.ToString()));
            // SaveDocxBytes throws for a document with no file on disk. The entry then has no docx
            // or shape counts, and a later restore takes the XML path.
            try
            {
                // May save the document to disk as a side effect when it has pending edits.
                ver.Add(new XElement("docx", SaveDocxBytes(doc)));
                ver.Add(new XElement("inlineShapeCount", GetInlineShapeCount().ToString()));
                ver.Add(new XElement("shapeCount", GetShapeCount().ToString()));
            }
            catch (Exception ex) { Logger.Log("BuildVersionElement", "binary backup skipped: " + ex.Message); }
            return ver;
        }
        /// <summary>
        /// A version as the Excel and PowerPoint cores store it: the hash of the text, and the
        /// content, compressed, for the text mode.
        /// </summary>
        public static XElement NewVersion(string comment, string docName, string text, XElement content)
        {
            // Unlike Word entries, this has no hashXml, paraCount or docx, and contentXml holds
            // the given element's string form rather than Word XML.
            return new XElement("version",
                new XAttribute("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new XAttribute("user", Environment.UserName),
                new XElement("comment", comment ?? ""),
                new XElement("docName", docName),
                new XElement("hashText", Sha256(B64(text))),
                new XElement("contentXml", CompressB64(Encoding.UTF8.GetBytes(content.ToString()))));
        }

        /// <summary>The Excel and PowerPoint cores' check: null when the text hashes as stored, else the mismatch.</summary>
        public static string VerifyText(XElement v, string text)
        {
            string stored = v.Element("hashText")?.Value ?? "";
            // Uses the same encoding chain as at save, UTF-8 then base64 then SHA-256, so
            // identical text gives an identical hash.
            string current = Sha256(B64(text));
            if (current == stored) { Logger.Log("VerifyRestore", "ok: " + v.Attribute("time")?.Value); return null; }
            // Only the first 16 hex characters of each hash go into the message.
            string err = Lang.T("err.hashMismatch", stored.Substring(0, 16), current.Substring(0, 16));
            Logger.Log("VerifyRestore", "FAILED: " + err);
            return err;
        }

        /// <summary>
        /// A failed count reads as 0, which VerifyRestore may then report as a mismatch.
        /// </summary>
        private int GetInlineShapeCount() { try { return doc.InlineShapes.Count; } catch { return 0; } }
        private int GetShapeCount() { try { return doc.Shapes.Count; } catch { return 0; } }

        private string GetDocumentText()
        {
            try { return doc.Content.Text; }
            catch (Exception ex) { Logger.Log("GetDocumentText", ex.Message); return ""; }
        }

        private string GetDocumentXml()
        {
            try { return doc.Content.WordOpenXML; }
            catch (Exception ex) { Logger.Log("GetDocumentXml", ex.Message); return ""; }
        }

        private int GetParagraphCount()
        {
            try { return doc.Paragraphs.Count; }
            catch (Exception ex) { Logger.Log("GetParagraphCount", ex.Message); return 0; }
        }

        private string SafeDocName() { try { return doc.Name; } catch { return ""; } }

        /// <summary>
        /// Exact ordinal match on the time attribute; when several entries share a time, the first
        /// in document order is returned.
        /// </summary>
        public XElement FindVersion(string versionTime)
        {
            var versions = GetVersions();
            var version = versions.Elements("version").FirstOrDefault(x => x.Attribute("time")?.Value == versionTime);
            if (version == null) { Logger.Log("FindVersion", "not found: " + versionTime); throw new Exception(Lang.T("err.versionNotFound", versionTime)); }
            return version;
        }

        public void DeleteVersion(string versionTime)
        {
            DeleteVersion(doc.CustomXMLParts, versionTime);
            Logger.Log("DeleteVersion", "deleted: " + versionTime + " (" + doc.Name + ")");
        }

        /// <summary>
        /// Rebuilds the list without every entry whose time matches, so duplicates of that time all
        /// go. An unknown time rewrites the list unchanged, and passing "" removes entries that
        /// have no time attribute.
        /// </summary>
        public static void DeleteVersion(CustomXMLParts parts, string versionTime)
        {
            var versions = GetVersions(parts);
            var keep = new XElement("versions");
            foreach (var v in versions.Elements("version"))
            {
                var t = v.Attribute("time")?.Value ?? "";
                if (!string.Equals(t, versionTime, StringComparison.Ordinal)) keep.Add(v);
            }
            WriteVersions(parts, keep);
        }

        public void ApplyRestore(XElement v, bool preserveHistory = true)
        {
            // The file copy takes precedence whenever present; contentXml is used only for entries
            // without one.
            string docx = v.Element("docx")?.Value ?? "";
            string time = v.Attribute("time")?.Value ?? "";

            if (!string.IsNullOrEmpty(docx))
            {
                // A GUID name keeps concurrent restores from colliding in the temp folder.
                string tmp = Path.Combine(Path.GetTempPath(), "oxmlgit_restore_" + Guid.NewGuid().ToString("N") + ".docx");
                try
                {
                    File.WriteAllBytes(tmp, DecompressB64(docx));
                    Document restored = app.Documents.Open(tmp);
                    string currentFull = doc.FullName;
                    string comment = v.Element("comment")?.Value ?? "";
                    // The history is captured as a string before Close, because the old document's
                    // parts can no longer be read afterwards.
                    string savedHistory = doc.CustomXMLParts.Count > 0 ? GetVersions().ToString() : "";
                    // Unsaved edits in the current document are discarded, and the restored copy
                    // becomes the active one.
                    doc.Close(WdSaveOptions.wdDoNotSaveChanges);
                    restored.Activate();
                    // Saved under a new name beside the original file, so the original on disk is
                    // not overwritten.
                    TrySaveAsWithCommitName(t => restored.SaveAs2(t), currentFull, comment, ".docx");
                    doc = restored;
                    // Without this, the restored document would keep only the history embedded in
                    // it when that version was saved.
                    CarryHistory(doc.CustomXMLParts, savedHistory, preserveHistory);
                    Logger.Log("ApplyRestore", "restored(binary): " + time);
                }
                finally
                {
                    // Errors while deleting the temp file are ignored.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
                return;
            }

            string contentXml = v.Element("contentXml")?.Value ?? "";
            if (!string.IsNullOrEmpty(contentXml))
            {
                // The text path edits the current document in place. Selection belongs to the
                // active window, so doc is expected to be the active document.
                string wordxml = Encoding.UTF8.GetString(DecompressB64(contentXml));
                doc.Content.Delete();
                app.Selection.Collapse(WdCollapseDirection.wdCollapseStart);
                app.Selection.InsertXML(wordxml);
                // Brings the paragraph count back down toward the stored count, since inserting
                // may leave extra blank paragraphs.
                TrimTrailingEmptyParagraphs(v);
                Logger.Log("ApplyRestore", "restored(xml): " + time);
                return;
            }

            // Reached when the entry has neither a file copy nor XML content.
            throw new Exception(Lang.T("err.versionNoContent", time));
        }

        /// <summary>
        /// After a binary restore, writes the history captured from the closed document into the
        /// restored one, or clears it for a checkout (preserveHistory false).
        /// </summary>
        public static void CarryHistory(CustomXMLParts parts, string savedHistory, bool preserveHistory)
        {
            // There are three cases: preserve with captured history writes it, preserve with none
            // leaves the restored file's own history, and not preserving writes an empty list.
            // Failures are only logged.
            if (preserveHistory && !string.IsNullOrEmpty(savedHistory))
            {
                try { WriteVersions(parts, XElement.Parse(savedHistory)); }
                catch (Exception hex) { Logger.Log("ApplyRestore", "history transplant failed: " + hex.Message); }
            }
            else if (!preserveHistory)
            {
                try { WriteVersions(parts, new XElement("versions")); }
                catch (Exception cex) { Logger.Log("ApplyRestore", "history clear failed: " + cex.Message); }
            }
        }

        private void TrimTrailingEmptyParagraphs(XElement v)
        {
            // A missing or unparsable paraCount leaves 0, and nothing is trimmed.
            int target = 0;
            int.TryParse(v.Element("paraCount")?.Value ?? "", out target);
            if (target <= 0) return;
            // Example: with a target of 3 and 5 paragraphs whose last two are blank, two passes
            // delete them and the loop ends at 3.
            while (doc.Paragraphs.Count > target)
            {
                // Paragraphs is indexed from 1, so index Count is the last paragraph.
                var p = doc.Paragraphs[doc.Paragraphs.Count];
                string t = "";
                try { t = p.Range.Text ?? ""; } catch { }
                // Trimming stops at the first non-blank last paragraph, so real content is never
                // removed even if the count is still above the target. Word keeps the document's
                // final paragraph mark, so a blank last paragraph goes with the mark before it.
                if (string.IsNullOrWhiteSpace(t.Trim())) doc.Range(p.Range.Start - 1, p.Range.End - 1).Delete();
                else break;
            }
        }

        /// <summary>
        /// Example: "Report.docx" with comment "a/b" turns into a tag like "a_b", the "file.name"
        /// template builds the title, and " (1)", " (2)" and so on are added until the name is
        /// free. A document never saved has no folder, so the temp path is used.
        /// </summary>
        public static void TrySaveAsWithCommitName(Action<string> saveAs, string currentFull, string comment, string extension)
        {
            try
            {
                string folder = Path.GetDirectoryName(currentFull);
                if (string.IsNullOrEmpty(folder)) folder = Path.GetTempPath();
                string baseName = Path.GetFileNameWithoutExtension(currentFull);
                if (string.IsNullOrEmpty(baseName)) baseName = "doc";
                string tag = string.IsNullOrWhiteSpace(comment) ? "" : comment.Trim();
                // Invalid file-name characters become underscores so the comment can't break the
                // path.
                foreach (char c in Path.GetInvalidFileNameChars()) tag = tag.Replace(c, '_');
                string fileTitle = string.IsNullOrEmpty(tag) ? baseName : Lang.T("file.name", baseName, tag);
                string target = Path.Combine(folder, fileTitle + extension);
                int n = 1;
                while (File.Exists(target)) { target = Path.Combine(folder, fileTitle + " (" + n + ")" + extension); n++; }
                saveAs(target);
                Logger.Log("TrySaveAsWithCommitName", "saved as: " + target);
            }
            catch (Exception ex) { Logger.Log("TrySaveAsWithCommitName", "SaveAs failed: " + ex.Message); throw; }
        }

        /// <summary>
        /// Returns null when the check passes, else a localized message. For file-copy entries, the
        /// text hash is checked only if one was stored, then both shape counts must match. For XML
        /// entries, a missing hash is accepted as legacy, then the hash and any positive paraCount
        /// must match.
        /// </summary>
        public string VerifyRestore(XElement v)
        {
            string docx = v.Element("docx")?.Value ?? "";
            if (!string.IsNullOrEmpty(docx))
            {
                string stored = v.Element("hashText")?.Value ?? "";
                if (stored.Length > 0)
                {
                    string curHash = Sha256(B64(GetDocumentText()));
                    if (curHash != stored)
                    {
                        string err = Lang.T("err.binHashMismatch", stored.Substring(0, 16), curHash.Substring(0, 16)); Logger.Log("VerifyRestore", "FAILED: " + err); return err;
                    }
                }
                // Missing count elements parse as 0, so they only pass if the document also has no
                // shapes.
                int inlineShapeCount = 0, shapeCount = 0; int.TryParse(v.Element("inlineShapeCount")?.Value ?? "", out inlineShapeCount); int.TryParse(v.Element("shapeCount")?.Value ?? "", out shapeCount);
                if (inlineShapeCount != GetInlineShapeCount() || shapeCount != GetShapeCount())
                {
                    string err = Lang.T("err.binImageMismatch", inlineShapeCount, shapeCount, GetInlineShapeCount(), GetShapeCount()); Logger.Log("VerifyRestore", "FAILED: " + err); return err;
                }
                Logger.Log("VerifyRestore", "ok(binary): " + v.Attribute("time")?.Value); return null;
            }

            string storedHash = v.Element("hashText")?.Value ?? "";
            if (storedHash.Length == 0) { Logger.Log("VerifyRestore", "legacy (no hash): " + v.Attribute("time")?.Value); return null; }
            string currentHash = Sha256(B64(GetDocumentText()));
            if (currentHash != storedHash) { string err = Lang.T("err.hashMismatch", storedHash.Substring(0, 16), currentHash.Substring(0, 16)); Logger.Log("VerifyRestore", "FAILED: " + err); return err; }
            int target = 0;
            int.TryParse(v.Element("paraCount")?.Value ?? "", out target);
            if (target > 0)
            {
                int paraCount = GetParagraphCount();
                if (paraCount != target) { string err = Lang.T("err.paraMismatch", target, paraCount); Logger.Log("VerifyRestore", "FAILED: " + err); return err; }
            }
            Logger.Log("VerifyRestore", "ok: " + v.Attribute("time")?.Value);
            return null;
        }

        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
        private static string Utf8(string b64) { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
        /// <summary>
        /// Raw Deflate; the "Z1:" prefix tells DecompressB64 the value is compressed.
        /// </summary>
        private static string CompressB64(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the deflate stream is disposed, which flushes
                // its final block before ToArray.
                using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                    ds.Write(data, 0, data.Length);
                return "Z1:" + Convert.ToBase64String(ms.ToArray());
            }
        }
        public static byte[] DecompressB64(string b64)
        {
            if (b64.StartsWith("Z1:", StringComparison.Ordinal))
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(b64.Substring(3))))
                using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var o = new MemoryStream()) { ds.CopyTo(o); return o.ToArray(); }
            }
            // Values without the prefix are read as plain base64, without decompressing.
            return Convert.FromBase64String(b64);
        }
        private static string SaveDocxBytes(Document target)
        {
            // If FullName is unavailable, the empty path fails the File.Exists check below and the
            // method throws.
            string path = ""; try { path = target.FullName; } catch { }
            return SaveDocxBytes(path, () => target.Saved, () => target.Save());
        }

        /// <summary>The bytes of the file at path, compressed, after save when saved reports pending edits.</summary>
        public static string SaveDocxBytes(string path, Func<bool> saved, Action save)
        {
            if (!File.Exists(path)) throw new FileNotFoundException(Lang.T("err.binNoSave", path));
            // Saving first makes the bytes match the current edits; a failed save is only logged,
            // so the bytes may be the last saved state.
            try { if (!saved()) save(); } catch (Exception ex) { Logger.Log("SaveDocxBytes", "Save failed: " + ex.Message); }
            byte[] bytes;
            // FileShare.ReadWrite lets the file be read while Word holds it open.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var ms = new MemoryStream()) { fs.CopyTo(ms); bytes = ms.ToArray(); }
            return CompressB64(bytes);
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of the string and returns 64 lowercase hex characters.
        /// </summary>
        private static string Sha256(string b64)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            { var h = sha.ComputeHash(Encoding.UTF8.GetBytes(b64)); return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant(); }
        }
    }
}
