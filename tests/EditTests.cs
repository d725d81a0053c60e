/*
 * Exercises reading back, updating, acting on and deleting items of the Requests list through
 * pages built by host.Page, checking results both in the rendered HTML and, through host.Item, in
 * the stored item. Most tests first create an item with NewItem and then address it by id from a
 * query string (AELSId, AEQFID, field) or by a CAML query.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CyraTia.Tests
{
    /// <summary>Editing, updating, deleting and acting on an existing item; cancel in a dialog; connections.</summary>
    [Collection("host")]
    public class EditTests
    {
        readonly ExampleHost host;
        public EditTests(ExampleHost host) { this.host = host; }

        /// <summary>
        /// Five fields joined by ¬, each label;type;column with an optional fourth part; their
        /// inputs are named ff0 to ff4 in this order.
        /// </summary>
        const string Template = "Name;t;Title¬Kind;d;Category;Hardware¬Flags;c;Options;Urgent¬When;p;Due;dateonly¬State;h;Status;New";

        /// <summary>Saves a new item through a form page and returns its id.</summary>
        int NewItem(Browser b, string name)
        {
            // MessageSent "Saved {id}" makes the message after submit carry the new item's id,
            // which the last line parses; the e-mail is the name without spaces plus a fixed
            // domain, so "Caml Target" gives a CamlTarget address.
            string page = host.Page("FieldTemplate", "Name;t;Title¬Mail;t;Email", "TargetList", "Requests", "MessageSent", "Saved {id}");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", name, "ff1", name.Replace(" ", "") + "@example.com");
            return int.Parse(b.Message.Substring("Saved ".Length));
        }

        [Fact]
        public void EditShowsTheItemAndSubmitUpdatesTheSameItem()
        {
            Browser b = new Browser(host);
            string page = host.Page("FieldTemplate", Template, "TargetList", "Requests", "MessageSent", "Saved {id}");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "Edit me", "ff1", "Hardware", "ff2$0", "Urgent", "ff3$ff3Date", "3/4/2027", "ff4", "New");
            string id = b.Message.Substring("Saved ".Length);

            b.Get(page + "?AELSId=" + id);
            Assert.Contains("value=\"Edit me\"", b.Html);
            Assert.Contains("<option selected=\"selected\" value=\"Hardware\">Hardware</option>", b.Html);
            Assert.Contains("<option value=\"Other\">Other</option>", b.Html);
            Assert.Matches("name=\"QuickForm\\$ff2\\$0\" checked=\"checked\" value=\"Urgent\"", b.Html);
            Assert.Contains("name=\"QuickForm$ff2$2\" value=\"Follow-up\"", b.Html);
            // The pattern accepts the date with or without leading zeros.
            Assert.Matches("value=\"0?3/0?4/2027\"", b.Html);
            Assert.Contains("name=\"QuickForm$ff4\" value=\"New\"", b.Html);

            b.Post("btnSendMessage", "ff0", "Edited", "ff1", "Other", "ff2$0", "Urgent", "ff2$1", "Confidential", "ff3$ff3Date", "3/5/2027");
            // The message carries the same id, so Submit updated the item instead of adding one.
            Assert.Equal("Saved " + id, b.Message);
            var item = host.Item("Requests", int.Parse(id));
            Assert.Equal("Edited", item["Title"]);
            Assert.Equal("Other", item["Category"]);
            // Checked boxes are stored as ;#-separated values with a leading and trailing ;#.
            Assert.Equal(";#Urgent;#Confidential;#", item["Options"]);
            Assert.Equal("2027-03-05T00:00:00", item["Due"]);
        }

        [Fact]
        public void UpdateOnSubmitChangesTheItemThatTheCamlFinds()
        {
            Browser b = new Browser(host);
            int id = NewItem(b, "Caml Target");
            // {Mail} in updateItemCaml is replaced by the posted Mail field, so the query finds
            // the item by the address NewItem stored.
            string page = host.Page("FieldTemplate", "Mail;t;Email¬Name;t;Title", "TargetList", "Requests", "MessageSent", "Saved {id}",
                "Options", "updateOnSubmit\nupdateItemCaml=<Eq><FieldRef Name='Email'/><Value Type='Text'>{Mail}</Value></Eq>\nupdateError=No such request");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "CamlTarget@example.com", "ff1", "Caml Updated");
            Assert.Equal("Saved " + id, b.Message);
            Assert.Equal("Caml Updated", host.Item("Requests", id)["Title"]);

            b.Get(page);
            b.Post("btnSendMessage", "ff0", "nobody@example.com", "ff1", "Nobody");
            // When the query finds no item, the message is the updateError text.
            Assert.Equal("No such request", b.Message);

            // Only Mail is posted and the item was stored without Due, yet the message still names
            // the same id.
            page = host.Page("FieldTemplate", "Mail;t;Email¬When;p;Due;dateonly", "TargetList", "Requests", "MessageSent", "Saved {id}", "Options",
                "updateOnSubmit\nupdateItemCaml=<And><Eq><FieldRef Name='Email'/><Value Type='Text'>{Mail}</Value></Eq><Eq><FieldRef Name='Due'/><Value Type='DateTime'>{#When}</Value></Eq></And>");
            b.Get(page);
            b.Post("btnSendMessage", "ff0", "CamlTarget@example.com");
            Assert.Equal("Saved " + id, b.Message);
        }

        [Fact]
        public void SideKickWritesTheQueryValueIntoTheNamedItem()
        {
            Browser b = new Browser(host);
            int id = NewItem(b, "Side Kick");
            // The decoded cid value is stored with its comma intact, although the sideKick setting
            // separates its own parts with commas.
            b.Get(host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "Options", "sideKick=Requests,[id],Source,[cid]") + "?AEQFID=" + id + "&cid=Smith,%20John");
            b.Post("btnSendMessage", "ff0", "Kicked");
            Assert.Equal("Smith, John", host.Item("Requests", id)["Source"]);
        }

        [Fact]
        public void ActionSetsTheFieldAndDeleteRemovesTheItem()
        {
            Browser b = new Browser(host);
            int id = NewItem(b, "Act On Me");
            string page = host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "Options", "deleteButton=Delete\nactionField=Status\nactionValue=Approved");
            b.Get(page + "?AELSId=" + id);
            b.Post("btnAction");
            Assert.Equal("Approved", host.Item("Requests", id)["Status"]);
            // The action changes only actionField; Title keeps its value.
            Assert.Equal("Act On Me", host.Item("Requests", id)["Title"]);

            b.Get(page + "?AELSId=" + id);
            b.Post("btnDelete");
            // host.Item gives an empty item for a deleted id.
            Assert.Empty(host.Item("Requests", id));
        }

        [Fact]
        public void CancelInADialogWritesTheCloseScript()
        {
            Browser b = new Browser(host);
            b.Get(host.Page("FieldTemplate", "Name*;t;Title", "TargetList", "Requests") + "?IsDlg=1");
            b.Post("btnCancel");
            Assert.Equal("<script type='text/javascript'>window.frameElement.commitPopup();</script>", b.Html);
        }

        [Fact]
        public void ConnectionsPresetAFieldOrPickTheItemToEdit()
        {
            Browser b = new Browser(host);
            // connectedPreset=0 fills ff0 from the field query value, and the Where field's
            // [filter1] part fills it from the filter value.
            b.Get(host.Page("FieldTemplate", "Name;t;Title¬Where;t;Source;[filter1]", "TargetList", "Requests", "Options", "connectedPreset=0") + "?field=Hello&filter=Sales");
            Assert.Matches("value=\"Hello\" name=\"QuickForm\\$ff0\"", b.Html);
            Assert.Matches("value=\"Sales\" name=\"QuickForm\\$ff1\"", b.Html);

            int id = NewItem(b, "Connected Item");
            // Without connectedPreset the field value is taken as the id of the item to edit,
            // shown in the form and kept in tboxUpdateID.
            b.Get(host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests") + "?field=" + id);
            Assert.Matches("value=\"Connected Item\" name=\"QuickForm\\$ff0\"", b.Html);
            Assert.Contains("name=\"QuickForm$tboxUpdateID\" value=\"" + id + "\"", b.Html);
        }

        [Fact]
        public void AWrongIdShowsTheErrorTextNotACrash()
        {
            Browser b = new Browser(host);
            // An id with no item must still give status 200, the setup error in the trace output
            // and the form itself.
            b.Get(host.Page("FieldTemplate", "Name;t;Title", "TargetList", "Requests", "Options", "trace") + "?AELSId=9999");
            Assert.Equal(200, (int)b.Status);
            Assert.Contains("List Update Setup Error: Item does not exist", b.Html);
            Assert.Contains("name=\"QuickForm$ff0\"", b.Html);
        }
    }
}
