/*
 * Builds the modal WinForms dialogs behind the version commands: message boxes for errors, notices
 * and yes/no questions, a one-line prompt for a comment or a licence key, and list dialogs for
 * picking a version to restore or delete. Every custom dialog starts from NewDialog, a fixed-size
 * form with OK and Cancel wired as its accept and cancel buttons. The list dialogs then add the
 * ListView from AddVersionList. Each row keeps its version element in Tag, so the selected row
 * leads straight back to the XML. All texts come from Lang and follow the current UI language.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace OxmlGit
{
    /// <summary>
    /// The dialogs of all three add-ins. Each returns null when the user cancels, which the
    /// callers take as "do nothing".
    /// </summary>
    public static class OxmlGitDialogs
    {
        /// <summary>
        /// A null title falls back to the localized app name. ShowInfo and Confirm do the same.
        /// </summary>
        public static void ShowError(string message, string title = null)
        {
            MessageBox.Show(message, title ?? Lang.T("app.name"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowInfo(string message, string title = null)
        {
            MessageBox.Show(message, title ?? Lang.T("app.name"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Only Yes gives true. No, or closing the box, gives false.
        /// </summary>
        public static bool Confirm(string message, string title = null)
        {
            return MessageBox.Show(message, title ?? Lang.T("app.name"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Gives the typed text, which may be empty, or null on Cancel. An empty comment is not
        /// turned into null here.
        /// </summary>
        public static string ShowCommentDialog() { return Prompt(Lang.T("btn.save"), Lang.T("dialog.comment")); }

        public static string ShowLicenseDialog() { return Prompt(Lang.T("app.licenseTitle"), Lang.T("dialog.licenseKey")); }

        /// <summary>
        /// The chosen version and whether the checkout box is ticked; an empty history is reported
        /// here and gives null without opening the list.
        /// </summary>
        public static Tuple<XElement, bool> ShowRestoreDialog(XElement versions, bool hasUnsavedChanges)
        {
            // A null history and a history with no version element are handled alike: the user
            // sees the notice, and the caller gets the same null as for a cancel.
            if (versions == null || !versions.Elements("version").Any())
            {
                ShowInfo(Lang.T("restore.noVersions"));
                return null;
            }
            // A height of 330 leaves room under the list, which runs from y 16 to 216, for the
            // checkout box at 226 and the optional warning at 254, above the buttons at 330 − 42 =
            // 288.
            using (var form = NewDialog(Lang.T("btn.restore"), 330))
            {
                var list = AddVersionList(form, versions);
                var checkout = new CheckBox
                {
                    Text = Lang.T("dialog.checkout"),
                    Location = new Point(16, 226),
                    Size = new Size(428, 22)
                };
                form.Controls.Add(checkout);
                if (hasUnsavedChanges)
                {
                    form.Controls.Add(new Label
                    {
                        Text = Lang.T("restore.unsavedWarning"),
                        Location = new Point(16, 254),
                        Size = new Size(428, 22),
                        ForeColor = Color.DarkRed
                    });
                }
                // OK with no row selected counts as a cancel. MultiSelect is off, so index 0 is
                // the only possible selection. Tag holds the very element AddVersionList was
                // given.
                if (form.ShowDialog() != DialogResult.OK || list.SelectedItems.Count == 0) return null;
                return Tuple.Create((XElement)list.SelectedItems[0].Tag, checkout.Checked);
            }
        }

        /// <summary>
        /// There is no empty check here. A null history throws inside AddVersionList, and an empty
        /// one opens an empty list, whose OK still gives null.
        /// </summary>
        public static XElement ShowDeleteDialog(XElement versions)
        {
            using (var form = NewDialog(Lang.T("btn.delete"), 280))
            {
                var list = AddVersionList(form, versions);
                if (form.ShowDialog() != DialogResult.OK || list.SelectedItems.Count == 0) return null;
                return (XElement)list.SelectedItems[0].Tag;
            }
        }

        private static string Prompt(string title, string label)
        {
            // With height 130, the label sits at y 16, the box at 44 and the buttons at 88. Enter
            // presses OK through AcceptButton and returns the text.
            using (var form = NewDialog(title, 130))
            {
                form.Controls.Add(new Label { Text = label, Location = new Point(16, 16), Size = new Size(428, 22) });
                var input = new TextBox { Location = new Point(16, 44), Size = new Size(428, 24) };
                form.Controls.Add(input);
                return form.ShowDialog() == DialogResult.OK ? input.Text : null;
            }
        }

        /// <summary>A fixed dialog with OK and Cancel at its bottom right.</summary>
        private static Form NewDialog(string title, int height)
        {
            // The caller's using block owns the returned form and disposes it together with its
            // controls.
            var form = new Form
            {
                Text = title,
                ClientSize = new Size(460, height),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new Font("Meiryo UI", 9)
            };
            // Buttons are placed 42 pixels above the bottom of the given height, so each caller
            // only picks a height. OK at x 254 and Cancel at 354, each 90 wide, end at 444, the
            // same right edge as the 428-wide controls that start at x 16.
            var ok = new Button
            {
                Text = Lang.T("btn.ok"),
                Location = new Point(254, height - 42),
                Size = new Size(90, 30),
                DialogResult = DialogResult.OK
            };
            var cancel = new Button
            {
                Text = Lang.T("btn.cancel"),
                Location = new Point(354, height - 42),
                Size = new Size(90, 30),
                DialogResult = DialogResult.Cancel
            };
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            // These let Enter and Esc close the form as OK and Cancel. A click closes it through
            // each button's DialogResult.
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return form;
        }

        /// <summary>The versions, newest first, one row each with its time, comment and user.</summary>
        private static ListView AddVersionList(Form form, XElement versions)
        {
            var list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Location = new Point(16, 16),
                Size = new Size(428, 200)
            };
            list.Columns.Add(Lang.T("list.time"), 140);
            list.Columns.Add(Lang.T("list.comment"), 190);
            list.Columns.Add(Lang.T("list.user"), 90);
            // Times are compared as strings, not as dates, so newest-first holds only while times
            // are written in a year-first sortable form. A version with no time sorts as "" and
            // lands last.
            foreach (var v in versions.Elements("version").OrderByDescending(v => v.Attribute("time")?.Value ?? ""))
            {
                // A missing time, comment or user shows as an empty cell rather than throwing.
                var item = new ListViewItem(new[] { v.Attribute("time")?.Value ?? "", v.Element("comment")?.Value ?? "", v.Attribute("user")?.Value ?? "" });
                item.Tag = v;
                list.Items.Add(item);
            }
            form.Controls.Add(list);
            return list;
        }
    }
}
