/*
 * Covers the form's main jobs end to end: rendering Default.aspx and pages built by host.Page,
 * mailing through the host's SMTP capture (host.Smtp.Find), writing list items read back with
 * host.Item, messages, redirects, validation and trace output. Each test submits under its own
 * name or subject so that mails and items left by other tests in the shared host don't match its
 * lookups. Post takes alternating field name and value arguments, the names being control IDs
 * inside QuickForm.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CyraTia.Tests
{
    /// <summary>The jobs of the form through the example host: show, mail, list, after submit, validation, trace.</summary>
    [Collection("host")]
    public class FormTests
    {
        readonly ExampleHost host;
        public FormTests(ExampleHost host) { this.host = host; }

        /// <summary>Fills the example page's form (Default.aspx) with a name of its own.</summary>
        string[] Filled(Browser b, string name)
        {
            // Alternating names and values, so values[1] is the name and the last element the
            // captcha code, which later tests replace; b.CaptchaCode comes from the page, so Get
            // must come first. ff2 and ff11 to ff14 are not posted here; SubmitDefault adds the
            // file as ff14.
            return new[] { "ff0", name, "ff1", "dana@example.com", "ff3", "line1", "ff4", "42.5",
                "ff5$ff5Date", "12/24/2026", "ff5$ff5DateHours", "9 AM", "ff5$ff5DateMinutes", "30",
                "ff6", "Software", "ff7$0", "Urgent", "ff7$2", "Follow-up", "ff8", "High", "ff9", "2",
                "ff10", "bob@example.com", "ff15", b.CaptchaCode };
        }

        /// <summary>Submits the example page's form, with a file, under a name of its own.</summary>
        Browser SubmitDefault(string name)
        {
            Browser b = new Browser(host);
            b.Get("/Default.aspx");
            // The uploaded file arrives as note.txt, as the mail and list tests assert.
            b.PostWithFile("btnSendMessage", "ff14", new byte[] { 104, 105 }, Filled(b, name));
            return b;
        }

        int SavedId(Browser b)
        {
            // Reads the item id from the message text of Default.aspx, so "request 12 was saved"
            // gives 12.
            return int.Parse(Regex.Match(b.Message, "request (\\d+) was saved").Groups[1].Value);
        }

        [Fact]
        public void ShowsEveryFieldTypeWithItsLabel()
        {
            Browser b = new Browser(host);
            string html = b.Get("/Default.aspx");
            Assert.Contains("<h2>Request form</h2>", html);
            Assert.Equal(14, Regex.Matches(html, "class='aeformrow'").Count);
            foreach (string label in new[] { "Your Name*", "E-Mail*", "Comments", "Due Date", "Category*", "Options", "Priority", "Department", "Owner", "Channel", "Attachment", "Code*" })
                Assert.Contains("<span>" + label + "</span>", html);
            Assert.Contains("<b>Details</b>", html);
            Assert.Contains("<textarea", html);
            Assert.Contains("name=\"QuickForm$ff5$ff5DateHours\"", html);
            Assert.Contains("<option value=\"Software\">Software</option>", html);
            Assert.Contains("type=\"checkbox\" name=\"QuickForm$ff7$2\" value=\"Follow-up\"", html);
            Assert.Contains("type=\"radio\" name=\"QuickForm$ff8\" value=\"High\"", html);
            Assert.Contains("<option value=\"2\">Research</option>", html);
            Assert.Contains("name=\"QuickForm$ff11\" value=\"New\"", html);
            Assert.Contains("<td>Web form</td>", html);
            Assert.Contains("type=\"file\"", html);
            Assert.Contains("enctype=\"multipart/form-data\"", html);
            // The captcha image carries a six-character code in its URL.
            Assert.Matches("<img src=\"/_layouts/CyraTia/AECaptcha.aspx\\?t=0&amp;code=\\w{6}\"", html);
            Assert.Contains("value=\"Submit\"", html);
            // No message label is rendered before a submit.
            Assert.DoesNotContain("lblMessageSent", html);
            Assert.DoesNotContain("<span>Page</span>", html);
        }

        [Fact]
        public void SubmitMailsTheEntriesWithTheFile()
        {
            SubmitDefault("Mail Tester");
            // Single fails unless exactly one captured mail matches this test's subject.
            string mail = host.Smtp.Find("New request from Mail Tester").Single();
            Assert.Contains("RCPT TO:<team@example.com>", mail);
            Assert.Contains("From: forms@example.com", mail);
            Assert.Contains("Your Name: <strong>Mail Tester<br>", mail);
            Assert.Contains("Category: <strong>Software<br>", mail);
            Assert.Contains("Urgent<br/>Follow-up<br/>", mail);
            Assert.Contains("Department: <strong>Research<br>", mail);
            Assert.Contains("Owner: <strong>Bob Jones", mail);
            // The Page value is the submitting page's full URL with the host's port.
            Assert.Contains("Page: <strong>http://127.0.0.1:" + host.Port + "/Default.aspx<br>", mail);
            Assert.Contains("filename=note.txt", mail);
        }

        [Fact]
        public void SubmitSavesOneItemWithTypedValues()
        {
            Browser b = SubmitDefault("List Tester");
            var item = host.Item("Requests", SavedId(b));
            Assert.Equal("List Tester", item["Title"]);
            Assert.Equal("42.5", item["Amount"]);
            // The date box, hours and minutes combine into one ISO timestamp.
            Assert.Equal("2026-12-24T09:30:00", item["Due"]);
            Assert.Equal("Software", item["Category"]);
            Assert.Equal(";#Urgent;#Follow-up;#", item["Options"]);
            Assert.Equal("High", item["Priority"]);
            // The lookup stores the posted id 2 with its display value; the person field resolves
            // the posted address to user 2 and its login name.
            Assert.Equal("2;#Research", item["Department"]);
            Assert.Equal("2;#i:0#.w|contoso\\bob", item["Owner"]);
            Assert.Equal("New", item["Status"]);
            Assert.Equal("http://127.0.0.1:" + host.Port + "/Default.aspx", item["Page"]);
            Assert.Equal("Web form", item["Source"]);
            Assert.Equal("note.txt", item["attachment"]);

            b.Get(host.Page("FieldTemplate", "Who;a;Owner", "TargetList", "Requests", "MessageSent", "Saved {id}"));
            b.Post("btnSendMessage", "ff0", "Dan Brown");
            // A display name resolves too, here to user 4.
            Assert.Equal("4;#i:0#.w|contoso\\dan", host.Item("Requests", int.Parse(b.Message.Substring("Saved ".Length)))["Owner"]);

            // A target of Discussions/newtopic writes a topic into the Discussions list.
            b.Get(host.Page("FieldTemplate", "Subject*;t;Subject¬Text;m;Body", "TargetList", "Discussions/newtopic", "MessageSent", "Saved {id}"));
            b.Post("btnSendMessage", "ff0", "Coffee machine", "ff1", "It leaks");
            var topic = host.Item("Discussions", int.Parse(b.Message.Substring("Saved ".Length)));
            Assert.Equal("Coffee machine", topic["Title"]);
            Assert.Equal("It leaks", topic["Body"]);
        }

        [Fact]
        public void AfterSubmitShowsTheMessageWithTokensThenHidesTheForm()
        {
            Browser b = new Browser(host);
            b.Get("/Default.aspx");
            b.Post("btnSendMessage", Filled(b, "Message Tester"));
            Assert.Matches("^Thank you Message Tester, your request \\d+ was saved.$", b.Message);
            // The posted name is no longer in any input.
            Assert.DoesNotContain("value=\"Message Tester\"", b.Html);

            string page = host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "Options", "disableFormAfterSubmit", "MessageSent", "Done {Name}.");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Once");
            Assert.Contains("Done Once.", b.Html);
            // disableFormAfterSubmit drops the inputs from the response that carries the message.
            Assert.DoesNotContain("QuickForm$ff0", b.Html);

            page = host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "Options", "hideFormAfterSubmit");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Hidden");
            Assert.DoesNotContain("QuickForm$ff0", b.Html);
            b.Get(page);
            // hideFormAfterSubmit keeps the form hidden on a later Get as well.
            Assert.DoesNotContain("QuickForm$ff0", b.Html);

            page = host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "Options", "submitOnlyOnce");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Only once");
            b.Get(page);
            // submitOnlyOnce makes the next Get show Submit disabled.
            Assert.Matches("<input type=\"submit\" name=\"QuickForm\\$btnSendMessage\"[^>]* disabled=\"disabled\"", b.Html);
        }

        [Fact]
        public void SubmitRedirectsToTheRedirectPageWithValues()
        {
            string page = host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "RedirectPage", "/Default.aspx?from={Title}&item={id}");
            Browser b = new Browser(host);
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Redirected");
            // {Title} takes the posted Title column and {id} the new item's id; the response is a
            // 302 with that Location.
            Assert.Equal(302, (int)b.Status);
            Assert.Matches("/Default.aspx\\?from=Redirected&item=\\d+$", b.Location);
        }

        [Fact]
        public void InvalidEntriesShowErrorsAndNothingIsSentOrSaved()
        {
            Browser b = new Browser(host);
            b.Get("/Default.aspx");
            string[] values = Filled(b, "Invalid Tester");
            // Blanking the required name gives the field error.
            values[1] = "";
            b.Post("btnSendMessage", values);
            Assert.Contains("Please enter a value!", b.Html);

            b.Get("/Default.aspx");
            values = Filled(b, "Invalid Tester");
            // A wrong captcha code is refused.
            values[values.Length - 1] = "WRONG1";
            b.Post("btnSendMessage", values);
            Assert.Contains("No match - please re-enter the characters!", b.Html);

            // dtcCompareId=1 checks the date of field 1 against dtcCompareDate: a date after it is
            // out of range, one before it is saved.
            string page = host.Page("FieldTemplate", "Name;t;Title¬When;p;Due", "TargetList", "Requests", "SendTo", "team@example.com", "SentBy", "forms@example.com",
                "Subject", "Late {Name}", "Options", "dtcCompareId=1\ndtcCompareDate=12/31/2026", "MessageSent", "Saved {id}");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Invalid Tester", "ff1$ff1Date", "1/2/2027", "ff1$ff1DateHours", "9 AM", "ff1$ff1DateMinutes", "00");
            Assert.Contains("Date out of range", b.Html);
            // Posted straight after the refused response, without a new Get.
            b.Post("btnSendMessage", "ff0", "Valid Tester", "ff1$ff1Date", "12/30/2026", "ff1$ff1DateHours", "9 AM", "ff1$ff1DateMinutes", "00");
            Assert.StartsWith("Saved ", b.Message);

            // None of the refused posts sent mail; the valid one sent one mail with {Name}
            // replaced in the subject.
            Assert.Empty(host.Smtp.Find("Invalid Tester", 0));
            Assert.Single(host.Smtp.Find("Late Valid Tester"));
        }

        [Fact]
        public void TraceShowsTheDebugLogAndLoggingAppendsToTheLogFile()
        {
            string page = host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "RedirectPage", "/Default.aspx?traced={Title}", "Options", "logging");
            Browser b = new Browser(host);
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Logged");
            // logging appends a line with the replaced redirect URL to _layouts/aelog.txt.
            Assert.Contains("redirect=/Default.aspx?traced=Logged", File.ReadAllText(Path.Combine(host.Dir, "_layouts/aelog.txt")));

            page = host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "Options", "trace");
            b.Get(page);
            // trace writes the debug log into the page, both on a Get and on the submit.
            Assert.Contains("<b>CREATECHILDCONTROLS</b>", b.Html);
            b.Post("btnSendMessage", "ff0", "Traced");
            Assert.Contains("<li><b>SubmitClick</b>", b.Html);
            Assert.Contains("<li>Write List Elevated", b.Html);
        }

        [Fact]
        public void MailTemplateReplacesTokensAndMailsTheBccPartSeparately()
        {
            // EmailTemplate is split at ¦: the first part is the mail to SendTo and SendToCc, the
            // second goes as a separate mail to the Bcc address, here {usermail}, the current
            // user's address; {username} gives the current user's display name.
            string page = host.Page("FieldTemplate", "Name;t;Title¬Kind;d;Category;Hardware,Software", "SendTo", "team@example.com", "SendToCc", "boss@example.com",
                "SendToBcc", "{usermail}", "SentBy", "forms@example.com", "Subject", "Template {Name}",
                "EmailTemplate", "Hello {Name}, kind {Kind} by {username}¦Copy for {Name}");
            Browser b = new Browser(host);
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Tina", "ff1", "Software");
            string main = host.Smtp.Find("Hello Tina").Single();
            Assert.Contains("RCPT TO:<team@example.com>", main);
            Assert.Contains("RCPT TO:<boss@example.com>", main);
            Assert.Contains("Hello Tina, kind Software by Alice Smith", main);
            string copy = host.Smtp.Find("Copy for Tina").Single();
            Assert.Contains("RCPT TO:<alice@example.com>", copy);
            // The Bcc copy keeps the form's Subject with its tokens replaced.
            Assert.Contains("Subject: Template Tina", copy);

            // SendTo qs:to takes the recipient from the to query value; without it there is no
            // recipient and the form shows the missing-address message.
            page = host.Page("FieldTemplate", "Name;t;Title", "SendTo", "qs:to", "SentBy", "forms@example.com", "Subject", "Asked {Name}");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Nobody named");
            Assert.Equal("Please enter the Recipient E-Mail and the Sender E-Mail of this form!", b.Message);
            b.Get(page + "?to=carol@example.com");
            b.Post("btnSendMessage", "ff0", "Carol named");
            Assert.Contains("RCPT TO:<carol@example.com>", host.Smtp.Find("Asked Carol named").Single());
        }

        [Fact]
        public void MailTemplateSeparatesThePeopleOfAClientPicker()
        {
            string page = host.Page("FieldTemplate", "Team;i;Title", "SendTo", "team@example.com", "SentBy", "forms@example.com",
                "Subject", "People", "EmailTemplate", "Team: {Team}.");
            Browser b = new Browser(host);
            b.Get(page);
            // The picker value lists addresses separated by semicolons, and {Team} gives their
            // display names joined by a comma and space.
            b.Post("btnSendMessage", "ff0", "alice@example.com;bob@example.com");
            Assert.Contains("Team: Alice Smith, Bob Jones.", host.Smtp.Find("Team: ").Single());
        }

        [Fact]
        public void ListWriteAsRegularUserFormatsAReferredDate()
        {
            // The static value's {Created} takes item 1's Created time, formatted as
            // month/day/year with a 24-hour time.
            string page = host.Page("FieldTemplate", "Name;t;Title¬Stamp;s;Page;Created {Created}", "TargetList", "Requests/uid");
            Browser b = new Browser(host);
            b.Get(page + "?AELSId=1");
            b.Post("btnSendMessage", "ff0", "Printer broken");
            Assert.Equal("Created 1/5/2026 9:05:03", host.Item("Requests", 1)["Page"]);

            b.Get(host.Page("FieldTemplate", "When;p;Due¬Stamp;s;Page;Due {Due}", "TargetList", "Requests", "MessageSent", "Saved {id}"));
            // 2 PM and 30 minutes give 14:30:00 in the formatted Due.
            b.Post("btnSendMessage", "ff0$ff0Date", "12/24/2026", "ff0$ff0DateHours", "2 PM", "ff0$ff0DateMinutes", "30");
            Assert.Equal("Due 12/24/2026 14:30:00", host.Item("Requests", int.Parse(b.Message.Substring("Saved ".Length)))["Page"]);
        }

        [Fact]
        public void ImpersonatedListWriteReplacesOnlyTheTokenOfAStaticValue()
        {
            // userid=2 makes the item's Author user 2, and the static value replaces only {Title}
            // with the posted Title, keeping its own text.
            string page = host.Page("FieldTemplate", "Name;t;Title¬Ticket;s;Ticket;Ticket {Title}", "TargetList", "Requests/userid=2", "MessageSent", "Saved {id}");
            Browser b = new Browser(host);
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Scanner");
            int id = int.Parse(b.Message.Substring("Saved ".Length));
            var item = host.Item("Requests", id);
            Assert.Equal("Ticket Scanner", item["Ticket"]);
            Assert.Equal("2;#Bob Jones", item["Author"]);
        }

        [Fact]
        public void ImageSubmitUploadsTheFileIntoADocumentLibrary()
        {
            // A Submit value that is an image path renders an image button, which posts its click
            // coordinates instead of a button name, hence the null button argument.
            string page = host.Page("FieldTemplate", "File;u;Title¬Who;a;Owner", "TargetList", "Documents", "MessageSent", "Saved {id}", "Submit", "/_layouts/images/send.png");
            Browser b = new Browser(host);
            b.Get(page);
            Assert.Contains("<input type=\"image\" name=\"QuickForm$imgButSubmit\"", b.Html);
            b.PostWithFile(null, "ff0", new byte[] { 37, 80 }, "ff1", "carol@example.com", "imgButSubmit.x", "3", "imgButSubmit.y", "4");
            var item = host.Item("Documents", int.Parse(b.Message.Substring("Saved ".Length)));
            Assert.Equal("note.txt", item["attachment"]);
            Assert.Equal("3;#i:0#.w|contoso\\carol", item["Owner"]);

            b.Get(page);
            // Without a file the post still succeeds, but the message has an empty id.
            b.Post(null, "ff1", "carol@example.com", "imgButSubmit.x", "3", "imgButSubmit.y", "4");
            Assert.Equal("Saved ", b.Message);
        }
    }
}
