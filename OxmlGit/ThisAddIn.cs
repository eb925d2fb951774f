/*
 * Adds a ribbon tab to Word and routes its buttons to saving, restoring and deleting versions of
 * the active document, plus a support and license dialog. Word passes its Application object to
 * OnConnection, which keeps it in wordApp. Each version callback then gets the active document
 * through GetActiveDoc and wraps it in a new OxmlGitCore for that one action. Saving depends on
 * the stored license: without a valid one, a document can gain versions only while it holds fewer
 * than three. The ribbon callbacks catch and log their own exceptions, and the three version
 * callbacks also show an error message.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
namespace OxmlGit
{
    /// <summary>
    /// The COM attributes give the class a fixed class ID and ProgId that Office uses to register
    /// and create it, so changing them means existing registrations no longer match.
    /// </summary>
    [ComVisible(true)]
    [Guid("4E2C8F1A-5D7B-4A3E-9B6C-1F8D2E3A4B5C")]
    [ProgId("OxmlGit.AddIn")]
    public class ThisAddIn : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Set in OnConnection and cleared in OnDisconnection; while it is null, GetActiveDoc
        /// returns null and every version command reports that no document is open.
        /// </summary>
        private Microsoft.Office.Interop.Word.Application wordApp;

        /// <summary>
        /// As a static field initializer, this is assigned before the static constructor body runs,
        /// so WriteLog can already use it there.
        /// </summary>
        private static readonly string LogDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DocSnap");

        // ---- Ribbon XML ----
        
        private string GetRibbonXml()
        {
            // The placeholders are {0} for the group label, {1} to {3} for the version buttons,
            // {4} for both the support group and its button, and {5} for the tab; doubled quotes
            // are how a verbatim string holds a quote. Each onAction names a public method below
            // that takes an IRibbonControl, and Office calls it by that name, so renaming either
            // side breaks the button.
            return string.Format(@"<customUI xmlns=""http://schemas.microsoft.com/office/2006/01/customui"">
       <ribbon>
         <tabs>
           <tab id=""tabOxmlGit"" label=""{5}"">
             <group id=""grpOxmlGit"" label=""{0}"">
               <button id=""btnSave"" label=""{1}"" size=""large"" imageMso=""FileSave"" onAction=""OnSaveVersion""/>
               <button id=""btnRestore"" label=""{2}"" size=""large"" imageMso=""FileOpen"" onAction=""OnRestoreVersion""/>
               <button id=""btnDelete"" label=""{3}"" size=""large"" imageMso=""Delete"" onAction=""OnDeleteVersion""/>
             </group>
             <group id=""grpContact"" label=""{4}"">
               <button id=""btnContact"" label=""{4}"" size=""large"" imageMso=""Info"" onAction=""OnContact""/>
             </group>
           </tab>
         </tabs>
       </ribbon>
     </customUI>",
                Lang.T("group.version"),
                Lang.T("btn.save"),
                Lang.T("btn.restore"),
                Lang.T("btn.delete"),
                Lang.T("btn.support"),
                Lang.T("tab.docsnap"));
        }
        // =============================
        // Logging
        // =============================

        static ThisAddIn()
        {
            // Runs once, before the class is first used; the outer catch keeps any failure inside,
            // because an exception leaving a static constructor would make the whole type
            // unusable.
            try
            {
                WriteLog("=== DocSnap AddIn Startup ===");
                WriteLog("CLR: " + Environment.Version);
                WriteLog("OS: " + Environment.OSVersion);
                WriteLog("Framework: " + RuntimeEnvironment.GetRuntimeDirectory());
                // The assembly lookups have their own catch so that a failure there still lets the
                // final success line be written.
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    WriteLog("DLL: " + asm.Location);
                    WriteLog("FullName: " + asm.FullName);
                    WriteLog("CodeBase: " + asm.CodeBase);
                }
                catch (Exception asmEx)
                {
                    WriteLog("Assembly info failed: " + asmEx.Message);
                }
                WriteLog("Static ctor OK");
            }
            catch (Exception ex)
            {
                // Try one more time to log it
                try { WriteLog("Static ctor ERROR: " + ex); } catch { }
            }
        }

        /// <summary>
        /// Creates the folder if needed and appends one line, stamped to the millisecond, per call;
        /// every exception, such as a locked log file, is swallowed so that logging cannot
        /// interrupt its caller.
        /// </summary>
        private static void WriteLog(string msg)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                string path = Path.Combine(LogDir, "addin.log");
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                File.AppendAllText(path, $"[{ts}] {msg}{Environment.NewLine}");
            }
            catch { }
        }

        // =============================
        // IDTExtensibility2
        // =============================

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                WriteLog("OnConnection START");
                wordApp = (Microsoft.Office.Interop.Word.Application)application;
                WriteLog("OnConnection OK");
            }
            catch (Exception ex)
            {
                WriteLog("OnConnection ERROR: " + ex.GetType().Name + ": " + ex.Message);
                WriteLog(ex.StackTrace ?? "");
                // Rethrows after logging so that Word sees the connect failure instead of loading
                // the add-in with wordApp unset.
                throw;
            }
        }

        /// <summary>
        /// Only drops the reference; later callbacks find no document instead of touching a
        /// released Word object.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            wordApp = null;
        }

        /// <summary>
        /// These members have no work here but must exist to satisfy IDTExtensibility2.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { }
        public void OnBeginShutdown(ref Array custom) { }

        // ---- IRibbonExtensibility ----
        public string GetCustomUI(string RibbonID)
        {
            // RibbonID is ignored, so the same markup is returned for every ribbon Word asks
            // about.
            return GetRibbonXml();
        }

        // ---- Ribbon callbacks ----

        public void OnSaveVersion(IRibbonControl control)
        {
            try
            {
                // Without a valid stored license, the trial branch runs and always returns before
                // the licensed code below it.
                var verdict = LicenseManager.VerifyStored();
                if (verdict.Status != LicenseManager.LicenseStatus.Valid)
                {
                    var probeDoc = GetActiveDoc();
                    if (probeDoc == null) { OxmlGitDialogs.ShowError(Lang.T("save.noDocument")); return; }
                    // The same core object that counts the versions also does the trial save, so
                    // the document is wrapped only once.
                    var probe = new OxmlGitCore(wordApp, probeDoc);
                    // Counts the version elements already stored. For example, with 1 existing
                    // version the trial message is given 3 - 1 = 2; with 3 or more, the save is
                    // refused and the license verdict's message is shown instead.
                    int verCount = probe.GetVersions().Elements("version").Count();
                    if (verCount >= 3)
                    {
                        OxmlGitDialogs.ShowError(
                            Lang.T("save.licenseInvalid", verdict.Message),
                            Lang.T("app.licenseTitle"));
                        return;
                    }
                    OxmlGitDialogs.ShowInfo(
                        Lang.T("save.trial", 3 - verCount),
                        Lang.T("app.licenseTitle"));

                    string trialComment = OxmlGitDialogs.ShowCommentDialog();
                    // A null comment means the dialog was cancelled, and nothing is saved.
                    if (trialComment == null) return;

                    probe.SaveVersion(trialComment);
                    OxmlGitDialogs.ShowInfo(Lang.T("save.completed", trialComment));
                    return;
                }

                // Licensed path: the same comment-and-save steps as the trial, but with no limit
                // on the number of versions.
                var doc = GetActiveDoc();
                if (doc == null) { OxmlGitDialogs.ShowError(Lang.T("save.noDocument")); return; }

                string comment = OxmlGitDialogs.ShowCommentDialog();
                if (comment == null) return;

                var core = new OxmlGitCore(wordApp, doc);
                core.SaveVersion(comment);
                OxmlGitDialogs.ShowInfo(Lang.T("save.completed", comment));
            }
            catch (Exception ex)
            {
                Logger.Log("OnSaveVersion", ex.ToString());
                OxmlGitDialogs.ShowError(Lang.T("save.failed", ex.Message));
            }
        }

        public void OnRestoreVersion(IRibbonControl control)
        {
            try
            {
                var doc = GetActiveDoc();
                if (doc == null) { OxmlGitDialogs.ShowError(Lang.T("restore.noDocument")); return; }

                var core = new OxmlGitCore(wordApp, doc);
                bool unsaved = false;
                // If reading Saved throws, the document is treated as saved and no unsaved-changes
                // warning is added.
                try { unsaved = !doc.Saved; } catch { }
                // The dialog returns null on cancel; otherwise it returns the chosen version
                // element paired with a flag that the user set.
                var choice = OxmlGitDialogs.ShowRestoreDialog(core.GetVersions(), unsaved);
                if (choice == null) return;

                var verEl = choice.Item1;
                bool backup = choice.Item2;

                string timeStr = verEl.Attribute("time")?.Value ?? "";
                string comment = verEl.Element("comment")?.Value ?? "";
                // The mode label reads binary when the version has a non-empty docx element and
                // xml otherwise; it only changes the confirmation text.
                string mode = !string.IsNullOrEmpty(verEl.Element("docx")?.Value ?? "") ? Lang.T("mode.binary") : Lang.T("mode.xml");

                // The prefix is filled in only when the flag is set; a missing time attribute or
                // comment shows as empty text.
                string msg = Lang.T("restore.confirm", backup ? Lang.T("restore.checkoutPrefix") : "", timeStr, comment, mode);
                if (unsaved) msg += "\r\n\r\n" + Lang.T("restore.unsavedWarning");
                if (!OxmlGitDialogs.Confirm(msg)) return;

                // Runs only after confirmation, and passes the dialog flag negated.
                core.ApplyRestore(verEl, !backup);

                // A null result means the check passed; otherwise the returned text is shown in
                // place of the success message.
                string verifyMsg = core.VerifyRestore(verEl);
                if (verifyMsg != null)
                {
                    OxmlGitDialogs.ShowError(Lang.T("restore.verifyFailed", verifyMsg));
                    return;
                }

                OxmlGitDialogs.ShowInfo(Lang.T("restore.completed"));
            }
            catch (Exception ex)
            {
                Logger.Log("OnRestoreVersion", ex.ToString());
                OxmlGitDialogs.ShowError(Lang.T("restore.failed", ex.Message));
            }
        }

        public void OnDeleteVersion(IRibbonControl control)
        {
            try
            {
                var doc = GetActiveDoc();
                if (doc == null) { OxmlGitDialogs.ShowError(Lang.T("delete.noDocument")); return; }

                var core = new OxmlGitCore(wordApp, doc);
                var versions = core.GetVersions();
                // Checks for both null and an element with no children, so the delete dialog never
                // opens on an empty list.
                if (versions == null || !versions.HasElements)
                {
                    OxmlGitDialogs.ShowInfo(Lang.T("delete.noVersions"));
                    return;
                }

                var selected = OxmlGitDialogs.ShowDeleteDialog(versions);
                if (selected == null) return;

                string timeStr = selected.Attribute("time")?.Value ?? "";
                string comment = selected.Element("comment")?.Value ?? "";
                string msg = Lang.T("delete.confirm", timeStr, comment);
                if (!OxmlGitDialogs.Confirm(msg, Lang.T("app.deleteConfirmTitle"))) return;

                // The version is identified by its time attribute string, the same value shown in
                // the confirmation; if that attribute is missing, an empty string is passed.
                core.DeleteVersion(timeStr);
                OxmlGitDialogs.ShowInfo(Lang.T("delete.completed", timeStr));
            }
            catch (Exception ex)
            {
                Logger.Log("OnDeleteVersion", ex.ToString());
                OxmlGitDialogs.ShowError(Lang.T("delete.failed", ex.Message));
            }
        }

        /// <summary>
        /// A null wordApp or any exception from ActiveDocument, for instance when no document is
        /// open, becomes null, and callers report that as no document.
        /// </summary>
        private Microsoft.Office.Interop.Word.Document GetActiveDoc()
        {
            if (wordApp == null) return null;
            try { return wordApp.ActiveDocument; }
            catch { return null; }
        }

        public void OnContact(IRibbonControl control)
        {
            try
            {
                // The using block disposes the form and its child controls after ShowDialog
                // returns.
                using (var form = new Form())
                {
                    form.Text = Lang.T("support.title");
                    form.ClientSize = new System.Drawing.Size(340, 300);
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    form.MaximizeBox = false;
                    form.MinimizeBox = false;

                    // y is the running top edge of the next control; adding each control's height
                    // plus a gap gives 18, 52, 80, 108, 142, 172 and 212.
                    int y = 18;

                    var titleLabel = new Label
                    {
                        Text = Lang.T("app.supportTitle"),
                        Location = new System.Drawing.Point(16, y),
                        Size = new System.Drawing.Size(308, 24),
                        Font = new System.Drawing.Font("Meiryo UI", 11, System.Drawing.FontStyle.Bold)
                    };
                    y += 34;

                    var companyLabel = new Label
                    {
                        Text = Lang.T("support.company"),
                        Location = new System.Drawing.Point(16, y),
                        Size = new System.Drawing.Size(308, 22),
                        Font = new System.Drawing.Font("Meiryo UI", 9)
                    };
                    y += 28;

                    var emailLink = new LinkLabel
                    {
                        Text = Lang.T("support.contact"),
                        Location = new System.Drawing.Point(16, y),
                        Size = new System.Drawing.Size(308, 22),
                        Font = new System.Drawing.Font("Meiryo UI", 9)
                    };
                    emailLink.LinkClicked += (s, e) =>
                    {
                        System.Diagnostics.Process.Start("mailto:info@vendor.example?subject=" +
                            Uri.EscapeDataString(Lang.T("mailto.subject")));
                    };
                    y += 28;

                    var webLink = new LinkLabel
                    {
                        Text = Lang.T("support.web"),
                        Location = new System.Drawing.Point(16, y),
                        Size = new System.Drawing.Size(308, 22),
                        Font = new System.Drawing.Font("Meiryo UI", 9)
                    };
                    webLink.LinkClicked += (s, e) =>
                    {
                        System.Diagnostics.Process.Start("https://vendor.example");
                    };
                    y += 34;

                    var licenseLabel = new Label
                    {
                        Text = Lang.T("support.licenseState"),
                        Location = new System.Drawing.Point(16, y),
                        Size = new System.Drawing.Size(308, 22),
                        Font = new System.Drawing.Font("Meiryo UI", 9, System.Drawing.FontStyle.Bold)
                    };
                    y += 30;

                    var licenseButton = new Button
                    {
                        Text = Lang.T("btn.license"),
                        Location = new System.Drawing.Point(16, y),
                        Size = new System.Drawing.Size(120, 30)
                    };
                    y += 40;

                    // At y = 212 and 30 high, the close button ends at 242, inside the 300-pixel
                    // client height, and at x 230 + 90 = 320 it stays inside the 340-pixel width.
                    var closeButton = new Button
                    {
                        Text = Lang.T("btn.close"),
                        Location = new System.Drawing.Point(230, y),
                        Size = new System.Drawing.Size(90, 30),
                        DialogResult = DialogResult.OK
                    };

                    // Sets the license text from the stored key before the form is shown.
                    RefreshLicenseLabel(licenseLabel);

                    // Only a Valid result is saved, and what gets stored is result.LicenseKey
                    // rather than the raw input; the label is refreshed so the open dialog shows
                    // the new state at once.
                    licenseButton.Click += (s, e) =>
                    {
                        try
                        {
                            string input = OxmlGitDialogs.ShowLicenseDialog();
                            if (string.IsNullOrWhiteSpace(input)) return;
                            var result = LicenseManager.Verify(input.Trim());
                            if (result.Status == LicenseManager.LicenseStatus.Valid)
                            {
                                LicenseManager.SaveKey(result.LicenseKey);
                                RefreshLicenseLabel(licenseLabel);
                                OxmlGitDialogs.ShowInfo(Lang.T("license.verifySuccess", result.Message), Lang.T("app.licenseTitle"));
                            }
                            else
                            {
                                OxmlGitDialogs.ShowError(Lang.T("license.verifyFailed", result.Message), Lang.T("app.licenseTitle"));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("OnContact.License", ex.ToString());
                            OxmlGitDialogs.ShowError(Lang.T("license.verifyError", ex.Message));
                        }
                    };

                    form.Controls.Add(titleLabel);
                    form.Controls.Add(companyLabel);
                    form.Controls.Add(emailLink);
                    form.Controls.Add(webLink);
                    form.Controls.Add(licenseLabel);
                    form.Controls.Add(licenseButton);
                    form.Controls.Add(closeButton);
                    // The close button is both accept and cancel button, so Enter and Esc dismiss
                    // the dialog; its DialogResult also closes the form on click.
                    form.AcceptButton = closeButton;
                    form.CancelButton = closeButton;

                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged; unlike the version commands, no error message is
                // shown.
                Logger.Log("OnContact", ex.ToString());
            }
        }

        /// <summary>
        /// Checks the stored key again on each call; only a Valid status shows green, and every
        /// other status shows the invalid text in red.
        /// </summary>
        private static void RefreshLicenseLabel(Label label)
        {
            var state = LicenseManager.VerifyStored();
            if (state.Status == LicenseManager.LicenseStatus.Valid)
                label.Text = Lang.T("license.valid");
            else
                label.Text = Lang.T("license.invalid");
            label.ForeColor = state.Status == LicenseManager.LicenseStatus.Valid
                ? System.Drawing.Color.ForestGreen
                : System.Drawing.Color.DarkRed;
        }
    }
}
