/*
 * Adds a COM add-in to PowerPoint that puts a custom ribbon tab in the host and sends its button
 * clicks to version save, restore and delete operations, which PowerPointOxmlGitCore runs on the
 * active presentation. The application object stored at connection is the only shared state. Each
 * callback gets the active presentation through it and creates a new engine for every click. The
 * save, restore and delete callbacks catch their own exceptions, log them under the callback's
 * name and show a localized failure message, so no error reaches the host. Saving checks a stored
 * license first, and the support dialog lets the user enter and store a key.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Extensibility;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace OxmlGitPowerPoint
{
    /// <summary>
    /// The fixed Guid and ProgId are how the class is identified once it is registered for COM, so
    /// changing either one makes it a different add-in to the host.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("8D4E0B3C-9F5D-4C6E-B8E2-3D0F5A6B7C8E")]
    [System.Runtime.InteropServices.ProgId("OxmlGitPowerPoint.AddIn")]
    public class ThisAddIn : IDTExtensibility2, Office.IRibbonExtensibility
    {
        /// <summary>
        /// Set in OnConnection and cleared in OnDisconnection; GetActivePresentation treats null as
        /// no presentation, so callbacks that arrive after disconnection show a no-document error
        /// instead of failing.
        /// </summary>
        private PowerPoint.Application pptApp;

        /// <summary>
        /// Placeholders 0 to 5 map, in order, to the group, save, restore, delete, support and tab
        /// strings; index 4 labels both the contact group and its button, and each onAction value
        /// must name a public callback method of this class.
        /// </summary>
        private string GetRibbonXml()
        {
            return String.Format(@"<customUI xmlns=""http://schemas.microsoft.com/office/2006/01/customui"">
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
    </customUI>", OxmlGit.Lang.T("group.version"), OxmlGit.Lang.T("btn.save"), OxmlGit.Lang.T("btn.restore"), OxmlGit.Lang.T("btn.delete"), OxmlGit.Lang.T("btn.support"), OxmlGit.Lang.T("tab.docsnap"));
        }

        /// <summary>
        /// The cast assumes the host passes a PowerPoint application object; if it passes anything
        /// else, the cast throws here.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            pptApp = (PowerPoint.Application)application;
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            pptApp = null;
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom) { }

        /// <summary>
        /// RibbonID is ignored, so the same tab markup is returned for every ribbon the host asks
        /// about.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            return GetRibbonXml();
        }

        // Ribbonコールバック（注意深く大文字小文字を守ります）
        public void OnSaveVersion(Office.IRibbonControl control)
        {
            // The license is checked before the presentation is looked up, so an unlicensed user
            // takes a separate trial path that exits early on every branch.
            try
            {
                OxmlGit.LicenseManager.LicenseResult license = OxmlGit.LicenseManager.VerifyStored();
                if (license.Status != OxmlGit.LicenseManager.LicenseStatus.Valid)
                {
                    PowerPoint.Presentation trialPresentation = GetActivePresentation();
                    if (trialPresentation == null)
                    {
                        OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("save.noDocument"));
                        return;
                    }

                    PowerPointOxmlGitCore trialEngine = new PowerPointOxmlGitCore(pptApp, trialPresentation);
                    // The trial allowance counts every stored version element, so deleting
                    // versions frees trial slots again.
                    int saved = trialEngine.GetVersions().Elements("version").Count();
                    // The trial allows three saves: with 1 version stored, the check passes and
                    // the message reports 3 - 1 = 2 left; with 3 stored, saving is refused and the
                    // license status message is shown.
                    if (saved >= 3)
                    {
                        OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("save.licenseInvalid", license.Message), OxmlGit.Lang.T("app.licenseTitle"));
                        return;
                    }

                    // The trial remaining count is shown before the comment dialog, so cancelling
                    // there leaves the count unchanged.
                    OxmlGit.OxmlGitDialogs.ShowInfo(OxmlGit.Lang.T("save.trial", 3 - saved), OxmlGit.Lang.T("app.licenseTitle"));
                    string trialComment = OxmlGit.OxmlGitDialogs.ShowCommentDialog();
                    if (trialComment == null) return;
                    trialEngine.SaveVersion(trialComment);
                    OxmlGit.OxmlGitDialogs.ShowInfo(OxmlGit.Lang.T("save.completed", trialComment));
                    return;
                }

                PowerPoint.Presentation pres = GetActivePresentation();
                if (pres == null)
                {
                    OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("save.noDocument"));
                    return;
                }

                string comment = OxmlGit.OxmlGitDialogs.ShowCommentDialog();
                if (comment == null) return;   // ← null なら「キャンセル」を表す慣習

                // The engine is built only after a non-null comment, so cancelling creates nothing
                // and writes nothing.
                PowerPointOxmlGitCore engine = new PowerPointOxmlGitCore(pptApp, pres);
                engine.SaveVersion(comment);

                OxmlGit.OxmlGitDialogs.ShowInfo(OxmlGit.Lang.T("save.completed", comment));
            }
            catch (Exception ex)
            {
                OxmlGit.Logger.Log("OnSaveVersion", ex.ToString());
                OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("save.failed", ex.Message));
            }
        }

        /// <summary>
        /// Restore reads the unsaved state, lets the user pick a version and a mode, confirms,
        /// applies it and then checks the result against the chosen version element.
        /// </summary>
        public void OnRestoreVersion(Office.IRibbonControl control)
        {
            try
            {
                PowerPoint.Presentation pres = GetActivePresentation();
                if (pres == null)
                {
                    OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("restore.noDocument"));
                    return;
                }

                PowerPointOxmlGitCore engine = new PowerPointOxmlGitCore(pptApp, pres);

                bool hasUnsaved = false;
                try
                {
                    // Only msoFalse counts as unsaved; any other tri-state value, or an exception,
                    // leaves the flag false and the extra warning is not shown.
                    hasUnsaved = (pres.Saved == Office.MsoTriState.msoFalse);
                }
                catch
                {
                    // Protected View 等で取得できない場合は安全側（=保存済み扱い）
                }

                // The dialog returns a tuple of the chosen version element and a checkout flag, or
                // null on cancel.
                var picked = OxmlGit.OxmlGitDialogs.ShowRestoreDialog(engine.GetVersions(), hasUnsaved);
                if (picked == null) return;

                XElement target = picked.Item1;
                bool asCheckout = picked.Item2;

                string time = target.Attribute("time")?.Value ?? "";
                string comment = target.Element("comment")?.Value ?? "";
                // A version whose pptx element is missing or empty is labelled text mode, and any
                // other is labelled binary mode; this only changes the confirmation text.
                string modeText = string.IsNullOrEmpty(target.Element("pptx")?.Value ?? "")
                    ? OxmlGit.Lang.T("mode.text")
                    : OxmlGit.Lang.T("mode.binary");

                string prefix = asCheckout ? OxmlGit.Lang.T("restore.checkoutPrefix") : "";
                string confirm = OxmlGit.Lang.T("restore.confirm", prefix, time, comment, modeText);
                if (hasUnsaved)
                    confirm += "\r\n\r\n" + OxmlGit.Lang.T("restore.unsavedWarning");

                bool ok = OxmlGit.OxmlGitDialogs.Confirm(confirm, null);
                if (!ok) return;

                // The second argument is the opposite of the checkout choice, so choosing checkout
                // passes false and a plain restore passes true.
                engine.ApplyRestore(target, !asCheckout);

                // VerifyRestore returns null when the restored presentation matches the target;
                // any other value is an error text shown to the user, though the restore has
                // already been applied by then.
                string verifyError = engine.VerifyRestore(target);
                if (verifyError != null)
                {
                    OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("restore.verifyFailed", verifyError));
                }
                else
                {
                    OxmlGit.OxmlGitDialogs.ShowInfo(OxmlGit.Lang.T("restore.completed"));
                }
            }
            catch (Exception ex)
            {
                OxmlGit.Logger.Log("OnRestoreVersion", ex.ToString());
                OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("restore.failed", ex.Message));
            }
        }

        public void OnDeleteVersion(Office.IRibbonControl control)
        {
            try
            {
                PowerPoint.Presentation pres = GetActivePresentation();
                if (pres == null)
                {
                    OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("delete.noDocument"));
                    return;
                }

                PowerPointOxmlGitCore engine = new PowerPointOxmlGitCore(pptApp, pres);

                XElement versions = engine.GetVersions();
                // A missing versions element, or one with no child elements, counts as no
                // versions, so the delete dialog never opens with an empty list.
                if (versions == null || !versions.HasElements)
                {
                    OxmlGit.OxmlGitDialogs.ShowInfo(OxmlGit.Lang.T("delete.noVersions"));
                    return;
                }

                XElement target = OxmlGit.OxmlGitDialogs.ShowDeleteDialog(versions);
                if (target == null) return;

                string time = target.Attribute("time")?.Value ?? "";
                string comment = target.Element("comment")?.Value ?? "";

                string confirm = OxmlGit.Lang.T("delete.confirm", time, comment);
                if (!OxmlGit.OxmlGitDialogs.Confirm(confirm, OxmlGit.Lang.T("app.deleteConfirmTitle"))) return;

                // The version is deleted by its time attribute value; an element without one
                // passes an empty string.
                engine.DeleteVersion(time);
                OxmlGit.OxmlGitDialogs.ShowInfo(OxmlGit.Lang.T("delete.completed", time));
            }
            catch (Exception ex)
            {
                OxmlGit.Logger.Log("OnDeleteVersion", ex.ToString());
                OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("delete.failed", ex.Message));
            }
        }

        /// <summary>
        /// Any exception from ActivePresentation, for example when no presentation is open, becomes
        /// null, so callers only need a null check.
        /// </summary>
        private PowerPoint.Presentation GetActivePresentation()
        {
            if (pptApp == null) return null;

            try
            {
                return pptApp.ActivePresentation;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a fixed-size modal support dialog each time it is called, and disposes it when it
        /// closes.
        /// </summary>
        public void OnContact(Office.IRibbonControl control)
        {
            try
            {
                using (System.Windows.Forms.Form f = new System.Windows.Forms.Form())
                {
                    f.Text = OxmlGit.Lang.T("support.title");
                    f.ClientSize = new System.Drawing.Size(340, 300);
                    f.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                    f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                    f.MaximizeBox = false;
                    f.MinimizeBox = false;

                    // The controls are stacked down the form by a running offset: title at 18,
                    // company at 52, mail link at 80, web link at 108, license label at 142,
                    // license button at 172 and close button at 212, so the close button ends at
                    // 242, inside the 300-pixel client height.
                    int y = 18;
                    System.Windows.Forms.Label title = new System.Windows.Forms.Label { Text = OxmlGit.Lang.T("app.supportTitle"), Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(308, 24), Font = new System.Drawing.Font("Meiryo UI", 11, System.Drawing.FontStyle.Bold) };
                    y += 34;
                    System.Windows.Forms.Label company = new System.Windows.Forms.Label { Text = OxmlGit.Lang.T("support.company"), Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(308, 22), Font = new System.Drawing.Font("Meiryo UI", 9) };
                    y += 28;
                    System.Windows.Forms.LinkLabel mail = new System.Windows.Forms.LinkLabel { Text = OxmlGit.Lang.T("support.contact"), Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(308, 22), Font = new System.Drawing.Font("Meiryo UI", 9) };
                    // Each link label passes a fixed URI to Process.Start, which opens it with the
                    // user's default handler for that scheme.
                    mail.LinkClicked += delegate { System.Diagnostics.Process.Start("mailto:info@vendor.example?subject=DocSnap%20%E3%81%8A%E5%95%8F%E3%81%84%E5%90%88%E3%82%8F%E3%81%9B"); };
                    y += 28;
                    System.Windows.Forms.LinkLabel web = new System.Windows.Forms.LinkLabel { Text = OxmlGit.Lang.T("support.web"), Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(308, 22), Font = new System.Drawing.Font("Meiryo UI", 9) };
                    web.LinkClicked += delegate { System.Diagnostics.Process.Start("https://vendor.example"); };
                    y += 34;
                    System.Windows.Forms.Label licenseLabel = new System.Windows.Forms.Label { Text = OxmlGit.Lang.T("support.licenseState"), Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(308, 22), Font = new System.Drawing.Font("Meiryo UI", 9, System.Drawing.FontStyle.Bold) };
                    y += 30;
                    System.Windows.Forms.Button licenseBtn = new System.Windows.Forms.Button { Text = OxmlGit.Lang.T("btn.license"), Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(120, 30) };
                    y += 40;
                    System.Windows.Forms.Button btn = new System.Windows.Forms.Button { Text = OxmlGit.Lang.T("btn.close"), Location = new System.Drawing.Point(230, y), Size = new System.Drawing.Size(90, 30), DialogResult = System.Windows.Forms.DialogResult.OK };

                    // The label is filled from the stored license before the form is shown, so it
                    // reflects the current state when the dialog opens.
                    RefreshLicenseLabel(licenseLabel);
                    licenseBtn.Click += delegate
                    {
                        try
                        {
                            string key = OxmlGit.OxmlGitDialogs.ShowLicenseDialog();
                            if (string.IsNullOrWhiteSpace(key)) return;
                            // The key is trimmed before it is verified, and it is saved only when
                            // verification returns Valid, so a rejected key never replaces the
                            // stored one.
                            OxmlGit.LicenseManager.LicenseResult result = OxmlGit.LicenseManager.Verify(key.Trim());
                            if (result.Status == OxmlGit.LicenseManager.LicenseStatus.Valid)
                            {
                                OxmlGit.LicenseManager.SaveKey(result.LicenseKey);
                                // The label is refreshed by checking the stored key again after
                                // saving, not from this result, so it shows what was actually
                                // saved.
                                RefreshLicenseLabel(licenseLabel);
                                OxmlGit.OxmlGitDialogs.ShowInfo(OxmlGit.Lang.T("license.verifySuccess", result.Message), OxmlGit.Lang.T("app.licenseTitle"));
                            }
                            else
                            {
                                OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("license.verifyFailed", result.Message), OxmlGit.Lang.T("app.licenseTitle"));
                            }
                        }
                        catch (Exception ex)
                        {
                            OxmlGit.Logger.Log("OnContact.License", ex.ToString());
                            OxmlGit.OxmlGitDialogs.ShowError(OxmlGit.Lang.T("license.verifyError", ex.Message));
                        }
                    };

                    f.Controls.Add(title); f.Controls.Add(company); f.Controls.Add(mail); f.Controls.Add(web); f.Controls.Add(licenseLabel); f.Controls.Add(licenseBtn); f.Controls.Add(btn);
                    // The close button is both accept and cancel button, so Enter and Escape both
                    // close the dialog.
                    f.AcceptButton = btn;
                    f.CancelButton = btn;
                    f.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged and no message is shown, unlike the version
                // callbacks.
                OxmlGit.Logger.Log("OnContact", ex.ToString());
            }
        }

        /// <summary>
        /// Checks the stored key again on every call and sets both the label text and its color,
        /// green for a valid license and dark red for any other status.
        /// </summary>
        private static void RefreshLicenseLabel(System.Windows.Forms.Label label)
        {
            OxmlGit.LicenseManager.LicenseResult current = OxmlGit.LicenseManager.VerifyStored();
            if (current.Status == OxmlGit.LicenseManager.LicenseStatus.Valid)
                label.Text = OxmlGit.Lang.T("license.valid");
            else
                label.Text = OxmlGit.Lang.T("license.invalid");
            label.ForeColor = current.Status == OxmlGit.LicenseManager.LicenseStatus.Valid ? System.Drawing.Color.ForestGreen : System.Drawing.Color.DarkRed;
        }
    }
}
