using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Xunit;

namespace OxmlGit.Tests
{
    public class AddInTests
    {
        public static readonly TheoryData<string> Hosts = new TheoryData<string> { "word", "excel", "powerpoint" };

        /// <summary>
        /// Each value is already in the form the stub's Text getter returns, for example "[Slide
        /// 1]\nTitle\nBody\n[Slide 2]\nMore" for PowerPoint. That is why restore tests can compare
        /// s.Doc.Text with Before(host) exactly.
        /// </summary>
        static string Before(string host) => host == "word" ? "first\nsecond"
            : host == "excel" ? "[Sheet1]\na\tb\n[Sheet2]\n\tc" : "[Slide 1]\nTitle\nBody\n[Slide 2]\nMore";

        /// <summary>
        /// Keeps Before's sheet names, and its slide count and shapes per slide, while changing the
        /// text. So a restore into it fits, unlike the inputs of the mismatch test.
        /// </summary>
        static string After(string host) => host == "word" ? "changed"
            : host == "excel" ? "[Sheet1]\nz\n[Sheet2]" : "[Slide 1]\nNew\nBody\n[Slide 2]\nLess";

        /// <summary>
        /// Each version gets only a time attribute and an "at &lt;time&gt;" comment and no content.
        /// That is enough to list and delete it, but restoring it fails, as
        /// A_failed_restore_is_reported_and_logged expects.
        /// </summary>
        static void WriteHistory(Session s, params string[] times)
        {
            OxmlGitCore.WriteVersions(s.Doc.CustomXMLParts, new XElement("versions",
                times.Select(t => new XElement("version", new XAttribute("time", t), new XElement("comment", "at " + t)))));
        }

        // ---- each ribbon button, in each host ----

