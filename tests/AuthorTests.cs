/*
 * Drives the page author's features through pages that host.Page builds from web part property
 * name and value pairs, each read by a Browser whose Html holds the last response. Edit Form and
 * licence state both live in App_Data/personalization.xml, so a new Browser on the same page shows
 * what was saved. The tests also edit that file and web.config directly to set up states a request
 * alone can't reach.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace CyraTia.Tests
{
    /// <summary>The page author's Edit Form dialog and tool pane, and the evaluation licence.</summary>
    [Collection("host")]
    public class AuthorTests
    {
        readonly ExampleHost host;
        public AuthorTests(ExampleHost host) { this.host = host; }

        [Fact]
        public void EditFormSaveStoresTheNewTemplateForTheNextRequest()
        {
            string page = host.Page("FieldTemplate", "Old field;t;Title", "EditButton", "true");
            Browser b = new Browser(host);
            b.Get(page);
            Assert.Contains("Edit Form..</a>", b.Html);
            Assert.Contains("var rc = 'QuickForm' + document.getElementById('AEQFtex').value;", b.Html);
            // what saveAEEditPropertyDialog posts
            b.Post(null, "__EVENTTARGET", "ctl00$m$g_9e53b597_b17e_4e20_bcef_ac36959260ac$g_9e53b597_b17e_4e20_bcef_ac36959260acFieldTemplate",
                "__EVENTARGUMENT", "QuickFormNew name;t;Title\r\nNew mail*;t;Email");
            // The response to the postback already shows the new fields.
            Assert.Contains("<span>New mail*</span>", b.Html);

            // A second Browser carries none of the first one's state, so the new template can only
            // come from the saved personalization.
            Browser next = new Browser(host);
            next.Get(page);
            Assert.Contains("<span>New name</span>", next.Html);
            Assert.DoesNotContain("Old field", next.Html);
            // The posted lines, split by \r\n, come back in the textarea joined by ¬, the
            // separator the template strings use.
            Assert.Contains("New name;t;Title¬New mail*;t;Email</textarea>", next.Html);
        }

        [Fact]
        public void EditModeShowsTheToolPaneAndDisablesSubmit()
        {
            Browser b = new Browser(host);
            b.Get(host.Page("FieldTemplate", "Name;t;Title") + "?DisplayMode=Edit");
            // The toolpane div is what WebPartManager.Render writes, and it writes it only in Edit
            // display mode.
            Assert.Contains("<div class='toolpane'><div id=\"QuickForm_editorPart\">", b.Html);
            Assert.Contains("Version 1.4.96", b.Html);
            Assert.Contains("30 day Evaluation period: 30 days left", b.Html);
            Assert.Matches("<input type=\"submit\" name=\"QuickForm\\$btnSendMessage\"[^>]* disabled=\"disabled\"", b.Html);
        }

        [Fact]
        public void EvaluationRunsThenExpiresByTheSavedInstallDate()
        {
            string page = host.Page("FieldTemplate", "Name;t;Title");
            Browser b = new Browser(host);
            b.Get(page);
            Assert.Contains("value=\"Submit\"", b.Html);
            string saved = File.ReadAllText(Path.Combine(host.Dir, "App_Data/personalization.xml"));
            // The first Get alone writes the part's element; its key is WebPartManager.Key, the
            // app-relative path ("~" plus the page), a bar and the part ID QuickForm.
            Assert.Contains("<part key=\"~" + page + "|QuickForm\">", saved);

            // Backdating the saved InstallDate makes the next Get restore it in the part's OnInit
            // and report the evaluation as expired.
            SaveInstallDate(page, "2026-01-01T00:00:00");
            b.Get(page);
            Assert.Contains("30 day Evaluation period has expired!<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5793'><font color=#cc0000>Evaluation Version</font>", b.Html);
            Assert.DoesNotContain("value=\"Submit\"", b.Html);
        }

        [Theory]
        [InlineData("XYZ-1-2-3-4-5", "Invalid License Key")]
        [InlineData("AEQF-3-x", "License Key Error")]
        public void AMalformedLicenceKeyIsRefused(string key, string error)
        {
            Browser b = new Browser(host);
            b.Get(host.Page("FieldTemplate", "Name;t;Title", "LicenseKey", key));
            Assert.Contains(error + "<br><b><a href=", b.Html);
            Assert.DoesNotContain("value=\"Submit\"", b.Html);
        }

        [Fact]
        public void AUserWhoMayNotCustomiseGetsNoEditFormAndCannotSaveOne()
        {
            string page = host.Page("FieldTemplate", "Kept;t;Title", "EditButton", "true");
            string config = Path.Combine(host.Dir, "web.config");
            string original = File.ReadAllText(config);
            // With the account name in web.config changed, the requests run without the right to
            // customise; the finally restores web.config even when an assertion fails.
            File.WriteAllText(config, original.Replace("contoso\\alice", "contoso\\bob"));
            try
            {
                Browser b = GetUntil(page, false);
                Assert.DoesNotContain("Edit Form..", b.Html);
                // Posting an Edit Form event anyway must leave the template unchanged.
                b.Post(null, "__EVENTTARGET", "xFieldTemplate", "__EVENTARGUMENT", "QuickFormChanged;t;Title");
                Assert.Contains("<span>Kept</span>", b.Html);
            }
            finally
            {
                File.WriteAllText(config, original);
            }
            Browser next = GetUntil(page, true);
            Assert.Contains("<span>Kept</span>", next.Html);
            Assert.Contains("Edit Form..", next.Html);
        }

        /// <summary>Gets the page until the host has taken up the changed web.config (with or without the Edit Form link).</summary>
        Browser GetUntil(string page, bool withEditForm)
        {
            Browser b = new Browser(host);
            // Up to 60 tries 500 ms apart, about 30 seconds; the last Browser is returned either
            // way, so a host that never reloads shows up as a failed assertion in the caller.
            for (int i = 0; i < 60 && b.Get(page).Contains("Edit Form..") != withEditForm; i++)
                System.Threading.Thread.Sleep(500);
            return b;
        }

        void SaveInstallDate(string page, string date)
        {
            string file = Path.Combine(host.Dir, "App_Data/personalization.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // The part must have been saved by an earlier Get; otherwise SelectSingleNode gives
            // null and the next line throws.
            XmlElement property = (XmlElement)doc.SelectSingleNode("/personalization/part[@key='~" + page + "|QuickForm']/property[@name='InstallDate']");
            property.InnerText = date;
            doc.Save(file);
        }
    }
}
