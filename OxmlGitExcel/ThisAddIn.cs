/*
 * Excel COM add-in that keeps the host Application object from the connection callback and
 * supplies a ribbon whose buttons call the save, restore, delete and contact handlers below. Each
 * version handler gets the active workbook and builds a fresh ExcelOxmlGitCore around it. It then
 * reads or changes that workbook's version list, an XElement whose "version" children carry a
 * "time" attribute and "comment" and "docx" elements, through dialogs. Every ribbon handler
 * catches all exceptions and logs them under its own name. Saving depends on the stored license:
 * without a valid one, a workbook can only be saved while it has fewer than three versions. All
 * text shown to the user comes from Lang.T keys.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Extensibility;
using OxmlGit;

namespace OxmlGitExcel
{
    /// <summary>
    /// These COM attributes let Office create the add-in by its ProgId; the GUID is the class
    /// identity used at registration, so changing it leaves any existing registration pointing at a
    /// different class.
    /// </summary>
    [ComVisible(true)]
    [Guid("6F3D9A2B-8E4C-4B5F-A7D1-2C9E4F5A6B7D")]
    [ProgId("OxmlGitExcel.AddIn")]
    public class ThisAddIn : IDTExtensibility2, Office.IRibbonExtensibility
    {
        /// <summary>
        /// Set in OnConnection and cleared in OnDisconnection; while it is null, GetActiveWorkbook
        /// returns null and every handler reports that no document is open.
        /// </summary>
        private Excel.Application excelApp;

        /// <summary>
        /// Fills the customUI markup with string.Format: {0} to {3} are the group and button
        /// labels, {4} is used twice (the support group and its button), and {5} is the tab label.
        /// Any literal brace added to the markup must be doubled. Each onAction value must match a
        /// public method of this class, because Office calls the callbacks by name.
        /// </summary>
        private string GetRibbonXml()
        {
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

        /// <summary>
        /// The host object is cast straight to Excel.Application, so the add-in only works when
        /// loaded by Excel.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            excelApp = (Excel.Application)application;
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            excelApp = null;
        }

        /// <summary>
        /// These callbacks are required by IDTExtensibility2 but have nothing to do here.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { }
        public void OnBeginShutdown(ref Array custom) { }

        /// <summary>
        /// RibbonID is ignored, so every ribbon Office asks for gets the same markup.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            return GetRibbonXml();
        }

        /// <summary>
        /// Cancelling the comment dialog (a null comment) stops without saving; an empty comment is
        /// still saved.
        /// </summary>
        public void OnSaveVersion(Office.IRibbonControl control)
        {
            try
            {
                // ライセンスチェック
                var licenseResult = LicenseManager.VerifyStored();
                // Unlicensed path: the core is built first because the existing versions must be
                // counted. For example, with one saved version the notice reports 3 - 1 = 2
                // remaining before this save goes ahead; once three exist, saving is refused with
                // the license message.
                if (licenseResult.Status != LicenseManager.LicenseStatus.Valid)
                {
                    Excel.Workbook wb = GetActiveWorkbook();
                    if (wb == null) { OxmlGitDialogs.ShowError(Lang.T("save.noDocument")); return; }
                    var tempCore = new ExcelOxmlGitCore(excelApp, wb);
                    var versions = tempCore.GetVersions();
                    int count = versions.Elements("version").Count();
                    if (count >= 3)
                    {
                        OxmlGitDialogs.ShowError(Lang.T("save.licenseInvalid", licenseResult.Message), Lang.T("app.licenseTitle"));
                        return;
                    }
                    OxmlGitDialogs.ShowInfo(Lang.T("save.trial", 3 - count), Lang.T("app.licenseTitle"));
                    string comment = OxmlGitDialogs.ShowCommentDialog();
                    if (comment == null) return;
                    tempCore.SaveVersion(comment);
                    OxmlGitDialogs.ShowInfo(Lang.T("save.completed", comment));
                    return;
                }

                // Licensed path: no version limit, so the version list is never read.
                Excel.Workbook activeWorkbook = GetActiveWorkbook();
                if (activeWorkbook == null) { OxmlGitDialogs.ShowError(Lang.T("save.noDocument")); return; }
                string comment2 = OxmlGitDialogs.ShowCommentDialog();
                if (comment2 == null) return;
                var core = new ExcelOxmlGitCore(excelApp, activeWorkbook);
                core.SaveVersion(comment2);
                OxmlGitDialogs.ShowInfo(Lang.T("save.completed", comment2));
            }
            catch (Exception ex)
            {
                Logger.Log("OnSaveVersion", ex.ToString());
                OxmlGitDialogs.ShowError(Lang.T("save.failed", ex.Message));
            }
        }

        /// <summary>
        /// The dialog gets the version list and the unsaved flag, and returns null on cancel.
        /// Otherwise it returns the chosen version element and whether a complete restore was
        /// requested.
        /// </summary>
        public void OnRestoreVersion(Office.IRibbonControl control)
        {
            try
            {
                Excel.Workbook activeWorkbook = GetActiveWorkbook();
                if (activeWorkbook == null)
                {
                    OxmlGitDialogs.ShowError(Lang.T("restore.noDocument"));
                    return;
                }
                var core = new ExcelOxmlGitCore(excelApp, activeWorkbook);
                bool isUnsaved = false;
                // If reading Saved throws, the workbook is treated as saved, so the extra
                // unsaved-changes warning is left out of the confirmation.
                try { isUnsaved = !((Excel._Workbook)activeWorkbook).Saved; } catch { }
                var result = OxmlGitDialogs.ShowRestoreDialog(core.GetVersions(), isUnsaved);
                if (result == null) return;

                XElement selected = result.Item1;
                bool completeRestore = result.Item2;

                // Missing attributes or elements become empty strings, so the confirmation text
                // can still be built from an incomplete version entry.
                string time = selected.Attribute("time")?.Value ?? "";
                string comment = selected.Element("comment")?.Value ?? "";
                string docx = selected.Element("docx")?.Value ?? "";
                // A version with a non-empty docx element is shown as binary mode; anything else
                // is shown as text mode.
                string modeLabel = !string.IsNullOrEmpty(docx) ? Lang.T("mode.binary") : Lang.T("mode.text");

                // The checkout prefix appears only for a complete restore; otherwise an empty
                // string fills that slot.
                string confirmMsg = Lang.T("restore.confirm", completeRestore ? Lang.T("restore.checkoutPrefix") : "", time, comment, modeLabel);
                if (isUnsaved) confirmMsg += "\r\n\r\n" + Lang.T("restore.unsavedWarning");
                if (!OxmlGitDialogs.Confirm(confirmMsg, null)) return;

                // The second argument is the inverse of the complete-restore choice.
                core.ApplyRestore(selected, !completeRestore);
                // VerifyRestore returns null on success or a message otherwise; the completion
                // notice is shown only after a null result.
                string verifyError = core.VerifyRestore(selected);
                if (verifyError != null)
                {
                    OxmlGitDialogs.ShowError(Lang.T("restore.verifyFailed", verifyError));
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

        public void OnDeleteVersion(Office.IRibbonControl control)
        {
            try
            {
                Excel.Workbook activeWorkbook = GetActiveWorkbook();
                if (activeWorkbook == null) { OxmlGitDialogs.ShowError(Lang.T("delete.noDocument")); return; }
                var core = new ExcelOxmlGitCore(excelApp, activeWorkbook);
                XElement versions = core.GetVersions();
                // A null or empty version list ends here with a notice, so the delete dialog is
                // never opened with nothing to choose.
                if (versions == null || !versions.HasElements)
                {
                    OxmlGitDialogs.ShowInfo(Lang.T("delete.noVersions"));
                    return;
                }

                XElement selected = OxmlGitDialogs.ShowDeleteDialog(versions);
                if (selected == null) return;

                string time = selected.Attribute("time")?.Value ?? "";
                string comment = selected.Element("comment")?.Value ?? "";
                string confirmMsg = Lang.T("delete.confirm", time, comment);
                if (!OxmlGitDialogs.Confirm(confirmMsg, Lang.T("app.deleteConfirmTitle"))) return;

                // The version is identified only by its time attribute string; if that attribute
                // is missing, an empty string is passed.
                core.DeleteVersion(time);
                OxmlGitDialogs.ShowInfo(Lang.T("delete.completed", time));
            }
            catch (Exception ex)
            {
                Logger.Log("OnDeleteVersion", ex.ToString());
                OxmlGitDialogs.ShowError(Lang.T("delete.failed", ex.Message));
            }
        }

        /// <summary>
        /// Returns null when not connected or when reading ActiveWorkbook throws; callers treat
        /// null as no open document.
        /// </summary>
        private Excel.Workbook GetActiveWorkbook()
        {
            if (excelApp == null) return null;
            try { return excelApp.ActiveWorkbook; } catch { return null; }
        }

        /// <summary>
        /// Builds a fixed-size modal support dialog. The running y value stacks the controls at 18,
        /// 52, 80, 108, 142, 172 and 212, so the close button ends at 242 inside the 300-pixel
        /// client height.
        /// </summary>
        public void OnContact(Office.IRibbonControl control)
        {
            try
            {
                using (var form = new Form())
                {
                    form.Text = Lang.T("support.title");
                    form.ClientSize = new Size(340, 300);
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    form.MaximizeBox = false;
                    form.MinimizeBox = false;

                    var y = 18;
                    var title = new Label
                    {
                        Text = Lang.T("app.supportTitle"),
                        Location = new Point(16, y),
                        Size = new Size(308, 24),
                        Font = new Font("Meiryo UI", 11f, FontStyle.Bold)
                    };
                    y += 34;
                    var company = new Label
                    {
                        Text = Lang.T("support.company"),
                        Location = new Point(16, y),
                        Size = new Size(308, 22),
                        Font = new Font("Meiryo UI", 9f)
                    };
                    y += 28;
                    var emailLabel = new LinkLabel
                    {
                        Text = Lang.T("support.contact"),
                        Location = new Point(16, y),
                        Size = new Size(308, 22),
                        Font = new Font("Meiryo UI", 9f)
                    };
                    // Opens a mailto link through the shell, which hands it to the default mail
                    // client.
                    emailLabel.LinkClicked += (s, e) =>
                        System.Diagnostics.Process.Start("mailto:info@vendor.example?subject=DocSnap%20%E3%81%8A%E5%95%8F%E3%81%84%E5%90%88%E3%82%8F%E3%81%9B");
                    y += 28;
                    var webLabel = new LinkLabel
                    {
                        Text = Lang.T("support.web"),
                        Location = new Point(16, y),
                        Size = new Size(308, 22),
                        Font = new Font("Meiryo UI", 9f)
                    };
                    // Opens the web link in the default browser through the shell.
                    webLabel.LinkClicked += (s, e) =>
                        System.Diagnostics.Process.Start("https://vendor.example");
                    y += 34;
                    var licenseLabel = new Label
                    {
                        Text = Lang.T("support.licenseState"),
                        Location = new Point(16, y),
                        Size = new Size(308, 22),
                        Font = new Font("Meiryo UI", 9f, FontStyle.Bold)
                    };
                    y += 30;
                    var licenseBtn = new Button
                    {
                        Text = Lang.T("btn.license"),
                        Location = new Point(16, y),
                        Size = new Size(120, 30)
                    };
                    y += 40;
                    var okBtn = new Button
                    {
                        Text = Lang.T("btn.close"),
                        Location = new Point(230, y),
                        Size = new Size(90, 30),
                        DialogResult = DialogResult.OK
                    };

                    // Sets the label from the stored license before the dialog is shown, so it is
                    // correct on first display.
                    RefreshLicenseLabel(licenseLabel);

                    // A blank entry is ignored, and the key is trimmed before it is verified. Only
                    // a valid result is stored, and the value saved is result.LicenseKey rather
                    // than the raw input. The label is refreshed after saving so it shows the
                    // newly stored state.
                    licenseBtn.Click += (s, e) =>
                    {
                        try
                        {
                            string key = OxmlGitDialogs.ShowLicenseDialog();
                            if (string.IsNullOrWhiteSpace(key)) return;
                            var result = LicenseManager.Verify(key.Trim());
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

                    form.Controls.Add(title);
                    form.Controls.Add(company);
                    form.Controls.Add(emailLabel);
                    form.Controls.Add(webLabel);
                    form.Controls.Add(licenseLabel);
                    form.Controls.Add(licenseBtn);
                    form.Controls.Add(okBtn);
                    // The close button is both the accept and the cancel button, so Enter and
                    // Escape both close the dialog.
                    form.AcceptButton = okBtn;
                    form.CancelButton = okBtn;
                    // ShowDialog blocks until the dialog is closed; the using block then disposes
                    // the form and the controls it contains.
                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged, with no error dialog, unlike the version
                // handlers.
                Logger.Log("OnContact", ex.ToString());
            }
        }

        /// <summary>
        /// Checks the stored license again instead of taking a result as a parameter, so it shows
        /// what was saved. Valid shows the valid text in forest green; every other status shows the
        /// invalid text in dark red.
        /// </summary>
        private static void RefreshLicenseLabel(Label label)
        {
            var r = LicenseManager.VerifyStored();
            if (r.Status == LicenseManager.LicenseStatus.Valid)
                label.Text = Lang.T("license.valid");
            else
                label.Text = Lang.T("license.invalid");
            label.ForeColor = r.Status == LicenseManager.LicenseStatus.Valid
                ? System.Drawing.Color.ForestGreen : System.Drawing.Color.DarkRed;
        }
    }
}
