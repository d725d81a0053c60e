/*
 * Checks the web part's Form Template and Options end to end by writing pages with chosen
 * properties into the shared host and driving them through Browser. Results are read from the
 * rendered HTML, the redirect Location, the stored list item via host.Item, or captured mail via
 * host.Smtp.Find. In FieldTemplate, "¬" separates fields and ";" separates a field's label, type
 * letter, column and items. Generated fields post as ff0, ff1 and so on, in template order.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CyraTia.Tests
{
    /// <summary>The rules of the Form Template and the Options, and the parts that fill and check fields.</summary>
    [Collection("host")]
    public class TemplateTests
    {
        readonly ExampleHost host;
        public TemplateTests(ExampleHost host) { this.host = host; }

        [Fact]
        public void TemplateLinesLabelsColumnsItemsAndLayout()
        {
            // First is a required text field (the asterisk), Second a radio list on Priority whose
            // items are shown¦posted pairs, and Third a hidden field on Status with value x. The
            // redirect fills {First} by label and {Priority} by column.
            string page = host.Page("FieldTemplate", "First*;t\nSecond;r;Priority;One¦Low,Two¦High¬Third;h;Status;x",
                "RedirectPage", "/Default.aspx?first={First}&second={Priority}", "Layout", "Vertical", "Center", "true", "LabelStyle", "color:blue");
            Browser b = new Browser(host);
            b.Get(page);
            Assert.Contains("style='display:table;margin:0 auto;'", b.Html);
            Assert.Contains("<tr class='aeformrow'><td style='color:blue'><span>First*</span><br/>", b.Html);
            Assert.Contains("value=\"High\" /><label for=\"QuickForm_ff1_1\">Two</label>", b.Html);
            Assert.Contains("name=\"QuickForm$ff2\" value=\"x\"", b.Html);
            // Leaving the required ff0 out must fail the post.
            b.Post("btnSendMessage", "ff1", "High");
            Assert.Contains("Please enter a value!", b.Html);
            b.Post("btnSendMessage", "ff0", "Ann", "ff1", "High");
            // Readable only because Browser does not follow redirects.
            Assert.EndsWith("/Default.aspx?first=Ann&second=High", b.Location);

            // The Hidden layout renders no labels.
            b.Get(host.Page("FieldTemplate", "First;t", "Layout", "Hidden"));
            Assert.DoesNotContain("<span>First</span>", b.Html);
        }

        [Fact]
        public void OptionsSetTheirFieldsAndAnUnknownOneIsShown()
        {
            Browser b = new Browser(host);
            // Options are one per line; trace lists the options read, captchaSize sets the code
            // length to 4, and the v field rejects a wrong entry with the custom message.
            b.Get(host.Page("FieldTemplate", "Code;v;Title", "Options", "trace\r\ncaptchaSize=4\r\ncaptchaErrorMessage=Wrong code"));
            Assert.Matches("code=\\w{4}\"", b.Html);
            Assert.Contains("<li>Option captchaSize=4", b.Html);
            b.Post("btnSendMessage", "ff0", "XXXX");
            Assert.Contains("Wrong code", b.Html);

            // Unknown options are reported and the form fields are not rendered; a bare "\n" also
            // separates option lines.
            b.Get(host.Page("FieldTemplate", "Name;t;Title", "Options", "noSuchOption=1\nLicensed=4"));
            Assert.Contains("Unknown option: noSuchOption<br>Unknown option: Licensed", b.Html);
            Assert.DoesNotContain("QuickForm$ff0", b.Html);

            // The javaScript option text is emitted into the page as given.
            b.Get(host.Page("FieldTemplate", "Name;t;Title", "Options", "javaScript=hide(Name"));
            Assert.Contains("hide(Name", b.Html);
        }

        [Fact]
        public void GroupAndLookupFieldsFillFromTheSite()
        {
            Browser b = new Browser(host);
            // Approver fills from the Approvers group and Boss from #5, both as "id;#account"
            // values; Dept looks up Departments with Title as shown text, Manager as posted value
            // and a leading empty "Choose one" entry.
            b.Get(host.Page("FieldTemplate", "Approver;d;Owner;@Approvers¬Boss;d;Owner;#5¬Dept;l;Source;Departments:Active,Title,Manager,Choose one"));
            Assert.Contains("<option value=\"2;#contoso\\bob\">Bob Jones</option>", b.Html);
            Assert.Contains("name=\"QuickForm$ff1\" id=\"QuickForm_ff1\">\n\t\t<option value=\"2;#contoso\\bob\">", b.Html.Replace("\r", ""));
            Assert.Contains("<option value=\"\">Choose one</option>\n\t\t<option value=\"alice@example.com\">Sales</option>\n\t\t<option value=\"bob@example.com\">Research</option>\n\n\t</select>", b.Html.Replace("\r", ""));

            // A missing list shows a lookup error naming the label instead of failing the page.
            b.Get(host.Page("FieldTemplate", "Dept;l;Source;Nowhere,Title"));
            Assert.Contains("Lookup Error for label <b>Dept</b>: List 'Nowhere' does not exist", b.Html);
        }

        [Fact]
        public void LookupAndTermValidatorsCheckTheSite()
        {
            // lookupParms makes the posted Dept be found by Title in Departments and its Manager
            // stored in Page; Topic is checked against a term set and stored in Email.
            string page = host.Page("FieldTemplate", "Dept;t;Title¬Topic*;n;Email", "TargetList", "Requests", "MessageSent", "Saved {id}",
                "Options", "lookupParms=/,Departments,Title,Manager,Page");
            Browser b = new Browser(host);
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Nowhere", "ff1", "Nothing");
            Assert.Contains("No match for Dept", b.Html);
            Assert.Contains("The term 'Nothing' is not in the term set.", b.Html);
            b.Post("btnSendMessage", "ff0", "Sales", "ff1", "");
            Assert.Contains("Please enter a value!", b.Html);
            b.Post("btnSendMessage", "ff0", "Sales", "ff1", "Finance");
            // MessageSent "Saved {id}" exposes the new item's id for reading it back.
            var item = host.Item("Requests", int.Parse(b.Message.Substring("Saved ".Length)));
            // A term is stored as its label and id joined by "|".
            Assert.Equal("Finance|7d6e4b1a-3c2f-4a51-9e0b-2f6c1d8a9b01", item["Email"]);
            Assert.Equal("alice@example.com", item["Page"]);

            // Without the fifth lookupParms entry the item is still saved.
            b.Get(host.Page("FieldTemplate", "Dept;t;Title", "TargetList", "Requests", "MessageSent", "Saved {id}", "Options", "lookupParms=/,Departments,Title,Manager"));
            b.Post("btnSendMessage", "ff0", "Sales");
            Assert.Matches("^Saved \\d+$", b.Message);
        }

        [Fact]
        public void AutoNumberCountsUpOnEachSubmitAndAcceptEnablesSubmit()
        {
            // Accept is a checkbox that enables the submit button, and Number is a hidden Ticket
            // value numbered by {autonumber}; a unique subject lets Find tell these mails apart.
            string page = host.Page("FieldTemplate", "Accept;b;Title;I agree¬Number;h;Ticket;REQ-{autonumber}", "SendTo", "team@example.com",
                "SentBy", "forms@example.com", "Subject", "Numbered");
            Browser b = new Browser(host);
            b.Get(page);
            Assert.Matches("<input type=\"submit\" name=\"QuickForm\\$btnSendMessage\"[^>]* disabled=\"disabled\"", b.Html);
            Assert.Contains("document.getElementById('QuickForm_btnSendMessage').disabled = !state;", b.Html);
            // The checkbox's first item posts as ff0$0; the form is submitted twice.
            b.Post("btnSendMessage", "ff0$0", "I agree");
            b.Post("btnSendMessage", "ff0$0", "I agree");
            var mails = host.Smtp.Find("Subject: Numbered", 2);
            // Numbers are six digits; the second mail must carry the next one, so first 41 implies
            // REQ-000042.
            int first = int.Parse(Regex.Match(mails[0], "REQ-(\\d{6})").Groups[1].Value);
            Assert.Contains("REQ-" + (first + 1).ToString("D6"), mails[1]);
        }
    }
}
