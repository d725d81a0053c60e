// Stand-in for SharePoint's server controls (Microsoft.SharePoint.WebControls: DateTimeControl,
// InputFormTextBox, FormDigest, PeopleEditor, ClientPeoplePicker; Microsoft.SharePoint.Taxonomy's tagging
// control) and for the web part page connection types (Microsoft.SharePoint.WebPartPages).
// They are plain server controls that post back what a user enters; pickers resolve what was
// typed against the users and groups of the in-memory site, the tagging control against its terms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Date picker: child TextBox "ID"+"Date", DropDownLists "ID"+"DateHours" and "ID"+"DateMinutes".</summary>
    public class DateTimeControl : WebControl, INamingContainer
    {
        TextBox date;
        DropDownList hours, minutes;

        public bool DateOnly { get; set; }
        public bool TimeOnly { get; set; }

        protected override void CreateChildControls()
        {
            date = new TextBox { ID = ID + "Date", Columns = 10 };
            hours = new DropDownList { ID = ID + "DateHours" };
            minutes = new DropDownList { ID = ID + "DateMinutes" };
            for (int h = 0; h < 24; h++)
                hours.Items.Add(((h + 11) % 12 + 1) + (h < 12 ? " AM" : " PM"));
            for (int m = 0; m < 60; m += 5)
                minutes.Items.Add(m.ToString("00"));
            date.Visible = !TimeOnly;
            hours.Visible = minutes.Visible = !DateOnly;
            Controls.Add(date);
            Controls.Add(hours);
            Controls.Add(minutes);
        }

        public bool IsDateEmpty
        {
            get { EnsureChildControls(); return !TimeOnly && date.Text.Trim() == ""; }
        }

        public DateTime SelectedDate
        {
            get
            {
                EnsureChildControls();
                DateTime day = TimeOnly ? DateTime.Today : DateTime.Parse(date.Text).Date;
                return DateOnly ? day : DateTime.Parse(day.ToShortDateString() + " " + hours.SelectedValue.Replace(" ", ":" + minutes.SelectedValue + " "));
            }
            set
            {
                EnsureChildControls();
                date.Text = value.ToShortDateString();
                hours.SelectedIndex = value.Hour;
                minutes.SelectedIndex = value.Minute / 5;
            }
        }

        public void ClearSelection()
        {
            EnsureChildControls();
            date.Text = "";
            hours.SelectedIndex = minutes.SelectedIndex = 0;
        }
    }

    /// <summary>Rich text box: a multi-line text box.</summary>
    public class InputFormTextBox : TextBox
    {
        public InputFormTextBox() { TextMode = TextBoxMode.MultiLine; }
    }

    public class PickerEntity
    {
        public PickerEntity() { EntityData = new Hashtable(); }
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public Hashtable EntityData { get; private set; }
    }

    /// <summary>The page's form digest: the hidden __REQUESTDIGEST field that SPUtility.ValidateFormDigest checks.</summary>
    public class FormDigest : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"hidden\" name=\"__REQUESTDIGEST\" value=\"" + SiteData.Current.FormDigest() + "\" />");
        }
    }

    /// <summary>A people picker: a text box of accounts (login, name or e-mail, ';' or ',' apart).</summary>
    public class PeopleEditor : TextBox
    {
        public string CommaSeparatedAccounts
        {
            get { return Text; }
            set { Text = value; }
        }

        public ArrayList ResolvedEntities
        {
            get
            {
                ArrayList resolved = new ArrayList();
                SiteData site = SiteData.Current;
                foreach (string account in Text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()))
                {
                    SPUser user = site.FindUser(account);
                    SPGroup group = site.Groups.FirstOrDefault(g => string.Equals(g.Name, account, StringComparison.OrdinalIgnoreCase));
                    PickerEntity entity = new PickerEntity();
                    if (user != null)
                    {
                        entity.Key = user.LoginName;
                        entity.DisplayText = user.Name;
                        if (user.Email != "")
                            entity.EntityData["Email"] = user.Email;
                        entity.EntityData["SPUserID"] = user.ID;
                        entity.EntityData["DisplayName"] = user.Name;
                        entity.EntityData["PrincipalType"] = "User";
                    }
                    else if (group != null)
                    {
                        entity.Key = entity.DisplayText = group.Name;
                        entity.EntityData["PrincipalType"] = "SharePointGroup";
                    }
                    else
                        continue;
                    resolved.Add(entity);
                }
                return resolved;
            }
        }
    }

    /// <summary>The client-side people picker, posting back the same way as PeopleEditor.</summary>
    public class ClientPeoplePicker : PeopleEditor { }
}

namespace Microsoft.SharePoint.Taxonomy
{
    public class TaxonomyFieldValue
    {
        public string Label { get; internal set; }
        public string TermGuid { get; internal set; }
        public override string ToString() { return Label + "|" + TermGuid; }
    }

    public class TaxonomyFieldValueCollection : List<TaxonomyFieldValue>
    {
        /// <summary>
        /// The field value is ignored in this stub, so the collection starts empty and gets items
        /// only through PopulateFromLabelGuidPairs, unlike SharePoint's constructor, which parses
        /// the string it is given into the collection.
        /// </summary>
        public TaxonomyFieldValueCollection(string fieldValue) { }

        /// <summary>Reads "Label|guid;Label|guid".</summary>
        public void PopulateFromLabelGuidPairs(string text)
        {
            foreach (string pair in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('|');
                Add(new TaxonomyFieldValue { Label = parts[0].Trim(), TermGuid = parts.Length > 1 ? parts[1].Trim() : "" });
            }
        }
    }

    /// <summary>Managed metadata box: a text box of terms; a label typed without its id is resolved from the site's terms.</summary>
    public class TaxonomyWebTaggingControl : TextBox
    {
        public override string Text
        {
            get
            {
                IEnumerable<string> pairs = base.Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Select(p =>
                    p.Contains("|") ? p : p + "|" + SiteData.Current.Terms.Where(t => string.Equals(t.Value, p, StringComparison.OrdinalIgnoreCase)).Select(t => t.Key.ToString()).FirstOrDefault());
                return string.Join(";", pairs);
            }
            set { base.Text = value; }
        }

        public bool Validate(out string reason)
        {
            TaxonomyFieldValueCollection values = new TaxonomyFieldValueCollection("");
            values.PopulateFromLabelGuidPairs(Text);
            foreach (TaxonomyFieldValue v in values)
            {
                Guid id;
                if (!Guid.TryParse(v.TermGuid, out id) || !SiteData.Current.Terms.ContainsKey(id))
                {
                    reason = "The term '" + v.Label + "' is not in the term set.";
                    return false;
                }
            }
            reason = "";
            return true;
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    [Flags]
    public enum ConsumerParameterCapabilities { None = 0, SupportsMultipleValues = 1, SupportsAllValues = 2, SupportsEmptyValue = 4 }

    public class ConsumerParameter
    {
        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities) { Name = name; Capabilities = capabilities; }
        public string Name { get; private set; }
        public ConsumerParameterCapabilities Capabilities { get; private set; }
    }

    /// <summary>A filter provider's values, handed to the consumer by the page's web part manager.</summary>
    public interface IFilterValues
    {
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }
}

namespace Microsoft.SharePoint.WebPartPages.Communication
{
    /// <summary>Only imported by the web part; one type so that the using compiles.</summary>
    public class ConnectionRunAt { }
}