        [Theory, MemberData(nameof(Hosts))]
        public void Ribbon_names_the_four_callbacks_with_labels_in_both_languages(string host)
        {
            var s = new Session(host, "", false);
            // The UI culture is restored in finally so that later tests, which run one at a time
            // on this thread, see the culture they started with.
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                foreach (var (name, save) in new[] { ("en-US", "Save version"), ("ja-JP", "版を保存") })
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(name);
                    // Buttons are found by local name, so the check does not depend on the ribbon
                    // XML's namespace.
                    var buttons = XElement.Parse(((IRibbonExtensibility)s.AddIn).GetCustomUI("")).Descendants().Where(e => e.Name.LocalName == "button").ToList();
                    Assert.Equal(new[] { "OnSaveVersion", "OnRestoreVersion", "OnDeleteVersion", "OnContact" }, buttons.Select(b => (string)b.Attribute("onAction")));
                    // OfficeHost and Session both look callbacks up with GetMethod, so each
                    // onAction must name a public method of the add-in.
                    Assert.All(buttons, b => Assert.NotNull(s.AddIn.GetType().GetMethod((string)b.Attribute("onAction"))));
                    Assert.Equal(save, (string)buttons[0].Attribute("label"));
                }
            }
            finally { Thread.CurrentThread.CurrentUICulture = culture; }
        }

        [Theory, MemberData(nameof(Hosts))]
        public void Save_stores_a_version_with_its_comment(string host)
        {
            var s = new Session(host, Before(host), false);
            // Three dialogs take these answers in turn: OK, then the comment "first" typed into a
            // text box, then OK. Click fails if any answer is left unused.
            s.Click("btnSave", "OK", "text:first", "OK");
            Assert.Equal("first", s.Versions.Single().Element("comment").Value);
            Assert.Equal(Lang.T("save.completed", "first"), s.Messages.Last());
        }

        [Theory, MemberData(nameof(Hosts))]
        public void Restore_reopens_the_saved_file_under_a_free_name_and_carries_the_history(string host)
        {
            // The document is saved to disk first, so restore takes the path that first reports
            // the binary mode.
            var s = new Session(host, Before(host), true);
            s.Click("btnSave", "OK", "text:v1", "OK");
            s.Doc.Text = After(host);
            // Taking "doc (v1)" forces the restore to pick the next free name, "doc (v1) (1)".
            File.WriteAllText(Path.Combine(s.Folder, "doc (v1)" + Session.Ext(host)), "taken");
            s.Click("btnRestore", "row:0", "Yes", "OK");
            Assert.Contains(Lang.T("mode.binary"), s.Messages[0]);
            Assert.Equal(Lang.T("restore.completed"), s.Messages.Last());
            Assert.Equal(Before(host), s.Doc.Text);
            Assert.Equal(Path.Combine(s.Folder, "doc (v1) (1)" + Session.Ext(host)), s.Doc.FullName);
            Assert.Equal("v1", s.Versions.Single().Element("comment").Value);
        }

        [Theory, MemberData(nameof(Hosts))]
        public void Delete_removes_the_chosen_version(string host)
        {
            var s = new Session(host, Before(host), false);
            // Row 0 turns out to be the later of the two times, so the list shows versions newest
            // first.
            WriteHistory(s, "2026-01-01 10:00:00", "2026-01-02 10:00:00");
            s.Click("btnDelete", "row:0", "Yes", "OK");
            Assert.Equal("2026-01-01 10:00:00", (string)s.Versions.Single().Attribute("time"));
            Assert.Equal(Lang.T("delete.completed", "2026-01-02 10:00:00"), s.Messages.Last());
        }

        [Theory, MemberData(nameof(Hosts))]
        public void Support_refuses_a_made_up_key_and_stores_nothing(string host)
        {
            var s = new Session(host, "", false);
            // The key has two Base64 parts joined by a dot. It therefore gets past the format
            // check, and the refusal is for a bad signature, not a bad format.
            string key = Convert.ToBase64String(Encoding.UTF8.GetBytes("Someone")) + "." + Convert.ToBase64String(new byte[256]);
            string license = "click:" + Lang.T("btn.license");
            // The answers press the license button, leave a text box empty, press it again and
            // enter the key. Messages must then hold only the one refusal.
            s.Click("btnContact", license, "text:", license, "text:" + key, "OK", "OK");
            Assert.Equal(new[] { Lang.T("license.verifyFailed", Lang.T("license.badSignature")) }, s.Messages);
            Assert.False(File.Exists(Session.KeyFile));
        }

        // ---- the trial, restore, history and key rules ----

        [Theory, MemberData(nameof(Hosts))]
        public void Trial_refuses_a_fourth_version_until_one_is_deleted(string host)
        {
            var s = new Session(host, Before(host), false);
            // Three stored versions fill the trial, so the next save is refused before any comment
            // is asked for.
            WriteHistory(s, "2026-01-01 10:00:00", "2026-01-02 10:00:00", "2026-01-03 10:00:00");
            s.Click("btnSave", "OK");
            Assert.Equal(new[] { Lang.T("save.licenseInvalid", Lang.T("license.noKey")) }, s.Messages);
            // Row 2 is the third row, the earliest version. Deleting it leaves two, so the save
            // that follows brings the count back to three.
            s.Click("btnDelete", "row:2", "Yes", "OK");
            s.Click("btnSave", "OK", "text:again", "OK");
            Assert.Equal(Lang.T("save.trial", 1), s.Messages[0]);
            Assert.Equal(3, s.Versions.Count);
        }

        [Theory, MemberData(nameof(Hosts))]
        public void Restore_of_a_never_saved_document_writes_its_content_back(string host)
        {
            // The document was never saved, so restore writes the content back into the open
            // document and warns first.
            var s = new Session(host, Before(host), false);
            s.Click("btnSave", "OK", "text:v1", "OK");
            s.Doc.Text = After(host);
            s.Click("btnRestore", "row:0", "Yes", "OK");
            Assert.Contains(Lang.T("restore.unsavedWarning"), s.Messages[0]);
            Assert.Equal(Lang.T("restore.completed"), s.Messages.Last());
            Assert.Equal(Before(host), s.Doc.Text);
        }

        /// <summary>
        /// Excel gets a sheet with another name and PowerPoint one slide instead of two, so the
        /// restored content cannot be fitted into either.
        /// </summary>
        [Theory, InlineData("excel", "[Other]\nz"), InlineData("powerpoint", "[Slide 1]\nTitle")]
        public void Restore_into_a_document_that_no_longer_fits_reports_the_mismatch(string host, string after)
        {
            var s = new Session(host, Before(host), false);
            s.Click("btnSave", "OK", "text:v1", "OK");
            s.Doc.Text = after;
            s.Click("btnRestore", "row:0", "Yes", "OK");
            // With an empty detail the message keeps only its fixed text. StartsWith then matches
            // whatever detail the add-in puts after it.
            Assert.StartsWith(Lang.T("restore.verifyFailed", ""), s.Messages.Last());
        }

        [Fact]
        public void Checkout_starts_the_restored_file_with_an_empty_history()
        {
            var s = new Session("word", Before("word"), true);
            s.Click("btnSave", "OK", "text:v1", "OK");
            // "+checkout" also ticks the dialog's check box, so the version is restored as a new
            // file.
            s.Click("btnRestore", "row:0+checkout", "Yes", "OK");
            Assert.StartsWith(Lang.T("restore.checkoutPrefix"), s.Messages[0]);
            Assert.Empty(s.Versions);
        }

        [Theory, MemberData(nameof(Hosts))]
        public void An_empty_history_is_reported_by_delete_and_restore(string host)
        {
            var s = new Session(host, Before(host), false);
            // Each Click clears Messages, so each assertion sees only the messages of its own
            // click.
            s.Click("btnDelete", "OK");
            Assert.Equal(new[] { Lang.T("delete.noVersions") }, s.Messages);
            s.Click("btnRestore", "OK");
            Assert.Equal(new[] { Lang.T("restore.noVersions") }, s.Messages);
        }

        [Fact]
        public void An_unreadable_history_part_reads_as_empty()
        {
            var s = new Session("word", Before("word"), false);
            // Its entities expand past the 10,000,000 characters that LINQ to XML reads.
            string entities = "<!ENTITY e0 \"" + new string('x', 1100) + "\">" + string.Concat(Enumerable.Range(1, 4).Select(i =>
                "<!ENTITY e" + i + " \"" + string.Concat(Enumerable.Repeat("&e" + (i - 1) + ";", 10)) + "\">"));
            // The entity e0 holds 1100 characters and each level repeats the one below ten times,
            // so e4 expands to 1100 × 10^4 = 11,000,000. The stub's LoadXML sets no entity limit
            // and stores the part; only the add-in's reading of it is limited.
            s.Doc.CustomXMLParts.Add("<!DOCTYPE versions [" + entities + "]><versions>&e4;</versions>");
            s.Click("btnDelete", "OK");
            Assert.Equal(new[] { Lang.T("delete.noVersions") }, s.Messages);
        }

        [Fact]
        public void A_failed_restore_is_reported_and_logged()
        {
            var s = new Session("word", Before("word"), false);
            // The version has no content, so the restore fails with the versionNoContent error
            // naming its time.
            WriteHistory(s, "2026-01-01 10:00:00");
            s.Click("btnRestore", "row:0", "Yes", "OK");
            Assert.Equal(Lang.T("restore.failed", Lang.T("err.versionNoContent", "2026-01-01 10:00:00")), s.Messages.Last());
            Assert.Contains("[OnRestoreVersion]", File.ReadAllText(Path.Combine(Session.DataHome, "DocSnap", "addin.log")));
        }

        [Fact]
        public void A_stored_key_is_verified_again_and_a_malformed_one_is_refused()
        {
            // No key is stored at this point. The made-up-key test asserts it left none, and this
            // test deletes its own key in finally.
            Assert.False(File.Exists(Session.KeyFile));
            Assert.Equal(LicenseManager.LicenseStatus.Missing, LicenseManager.VerifyStored().Status);
            var malformed = LicenseManager.Verify("not a key");
            Assert.Equal(Lang.T("license.badFormat"), malformed.Message);
            try
            {
                // Two Base64 parts pass the format check when saved, but verifying the stored key
                // again marks it Invalid. The finally block removes the file for the tests that
                // follow.
                LicenseManager.SaveKey("bm90.YSBrZXk=");
                Assert.Equal(LicenseManager.LicenseStatus.Invalid, LicenseManager.VerifyStored().Status);
            }
            finally { File.Delete(Session.KeyFile); }
        }
    }
}
