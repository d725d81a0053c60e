/*
 * Handles the submit button of a configurable SharePoint form web part. The request first passes
 * page validation, an optional item-count limit and a captcha check. It may then write the answers
 * to a list item, change a counter on another item, and build and send an e-mail. Last, it clears
 * the form, sets a submitted marker and redirects. A FormHost instance carries the shared state
 * (success flag, user, new item ID, upload stream) through these stages and into the helper
 * objects run with elevated rights. Most stage failures go to lblMessageSent and clear host.OK,
 * which skips the final clear-and-redirect step, though the mail step still runs.
 */
namespace CyraTia
{
    using System;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Mail;
    using System.Security;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Taxonomy;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;

    public partial class RalsaNex : WebPart
    {
        /// <summary>
        /// Runs on postback of the send button. Each gate that fails returns early with a message,
        /// so the list write, mail and redirect after it do not happen. Field kinds are keyed by
        /// one-letter codes in ftypes. The parallel arrays tbox, drop, cbox, radio, lookup,
        /// HiddenFields, DateControls, peopleEditors and fileUpload share one index per form field.
        /// A code is therefore only usable if the array it reads holds a control at that position,
        /// otherwise the access throws.
        /// </summary>
        protected void btnSendMessage_Click(object sender, EventArgs e)
        {
            // SPSecurity.CodeToRunElevated delegates take no arguments. That is why one FormHost
            // per click is handed by reference to FormSettings, ImpersonationContext,
            // CommentInsertContext and EntityContext: the elevated code reads the host state
            // through it and reports back through it.
            FormHost host = new FormHost();
            host.Form = this;
            // DebugLog collects HTML list and line-break fragments describing each stage when
            // trace is on. Trace also changes the redirect step near the end, which then only logs
            // the target instead of redirecting, and it stops the dialog from being closed.
            if (this.trace)
            {
                this.DebugLog = this.DebugLog + "<li><b>SubmitClick</b>";
            }
            // With no mail recipient, a configured target list means store only and a configured
            // redirect page means redirect only. Both flags are computed here, before sendTo is
            // rewritten further down, and either one skips the mail stage unless eventManager is
            // set.
            bool listOnly = string.IsNullOrEmpty(this.sendTo) && !string.IsNullOrEmpty(this.pTargetList);
            bool redirectOnly = string.IsNullOrEmpty(this.sendTo) && !string.IsNullOrEmpty(this.redirectPage);
            // With autoPostback the page validators are not consulted at all. Otherwise an invalid
            // page stops the submission here, and the reason is shown in the message label only
            // when tracing.
            if (!this.autoPostback && !base.Page.IsValid)
            {
                if (this.trace)
                {
                    this.lblMessageSent.Text = "Page not valid";
                }
                return;
            }
            if (!this.autoPostback)
            {
                this.DebugLog = this.DebugLog + "<br>Page is valid=" + base.Page.IsValid;
            }
            // checkField holds four comma-separated parts: a list title, a CAML condition placed
            // inside a Where element, a limit and the message shown when the limit is reached.
            // Example: with a limit of 20 and 20 matching items, 20 >= 20 shows the fourth part
            // and ends the submission before anything is stored or sent; with 19 items it
            // continues.
            if (!string.IsNullOrEmpty(this.checkField))
            {
                try
                {
                    // Query-string values fill {key} placeholders in the condition after
                    // SecurityElement.Escape, so a value such as a<b stays text inside the CAML
                    // instead of changing its structure. The field itself is rewritten, so its
                    // placeholders are gone for any later use during this request.
                    foreach (string key in HttpContext.Current.Request.QueryString)
                    {
                        this.checkField = this.checkField.Replace("{" + key + "}", SecurityElement.Escape(HttpContext.Current.Request.QueryString[key].ToString()));
                    }
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<li>CheckField=" + this.checkField.Replace("<", "[").Replace(">", "]");
                    }
                    // The split is on every comma, so a comma inside the condition or the message
                    // shifts the later parts. Fewer than four parts throw
                    // IndexOutOfRangeException, and a non-numeric limit throws FormatException;
                    // both land in the catch below.
                    string[] strArray = this.checkField.Split(new char[] { ',' });
                    SPList list = SPContext.Current.Web.Lists[strArray[0]];
                    // The count comes from the current web's list through the visitor's own
                    // context, and only the number of matching items is used.
                    int itemCount = list.GetItems(new SPQuery { Query = "<Where>" + strArray[1] + "</Where>" }).Count;
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "=" + itemCount;
                    }
                    // The limit is inclusive: the form is closed as soon as the count reaches it,
                    // not only when the count exceeds it.
                    if (itemCount >= int.Parse(strArray[2]))
                    {
                        this.lblMessageSent.Text = "<br>" + strArray[3];
                        this.lblMessageSent.Visible = true;
                        return;
                    }
                }
                catch (Exception exception)
                {
                    // Any failure, such as a missing list, bad CAML or a non-numeric limit, ends
                    // the submission here instead of letting it continue without the check.
                    this.lblMessageSent.Text = this.lblMessageSent.Text + "<br>CheckField Error: " + exception.Message;
                    this.DebugLog = this.DebugLog + "<li>" + exception.StackTrace;
                    return;
                }
            }
            // With reCAPTCHA v2, the token the widget posts under g-recaptcha-response is checked
            // against Google's siteverify service before anything is written.
            if (this.hasReCaptchaV2)
            {
                // The token is read from the combined request collection, so it is found whether
                // the widget posted it as a form field or it arrives in the query string.
                string reCaptchaResponse = HttpContext.Current.Request["g-recaptcha-response"];
                if (this.trace)
                {
                    this.DebugLog = this.DebugLog + "<li>reCaptcha Response=" + reCaptchaResponse;
                }
                bool reCaptchaValid = false;
                bool reCaptchaRequestFailed = false;
                // The secret key and the posted token are concatenated into the query string
                // exactly as stored and received, and the request uses the default GET method of
                // HttpWebRequest.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create("https://www.google.com/recaptcha/api/siteverify?secret=" + this.reCaptchaSecretKey + "&response=" + reCaptchaResponse);
                try
                {
                    using (var response = request.GetResponse())
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            var JSONString = reader.ReadToEnd();
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "<li>reCaptcha JSON=" + JSONString;
                            }
                            // Validity is decided by a text search rather than JSON parsing. The
                            // body must contain the key success, a colon, exactly one space and
                            // true; any other spacing counts as not valid.
                            reCaptchaValid = JSONString.Contains("\"success\": true");
                            this.LogEvent("valid=" + reCaptchaValid);
                        }
                    }
                }
                catch (WebException error)
                {
                    // Only WebException is caught here. Its text is kept in the label, and the
                    // configured reCAPTCHA error is appended to it below. An answer that simply
                    // came back invalid replaces the label with the configured error alone.
                    reCaptchaRequestFailed = true;
                    this.lblMessageSent.Text = "<br>Google reCaptcha Error: " + error.Message;
                }
                if (!reCaptchaValid)
                {
                    if (reCaptchaRequestFailed)
                    {
                        this.lblMessageSent.Text = this.lblMessageSent.Text + this.reCaptchaErrorMessage;
                    }
                    else
                    {
                        this.lblMessageSent.Text = this.reCaptchaErrorMessage;
                    }
                    this.lblMessageSent.Visible = true;
                    return;
                }
            }
            else if (this.reCaptcha != null)
            {
                // When no v2 widget is configured but a captcha control was created, it is
                // validated on the server. A wrong answer returns with captchaErrorMessage before
                // anything is stored.
                this.reCaptcha.Validate();
                if (!this.reCaptcha.IsValid)
                {
                    this.lblMessageSent.Text = this.captchaErrorMessage;
                    return;
                }
            }
            // From here host.OK is the running success flag. Any later stage may clear it, and at
            // the end it decides whether the form is cleared, the cookie set and the redirect
            // done. It does not stop the mail stage.
            host.OK = true;
            this.lblMessageSent.Visible = true;
            // Defaults for an anonymous visitor. The value -1 of currentUserID is what the
            // user-information lookups further down test in order to skip themselves.
            host.userInfoPresent = false;
            host.currentUserID = -1;
            host.user = null;
            // When the target list carries a /userid= marker, the current user is not loaded at
            // all. User placeholders such as {usermail} and {username} are then left as they are
            // for such forms.
            if (!this.pTargetList.Contains("/userid="))
            {
                try
                {
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<br>getting user info";
                    }
                    // CurrentUser is null for anonymous access. The catch keeps the anonymous
                    // defaults, so a failure here only shows a message when tracing and never
                    // stops the submission.
                    SPWeb web = SPContext.Current.Web;
                    host.user = web.CurrentUser;
                    if (host.user != null)
                    {
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>CurrentUser.Email=" + host.user.Email;
                        }
                        host.userInfoPresent = true;
                        host.currentUserID = host.user.ID;
                    }
                }
                catch (Exception exception2)
                {
                    if (this.trace)
                    {
                        this.lblMessageSent.Text = "User Info Error: " + exception2.Message;
                    }
                    this.DebugLog = this.DebugLog + "<br>user info error";
                }
            }
            // A local copy of the subject is filled with placeholders later, so the configured
            // subject keeps its placeholders for the next submission.
            string subject = this.subject;
            // itemID stays empty when no list item is written or the write fails. Every {id}
            // placeholder in the mail, subject, thanks message and redirect then becomes empty
            // text.
            host.itemID = "";
            host.pageAbsUrl = HttpContext.Current.Request.Url.AbsoluteUri;
            host.pageSiteUrl = SPContext.Current.Web.Url;
            host.targetList = "";
            host.fStream = null;
            // Set only when the list rejects the item for a duplicate value. It then suppresses
            // the mail stage unless eventManager is set.
            bool duplicateValue = false;
            // The list stage runs only when a target list is configured. Its value is a path with
            // optional marker suffixes that choose the identity and mode of the write.
            if (host.OK && !string.IsNullOrEmpty(this.pTargetList))
            {
                // stage names the branch in progress, so the shared catch at the end of this block
                // can say which write failed, for example Form List Insert Error (WriteList).
                string stage = "Init";
                try
                {
                    // FormSettings gathers the parsed target and options. Its WriteList method is
                    // what the default branch runs with elevated rights, so every value it needs
                    // must be set on it before that call.
                    FormSettings settings = new FormSettings();
                    settings.Host = host;
                    host.targetList = this.pTargetList;
                    settings.fillAuthor = true;
                    settings.newDiscussionTopic = false;
                    settings.attachmentExtension = "";
                    // Stays true unless one of the /uid, /uid= or /userid= markers below asks for
                    // another identity. True selects the elevated WriteList call.
                    bool writeListAsUser = true;
                    settings.userID = 0;
                    // The currency decimal separator of the current culture decides whether typed
                    // numbers need their comma turned into a dot before they are stored in Number
                    // or Currency columns.
                    settings.decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<li>DecimalSeparator=" + settings.decimalSeparator;
                    }
                    bool ensureUsers = false;
                    settings.anonID = 0;
                    // Option suffixes are stripped from the end in a fixed order: /anon, then
                    // /ensureusers, then /uid. Combined markers must therefore be written in the
                    // reverse order, as in Requests/uid/ensureusers/anon, which ends as Requests.
                    // Each Substring cut equals its marker length: 5, 12 and 4 characters.
                    if (host.targetList.EndsWith("/anon"))
                    {
                        host.targetList = host.targetList.Substring(0, host.targetList.Length - 5);
                        settings.fillAuthor = false;
                    }
                    else if ((this.anonCheckbox >= 0) && this.cbox[this.anonCheckbox].Items[0].Selected)
                    {
                        // Without the /anon marker, the checkbox chosen by anonCheckbox lets the
                        // visitor decide: its first item being checked suppresses Author and
                        // Editor. That checkbox is also skipped when checkbox values are written
                        // to columns.
                        settings.fillAuthor = false;
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>Anonymous Checkbox=true";
                        }
                    }
                    // /ensureusers makes people-picker entries be added to the site with
                    // EnsureUser during the regular write, instead of requiring them to be site
                    // users already.
                    if (host.targetList.EndsWith("/ensureusers"))
                    {
                        host.targetList = host.targetList.Substring(0, host.targetList.Length - 12);
                        ensureUsers = true;
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>EnsureUsers=" + ensureUsers;
                        }
                    }
                    // /uid leaves Author and Editor alone and sends the write down the regular
                    // branch. That branch opens the site in the visitor's own context, neither
                    // elevated nor impersonated.
                    if (host.targetList.EndsWith("/uid"))
                    {
                        host.targetList = host.targetList.Substring(0, host.targetList.Length - 4);
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>/uid:" + writeListAsUser;
                        }
                        settings.fillAuthor = false;
                        writeListAsUser = false;
                    }
                    else if (host.targetList.Contains("/uid="))
                    {
                        try
                        {
                            // /uid=N replaces host.user with site user N, which then feeds Author,
                            // Editor and the user placeholders, while the write still goes through
                            // the regular branch. LastIndexOf means only the number may follow the
                            // marker: Requests/newtopic/uid=7 gives user 7 and list
                            // Requests/newtopic, whose /newtopic is stripped below.
                            // Requests/uid=7/newtopic fails to parse, and the catch clears
                            // host.OK.
                            int startIndex = host.targetList.LastIndexOf("/uid=");
                            int id = int.Parse(host.targetList.Substring(startIndex + 5));
                            host.user = SPContext.Current.Web.AllUsers.GetByID(id);
                            host.targetList = host.targetList.Substring(0, startIndex);
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "<br>Add to List using " + id;
                            }
                        }
                        catch (Exception exception3)
                        {
                            this.lblMessageSent.Text = this.lblMessageSent.Text + "User Impersonation Error:" + exception3.Message;
                            host.OK = false;
                        }
                        writeListAsUser = false;
                    }
                    else if (host.targetList.Contains("/userid="))
                    {
                        // /userid=N selects the impersonation branch, which writes with user N's
                        // token. Example: Requests/userid=12 gives userID 12 and list Requests. A
                        // value of 0 falls to the regular branch. A non-number throws outside an
                        // inner try, into the outer catch with stage Init.
                        int num2 = host.targetList.LastIndexOf("/userid=");
                        settings.userID = int.Parse(host.targetList.Substring(num2 + 8));
                        host.targetList = host.targetList.Substring(0, num2);
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>Add to List impersonating " + settings.userID;
                        }
                        writeListAsUser = false;
                    }
                    else if (host.targetList.Contains("/anon="))
                    {
                        try
                        {
                            // /anon=N stores an ID in settings.anonID for WriteList and marks user
                            // information as present. It leaves writeListAsUser true, so the
                            // elevated branch runs.
                            int num3 = host.targetList.LastIndexOf("/anon=");
                            settings.anonID = int.Parse(host.targetList.Substring(num3 + 6));
                            host.targetList = host.targetList.Substring(0, num3);
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "<br>Anonymous: Add to List using " + settings.anonID;
                            }
                            host.userInfoPresent = true;
                        }
                        catch (Exception exception4)
                        {
                            this.lblMessageSent.Text = this.lblMessageSent.Text + "Anonymous User Impersonation Error:" + exception4.Message;
                            host.OK = false;
                        }
                    }
                    // /newtopic is matched case-insensitively and stripped after the identity
                    // markers, so in a combined value it must come before them.
                    if (host.targetList.ToLower().EndsWith("/newtopic"))
                    {
                        host.targetList = host.targetList.Substring(0, host.targetList.Length - 9);
                        settings.newDiscussionTopic = true;
                    }
                    // {weburl} becomes the current web URL, letting one configuration follow the
                    // site it is placed in.
                    if (host.targetList.Contains("{weburl}"))
                    {
                        host.targetList = host.targetList.Replace("{weburl}", SPContext.Current.Web.Url);
                    }
                    // {list} becomes the List query parameter, so the target can be chosen by the
                    // link. A missing parameter removes the placeholder, because String.Replace
                    // with null deletes the match.
                    if (host.targetList.Contains("{list}"))
                    {
                        host.targetList = host.targetList.Replace("{list}", HttpContext.Current.Request.QueryString["List"]);
                    }
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<li>Target List URL=" + host.targetList;
                    }
                    settings.siteUrl = "";
                    settings.listNam = host.targetList;
                    // The text after the last slash is the list title and the rest is the site
                    // URL. Example: /sites/hr/Leave%20Requests gives the list title Leave Requests
                    // and the site /sites/hr. Because that site does not start with http, it is
                    // prefixed with the page's scheme and server. With no slash at all, the site
                    // URL stays empty.
                    int index = host.targetList.LastIndexOf("/");
                    if (index >= 0)
                    {
                        settings.siteUrl = host.targetList.Substring(0, index);
                        settings.listNam = host.targetList.Substring(index + 1);
                        // Only %20 is decoded into a space; other percent escapes in the list
                        // title stay as typed.
                        settings.listNam = settings.listNam.Replace("%20", " ");
                        if (!settings.siteUrl.StartsWith("http"))
                        {
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "<br>Page URL=" + host.pageAbsUrl;
                            }
                            // Splitting the absolute page URL on slashes puts the scheme with its
                            // colon in part 0 and the server in part 2, since part 1 is the empty
                            // text between the two slashes after the scheme.
                            string[] strArray2 = host.pageAbsUrl.Split(new char[] { '/' });
                            settings.siteUrl = strArray2[0] + @"//" + strArray2[2] + settings.siteUrl;
                        }
                    }
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<li>Site=" + settings.siteUrl + "<li>List=" + settings.listNam;
                    }
                    settings.listPath = settings.listNam;
                    // A tilde separates the list title from a folder path. Example: Docs~{Dept}
                    // with Dept=Sales in the query gives listNam Docs and listPath Docs/Sales.
                    // Only the first tilde ends the title, while every tilde becomes a slash in
                    // listPath. The impersonated and regular branches below address the list by
                    // listNam only.
                    if (settings.listNam.Contains("~"))
                    {
                        index = settings.listNam.IndexOf("~");
                        settings.listNam = settings.listNam.Substring(0, index);
                        settings.listPath = settings.listPath.Replace("~", "/");
                        foreach (string key in HttpContext.Current.Request.QueryString)
                        {
                            settings.listPath = settings.listPath.Replace("{" + key + "}", HttpContext.Current.Request.QueryString[key].ToString());
                        }
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<li>ListPath=" + settings.listPath;
                        }
                    }
                    // Default path: settings.WriteList runs under RunWithElevatedPrivileges, so
                    // the write uses the application pool identity regardless of the visitor's own
                    // rights on the list.
                    if (writeListAsUser)
                    {
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<li>Write List Elevated";
                        }
                        stage = "general/elevated";
                        SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(settings.WriteList));
                    }
                    else if (settings.userID > 0)
                    {
                        // Impersonation: LoadUserToken fills userToken while elevated, because
                        // reading another user's token needs more rights than the visitor has.
                        // Opening SPSite with that token then makes every write in this branch run
                        // as user userID.
                        ImpersonationContext impersonation = new ImpersonationContext();
                        impersonation.Settings = settings;
                        impersonation.Host = host;
                        stage = "WriteListImpersonated";
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<li>Write List Impersonated";
                        }
                        impersonation.userToken = null;
                        SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(impersonation.LoadUserToken));
                        // The SPSite and SPWeb opened here are disposed by the using blocks, so
                        // nothing from them may be kept after this branch ends.
                        using (SPSite site = new SPSite(settings.siteUrl, impersonation.userToken))
                        {
                            using (SPWeb web2 = site.OpenWeb())
                            {
                                // AllowUnsafeUpdates lets the item be saved from this web object
                                // during the postback without a separate form-digest check on it.
                                web2.AllowUnsafeUpdates = true;
                                SPList list2 = web2.Lists[settings.listNam];
                                // This branch always adds a new item. It neither edits an item
                                // named by tboxUpdateID nor creates discussion topics, so
                                // /newtopic has no effect here.
                                SPListItem item = list2.Items.Add();
                                // columns[j] is the column name used as the item indexer for field
                                // j. A name the list lacks throws on the first access, ending the
                                // whole branch in the outer catch with stage
                                // WriteListImpersonated.
                                for (int j = 0; j < this.fields.Length; j++)
                                {
                                    // Fields coded x, b, k or z are never written to the list.
                                    if (!(((this.ftypes[j] != "x") && (this.ftypes[j] != "b")) && ((this.ftypes[j] != "k") && (this.ftypes[j] != "z"))))
                                    {
                                        continue;
                                    }
                                    if (this.trace)
                                    {
                                        this.DebugLog = this.DebugLog + "<br>Field=" + this.columns[j] + "/" + this.ftypes[j];
                                    }
                                    // Text boxes: empty text leaves the column at its default
                                    // instead of writing an empty string. Example: with a comma
                                    // separator, 3,5 typed into a Number column is stored as 3.5.
                                    if ((this.ftypes[j] == "t") || (this.ftypes[j] == "m"))
                                    {
                                        if (!string.IsNullOrEmpty(this.tbox[j].Text))
                                        {
                                            string str8 = this.tbox[j].Text;
                                            // Only Number and Currency columns get the comma
                                            // conversion, so a Text column keeps the value exactly
                                            // as typed.
                                            if ((item.Fields[this.columns[j]].Type == SPFieldType.Number) || (item.Fields[this.columns[j]].Type == SPFieldType.Currency))
                                            {
                                                if (settings.decimalSeparator == ",")
                                                {
                                                    str8 = str8.Replace(",", ".");
                                                }
                                            }
                                            item[this.columns[j]] = str8;
                                        }
                                        continue;
                                    }
                                    // A hidden field writes its value as text. Unlike the regular
                                    // branch, the {pp_email} and {pp_displayname} placeholders are
                                    // not expanded here.
                                    if (this.ftypes[j] == "h")
                                    {
                                        if (!string.IsNullOrEmpty(this.HiddenFields[j].Value))
                                        {
                                            item[this.columns[j]] = this.HiddenFields[j].Value;
                                        }
                                        continue;
                                    }
                                    // Rich text is written as the editor's HTML when not empty.
                                    if (this.ftypes[j] == "y")
                                    {
                                        if (!string.IsNullOrEmpty(this.richtext[j].Text))
                                        {
                                            item[this.columns[j]] = this.richtext[j].Text;
                                        }
                                        continue;
                                    }
                                    // Selected item values are joined with a comma for a Text
                                    // column and with ;# otherwise, which is the stored form of a
                                    // multi-choice value. Example: Red and Blue checked gives
                                    // Red;#Blue. With nothing checked the column is set to empty
                                    // text.
                                    if ((this.ftypes[j] == "c") && (j != this.anonCheckbox))
                                    {
                                        string str9 = "";
                                        for (int k = 0; k < this.cbox[j].Items.Count; k++)
                                        {
                                            if (this.cbox[j].Items[k].Selected)
                                            {
                                                if (str9.Length > 0)
                                                {
                                                    if (item.Fields[this.columns[j]].Type == SPFieldType.Text)
                                                    {
                                                        str9 = str9 + ",";
                                                    }
                                                    else
                                                    {
                                                        str9 = str9 + ";#";
                                                    }
                                                }
                                                str9 = str9 + this.cbox[j].Items[k].Value;
                                            }
                                        }
                                        item[this.columns[j]] = str9;
                                        continue;
                                    }
                                    // An unanswered radio list has empty text as SelectedValue, so
                                    // the column is then set to empty text.
                                    if (this.ftypes[j] == "r")
                                    {
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "=" + this.radio[j].SelectedValue;
                                        }
                                        item[this.columns[j]] = this.radio[j].SelectedValue;
                                        continue;
                                    }
                                    // Dropdowns write their selected option value here, whatever
                                    // lookupAlternate says.
                                    if (this.ftypes[j] == "d")
                                    {
                                        item[this.columns[j]] = this.drop[j].SelectedValue;
                                        continue;
                                    }
                                    // For a true Lookup column, the selected value is parsed as an
                                    // SPFieldLookupValue (ID;#text, such as 4;#Paris), and nothing
                                    // is written when it is empty.
                                    if (this.ftypes[j] == "l")
                                    {
                                        if (item.Fields[this.columns[j]].Type == SPFieldType.Lookup)
                                        {
                                            if (!string.IsNullOrEmpty(this.lookup[j].SelectedValue))
                                            {
                                                item[this.columns[j]] = new SPFieldLookupValue(this.lookup[j].SelectedValue);
                                            }
                                            continue;
                                        }
                                        // For other column types, lookupAlternate stores the
                                        // option value, otherwise the visible text.
                                        if (this.lookupAlternate[j])
                                        {
                                            item[this.columns[j]] = this.lookup[j].SelectedValue;
                                        }
                                        else
                                        {
                                            item[this.columns[j]] = this.lookup[j].SelectedItem.Text;
                                        }
                                        continue;
                                    }
                                    // A date picker with no date leaves the column untouched.
                                    if (this.ftypes[j] == "p")
                                    {
                                        if (!this.DateControls[j].IsDateEmpty)
                                        {
                                            item[this.columns[j]] = this.DateControls[j].SelectedDate;
                                        }
                                        continue;
                                    }
                                    // Every resolved entity of the people picker is collected into
                                    // one multi-user value.
                                    if (this.ftypes[j] == "a")
                                    {
                                        if (this.peopleEditors[j].ResolvedEntities.Count > 0)
                                        {
                                            SPFieldUserValueCollection value = new SPFieldUserValueCollection();
                                            SPUser user2 = null;
                                            for (int k = 0; k <= (this.peopleEditors[j].ResolvedEntities.Count - 1); k++)
                                            {
                                                PickerEntity entity = (PickerEntity)this.peopleEditors[j].ResolvedEntities[k];
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "<br>Picked User=" + entity.DisplayText + "|" + entity.Key;
                                                }
                                                // Each entity is looked up among the site's users by
                                                // its key and added with ID and login name. A key
                                                // the site does not know throws, ending the whole
                                                // list write in the outer catch.
                                                user2 = web2.SiteUsers[entity.Key];
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "|" + user2.ID + "|" + user2.LoginName;
                                                }
                                                value.Add(new SPFieldUserValue(web2, user2.ID, user2.LoginName));
                                            }
                                            item[this.columns[j]] = value;
                                        }
                                        continue;
                                    }
                                    // Static text: a value containing /mailonly is meant for the
                                    // mail only and is not stored.
                                    if (this.ftypes[j] == "s")
                                    {
                                        string str10 = this.ftexts[j];
                                        // User placeholders are filled only when a user is known,
                                        // so for anonymous visitors they stay in the stored text.
                                        // Page URLs, {ip}, {host} and query parameters are filled
                                        // in every case.
                                        if (!str10.Contains("/mailonly"))
                                        {
                                            if (host.userInfoPresent)
                                            {
                                                str10 = str10.Replace("{usermail}", host.user.Email);
                                                str10 = str10.Replace("{username}", host.user.Name);
                                                str10 = str10.Replace("{uid}", host.user.LoginName);
                                                str10 = str10.Replace("{userid}", host.user.ID.ToString());
                                            }
                                            str10 = str10.Replace("{url}", host.pageAbsUrl);
                                            str10 = str10.Replace("{siteurl}", host.pageSiteUrl);
                                            if (str10.Contains("{ip}"))
                                            {
                                                str10 = str10.Replace("{ip}", HttpContext.Current.Request.ServerVariables["Remote_Addr"].ToString());
                                            }
                                            if (str10.Contains("{host}"))
                                            {
                                                str10 = str10.Replace("{host}", this.remoteHost);
                                            }
                                            foreach (string key in HttpContext.Current.Request.QueryString)
                                            {
                                                str10 = str10.Replace("{" + key + "}", HttpContext.Current.Request.QueryString[key].ToString());
                                            }
                                            // After those replacements, the first remaining {Name}
                                            // is treated as a column reference and replaced by
                                            // that column's current value on the new item. The
                                            // referenced column must come earlier in the field
                                            // order to have been filled. Example: Ticket-{Title}
                                            // with Title typed as Printer becomes Ticket-Printer.
                                            // Only the first brace pair is resolved.
                                            if (str10.Contains("{"))
                                            {
                                                int num6 = str10.IndexOf("{");
                                                int num7 = str10.IndexOf("}");
                                                if (num7 > 0)
                                                {
                                                    string fieldName = str10.Substring(num6 + 1, (num7 - num6) - 1);
                                                    if (this.trace)
                                                    {
                                                        this.DebugLog = this.DebugLog + "<br>Referred static field:{" + fieldName + "}";
                                                    }
                                                    // A missing column or a null value throws here and
                                                    // is reported for this field, while the loop carries
                                                    // on with the next field.
                                                    try
                                                    {
                                                        str10 = str10.Replace("{" + fieldName + "}", item[fieldName].ToString());
                                                        if (this.trace)
                                                        {
                                                            this.DebugLog = this.DebugLog + "=" + str10;
                                                        }
                                                    }
                                                    catch (Exception exception5)
                                                    {
                                                        this.lblMessageSent.Text = this.lblMessageSent.Text + "<br>Referred Field Error (" + fieldName + "): " + exception5.Message;
                                                    }
                                                }
                                            }
                                            item[this.columns[j]] = str10;
                                        }
                                        continue;
                                    }
                                    // Upload fields attach their file to the item only when the
                                    // form uses uploads and attachmentTarget is not mailonly.
                                    if (!((!(this.ftypes[j] == "u") || !this.usesUpload) || (this.attachmentTarget == "mailonly")))
                                    {
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>Upload";
                                        }
                                        // PostedFile is null or has length 0 when the field was
                                        // left blank, and nothing is attached then.
                                        if ((this.fileUpload[j].PostedFile != null) && (this.fileUpload[j].PostedFile.ContentLength > 0))
                                        {
                                            if (this.trace)
                                            {
                                                this.DebugLog = this.DebugLog + "<br>Filesize=" + this.fileUpload[j].PostedFile.ContentLength;
                                            }
                                            // The limit is in kilobytes: a limit of 500 rejects
                                            // files over 512000 bytes. Returning here leaves the
                                            // method before item.Update, so nothing is saved and
                                            // no mail goes out.
                                            if ((this.uploadFileSizeLimit > 0) && (this.fileUpload[j].PostedFile.ContentLength > (this.uploadFileSizeLimit * 1024)))
                                            {
                                                this.lblMessageSent.Text = "File size exceeds limit of " + this.uploadFileSizeLimit + "KB";
                                                return;
                                            }
                                            try
                                            {
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "<br>Upload size=" + this.fileUpload[j].PostedFile.ContentLength;
                                                }
                                                // The stream is kept in host.fStream so it can be
                                                // closed after the mail stage, which rewinds and
                                                // reads it again for attachments. With several
                                                // upload fields, host.fStream holds the last one
                                                // handled.
                                                host.fStream = this.fileUpload[j].PostedFile.InputStream;
                                                host.fStream.Seek(0L, SeekOrigin.Begin);
                                                byte[] contents = new byte[host.fStream.Length];
                                                host.fStream.Read(contents, 0, (int)host.fStream.Length);
                                                SPAttachmentCollection atts = item.Attachments;
                                                string fileName = Path.GetFileName(this.fileUpload[j].PostedFile.FileName);
                                                // Prefixing the field index keeps attachments from
                                                // different upload fields apart and in order.
                                                // Example: field 3 with report.pdf gives
                                                // 03_report.pdf, and field 12 gives 12_report.pdf.
                                                if (this.numberAttachments)
                                                {
                                                    fileName = j + "_" + fileName;
                                                    if (j < 10)
                                                    {
                                                        fileName = "0" + fileName;
                                                    }
                                                }
                                                // Apostrophes are removed from the attachment name;
                                                // the file name as typed is not checked for other
                                                // characters in this branch.
                                                atts.Add(fileName.Replace("'", ""), contents);
                                            }
                                            catch (Exception exception6)
                                            {
                                                // An attachment failure clears host.OK and shows the
                                                // trace so far, but the loop goes on and the item is
                                                // still saved without the file.
                                                this.lblMessageSent.Text = "File Upload Error: " + exception6.Message + this.DebugLog;
                                                host.OK = false;
                                            }
                                        }
                                    }
                                }
                                // Update commits the item and its attachments in one call. The new
                                // ID then feeds {id} in the mail, subject, thanks message and
                                // redirect.
                                item.Update();
                                host.itemID = item.ID.ToString();
                            }
                        }
                    }
                    else
                    {
                        // Regular path: the site is opened in the visitor's own context, so the
                        // visitor needs the right to add or edit items in the list.
                        stage = "WriteList";
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<li>Write List Regular";
                        }
                        using (SPSite site2 = new SPSite(settings.siteUrl))
                        {
                            // WebHolder, CommentStatusHolder and CommentTextHolder are small
                            // mutable boxes. The helper contexts created in the loop keep
                            // references to them, so the open web, current status and field text
                            // set here are what the elevated helpers see when they run.
                            WebHolder webHolder = new WebHolder();
                            using (webHolder.myWeb = site2.OpenWeb())
                            {
                                CommentStatusHolder statusHolder = new CommentStatusHolder();
                                webHolder.myWeb.AllowUnsafeUpdates = true;
                                SPList destList = webHolder.myWeb.Lists[settings.listNam];
                                SPListItem destItem = null;
                                // myUpEmail and myUpName collect data from people-picker fields as
                                // the loop passes them. Hidden fields placed after a picker can
                                // then use {pp_email} and {pp_displayname}.
                                string myUpEmail = "";
                                string myUpName = "";
                                statusHolder.commentStatus = "";
                                // For a new discussion, the title comes from the first t field
                                // whose column is Subject. If that field is missing or empty, the
                                // topic is created with an empty title.
                                if (settings.newDiscussionTopic)
                                {
                                    string titleText3 = "";
                                    for (int l = 0; l < this.fields.Length; l++)
                                    {
                                        if ((this.ftypes[l] == "t") && (this.columns[l] == "Subject"))
                                        {
                                            if (string.IsNullOrEmpty(this.tbox[l].Text))
                                            {
                                                break;
                                            }
                                            titleText3 = this.tbox[l].Text;
                                            break;
                                        }
                                    }
                                    destItem = SPUtility.CreateNewDiscussion(destList.Items, titleText3);
                                }
                                else
                                {
                                    // A non-empty hidden update ID switches to editing that item.
                                    // TryParse writes 0 when the text is not a number, which then
                                    // adds a new item. When the hidden value is empty,
                                    // updateItemID keeps whatever value the part already had.
                                    if (!string.IsNullOrEmpty(this.tboxUpdateID.Value))
                                    {
                                        int.TryParse(this.tboxUpdateID.Value, out this.updateItemID);
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>Updating ID=" + this.updateItemID;
                                        }
                                    }
                                    // An ID that does not exist in the list makes GetItemById
                                    // throw, and the outer catch reports it with stage WriteList.
                                    if (this.updateItemID > 0)
                                    {
                                        destItem = destList.GetItemById(this.updateItemID);
                                    }
                                    else
                                    {
                                        destItem = destList.Items.Add();
                                    }
                                }
                                for (int l = 0; l < this.fields.Length; l++)
                                {
                                    // A new holder is created for each field, because helper
                                    // contexts built for this field keep a reference to it.
                                    CommentTextHolder fieldValue = new CommentTextHolder();
                                    string ftype = this.ftypes[l];
                                    // As in the impersonated branch, x, b, k and z fields are not
                                    // written.
                                    if ((((ftype != "x") && (ftype != "b")) && (ftype != "k")) && (ftype != "z"))
                                    {
                                        // Upload fields and the AEComment pseudo-column are not
                                        // list columns, so their type is not looked up and stays
                                        // Text. For any other code, a missing column throws into
                                        // the outer catch.
                                        SPFieldType type = SPFieldType.Text;
                                        if ((ftype != "u") && (this.columns[l] != "AEComment"))
                                        {
                                            type = destItem.Fields[this.columns[l]].Type;
                                            if (this.trace)
                                            {
                                                this.DebugLog = this.DebugLog + "<br>Field=" + this.columns[l] + "|" + ftype + "|coltype=" + type;
                                            }
                                        }
                                        fieldValue.Text = "";
                                        if ((ftype == "t") || (ftype == "m"))
                                        {
                                            if (!string.IsNullOrEmpty(this.tbox[l].Text))
                                            {
                                                fieldValue.Text = this.tbox[l].Text;
                                                // Text typed into a field whose column is AEComment
                                                // is not stored on the item. Instead SaveComment
                                                // runs elevated with the current web, settings, host
                                                // and status holder. At that moment the status
                                                // holder has the value of the last d field handled
                                                // before this one, or empty text.
                                                if (this.columns[l] == "AEComment")
                                                {
                                                    try
                                                    {
                                                        CommentInsertContext commentContext = new CommentInsertContext();
                                                        commentContext.Comment = fieldValue;
                                                        commentContext.Status = statusHolder;
                                                        commentContext.Web = webHolder;
                                                        commentContext.Config = settings;
                                                        commentContext.Host = host;
                                                        commentContext.commSiteUrl = SPContext.Current.Site.Url;
                                                        // continue skips the normal column write, both after
                                                        // success and after a failure. A failure also clears
                                                        // host.OK.
                                                        SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(commentContext.SaveComment));
                                                        continue;
                                                    }
                                                    catch (Exception exception)
                                                    {
                                                        if (this.trace)
                                                        {
                                                            this.DebugLog = this.DebugLog + "<li>AEComments List Insert Error: " + exception.Message;
                                                        }
                                                        this.lblMessageSent.Text = this.lblMessageSent.Text + "<br>AEComments List Insert Error: " + exception.Message;
                                                        host.OK = false;
                                                        continue;
                                                    }
                                                }
                                                // A comma is turned into a dot for Number and
                                                // Currency columns only when the culture uses a
                                                // comma separator. Example: 1,25 becomes 1.25.
                                                if ((type == SPFieldType.Number) || (type == SPFieldType.Currency))
                                                {
                                                    if (settings.decimalSeparator == ",")
                                                    {
                                                        fieldValue.Text = fieldValue.Text.Replace(",", ".");
                                                    }
                                                }
                                                // DateTime columns get a parsed DateTime. Text that
                                                // DateTime.TryParse cannot read in the current
                                                // culture leaves the column unchanged instead of
                                                // failing the save.
                                                if (type == SPFieldType.DateTime)
                                                {
                                                    if (this.trace)
                                                    {
                                                        this.DebugLog = this.DebugLog + "<br>Date Field=" + fieldValue.Text;
                                                    }
                                                    if (DateTime.TryParse(fieldValue.Text, out DateTime time))
                                                    {
                                                        if (this.trace)
                                                        {
                                                            this.DebugLog = this.DebugLog + " IsDate ";
                                                        }
                                                        destItem[this.columns[l]] = time;
                                                    }
                                                }
                                                else
                                                {
                                                    destItem[this.columns[l]] = fieldValue.Text;
                                                }
                                            }
                                        }
                                        else if (ftype == "h")
                                        {
                                            // {pp_email} must be the whole value, and becomes
                                            // every picked e-mail joined with semicolons.
                                            // {pp_displayname} may sit inside other text, and
                                            // becomes the display name of the last person picked.
                                            // Both are empty unless an a field comes earlier in
                                            // the field order.
                                            if (!string.IsNullOrEmpty(this.HiddenFields[l].Value))
                                            {
                                                fieldValue.Text = this.HiddenFields[l].Value;
                                                if (fieldValue.Text == "{pp_email}")
                                                {
                                                    fieldValue.Text = myUpEmail;
                                                }
                                                if (fieldValue.Text.Contains("{pp_displayname}"))
                                                {
                                                    fieldValue.Text = fieldValue.Text.Replace("{pp_displayname}", myUpName);
                                                }
                                                destItem[this.columns[l]] = fieldValue.Text;
                                            }
                                        }
                                        else if (ftype == "y")
                                        {
                                            // Rich text is stored as the editor's HTML; empty
                                            // content leaves the column as it was.
                                            if (!string.IsNullOrEmpty(this.richtext[l].Text))
                                            {
                                                destItem[this.columns[l]] = this.richtext[l].Text;
                                            }
                                        }
                                        else if ((ftype == "c") && (l != this.anonCheckbox))
                                        {
                                            // Same joining as in the impersonated branch: a comma
                                            // for Text columns and ;# for the others. Each item's
                                            // value and state also go to the trace.
                                            for (int num11 = 0; num11 < this.cbox[l].Items.Count; num11++)
                                            {
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "|value=" + this.cbox[l].Items[num11].Value + "|" + this.cbox[l].Items[num11].Selected;
                                                }
                                                if (this.cbox[l].Items[num11].Selected)
                                                {
                                                    if (fieldValue.Text.Length > 0)
                                                    {
                                                        if (type == SPFieldType.Text)
                                                        {
                                                            fieldValue.Text = fieldValue.Text + ",";
                                                        }
                                                        else
                                                        {
                                                            fieldValue.Text = fieldValue.Text + ";#";
                                                        }
                                                    }
                                                    fieldValue.Text = fieldValue.Text + this.cbox[l].Items[num11].Value;
                                                }
                                            }
                                            destItem[this.columns[l]] = fieldValue.Text;
                                        }
                                        else if (ftype == "r")
                                        {
                                            fieldValue.Text = this.radio[l].SelectedValue;
                                            destItem[this.columns[l]] = fieldValue.Text;
                                        }
                                        else if (ftype == "d")
                                        {
                                            // For dropdowns, lookupAlternate stores the visible
                                            // text. For l fields below, the same flag chooses the
                                            // option value, so the flag's meaning depends on the
                                            // field code.
                                            if (this.lookupAlternate[l])
                                            {
                                                fieldValue.Text = this.drop[l].SelectedItem.Text;
                                            }
                                            else
                                            {
                                                fieldValue.Text = this.drop[l].SelectedValue;
                                            }
                                            if (this.trace)
                                            {
                                                this.DebugLog = this.DebugLog + "|value=" + fieldValue.Text + "|" + this.drop[l].SelectedIndex + "|" + this.drop[l].SelectedItem.Text;
                                            }
                                            // For a User column, a plain login is resolved with
                                            // EnsureUser, which adds the user to the site when
                                            // needed, and stored as ID;#login. Example: a user
                                            // with ID 15 is stored as 15;# followed by the login.
                                            // A value already containing ;# passes through
                                            // unchanged.
                                            if ((type == SPFieldType.User) && (!string.IsNullOrEmpty(fieldValue.Text) && fieldValue.Text.IndexOf(";#") < 0))
                                            {
                                                SPUser user3 = webHolder.myWeb.EnsureUser(fieldValue.Text);
                                                fieldValue.Text = user3.ID + ";#" + fieldValue.Text;
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "|tex=" + fieldValue.Text;
                                                }
                                            }
                                            destItem[this.columns[l]] = fieldValue.Text;
                                            // The dropdown value is also kept in the shared status
                                            // holder, which the comment context of any later
                                            // AEComment field receives.
                                            statusHolder.commentStatus = fieldValue.Text;
                                        }
                                        else if (ftype == "l")
                                        {
                                            if (this.trace)
                                            {
                                                this.DebugLog = this.DebugLog + "|value=" + this.lookup[l].SelectedValue + "|" + this.lookup[l].SelectedItem.Text;
                                            }
                                            // A true Lookup column needs an SPFieldLookupValue
                                            // parsed from ID;#text. Other column types get text
                                            // below, or a date when the column is DateTime and the
                                            // text parses.
                                            if (type == SPFieldType.Lookup)
                                            {
                                                if (!string.IsNullOrEmpty(this.lookup[l].SelectedValue))
                                                {
                                                    destItem[this.columns[l]] = new SPFieldLookupValue(this.lookup[l].SelectedValue);
                                                }
                                            }
                                            else
                                            {
                                                // lookupAlternate stores the option value, otherwise
                                                // the visible text of the selected option.
                                                if (this.lookupAlternate[l])
                                                {
                                                    fieldValue.Text = this.lookup[l].SelectedValue;
                                                }
                                                else
                                                {
                                                    fieldValue.Text = this.lookup[l].SelectedItem.Text;
                                                }
                                                if (type == SPFieldType.DateTime)
                                                {
                                                    if (this.trace)
                                                    {
                                                        this.DebugLog = this.DebugLog + "<br>Date Field=" + fieldValue.Text;
                                                    }
                                                    if (DateTime.TryParse(fieldValue.Text, out DateTime time))
                                                    {
                                                        if (this.trace)
                                                        {
                                                            this.DebugLog = this.DebugLog + " IsDate ";
                                                        }
                                                        destItem[this.columns[l]] = time;
                                                    }
                                                }
                                                else
                                                {
                                                    destItem[this.columns[l]] = fieldValue.Text;
                                                }
                                            }
                                        }
                                        else if (ftype == "p")
                                        {
                                            // A picker without a date leaves the column as it was,
                                            // including on an edited item.
                                            if (!this.DateControls[l].IsDateEmpty)
                                            {
                                                destItem[this.columns[l]] = this.DateControls[l].SelectedDate;
                                            }
                                        }
                                        else if (ftype == "a")
                                        {
                                            // Without resolved entities the column is left as it
                                            // was.
                                            if (this.peopleEditors[l].ResolvedEntities.Count > 0)
                                            {
                                                // userHolder is shared by all entities of this
                                                // field. With /ensureusers, EnsureUser runs elevated
                                                // through entityContext, which holds userHolder.
                                                // Otherwise the entity key is looked up among
                                                // existing site users, which throws for someone
                                                // never added to the site.
                                                EnsuredUserHolder userHolder = new EnsuredUserHolder();
                                                SPFieldUserValueCollection value = new SPFieldUserValueCollection();
                                                userHolder.myUser = null;
                                                userHolder.okay = true;
                                                for (int num12 = 0; num12 <= (this.peopleEditors[l].ResolvedEntities.Count - 1); num12++)
                                                {
                                                    EntityContext entityContext = new EntityContext();
                                                    entityContext.EnsuredUser = userHolder;
                                                    entityContext.CommentBody = fieldValue;
                                                    entityContext.Status = statusHolder;
                                                    entityContext.Web = webHolder;
                                                    entityContext.Config = settings;
                                                    entityContext.Host = host;
                                                    entityContext.selectedEntity = (PickerEntity)this.peopleEditors[l].ResolvedEntities[num12];
                                                    // Each picked e-mail is appended after a semicolon.
                                                    // Across several a fields the list keeps growing,
                                                    // while myUpName keeps only the latest display name.
                                                    // A missing Email entry adds empty text, since
                                                    // Convert.ToString of null returns an empty string.
                                                    if (!string.IsNullOrEmpty(myUpEmail))
                                                    {
                                                        myUpEmail = myUpEmail + ";";
                                                    }
                                                    myUpEmail = myUpEmail + Convert.ToString(entityContext.selectedEntity.EntityData["Email"]);
                                                    myUpName = entityContext.selectedEntity.DisplayText;
                                                    if (this.trace)
                                                    {
                                                        this.DebugLog = this.DebugLog + "<br>- PP SPuserID=" + entityContext.selectedEntity.EntityData["SPUserID"];
                                                        this.DebugLog = this.DebugLog + "<br>- PP DisplayN=" + entityContext.selectedEntity.EntityData["DisplayName"];
                                                        this.DebugLog = this.DebugLog + "<br>- PP Key=" + entityContext.selectedEntity.Key;
                                                        this.DebugLog = this.DebugLog + "<br>- PP Email=" + myUpEmail;
                                                        this.DebugLog = this.DebugLog + "<br>- PP DisplayText=" + entityContext.selectedEntity.DisplayText;
                                                        this.DebugLog = this.DebugLog + "<br>- PP PrincType=" + entityContext.selectedEntity.EntityData["PrincipalType"];
                                                    }
                                                    if (ensureUsers)
                                                    {
                                                        SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(entityContext.EnsureUser));
                                                    }
                                                    else
                                                    {
                                                        userHolder.myUser = webHolder.myWeb.SiteUsers[entityContext.selectedEntity.Key];
                                                    }
                                                    // okay starts true and is changed only through the
                                                    // helper context. A user is added only while it is
                                                    // true.
                                                    if (userHolder.okay)
                                                    {
                                                        if (this.trace)
                                                        {
                                                            this.DebugLog = this.DebugLog + "|" + userHolder.myUser.ID + "|" + userHolder.myUser.LoginName;
                                                        }
                                                        value.Add(new SPFieldUserValue(webHolder.myWeb, userHolder.myUser.ID, userHolder.myUser.LoginName));
                                                    }
                                                }
                                                // The column is written only if okay is still true
                                                // after the last entity, so an unresolved entity
                                                // leaves the column unchanged.
                                                if (userHolder.okay)
                                                {
                                                    destItem[this.columns[l]] = value;
                                                }
                                            }
                                        }
                                        else if (ftype == "s")
                                        {
                                            // Static text: a value containing /mailonly is kept
                                            // out of the list, the same as in the impersonated
                                            // branch.
                                            fieldValue.Text = this.ftexts[l];
                                            if (this.trace)
                                            {
                                                this.DebugLog = this.DebugLog + "|value=" + fieldValue.Text;
                                            }
                                            if (!fieldValue.Text.Contains("/mailonly"))
                                            {
                                                // User placeholders use host.user, which with /uid=
                                                // is the named user rather than the visitor.
                                                if (host.userInfoPresent)
                                                {
                                                    fieldValue.Text = fieldValue.Text.Replace("{usermail}", host.user.Email);
                                                    fieldValue.Text = fieldValue.Text.Replace("{username}", host.user.Name);
                                                    fieldValue.Text = fieldValue.Text.Replace("{uid}", host.user.LoginName);
                                                    fieldValue.Text = fieldValue.Text.Replace("{userid}", host.user.ID.ToString());
                                                }
                                                fieldValue.Text = fieldValue.Text.Replace("{url}", host.pageAbsUrl);
                                                fieldValue.Text = fieldValue.Text.Replace("{siteurl}", host.pageSiteUrl);
                                                if (fieldValue.Text.Contains("{ip}"))
                                                {
                                                    fieldValue.Text = fieldValue.Text.Replace("{ip}", HttpContext.Current.Request.ServerVariables["Remote_Addr"].ToString());
                                                }
                                                if (fieldValue.Text.Contains("{host}"))
                                                {
                                                    fieldValue.Text = fieldValue.Text.Replace("{host}", this.remoteHost);
                                                }
                                                // {fileextension} is the extension of the last file
                                                // attached earlier in this loop. The upload field
                                                // must therefore come before this static field,
                                                // otherwise the placeholder becomes empty.
                                                if (fieldValue.Text.Contains("{fileextension}"))
                                                {
                                                    fieldValue.Text = fieldValue.Text.Replace("{fileextension}", settings.attachmentExtension);
                                                }
                                                foreach (string key in HttpContext.Current.Request.QueryString)
                                                {
                                                    fieldValue.Text = fieldValue.Text.Replace("{" + key + "}", HttpContext.Current.Request.QueryString[key].ToString());
                                                }
                                                // {url0}, {url1} and so on are the slash-separated
                                                // parts of the page URL without the scheme. Example:
                                                // a page at server/sites/a/Pages/f.aspx gives url0
                                                // server, url1 sites, url2 a, url3 Pages and url4
                                                // f.aspx. A query string stays attached to the last
                                                // part.
                                                if (fieldValue.Text.Contains("{url"))
                                                {
                                                    string url = host.pageAbsUrl;
                                                    int urlIndex = url.IndexOf("://");
                                                    if (urlIndex > 0)
                                                    {
                                                        url = url.Substring(urlIndex + 3);
                                                    }
                                                    string[] strArray3 = url.Split(new char[] { '/' });
                                                    for (int num13 = 0; num13 < strArray3.Length; num13++)
                                                    {
                                                        fieldValue.Text = fieldValue.Text.Replace("{url" + num13 + "}", strArray3[num13]);
                                                    }
                                                }
                                                // Profile placeholders come from the User
                                                // Information List of the root web, using the
                                                // visitor's ID. /uid= changes host.user but not
                                                // currentUserID, so these values still describe the
                                                // visitor. With no signed-in user the ID is -1, this
                                                // block is skipped and the braces remain.
                                                if (fieldValue.Text.Contains("{") && (host.currentUserID >= 0))
                                                {
                                                    try
                                                    {
                                                        SPList list3 = SPContext.Current.Site.RootWeb.SiteUserInfoList;
                                                        // A user missing from the User Information List
                                                        // makes GetItemById throw. The catch replaces the
                                                        // message label and carries on with the rest of this
                                                        // field.
                                                        SPListItem item2 = list3.Items.GetItemById(host.currentUserID);
                                                        // Each placeholder reads its own internal field
                                                        // name, and both spellings of first and last name
                                                        // are supported. A null value removes the
                                                        // placeholder. A field name the list lacks throws
                                                        // and stops the remaining replacements for this
                                                        // value.
                                                        if (fieldValue.Text.Contains("{firstname}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{firstname}", (string)item2["FirstName"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{lastname}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{lastname}", (string)item2["LastName"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{first name}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{first name}", (string)item2["First name"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{last name}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{last name}", (string)item2["Last name"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{workphone}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{workphone}", (string)item2["WorkPhone"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{department}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{department}", (string)item2["Department"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{jobtitle}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{jobtitle}", (string)item2["SPSJobTitle"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{office}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{office}", (string)item2["Office"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{sipaddress}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{sipaddress}", (string)item2["SipAddress"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{mobilephone}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{mobilephone}", (string)item2["MobilePhone"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{title}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{title}", (string)item2["JobTitle"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{name}"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{name}", (string)item2["Title"]);
                                                        }
                                                        if (fieldValue.Text.Contains("{manager"))
                                                        {
                                                            fieldValue.Text = fieldValue.Text.Replace("{manager}", (string)item2["Manager"]);
                                                        }
                                                        // {custom:Prop} reads any field of the user's entry
                                                        // by internal name, such as {custom:Pager} reading
                                                        // field Pager. Only the first such placeholder is
                                                        // resolved.
                                                        if (fieldValue.Text.Contains("{custom:"))
                                                        {
                                                            int customIndex = fieldValue.Text.IndexOf("{custom:");
                                                            string propertyName = fieldValue.Text.Substring(customIndex + 8).Split('}')[0];
                                                            if (this.trace)
                                                            {
                                                                this.DebugLog = this.DebugLog + "<br>Preset Custom Property:" + propertyName;
                                                            }
                                                            fieldValue.Text = fieldValue.Text.Replace("{custom:" + propertyName + "}", (string)item2[propertyName]);
                                                            if (this.trace)
                                                            {
                                                                this.DebugLog = this.DebugLog + "=" + (string)item2[propertyName];
                                                            }
                                                        }
                                                    }
                                                    catch (Exception exception2)
                                                    {
                                                        this.lblMessageSent.Text = "User Information List Error: " + exception2.Message;
                                                    }
                                                }
                                                // A value of exactly {now} is left for the DateTime
                                                // handling below. Any other first remaining {Name}
                                                // is read from the item as a column reference, so
                                                // that column must come earlier in the field order.
                                                if (fieldValue.Text.Contains("{") && (fieldValue.Text != "{now}"))
                                                {
                                                    int startIndex = fieldValue.Text.IndexOf("{");
                                                    int num17 = fieldValue.Text.IndexOf("}");
                                                    if (num17 > 0)
                                                    {
                                                        string str17 = fieldValue.Text.Substring(startIndex + 1, (num17 - startIndex) - 1);
                                                        if (this.trace)
                                                        {
                                                            this.DebugLog = this.DebugLog + "<br>Referred static field:{" + str17 + "}";
                                                        }
                                                        try
                                                        {
                                                            // A null column value makes ToString throw, which is
                                                            // reported for this field while the loop continues.
                                                            string str18 = destItem[str17].ToString();
                                                            // DateTime values are rewritten as month/day/year
                                                            // and hour:minutes:seconds, without leading zeros on
                                                            // month, day and hour. That fixes their text form in
                                                            // the result, whatever form the column's ToString
                                                            // produced.
                                                            if ((destItem.Fields[str17].Type == SPFieldType.DateTime) && DateTime.TryParse(str18, out DateTime time))
                                                            {
                                                                if (this.trace)
                                                                {
                                                                    this.DebugLog = this.DebugLog + " IsDate ";
                                                                }
                                                                str18 = string.Format("{0:M/d/yyyy H:mm:ss}", time);
                                                            }
                                                            if (this.trace)
                                                            {
                                                                this.DebugLog = this.DebugLog + "=" + str18;
                                                            }
                                                            fieldValue.Text = fieldValue.Text.Replace("{" + str17 + "}", str18);
                                                        }
                                                        catch (Exception exception3)
                                                        {
                                                            this.lblMessageSent.Text = this.lblMessageSent.Text + "<br>Referred Field Error (" + str17 + "): " + exception3.Message;
                                                        }
                                                    }
                                                }
                                                // Final write by column type. {now} stores the
                                                // current server time. The literal text null clears
                                                // the date. Any other text is stored only if it
                                                // parses as a date.
                                                if (type == SPFieldType.DateTime)
                                                {
                                                    if (fieldValue.Text == "{now}")
                                                    {
                                                        destItem[this.columns[l]] = DateTime.Now;
                                                    }
                                                    else if (fieldValue.Text == "null")
                                                    {
                                                        destItem[this.columns[l]] = null;
                                                        if (this.trace)
                                                        {
                                                            this.DebugLog = this.DebugLog + "<br>Date set to null:" + fieldValue.Text;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (this.trace)
                                                        {
                                                            this.DebugLog = this.DebugLog + "<br>Date Field=" + fieldValue.Text;
                                                        }
                                                        if (DateTime.TryParse(fieldValue.Text, out DateTime time3))
                                                        {
                                                            if (this.trace)
                                                            {
                                                                this.DebugLog = this.DebugLog + " IsDate ";
                                                            }
                                                            destItem[this.columns[l]] = time3;
                                                        }
                                                    }
                                                }
                                                else if (type == SPFieldType.Lookup)
                                                {
                                                    // A lookup column needs ID;#text, such as 4;#Paris.
                                                    // Empty text leaves the column unchanged.
                                                    if (!string.IsNullOrEmpty(fieldValue.Text))
                                                    {
                                                        destItem[this.columns[l]] = new SPFieldLookupValue(fieldValue.Text);
                                                    }
                                                }
                                                else if (type == SPFieldType.User)
                                                {
                                                    // User columns resolve the text with EnsureUser and
                                                    // store ID;#display name. Empty text leaves the
                                                    // column unchanged.
                                                    if (!string.IsNullOrEmpty(fieldValue.Text))
                                                    {
                                                        try
                                                        {
                                                            SPUser user3 = webHolder.myWeb.EnsureUser(fieldValue.Text);
                                                            if (this.trace)
                                                            {
                                                                this.DebugLog = this.DebugLog + "|User=" + user3.ID + "|" + user3.LoginName;
                                                            }
                                                            destItem[this.columns[l]] = user3.ID + ";#" + user3.Name;
                                                        }
                                                        catch (Exception exception4)
                                                        {
                                                            // A failure here is logged and shown but does not
                                                            // clear host.OK, so the item is still saved without
                                                            // that user.
                                                            this.DebugLog = this.DebugLog + "<br>Form List Insert Error Static User " + fieldValue.Text + ":" + exception4.Message;
                                                            this.lblMessageSent.Text = this.lblMessageSent.Text + "<br>Form List Insert Error Static User:<br>" + exception4.Message;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Any other column type gets the filled-in static
                                                    // text as it is.
                                                    destItem[this.columns[l]] = fieldValue.Text;
                                                }
                                            }
                                        }
                                        else if (((ftype == "u") && this.usesUpload) && (this.attachmentTarget != "mailonly"))
                                        {
                                            // Upload fields attach their file when the form uses
                                            // uploads and attachmentTarget is not mailonly, the
                                            // same as in the impersonated branch.
                                            if (this.trace)
                                            {
                                                this.DebugLog = this.DebugLog + "<br>Upload";
                                            }
                                            if ((this.fileUpload[l].PostedFile != null) && (this.fileUpload[l].PostedFile.ContentLength > 0))
                                            {
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "<br>Filesize=" + this.fileUpload[l].PostedFile.ContentLength;
                                                }
                                                // The limit is in kilobytes: 500 allows up to 512000
                                                // bytes. Returning here leaves before
                                                // destItem.Update, so nothing is saved and no mail
                                                // is sent.
                                                if ((this.uploadFileSizeLimit > 0) && (this.fileUpload[l].PostedFile.ContentLength > (this.uploadFileSizeLimit * 1024)))
                                                {
                                                    this.lblMessageSent.Text = "File size exceeds limit of " + this.uploadFileSizeLimit + "KB";
                                                    return;
                                                }
                                                string fileName = Path.GetFileName(this.fileUpload[l].PostedFile.FileName);
                                                // The pattern lists characters this form treats as
                                                // not allowed in attachment names. Comparing the
                                                // name with its cleaned copy only detects whether
                                                // any are present.
                                                string pattern = "[\\~\\#\\%\\&\\*\\{\\}\\\\\\:\\<\\>\\?\\/\\+\\|]";
                                                Regex regex = new Regex(pattern);
                                                string input = regex.Replace(fileName, "");
                                                if (fileName != input)
                                                {
                                                    // With fixFilenames the characters are stripped one
                                                    // by one from the name, and the upload continues
                                                    // under the changed name.
                                                    if (this.fixFilenames)
                                                    {
                                                        fileName = fileName.Replace("~", "");
                                                        fileName = fileName.Replace("#", "");
                                                        fileName = fileName.Replace("%", "");
                                                        fileName = fileName.Replace("&", "");
                                                        fileName = fileName.Replace("*", "");
                                                        fileName = fileName.Replace("{", "");
                                                        fileName = fileName.Replace("}", "");
                                                        fileName = fileName.Replace(":", "");
                                                        fileName = fileName.Replace("<", "");
                                                        fileName = fileName.Replace(">", "");
                                                        fileName = fileName.Replace("?", "");
                                                        fileName = fileName.Replace("+", "");
                                                    }
                                                    else
                                                    {
                                                        // Without fixFilenames the submission ends here:
                                                        // nothing is saved or mailed, and the visitor must
                                                        // rename the file.
                                                        this.lblMessageSent.Text = "Filename contains illegal characters...  ~ # % & * [ ] \\ :  Please revise before uploading.";
                                                        return;
                                                    }
                                                }
                                                try
                                                {
                                                    if (this.trace)
                                                    {
                                                        this.DebugLog = this.DebugLog + "<br>Upload size=" + this.fileUpload[l].PostedFile.ContentLength;
                                                    }
                                                    // The stream is kept for closing after the mail
                                                    // stage. Rewinding and reading all bytes gives the
                                                    // list attachment the whole file; the mail stage
                                                    // rewinds it again.
                                                    host.fStream = this.fileUpload[l].PostedFile.InputStream;
                                                    host.fStream.Seek(0L, SeekOrigin.Begin);
                                                    byte[] contents = new byte[host.fStream.Length];
                                                    host.fStream.Read(contents, 0, (int)host.fStream.Length);
                                                    // Example: field 3 with cv.pdf becomes 03_cv.pdf,
                                                    // and field 12 becomes 12_cv.pdf. The numbered name
                                                    // is also the one written to the > column below.
                                                    if (this.numberAttachments)
                                                    {
                                                        fileName = l + "_" + fileName;
                                                        if (l < 10)
                                                        {
                                                            fileName = "0" + fileName;
                                                        }
                                                    }
                                                    if (this.trace)
                                                    {
                                                        this.DebugLog = this.DebugLog + "<br>attaching file:" + fileName;
                                                    }
                                                    SPAttachmentCollection atts = destItem.Attachments;
                                                    atts.Add(fileName.Replace("'", ""), contents);
                                                    // The text after the last dot feeds {fileextension}
                                                    // for later static fields. A name whose only dot is
                                                    // its first character keeps the previous extension,
                                                    // because index 0 is excluded.
                                                    int num14 = fileName.LastIndexOf(".");
                                                    if (num14 > 0)
                                                    {
                                                        settings.attachmentExtension = fileName.Substring(num14 + 1);
                                                    }
                                                    if (this.trace)
                                                    {
                                                        this.DebugLog = this.DebugLog + "<br>Upload Filename Column=" + this.columns[l];
                                                    }
                                                    // A column name starting with > marks where this
                                                    // upload's stored file name goes. Example: >FileName
                                                    // writes 03_cv.pdf into the column FileName.
                                                    if (this.columns[l].StartsWith(">"))
                                                    {
                                                        destItem[this.columns[l].Substring(1)] = fileName;
                                                    }
                                                }
                                                catch (Exception exception5)
                                                {
                                                    // An attachment failure clears host.OK and shows the
                                                    // trace so far, but the item is still saved without
                                                    // the file.
                                                    this.lblMessageSent.Text = "File Upload Error: " + exception5.Message + this.DebugLog;
                                                    host.OK = false;
                                                }
                                            }
                                        }
                                    }
                                }
                                // Author and Editor are skipped for /anon, /uid and the anonymity
                                // checkbox.
                                if (settings.fillAuthor)
                                {
                                    try
                                    {
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>adding Author:";
                                        }
                                        // Both are written as ID;#name from host.user, which is
                                        // the visitor or the /uid= user. With no user, the null
                                        // reference is caught and only logged.
                                        destItem["Author"] = host.user.ID + ";#" + host.user.Name;
                                        destItem["Editor"] = host.user.ID + ";#" + host.user.Name;
                                    }
                                    catch (Exception exception6)
                                    {
                                        this.DebugLog = this.DebugLog + "<br>Author Error: " + exception6.Message;
                                    }
                                }
                                // One Update commits every column and attachment. Its ID then
                                // fills {id} in mail, subject, thanks message and redirect.
                                destItem.Update();
                                host.itemID = destItem.ID.ToString();
                            }
                        }
                    }
                }
                catch (Exception exception13)
                {
                    // Duplicate-value rejections are recognised by fixed phrases in three
                    // languages inside the exception text. Such a rejection shows a message
                    // instead of the technical error and, through duplicateValue, keeps the mail
                    // from going out. The first phrase shows a fixed message of its own rather
                    // than duplicateValueMessage.
                    if (exception13.Message.Contains("doppelte Werte"))
                    {
                        this.lblMessageSent.Text = "<br>Dieser Teilnehmer ist schon angemeldet!";
                        duplicateValue = true;
                    }
                    else if (exception13.Message.Contains("duplicate values"))
                    {
                        this.lblMessageSent.Text = "<br>" + this.duplicateValueMessage;
                        duplicateValue = true;
                    }
                    else if (exception13.Message.Contains("valores duplicados"))
                    {
                        this.lblMessageSent.Text = "<br>" + this.duplicateValueMessage;
                        duplicateValue = true;
                    }
                    else
                    {
                        // Any other failure appends the stage name and the exception text to what
                        // the label already holds.
                        this.lblMessageSent.Text = this.lblMessageSent.Text + "<br>Form List Insert Error (" + stage + "): " + exception13.Message;
                    }
                    this.DebugLog = this.DebugLog + "<li>" + exception13.StackTrace;
                    // Every failure caught here clears host.OK, so the form is not cleared and no
                    // redirect happens, but the mail stage still runs.
                    host.OK = false;
                }
            }
            // sideKick changes one field of another item after the submission, for example to
            // count registrations. Its four comma-separated parts are a list title, an item ID, a
            // field name and an operation. This step runs whatever the outcome of the list stage.
            if (!string.IsNullOrEmpty(this.sideKick))
            {
                try
                {
                    // split first, so that a query value with commas stays within its own part
                    string[] strArray5 = this.sideKick.Split(new char[] { ',' });
                    for (int part = 0; part < strArray5.Length; part++)
                    {
                        // [id], [sid] and [cid] are filled from the AEQFID, sid and cid query
                        // parameters, so a link can name the item. Example:
                        // Events,[id],Seats,decrement with AEQFID=7 works on item 7.
                        strArray5[part] = strArray5[part].Replace("[id]", HttpContext.Current.Request.QueryString["AEQFID"]);
                        strArray5[part] = strArray5[part].Replace("[sid]", HttpContext.Current.Request.QueryString["sid"]);
                        strArray5[part] = strArray5[part].Replace("[cid]", HttpContext.Current.Request.QueryString["cid"]);
                    }
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<li>Sidekick=" + string.Join(",", strArray5);
                    }
                    // The form digest is checked explicitly because AllowUnsafeUpdates is switched
                    // on for the context web next. A post without a valid digest is rejected with
                    // an SPException, which is reported as an UpdateField error.
                    if (!SPUtility.ValidateFormDigest())
                    {
                        throw new SPException("The security validation for this page is invalid.");
                    }
                    // The update runs in the visitor's own context, so the visitor needs edit
                    // rights on the other list.
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                    SPList list4 = SPContext.Current.Web.Lists[strArray5[0]];
                    // A missing query parameter leaves this part empty, and int.Parse throws into
                    // the catch below.
                    int itemId = int.Parse(strArray5[1]);
                    SPListItem item5 = list4.Items.GetItemById(itemId);
                    // decrement stops at zero: 3 becomes 2, and 0 stays 0. A null field value
                    // throws, which is reported.
                    if (strArray5[3] == "decrement")
                    {
                        int num18 = int.Parse(item5[strArray5[2]].ToString());
                        if (num18 > 0)
                        {
                            item5[strArray5[2]] = num18 - 1;
                        }
                    }
                    else if (strArray5[3] == "+")
                    {
                        // + treats an empty field as 0, so an empty count becomes 1 and 4 becomes
                        // 5.
                        int num19 = 0;
                        if (item5[strArray5[2]] != null)
                        {
                            num19 = int.Parse(item5[strArray5[2]].ToString());
                        }
                        item5[strArray5[2]] = num19 + 1;
                    }
                    else if (strArray5[3].StartsWith("-["))
                    {
                        // -[Label] subtracts the number typed in the text box whose label is
                        // Label, but only while the stored count is above zero. Example: 10 with 3
                        // typed becomes 7.
                        string amountLabel = strArray5[3].Substring(2).Replace("]", "");
                        // A label not found gives index -1, so the text-box access throws and is
                        // reported as an UpdateField error.
                        int labelIndex = Array.IndexOf<string>(this.labels, amountLabel);
                        string amount = this.tbox[labelIndex].Text;
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "|" + amount;
                        }
                        int num21 = int.Parse(item5[strArray5[2]].ToString());
                        if (num21 > 0)
                        {
                            item5[strArray5[2]] = num21 - int.Parse(amount);
                        }
                    }
                    else
                    {
                        // Any other operation text is stored as the new field value, for example
                        // Closed.
                        item5[strArray5[2]] = strArray5[3];
                    }
                    item5.Update();
                    // Reset after the update so later code on the shared context web does not keep
                    // the setting.
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
                }
                catch (Exception exception7)
                {
                    this.lblMessageSent.Text = this.lblMessageSent.Text + "<br>UpdateField Error: " + exception7.Message;
                    this.DebugLog = this.DebugLog + "<li>" + exception7.StackTrace;
                }
            }
            // The mail goes out unless the form only stores, only redirects or hit a duplicate
            // value. eventManager always sends it.
            if ((!listOnly && !redirectOnly && !duplicateValue) || this.eventManager)
            {
                // Cc and Bcc are worked on as local copies, so their configured values keep their
                // placeholders.
                string sendToCc = this._SendToCc;
                string sendToBcc = this._SendToBcc;
                // qs:Param takes the recipient from a query parameter, but only an address
                // belonging to a user of this site is kept. Anything else becomes empty, which
                // ends the mail stage with locales[0]. sendTo itself is overwritten on the part.
                if (this.sendTo.StartsWith("qs:"))
                {
                    this.sendTo = this.SiteUserMail(HttpContext.Current.Request.QueryString[this.sendTo.Substring(3)]);
                }
                // eventManager sends the mail to the submitting user; the placeholder is replaced
                // with the user's address further down.
                if (this.eventManager)
                {
                    this.sendTo = "{usermail}";
                }
                // lookup:List:View:Column reads the recipient from Column of the first item of
                // List. A named View supplies its filter and order, and an empty view part uses
                // all items. Example: lookup:Settings::Mail takes Mail of the first item. With no
                // items or a null Column, sendTo stays empty and the mail stops.
                if (this.sendTo.StartsWith("lookup:"))
                {
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<br>Recipient Lookup:";
                    }
                    try
                    {
                        string sendKey = this.sendTo.Substring(7);
                        this.sendTo = "";
                        string[] strArray6 = sendKey.Split(new char[] { ':' });
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + strArray6[0];
                        }
                        SPList list5 = SPContext.Current.Web.Lists[strArray6[0]];
                        SPListItemCollection items = null;
                        // Fewer than three colon-separated parts throw IndexOutOfRangeException,
                        // which the catch reports as a recipient lookup error.
                        if (!string.IsNullOrEmpty(strArray6[1]))
                        {
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + ":" + strArray6[1];
                            }
                            items = list5.GetItems(list5.Views[strArray6[1]]);
                        }
                        else
                        {
                            items = list5.Items;
                        }
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "|items found=" + items.Count;
                        }
                        // The loop exists only to take the first item; it always stops after one
                        // pass.
                        foreach (SPListItem item7 in items)
                        {
                            if (item7[strArray6[2]] != null)
                            {
                                this.sendTo = item7[strArray6[2]].ToString();
                            }
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "=" + this.sendTo;
                            }
                            break;
                        }
                    }
                    catch (Exception exception8)
                    {
                        // A failed lookup clears host.OK and leaves sendTo empty, so the mail
                        // stage ends at the recipient check below.
                        this.lblMessageSent.Text = this.lblMessageSent.Text + "Recipient List Lookup Error: " + exception8.Message;
                        this.DebugLog = this.DebugLog + "<li>" + exception8.StackTrace;
                        host.OK = false;
                    }
                }
                // Cc taken from the query string passes through the same site-user check as the
                // main recipient. A missing parameter gives empty text, because no user address
                // equals null.
                if (sendToCc.StartsWith("qs:"))
                {
                    sendToCc = this.SiteUserMail(HttpContext.Current.Request.QueryString[sendToCc.Substring(3)]);
                }
                if (sendToBcc.StartsWith("qs:"))
                {
                    // For Bcc, a missing parameter counts as empty, and each dollar sign is
                    // replaced with a fixed mail domain before the site-user check. A short name
                    // in the link can therefore address a site user of that domain.
                    sendToBcc = this.SiteUserMail((HttpContext.Current.Request.QueryString[sendToBcc.Substring(3)] ?? "").Replace("$", "@customer.example"));
                }
                if (this.trace)
                {
                    this.DebugLog = this.DebugLog + "<br>sending to: " + this.sendTo;
                }
                // Both a recipient and a sender are required, and locales[0] is shown otherwise.
                // This return also skips the success steps below, so the form is not cleared, no
                // cookie is set and no redirect happens.
                if (string.IsNullOrEmpty(this.sendTo) || string.IsNullOrEmpty(this.sentBy))
                {
                    this.lblMessageSent.Text = this.locales[0];
                    return;
                }
                if (this.trace)
                {
                    this.DebugLog = this.DebugLog + "<br>creating Mail";
                }
                string emailTemplateHTML = "";
                string bccBody = "";
                try
                {
                    bool plainText = false;
                    bool withAttachments = true;
                    // /noattachments at the end keeps uploads out of the mail and is removed from
                    // the emailTemplate field itself. /plaintext is removed only from the working
                    // copy. /noattachments must therefore be the last suffix, as in
                    // Thanks/plaintext/noattachments.
                    if (this.emailTemplate.EndsWith("/noattachments"))
                    {
                        withAttachments = false;
                        this.emailTemplate = this.emailTemplate.Replace("/noattachments", "");
                    }
                    if (!string.IsNullOrEmpty(this.emailTemplate))
                    {
                        emailTemplateHTML = this.emailTemplate;
                        // /plaintext makes the SMTP path send a non-HTML body with line breaks
                        // instead of <br>. The SharePoint path then simply omits the HTML
                        // content-type header.
                        if (emailTemplateHTML.EndsWith("/plaintext"))
                        {
                            emailTemplateHTML = emailTemplateHTML.Replace("/plaintext", "");
                            plainText = true;
                        }
                        // ¦ splits the template. The text before it is the main body. The text
                        // after it is a separate body, sent in its own mail to the Bcc addresses,
                        // for example a notice to staff alongside a thank-you to the visitor.
                        if (emailTemplateHTML.Contains("¦"))
                        {
                            int splitIndex = emailTemplateHTML.IndexOf("¦");
                            bccBody = emailTemplateHTML.Substring(splitIndex + 1);
                            emailTemplateHTML = emailTemplateHTML.Substring(0, splitIndex);
                        }
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>Mailtemplate=" + emailTemplateHTML.Replace("<", "&lt;").Replace(">", "&gt,");
                        }
                        // For each field the submitted value is turned into display text and
                        // substituted for {Label}, {Label/n}, {Label/email}, {Label/key} and an
                        // optional {Label|yes;no}. A field with an empty label is addressed by its
                        // column name.
                        for (int num15 = 0; num15 < this.labels.Length; num15++)
                        {
                            string textValue = "";
                            string lookupList = "";
                            string iif = "";
                            string destinationList = "";
                            switch (this.ftypes[num15])
                            {
                                // Line breaks in typed text become <br>, so multi-line answers
                                // keep their layout in the HTML body.
                                case "t":
                                case "m":
                                    {
                                        textValue = this.tbox[num15].Text;
                                        textValue = textValue.Replace(Environment.NewLine, @"<br>");
                                        break;
                                    }
                                case "h":
                                    {
                                        textValue = this.HiddenFields[num15].Value;
                                        // {autonumber} inside a hidden value becomes autoCount
                                        // padded to six digits; for example 42 becomes 000042.
                                        if (textValue.Contains("{autonumber}"))
                                        {
                                            textValue = textValue.Replace("{autonumber}", string.Format("{0:D6}", this.autoCount));
                                        }
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>Hidden=" + textValue;
                                        }
                                        break;
                                    }
                                case "y":
                                    {
                                        textValue = this.richtext[num15].Text;
                                        break;
                                    }
                                // {Label|Yes;No} prints Yes when at least one box is checked and
                                // No when none is. Each unchecked box before the first checked one
                                // sets No, and each checked box overwrites the text with Yes. The
                                // marker itself is removed after the loop by replacing the whole
                                // {Label|Yes;No} with that result.
                                case "c":
                                    {
                                        int num16 = 0;
                                        string str27 = "";
                                        string str28 = "";
                                        if (emailTemplateHTML.Contains("{" + this.labels[num15] + "|"))
                                        {
                                            if (host.userInfoPresent)
                                            {
                                                emailTemplateHTML = emailTemplateHTML.Replace("{username}", host.user.Name);
                                            }
                                            int num17 = emailTemplateHTML.IndexOf("{" + this.labels[num15] + "|");
                                            num17 = emailTemplateHTML.IndexOf("|", num17 + 1);
                                            int num18 = emailTemplateHTML.IndexOf("}", num17 + 1);
                                            if (num18 > 0)
                                            {
                                                iif = emailTemplateHTML.Substring(num17 + 1, num18 - num17 - 1);
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "<br>iif=" + iif;
                                                }
                                                int num19 = iif.IndexOf(";");
                                                if (num19 > 0)
                                                {
                                                    str27 = iif.Substring(0, num19);
                                                    str28 = iif.Substring(num19 + 1);
                                                }
                                            }
                                        }
                                        // Without the yes/no form, checked item texts are joined
                                        // with commas, or with <br> when the template contains
                                        // {Label/n.
                                        string str29 = ",";
                                        if (emailTemplateHTML.Contains("{" + this.labels[num15] + "/n"))
                                        {
                                            str29 = "<br>";
                                        }
                                        for (int num20 = 0; num20 < this.cbox[num15].Items.Count; num20++)
                                        {
                                            if (this.cbox[num15].Items[num20].Selected)
                                            {
                                                if (textValue.Length > 0)
                                                {
                                                    textValue = textValue + str29;
                                                }
                                                textValue = textValue + this.cbox[num15].Items[num20].Text;
                                                if (str27 != "")
                                                {
                                                    textValue = str27;
                                                }
                                                num16++;
                                            }
                                            else if (str28 != "" && num16 == 0)
                                            {
                                                textValue = str28;
                                            }
                                        }
                                        break;
                                    }
                                case "r":
                                    {
                                        textValue = this.radio[num15].SelectedValue;
                                        break;
                                    }
                                case "d":
                                    {
                                        // With lookupAlternate or lookupCc, the option text is
                                        // printed. Otherwise the option value fills {Label} and
                                        // the text fills {Label/key}.
                                        if (this.lookupAlternate[num15] || this.lookupCc[num15])
                                        {
                                            textValue = this.drop[num15].SelectedItem.Text;
                                            if (this.trace)
                                            {
                                                this.DebugLog = this.DebugLog + "|value=" + textValue + "|" + this.drop[num15].SelectedIndex + "|" + this.drop[num15].SelectedValue;
                                            }
                                        }
                                        else
                                        {
                                            textValue = this.drop[num15].SelectedValue;
                                            lookupList = this.drop[num15].SelectedItem.Text;
                                        }
                                        break;
                                    }
                                // Lookup fields always print the visible text of the selected
                                // option in the template, whatever lookupAlternate says.
                                case "l":
                                    {
                                        textValue = this.lookup[num15].SelectedItem.Text;
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>MT Lookup=" + textValue;
                                        }
                                        break;
                                    }
                                // A date-only picker prints the short date. Otherwise the short
                                // time follows after a space, and an empty picker prints nothing.
                                case "p":
                                    {
                                        if (this.DateControls[num15].IsDateEmpty)
                                        {
                                            break;
                                        }
                                        DateTime selectedDate = this.DateControls[num15].SelectedDate;
                                        textValue = selectedDate.ToShortDateString();
                                        if (this.DateControls[num15].DateOnly)
                                        {
                                            break;
                                        }
                                        textValue = textValue + " " + this.DateControls[num15].SelectedDate.ToShortTimeString();
                                        break;
                                    }
                                // Display names are joined with comma and space, while
                                // {Label/email} receives the e-mail of the last resolved entity
                                // only.
                                case "a":
                                    {
                                        if (this.peopleEditors[num15].ResolvedEntities.Count <= 0)
                                        {
                                            break;
                                        }
                                        for (int num17 = 0; num17 <= (this.peopleEditors[num15].ResolvedEntities.Count - 1); num17++)
                                        {
                                            if (num17 > 0)
                                            {
                                                textValue = textValue + ", ";
                                            }
                                            PickerEntity entity3 = (PickerEntity)this.peopleEditors[num15].ResolvedEntities[num17];
                                            textValue = textValue + entity3.DisplayText;
                                            // Each pass overwrites destinationList, so with
                                            // several people only the last address remains for
                                            // {Label/email}.
                                            destinationList = Convert.ToString(entity3.EntityData["Email"]);
                                        }
                                        break;
                                    }
                                case "i":
                                    {
                                        if (this.cped[num15].ResolvedEntities.Count <= 0)
                                        {
                                            break;
                                        }
                                        string str30 = "";
                                        for (int num18 = 0; num18 <= (this.cped[num15].ResolvedEntities.Count - 1); num18++)
                                        {
                                            if (num18 > 0)
                                            {
                                                textValue = textValue + ", ";
                                            }
                                            PickerEntity entity4 = (PickerEntity)this.cped[num15].ResolvedEntities[num18];
                                            textValue = textValue + entity4.DisplayText;
                                            destinationList = Convert.ToString(entity4.EntityData["Email"]);
                                        }
                                        break;
                                    }
                                // Managed-metadata field: tax.Text is parsed as label and GUID
                                // pairs, and only the first term's label is printed. The one tax
                                // control serves every n field.
                                case "n":
                                    {
                                        TaxonomyFieldValueCollection values = new TaxonomyFieldValueCollection(string.Empty);
                                        values.PopulateFromLabelGuidPairs(this.tax.Text);
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "|count=" + values.Count;
                                        }
                                        if (values.Count > 0)
                                        {
                                            if (this.trace)
                                            {
                                                this.DebugLog = this.DebugLog + "|value=" + values[0].Label + "|" + values[0].TermGuid;
                                            }
                                            textValue = values[0].Label;
                                        }
                                        break;
                                    }
                                // Static texts are inserted raw here. Placeholders inside them are
                                // filled by the template-wide replacements that follow, since
                                // those run over the whole body.
                                case "s":
                                case "z":
                                    {
                                        textValue = this.ftexts[num15];
                                        break;
                                    }
                                default:
                                    break;
                            }
                            // An empty label falls back to the column name, so such fields can
                            // still be placed in the template as {Column}.
                            string str31 = this.labels[num15];
                            if (string.IsNullOrEmpty(str31))
                            {
                                str31 = this.columns[num15];
                            }
                            if (this.trace && !string.IsNullOrEmpty(this.labels[num15]))
                            {
                                this.DebugLog = this.DebugLog + "<br>- " + this.labels[num15] + "|" + this.ftypes[num15] + "=" + textValue;
                            }
                            // Substitution follows form order, so a value that itself contains
                            // {OtherLabel} is filled if OtherLabel comes later in the form.
                            emailTemplateHTML = emailTemplateHTML.Replace("{" + str31 + "}", textValue);
                            emailTemplateHTML = emailTemplateHTML.Replace("{" + str31 + "/n}", textValue);
                            emailTemplateHTML = emailTemplateHTML.Replace("{" + str31 + "/email}", destinationList);
                            emailTemplateHTML = emailTemplateHTML.Replace("{" + str31 + "/key}", lookupList);
                            // ¬ marks a line break in the template. Replacing it on every pass is
                            // harmless, because after the first pass none is left.
                            emailTemplateHTML = emailTemplateHTML.Replace("¬", "\r\n");
                            // The separate Bcc body gets only the plain {Label} form of field
                            // values.
                            bccBody = bccBody.Replace("{" + str31 + "}", textValue);
                            if (iif != "")
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{" + str31 + "|" + iif + "}", textValue);
                            }
                            // The subject is filled by column name here and by label further down,
                            // so both forms work in a subject.
                            subject = subject.Replace("{" + this.columns[num15] + "}", textValue);
                        }
                        // Template-wide placeholders follow the fields: user data, page URLs, the
                        // client address, the saved item's {id}, the form header, the target list,
                        // the current time and the query parameters.
                        if (!string.IsNullOrEmpty(this.emailTemplate))
                        {
                            if (host.userInfoPresent)
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{usermail}", host.user.Email);
                                emailTemplateHTML = emailTemplateHTML.Replace("{username}", host.user.Name);
                                emailTemplateHTML = emailTemplateHTML.Replace("{uid}", host.user.LoginName);
                                bccBody = bccBody.Replace("{usermail}", host.user.Email);
                                bccBody = bccBody.Replace("{username}", host.user.Name);
                                bccBody = bccBody.Replace("{uid}", host.user.LoginName);
                            }
                            emailTemplateHTML = emailTemplateHTML.Replace("{url}", host.pageAbsUrl);
                            emailTemplateHTML = emailTemplateHTML.Replace("{siteurl}", host.pageSiteUrl);
                            bccBody = bccBody.Replace("{url}", host.pageAbsUrl);
                            if (emailTemplateHTML.Contains("{host}"))
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{host}", this.remoteHost);
                            }
                            if (emailTemplateHTML.Contains("{ip}"))
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{ip}", HttpContext.Current.Request.ServerVariables["Remote_Addr"].ToString());
                            }
                            // {id} is empty when no item was written or the write failed.
                            if (emailTemplateHTML.Contains("{id}"))
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{id}", host.itemID);
                            }
                            if (bccBody.Contains("{id}"))
                            {
                                bccBody = bccBody.Replace("{id}", host.itemID);
                            }
                            if (emailTemplateHTML.Contains("{header}"))
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{header}", this.formHeader);
                            }
                            if (emailTemplateHTML.Contains("{list}"))
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{list}", host.targetList);
                            }
                            // {now} uses the server's current time in the default DateTime text
                            // form of the current culture.
                            if (emailTemplateHTML.Contains("{now}"))
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{now}", DateTime.Now.ToString());
                            }
                            // Query parameters are filled last among the fixed placeholders, so a
                            // parameter named like a fixed placeholder, such as url, can no longer
                            // change it.
                            foreach (string key in HttpContext.Current.Request.QueryString)
                            {
                                emailTemplateHTML = emailTemplateHTML.Replace("{" + key + "}", HttpContext.Current.Request.QueryString[key].ToString());
                            }
                            // {url0}, {url1} and so on are the parts of the page URL without the
                            // scheme, split on slashes, exactly as for static fields.
                            if (emailTemplateHTML.Contains("{url"))
                            {
                                string url = host.pageAbsUrl;
                                int urlIndex = url.IndexOf("://");
                                if (urlIndex > 0)
                                {
                                    url = url.Substring(urlIndex + 3);
                                }
                                string[] strArray7 = url.Split(new char[] { '/' });
                                for (int num21 = 0; num21 < strArray7.Length; num21++)
                                {
                                    emailTemplateHTML = emailTemplateHTML.Replace("{url" + num21 + "}", strArray7[num21]);
                                }
                            }
                            // Profile placeholders in both bodies come from the visitor's entry in
                            // the root web's User Information List. With no signed-in user (ID -1)
                            // they stay as typed. A failure replaces the message label but does
                            // not stop the mail.
                            if (emailTemplateHTML.Contains("{") && (host.currentUserID >= 0))
                            {
                                try
                                {
                                    SPList tbl = SPContext.Current.Site.RootWeb.SiteUserInfoList;
                                    SPListItem userInfo = tbl.Items.GetItemById(host.currentUserID);
                                    if (emailTemplateHTML.Contains("{firstname}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{firstname}", (string)userInfo["FirstName"]);
                                    }
                                    if (emailTemplateHTML.Contains("{lastname}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{lastname}", (string)userInfo["LastName"]);
                                    }
                                    if (emailTemplateHTML.Contains("{first name}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{first name}", (string)userInfo["First name"]);
                                    }
                                    if (emailTemplateHTML.Contains("{last name}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{last name}", (string)userInfo["Last name"]);
                                    }
                                    if (emailTemplateHTML.Contains("{workphone}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{workphone}", (string)userInfo["WorkPhone"]);
                                    }
                                    if (emailTemplateHTML.Contains("{department}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{department}", (string)userInfo["Department"]);
                                    }
                                    if (emailTemplateHTML.Contains("{jobtitle}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{jobtitle}", (string)userInfo["SPSJobTitle"]);
                                    }
                                    if (emailTemplateHTML.Contains("{office}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{office}", (string)userInfo["Office"]);
                                    }
                                    if (emailTemplateHTML.Contains("{sipaddress}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{sipaddress}", (string)userInfo["SipAddress"]);
                                    }
                                    if (emailTemplateHTML.Contains("{mobilephone}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{mobilephone}", (string)userInfo["MobilePhone"]);
                                    }
                                    if (emailTemplateHTML.Contains("{title}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{title}", (string)userInfo["JobTitle"]);
                                    }
                                    if (emailTemplateHTML.Contains("{name}"))
                                    {
                                        emailTemplateHTML = emailTemplateHTML.Replace("{name}", (string)userInfo["Title"]);
                                    }
                                    if (bccBody.Contains("{firstname}"))
                                    {
                                        bccBody = bccBody.Replace("{firstname}", (string)userInfo["FirstName"]);
                                    }
                                    if (bccBody.Contains("{lastname}"))
                                    {
                                        bccBody = bccBody.Replace("{lastname}", (string)userInfo["LastName"]);
                                    }
                                    if (bccBody.Contains("{first name}"))
                                    {
                                        bccBody = bccBody.Replace("{first name}", (string)userInfo["First name"]);
                                    }
                                    if (bccBody.Contains("{last name}"))
                                    {
                                        bccBody = bccBody.Replace("{last name}", (string)userInfo["Last name"]);
                                    }
                                    if (bccBody.Contains("{workphone}"))
                                    {
                                        bccBody = bccBody.Replace("{workphone}", (string)userInfo["WorkPhone"]);
                                    }
                                    if (bccBody.Contains("{department}"))
                                    {
                                        bccBody = bccBody.Replace("{department}", (string)userInfo["Department"]);
                                    }
                                    if (bccBody.Contains("{jobtitle}"))
                                    {
                                        bccBody = bccBody.Replace("{jobtitle}", (string)userInfo["SPSJobTitle"]);
                                    }
                                    if (bccBody.Contains("{office}"))
                                    {
                                        bccBody = bccBody.Replace("{office}", (string)userInfo["Office"]);
                                    }
                                    if (bccBody.Contains("{sipaddress}"))
                                    {
                                        bccBody = bccBody.Replace("{sipaddress}", (string)userInfo["SipAddress"]);
                                    }
                                    if (bccBody.Contains("{mobilephone}"))
                                    {
                                        bccBody = bccBody.Replace("{mobilephone}", (string)userInfo["MobilePhone"]);
                                    }
                                    if (bccBody.Contains("{title}"))
                                    {
                                        bccBody = bccBody.Replace("{title}", (string)userInfo["JobTitle"]);
                                    }
                                    if (bccBody.Contains("{name}"))
                                    {
                                        bccBody = bccBody.Replace("{name}", (string)userInfo["Title"]);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    this.lblMessageSent.Text = "User Information List Error: " + exception.Message;
                                }
                            }
                            // Positions 4 and 6 of lookupParms name two extra values held in
                            // extraFields[0] and extraFields[1]. With fewer parts those
                            // placeholders are left alone.
                            if (this.lookupParms != null)
                            {
                                if (this.lookupParms.Length > 4)
                                {
                                    emailTemplateHTML = emailTemplateHTML.Replace("{" + this.lookupParms[4] + "}", this.extraFields[0]);
                                }
                                if (this.lookupParms.Length > 6)
                                {
                                    emailTemplateHTML = emailTemplateHTML.Replace("{" + this.lookupParms[6] + "}", this.extraFields[1]);
                                }
                            }
                            // Each [section:Title] becomes a full-width one-cell table styled with
                            // sectionCss; for example [section:Contact] becomes a table holding
                            // Contact. The search restarts at the start of the text, which ends
                            // because each replaced marker disappears. A marker with no closing
                            // bracket ends the loop and stays in the text.
                            int num22 = -1;
                            do
                            {
                                num22 = emailTemplateHTML.IndexOf("[section:");
                                if (num22 >= 0)
                                {
                                    int num23 = emailTemplateHTML.IndexOf("]", num22 + 1);
                                    if (num23 > 0)
                                    {
                                        string str33 = emailTemplateHTML.Substring(num22 + 9, (num23 - num22) - 9);
                                        emailTemplateHTML = emailTemplateHTML.Substring(0, num22) + "<table width=100%><tr><td style='" + this.sectionCss + "'>" + str33 + "</td></tr></table>" + emailTemplateHTML.Substring(num23 + 1);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            while (num22 >= 0);
                            // [filter] becomes the value saved from the web part connection, so
                            // the mail can show what the form was filtered by.
                            if (emailTemplateHTML.Contains("[filter]"))
                            {
                                if (this.trace)
                                {
                                    this.DebugLog = this.DebugLog + "<br>Filter=" + this.savedMyConnField.Value;
                                }
                                emailTemplateHTML = emailTemplateHTML.Replace("[filter]", this.savedMyConnField.Value);
                            }
                        }
                    }
                    else
                    {
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>creating message body";
                        }
                        // Without a template, the body is one line per field. It shows the label,
                        // a colon, then the value in bold.
                        StringBuilder builder = new StringBuilder();
                        for (int num24 = 0; num24 < this.fields.Length; num24++)
                        {
                            string ftype = this.ftypes[num24];
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "<br>- " + this.labels[num24] + "|" + ftype;
                            }
                            // v and g fields are left out of the generated body altogether.
                            if ((ftype != "v") && (ftype != "g"))
                            {
                                // Labels are left out for x and u fields, and for labels that are
                                // empty, nolabel or empty.
                                if (((ftype != "x") && (ftype != "u")) && ((this.labels[num24].Length > 0) && (this.labels[num24] != "nolabel")) && (this.labels[num24] != "empty"))
                                {
                                    builder.Append(this.labels[num24] + ": ");
                                }
                                // x fields are the only ones without the bold wrapper, since their
                                // label text is the line itself.
                                if (ftype != "x")
                                {
                                    builder.Append("<strong>");
                                }
                                if ((ftype == "t") || (ftype == "m"))
                                {
                                    string str36 = this.tbox[num24].Text;
                                    str36 = str36.Replace(Environment.NewLine, @"<br>");
                                    builder.AppendLine(str36 + "<br>");
                                }
                                else if (ftype == "h")
                                {
                                    string str37 = this.HiddenFields[num24].Value;
                                    if (str37.Contains("{now}"))
                                    {
                                        str37 = str37.Replace("{now}", DateTime.Now.ToString());
                                    }
                                    if (str37.Contains("{autonumber}"))
                                    {
                                        str37 = str37.Replace("{autonumber}", string.Format("{0:D6}", this.autoCount));
                                    }
                                    if (this.trace)
                                    {
                                        this.DebugLog = this.DebugLog + "|=" + str37;
                                    }
                                    builder.AppendLine(str37 + "<br>");
                                }
                                else if (ftype == "y")
                                {
                                    builder.AppendLine(this.richtext[num24].Text + "<br>");
                                }
                                else if ((ftype == "c") && (num24 != this.anonCheckbox))
                                {
                                    // Checked item texts are joined with <br/>. More than one
                                    // checked item starts on a new line below the label.
                                    int num25 = 0;
                                    string str38 = "";
                                    for (int num26 = 0; num26 < this.cbox[num24].Items.Count; num26++)
                                    {
                                        if (this.cbox[num24].Items[num26].Selected)
                                        {
                                            if (str38.Length > 0)
                                            {
                                                str38 = str38 + "<br/>";
                                            }
                                            str38 = str38 + this.cbox[num24].Items[num26].Text;
                                            num25++;
                                        }
                                    }
                                    if (num25 > 1)
                                    {
                                        builder.AppendLine("<br/>");
                                    }
                                    builder.AppendLine(str38 + "<br/>");
                                }
                                else if (ftype == "r")
                                {
                                    builder.AppendLine(this.radio[num24].SelectedValue + "<br>");
                                }
                                else if (ftype == "d")
                                {
                                    if (this.lookupAlternate[num24])
                                    {
                                        builder.AppendLine(this.drop[num24].SelectedItem.Text + "<br>");
                                    }
                                    else
                                    {
                                        builder.AppendLine(this.drop[num24].SelectedValue + "<br>");
                                    }
                                }
                                else if (ftype == "l")
                                {
                                    if (this.lookupAlternate[num24])
                                    {
                                        builder.AppendLine(this.lookup[num24].SelectedValue + "<br>");
                                    }
                                    else
                                    {
                                        builder.AppendLine(this.lookup[num24].SelectedItem.Text + "<br>");
                                    }
                                }
                                else if (ftype == "p")
                                {
                                    // A time-only picker prints its time even when no date was
                                    // chosen. Other pickers print nothing when empty, and the date
                                    // and time otherwise.
                                    if (this.DateControls[num24].TimeOnly)
                                    {
                                        string str39 = this.DateControls[num24].SelectedDate.ToShortTimeString();
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "|=" + str39;
                                        }
                                        builder.AppendLine(str39);
                                    }
                                    else if (!this.DateControls[num24].IsDateEmpty)
                                    {
                                        string str40 = this.DateControls[num24].SelectedDate.ToShortDateString();
                                        if (!this.DateControls[num24].DateOnly)
                                        {
                                            str40 = str40 + " " + this.DateControls[num24].SelectedDate.ToShortTimeString();
                                        }
                                        builder.AppendLine(str40);
                                    }
                                    builder.AppendLine("<br>");
                                }
                                else if (ftype == "a")
                                {
                                    if (this.peopleEditors[num24].ResolvedEntities.Count > 0)
                                    {
                                        string str41 = "";
                                        for (int num27 = 0; num27 <= (this.peopleEditors[num24].ResolvedEntities.Count - 1); num27++)
                                        {
                                            if (num27 > 0)
                                            {
                                                str41 = str41 + ", ";
                                            }
                                            PickerEntity entity5 = (PickerEntity)this.peopleEditors[num24].ResolvedEntities[num27];
                                            str41 = str41 + entity5.DisplayText;
                                        }
                                        builder.AppendLine(str41);
                                    }
                                    builder.AppendLine("<br>");
                                }
                                else if (ftype == "i")
                                {
                                    if (this.cped[num24].ResolvedEntities.Count > 0)
                                    {
                                        string str42 = "";
                                        for (int num28 = 0; num28 <= (this.cped[num24].ResolvedEntities.Count - 1); num28++)
                                        {
                                            if (num28 > 0)
                                            {
                                                str42 = str42 + ", ";
                                            }
                                            PickerEntity entity6 = (PickerEntity)this.cped[num24].ResolvedEntities[num28];
                                            str42 = str42 + entity6.DisplayText;
                                        }
                                        builder.AppendLine(str42);
                                    }
                                    builder.AppendLine("<br>");
                                }
                                else if (ftype == "n")
                                {
                                    TaxonomyFieldValueCollection values2 = new TaxonomyFieldValueCollection(string.Empty);
                                    values2.PopulateFromLabelGuidPairs(this.tax.Text);
                                    if (this.trace)
                                    {
                                        this.DebugLog = this.DebugLog + "|count=" + values2.Count;
                                    }
                                    if (values2.Count > 0)
                                    {
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "|value=" + values2[0].Label + "|" + values2[0].TermGuid;
                                        }
                                        builder.AppendLine(values2[0].Label);
                                    }
                                    builder.AppendLine("<br>");
                                }
                                else if (ftype == "x")
                                {
                                    // For x fields, square brackets in the label become bold tags,
                                    // and a leading > is dropped. Example: >Read [this] shows Read
                                    // with this in bold.
                                    string str43 = this.labels[num24].Replace("[", "<b>").Replace("]", "</b>");
                                    if (str43.StartsWith(">"))
                                    {
                                        str43 = str43.Substring(1);
                                    }
                                    builder.AppendLine(str43 + "<br>");
                                }
                                else if (ftype == "z")
                                {
                                    string str44 = this.ftexts[num24];
                                    builder.AppendLine(str44 + "<br>");
                                }
                                else if (ftype == "s")
                                {
                                    // Static text in the generated body gets the full placeholder
                                    // set, including {id}, {list} and {now}.
                                    string str45 = this.ftexts[num24];
                                    if (host.userInfoPresent)
                                    {
                                        str45 = str45.Replace("{usermail}", host.user.Email);
                                        str45 = str45.Replace("{username}", host.user.Name);
                                        str45 = str45.Replace("{uid}", host.user.LoginName);
                                        str45 = str45.Replace("{userid}", host.user.ID.ToString());
                                    }
                                    str45 = str45.Replace("{url}", host.pageAbsUrl);
                                    str45 = str45.Replace("{siteurl}", host.pageSiteUrl);
                                    foreach (string key in HttpContext.Current.Request.QueryString)
                                    {
                                        string queryValue = HttpContext.Current.Request.QueryString[key].ToString();
                                        // The value of a query parameter named page has its spaces
                                        // written as %20, so the text stays whole where the static
                                        // text builds a link from it.
                                        if (key == "page")
                                        {
                                            queryValue = queryValue.Replace(" ", "%20");
                                        }
                                        str45 = str45.Replace("{" + key + "}", queryValue);
                                    }
                                    if (str45.Contains("{url"))
                                    {
                                        string url = host.pageAbsUrl;
                                        int urlIndex = url.IndexOf("://");
                                        if (urlIndex > 0)
                                        {
                                            url = url.Substring(urlIndex + 3);
                                        }
                                        string[] strArray8 = url.Split(new char[] { '/' });
                                        for (int num25 = 0; num25 < strArray8.Length; num25++)
                                        {
                                            str45 = str45.Replace("{url" + num25 + "}", strArray8[num25]);
                                        }
                                    }
                                    if (str45.Contains("{ip}"))
                                    {
                                        str45 = str45.Replace("{ip}", HttpContext.Current.Request.ServerVariables["Remote_Addr"].ToString());
                                    }
                                    if (str45.Contains("{host}"))
                                    {
                                        str45 = str45.Replace("{host}", this.remoteHost);
                                    }
                                    if (str45.Contains("{id}"))
                                    {
                                        str45 = str45.Replace("{id}", host.itemID);
                                    }
                                    if (str45.Contains("{list}"))
                                    {
                                        str45 = str45.Replace("{list}", host.targetList);
                                    }
                                    if (str45.Contains("{now}"))
                                    {
                                        str45 = str45.Replace("{now}", DateTime.Now.ToString());
                                    }
                                    if (this.trace)
                                    {
                                        this.DebugLog = this.DebugLog + "|=" + str45;
                                    }
                                    builder.AppendLine(str45 + "<br>");
                                }
                                if (ftype != "x")
                                {
                                    builder.Append("</strong>");
                                }
                            }
                        }
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>body prepared";
                        }
                        // The two extra values are appended after all fields, named by
                        // lookupParms[4] and lookupParms[6].
                        if (this.lookupParms != null)
                        {
                            if (this.lookupParms.Length > 4)
                            {
                                builder.Append(this.lookupParms[4] + ": <strong>" + this.extraFields[0] + "</strong><br>");
                            }
                            if (this.lookupParms.Length > 6)
                            {
                                builder.Append(this.lookupParms[6] + ": <strong>" + this.extraFields[1] + "</strong><br>");
                            }
                        }
                        // The generated body is wrapped in one span that sets the font. It is
                        // always HTML, since /plaintext only applies to templates.
                        emailTemplateHTML = "<span style='font:11pt calibri,verdana,arial,helvetica'>" + builder.ToString() + "</span>";
                    }
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<br>creating receiver/" + host.userInfoPresent;
                    }
                    // A recipient of the form Label:a;b;c takes the address at the index of the
                    // selected option in the dropdown whose label is Label: index 1 gives b.
                    string recipients = this.sendTo;
                    if (recipients.Contains(":"))
                    {
                        try
                        {
                            int colonIndex = recipients.IndexOf(":");
                            string str49 = recipients.Substring(0, colonIndex);
                            string[] strArray9 = recipients.Substring(colonIndex + 1).Split(new char[] { ';' });
                            int selectedIndex = -1;
                            for (int num26 = 0; num26 < this.labels.Length; num26++)
                            {
                                if (this.labels[num26] == str49)
                                {
                                    selectedIndex = this.drop[num26].SelectedIndex;
                                    break;
                                }
                            }
                            // If no label matches, the index stays -1 and this access throws into
                            // the catch, which clears host.OK; the unchanged value is then used
                            // for sending.
                            recipients = strArray9[selectedIndex];
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "<br>Selected e-mail for " + str49 + ":" + selectedIndex + "=" + recipients;
                            }
                        }
                        catch (Exception exception9)
                        {
                            this.lblMessageSent.Text = "Recipient Selection Error: " + exception9.Message;
                            host.OK = false;
                        }
                    }
                    // {usermail} as recipient sends the mail to the visitor, which is also how
                    // eventManager works.
                    if (host.userInfoPresent)
                    {
                        recipients = recipients.Replace("{usermail}", host.user.Email);
                    }
                    // Field placeholders in recipients, Cc, Bcc and subject are filled by label.
                    // This loop runs only when one of those contains a brace.
                    if ((recipients.Contains("{") || sendToCc.Contains("{")) || (sendToBcc.Contains("{") || subject.Contains("{")))
                    {
                        for (int num26 = 0; num26 < this.labels.Length; num26++)
                        {
                            if ((recipients.Contains("{" + this.labels[num26] + "}") || sendToCc.Contains("{" + this.labels[num26] + "}")) || (sendToBcc.Contains("{" + this.labels[num26] + "}") || subject.Contains("{" + this.labels[num26] + "}")))
                            {
                                string input = "";
                                // The value comes from the first control that exists at that
                                // position: text box, dropdown, radio list, checkbox list, lookup
                                // or people picker, checked in that order.
                                if (this.tbox[num26] != null)
                                {
                                    input = this.tbox[num26].Text;
                                }
                                else if (this.drop[num26] != null)
                                {
                                    // A dropdown value counts only when it contains @, and any
                                    // dollar signs are removed from it.
                                    input = this.drop[num26].SelectedValue;
                                    if (input.IndexOf('@') < 0)
                                    {
                                        input = "";
                                    }
                                    input = input.Replace("$", "");
                                }
                                else if (this.radio[num26] != null)
                                {
                                    input = this.radio[num26].SelectedValue;
                                }
                                else if (this.cbox[num26] != null)
                                {
                                    for (int num27 = 0; num27 < this.cbox[num26].Items.Count; num27++)
                                    {
                                        if (this.cbox[num26].Items[num27].Selected)
                                        {
                                            if (!string.IsNullOrEmpty(input))
                                            {
                                                input = input + ",";
                                            }
                                            input = input + this.cbox[num26].Items[num27].Value;
                                        }
                                    }
                                }
                                else if (this.lookup[num26] != null)
                                {
                                    if (this.lookupAlternate[num26])
                                    {
                                        input = this.lookup[num26].SelectedValue;
                                    }
                                    else
                                    {
                                        input = this.lookup[num26].SelectedItem.Text;
                                    }
                                }
                                else if ((this.peopleEditors[num26] != null) && (this.peopleEditors[num26].ResolvedEntities.Count > 0))
                                {
                                    for (int num28 = 0; num28 <= (this.peopleEditors[num26].ResolvedEntities.Count - 1); num28++)
                                    {
                                        if (num28 > 0)
                                        {
                                            input = input + ";";
                                        }
                                        PickerEntity entity7 = (PickerEntity)this.peopleEditors[num26].ResolvedEntities[num28];
                                        input = input + Convert.ToString(entity7.EntityData["Email"]);
                                    }
                                }
                                if (this.trace)
                                {
                                    this.DebugLog = this.DebugLog + "<br>SendTo placeholder:" + this.labels[num26] + "=" + input;
                                }
                                // The subject gets the value before + is turned into ;, so a
                                // subject keeps a typed plus sign.
                                subject = subject.Replace("{" + this.labels[num26] + "}", input);
                                input = input.Replace("+", ";");
                                recipients = recipients.Replace("{" + this.labels[num26] + "}", input);
                                if (recipients.StartsWith("¬"))
                                {
                                    int num29 = recipients.IndexOf("$$");
                                    if (num29 > 0)
                                    {
                                        recipients = recipients.Substring(num29 + 2);
                                    }
                                }
                                // ! becomes @ and $ becomes a dot. This clean-up runs only on
                                // passes where a label placeholder was found in one of the texts.
                                recipients = recipients.Replace("!", "@");
                                recipients = recipients.Replace("$", ".");
                                // Cc and Bcc get the same field values, but not the ¬, ! or $
                                // clean-up.
                                sendToCc = sendToCc.Replace("{" + this.labels[num26] + "}", input);
                                sendToBcc = sendToBcc.Replace("{" + this.labels[num26] + "}", input);
                            }
                        }
                    }
                    // Extra lookup values may also name recipients through their placeholders.
                    if (this.lookupParms != null)
                    {
                        if (this.lookupParms.Length > 4)
                        {
                            recipients = recipients.Replace("{" + this.lookupParms[4] + "}", this.extraFields[0]);
                        }
                        if (this.lookupParms.Length > 6)
                        {
                            recipients = recipients.Replace("{" + this.lookupParms[6] + "}", this.extraFields[1]);
                        }
                    }
                    // Separators are normalised: + becomes ;, outer semicolons are trimmed and
                    // doubled ones collapsed once, so ;a;;b; becomes a;b.
                    recipients = recipients.Replace("+", ";");
                    recipients = recipients.Trim(new char[] { ';' });
                    recipients = recipients.Replace(";;", ";");
                    if (recipients.Contains(";#"))
                    {
                        int hashIndex = recipients.IndexOf(";#");
                        recipients = recipients.Substring(hashIndex + 2);
                    }
                    string lookupSubject = "";
                    if (recipients.Contains("~subject="))
                    {
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>SendTo Subject=" + recipients;
                        }
                        int subjectIndex = recipients.IndexOf("~subject=");
                        lookupSubject = recipients.Substring(subjectIndex + 9);
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>Lookup Subject=" + lookupSubject;
                        }
                        recipients = recipients.Substring(0, subjectIndex);
                    }
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<br>Recipient(s)=" + recipients;
                    }
                    // {id} and {lookup} are filled after the field placeholders, so a field value
                    // containing them is filled too.
                    subject = subject.Replace("{id}", host.itemID);
                    subject = subject.Replace("{lookup}", lookupSubject);
                    // Random is seeded with the current millisecond and gives a number from 0 to
                    // 999999998.
                    if (subject.Contains("{random}"))
                    {
                        Random rnd = new Random(DateTime.Now.Millisecond);
                        subject = subject.Replace("{random}", rnd.Next(999999999).ToString());
                    }
                    // {timestamp} takes the first 11 digits of the current tick count. With the
                    // 18-digit tick values of current dates, that drops the last seven digits, so
                    // the value changes once per second.
                    if (subject.Contains("{timestamp}"))
                    {
                        subject = subject.Replace("{timestamp}", DateTime.Now.Ticks.ToString().Substring(0, 11));
                    }
                    if (host.userInfoPresent)
                    {
                        subject = subject.Replace("{username}", host.user.Name);
                        subject = subject.Replace("{uid}", host.user.LoginName);
                    }
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<br>Subject=" + subject;
                    }
                    // /SMTP at the end of the sender forces sending through SmtpClient even
                    // without attachments.
                    bool sendBySmtp = false;
                    string senderMail = this.sentBy;
                    if (senderMail.EndsWith("/SMTP"))
                    {
                        senderMail = senderMail.Replace("/SMTP", "");
                        sendBySmtp = true;
                    }
                    // Recorded before replacement, so a sender of exactly {usermail} can later get
                    // the user's name as display name on the SMTP path.
                    bool senderIsUser = senderMail == "{usermail}";
                    if (host.userInfoPresent)
                    {
                        senderMail = senderMail.Replace("{usermail}", host.user.Email);
                        senderMail = senderMail.Replace("{username}", host.user.Name);
                    }
                    // {Label} as sender takes the text typed in that field, or the e-mail of the
                    // last picked person. The braces are cut by position, so the value must end
                    // with a closing brace. With no matching label, the sender stays the bare
                    // label text.
                    if (senderMail.StartsWith("{"))
                    {
                        senderMail = senderMail.Substring(1, senderMail.Length - 2);
                        for (int num29 = 0; num29 < this.labels.Length; num29++)
                        {
                            if (this.labels[num29] == senderMail)
                            {
                                if (this.tbox[num29] != null)
                                {
                                    senderMail = this.tbox[num29].Text;
                                }
                                else
                                {
                                    if ((this.peopleEditors[num29] == null) || (this.peopleEditors[num29].ResolvedEntities.Count <= 0))
                                    {
                                        break;
                                    }
                                    for (int num30 = 0; num30 <= (this.peopleEditors[num29].ResolvedEntities.Count - 1); num30++)
                                    {
                                        PickerEntity entity8 = (PickerEntity)this.peopleEditors[num29].ResolvedEntities[num30];
                                        senderMail = Convert.ToString(entity8.EntityData["Email"]);
                                    }
                                }
                                break;
                            }
                        }
                    }
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<br>Sender E-Mail=" + senderMail;
                    }
                    // SmtpClient is used when files have to travel with the mail or /SMTP was
                    // given. Otherwise SPUtility.SendEmail is used, which here carries no
                    // attachments.
                    if ((this.usesUpload && withAttachments) || sendBySmtp)
                    {
                        try
                        {
                            // The server is the farm's outbound SMTP setting, read from the local
                            // administration web application.
                            string outboundMail = SPAdministrationWebApplication.Local.OutboundMailServiceInstance.Server.Address;
                            if (!string.IsNullOrEmpty(outboundMail))
                            {
                                if (this.trace)
                                {
                                    this.DebugLog = this.DebugLog + "<br>SMTP Server:" + outboundMail;
                                }
                                // UseDefaultCredentials makes the client authenticate as the
                                // identity the request runs under.
                                using var smtp = new SmtpClient(outboundMail);
                                smtp.UseDefaultCredentials = true;
                                using MailMessage mail = new MailMessage();
                                string senderName = "";
                                if (senderMail.Contains(":"))
                                {
                                    int num31 = senderMail.IndexOf(":");
                                    senderName = senderMail.Substring(num31 + 1);
                                    senderMail = senderMail.Substring(0, num31);
                                    mail.From = new MailAddress(senderMail, senderName);
                                }
                                else if (host.userInfoPresent && senderIsUser)
                                {
                                    // A sender of exactly {usermail} shows the visitor's name,
                                    // because senderIsUser was recorded before the replacement.
                                    mail.From = new MailAddress(senderMail, host.user.Name);
                                }
                                else
                                {
                                    mail.From = new MailAddress(senderMail);
                                }
                                // Commas and semicolons both separate addresses. An empty entry,
                                // such as one left by a trailing comma, makes MailAddress throw,
                                // and the send fails into the catch.
                                string[] strArray10 = recipients.Replace(',', ';').Split(new char[] { ';' });
                                for (int num32 = 0; num32 < strArray10.Length; num32++)
                                {
                                    if (this.trace)
                                    {
                                        this.DebugLog = this.DebugLog + "<br>SMTP to=" + strArray10[num32];
                                    }
                                    mail.To.Add(new MailAddress(strArray10[num32]));
                                }
                                // {usermail} in Cc is replaced only here, after the field
                                // placeholders were filled.
                                if (!string.IsNullOrEmpty(sendToCc))
                                {
                                    if (host.userInfoPresent)
                                    {
                                        sendToCc = sendToCc.Replace("{usermail}", host.user.Email);
                                    }
                                    string[] strArray11 = sendToCc.Replace(',', ';').Split(new char[] { ';' });
                                    for (int num33 = 0; num33 < strArray11.Length; num33++)
                                    {
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>SMTP Cc=" + strArray11[num33];
                                        }
                                        mail.CC.Add(new MailAddress(strArray11[num33]));
                                    }
                                }
                                // Bcc addresses go on the main mail only when there is no separate
                                // ¦ body. Otherwise they get their own mail after this one.
                                if (!string.IsNullOrEmpty(sendToBcc) && string.IsNullOrEmpty(bccBody))
                                {
                                    if (host.userInfoPresent)
                                    {
                                        sendToBcc = sendToBcc.Replace("{usermail}", host.user.Email);
                                    }
                                    string[] strArray12 = sendToBcc.Replace(',', ';').Split(new char[] { ';' });
                                    for (int num34 = 0; num34 < strArray12.Length; num34++)
                                    {
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>SMTP Bcc = " + strArray12[num34];
                                        }
                                        mail.Bcc.Add(new MailAddress(strArray12[num34]));
                                    }
                                }
                                // Reply-To is filled with the visitor's address when it is
                                // {usermail}. The field itself is overwritten on the part.
                                if (!string.IsNullOrEmpty(this.replyTo))
                                {
                                    if (host.userInfoPresent)
                                    {
                                        this.replyTo = this.replyTo.Replace("{usermail}", host.user.Email);
                                    }
                                    if (this.trace)
                                    {
                                        this.DebugLog = this.DebugLog + "<br>ReplyTo=" + this.replyTo;
                                    }
                                    mail.ReplyToList.Add(new MailAddress(this.replyTo));
                                }
                                // In plain text, <br> tags become line breaks, while any other
                                // markup stays in the text.
                                mail.IsBodyHtml = !plainText;
                                if (plainText)
                                {
                                    emailTemplateHTML = emailTemplateHTML.Replace("<br>", Environment.NewLine);
                                }
                                mail.Body = emailTemplateHTML;
                                mail.Subject = subject;
                                if (this.mailPriority == "high")
                                {
                                    mail.Priority = MailPriority.High;
                                }
                                // num35 adds up all attached files, so the limit applies to their
                                // sum. Example: with 1000 KB, files of 600 and 500 KB give 1126400
                                // bytes, more than 1024000, and the method returns before anything
                                // is sent. With attachmentTarget listonly, files stay off the
                                // mail.
                                int num35 = 0;
                                for (int num36 = 0; num36 < this.fields.Length; num36++)
                                {
                                    if ((this.ftypes[num36] == "u") && (this.attachmentTarget != "listonly"))
                                    {
                                        // An upload field left blank may still have a PostedFile
                                        // object, so its length is checked below before attaching.
                                        bool hasFile = this.fileUpload[num36].PostedFile != null;
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>Upload check:" + hasFile;
                                        }
                                        if (hasFile)
                                        {
                                            // The list stage has already read this stream to its
                                            // end. Rewinding lets the attachment read the file
                                            // from the start.
                                            this.fileUpload[num36].PostedFile.InputStream.Position = 0;
                                            int length = this.fileUpload[num36].PostedFile.ContentLength;
                                            if (length > 0)
                                            {
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "<br>Upload size=" + length;
                                                }
                                                num35 += length;
                                                if ((this.uploadMailFileSizeLimit > 0) && (num35 > (this.uploadMailFileSizeLimit * 1024)))
                                                {
                                                    this.lblMessageSent.Text = "Uploaded File(s) exceed limit of " + this.uploadMailFileSizeLimit + "KB";
                                                    return;
                                                }
                                                string str54 = Path.GetFileName(this.fileUpload[num36].PostedFile.FileName);
                                                if (this.trace)
                                                {
                                                    this.DebugLog = this.DebugLog + "<br>Filename=" + str54;
                                                }
                                                // The attachment reads from the request stream when
                                                // the mail is sent, so that stream is closed only
                                                // after sending.
                                                Attachment attachment = new Attachment(this.fileUpload[num36].PostedFile.InputStream, str54);
                                                mail.Attachments.Add(attachment);
                                            }
                                        }
                                    }
                                }
                                // The main mail is sent first, and a failure here skips the
                                // separate Bcc mail.
                                smtp.Send(mail);
                                // The configured Bcc value decides whether the separate mail is
                                // sent, while the addresses used are the resolved ones.
                                if (!string.IsNullOrEmpty(this._SendToBcc) && !string.IsNullOrEmpty(bccBody))
                                {
                                    using MailMessage message3 = new MailMessage();
                                    if (!string.IsNullOrEmpty(senderName))
                                    {
                                        message3.From = new MailAddress(senderMail, senderName);
                                    }
                                    else
                                    {
                                        message3.From = new MailAddress(senderMail);
                                    }
                                    if (host.userInfoPresent)
                                    {
                                        sendToBcc = sendToBcc.Replace("{usermail}", host.user.Email);
                                    }
                                    // This list is split on semicolons only, unlike the main
                                    // mail's lists, so comma-separated Bcc addresses form one
                                    // invalid entry.
                                    string[] strArray13 = sendToBcc.Split(new char[] { ';' });
                                    for (int num37 = 0; num37 < strArray13.Length; num37++)
                                    {
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>SMTP Bcc = " + strArray13[num37];
                                        }
                                        message3.To.Add(new MailAddress(strArray13[num37]));
                                    }
                                    if (!string.IsNullOrEmpty(this.replyToBcc))
                                    {
                                        if (this.trace)
                                        {
                                            this.DebugLog = this.DebugLog + "<br>ReplyToBcc=" + this.replyToBcc;
                                        }
                                        message3.ReplyToList.Add(new MailAddress(this.replyToBcc));
                                    }
                                    // The separate Bcc body is always sent as HTML, whether or not
                                    // /plaintext was given, and with the same subject as the main
                                    // mail.
                                    message3.IsBodyHtml = true;
                                    message3.Body = bccBody;
                                    message3.Subject = subject;
                                    if (this.mailPriority == "high")
                                    {
                                        message3.Priority = MailPriority.High;
                                    }
                                    smtp.Send(message3);
                                }
                            }
                            else
                            {
                                // Without an outbound server configured in the farm, nothing is
                                // sent and host.OK is cleared.
                                this.lblMessageSent.Text = "No SMTP Server defined!";
                                host.OK = false;
                            }
                        }
                        catch (Exception exception10)
                        {
                            // Sending errors clear host.OK. With tracing, the whole trace is shown
                            // with the error.
                            this.DebugLog = this.DebugLog + "<br>" + exception10.StackTrace;
                            string errorText = "Form SMTP Send Error: " + exception10.Message;
                            if (this.trace)
                            {
                                errorText = errorText + this.DebugLog;
                            }
                            this.lblMessageSent.Text = errorText;
                            host.OK = false;
                        }
                    }
                    else
                    {
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>creating message header";
                        }
                        // SPUtility.SendEmail takes its headers as a dictionary. The to, cc, bcc,
                        // from and subject entries become the mail headers.
                        StringDictionary dictionary = new StringDictionary();
                        dictionary.Add("to", recipients);
                        if (!string.IsNullOrEmpty(sendToCc))
                        {
                            if (host.userInfoPresent)
                            {
                                sendToCc = sendToCc.Replace("{usermail}", host.user.Email);
                            }
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "<br>Cc=" + sendToCc;
                            }
                            dictionary.Add("cc", sendToCc);
                        }
                        // As on the SMTP path, Bcc joins the main mail only when no separate ¦
                        // body exists.
                        if (!string.IsNullOrEmpty(sendToBcc) && string.IsNullOrEmpty(bccBody))
                        {
                            if (host.userInfoPresent)
                            {
                                sendToBcc = sendToBcc.Replace("{usermail}", host.user.Email);
                            }
                            if (this.trace)
                            {
                                this.DebugLog = this.DebugLog + "<br>Bcc=" + sendToBcc;
                            }
                            dictionary.Add("bcc", sendToBcc);
                        }
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>creating sender";
                        }
                        dictionary.Add("from", senderMail);
                        dictionary.Add("subject", subject);
                        // Without this header the body goes out as plain text, which is how
                        // /plaintext works on this path.
                        if (!plainText)
                        {
                            dictionary.Add("content-type", "text/html");
                        }
                        // The three headers mark high importance for mail clients that read
                        // different headers.
                        if (this.mailPriority == "high")
                        {
                            dictionary.Add("X-Priority", "1 (Highest)");
                            dictionary.Add("X-MSMail-Priority", "High");
                            dictionary.Add("Importance", "High");
                        }
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<br>sending mail";
                        }
                        // The current web supplies the context for SharePoint's outgoing mail
                        // settings.
                        SPUtility.SendEmail(SPContext.Current.Web, dictionary, emailTemplateHTML);
                        // The separate Bcc body gets its own mail, with the same sender and
                        // subject but no Cc.
                        if (!string.IsNullOrEmpty(this._SendToBcc) && !string.IsNullOrEmpty(bccBody))
                        {
                            StringDictionary dictionary2 = new StringDictionary();
                            dictionary2.Add("to", host.userInfoPresent ? sendToBcc.Replace("{usermail}", host.user.Email) : sendToBcc);
                            dictionary2.Add("from", senderMail);
                            dictionary2.Add("subject", subject);
                            if (!plainText)
                            {
                                dictionary2.Add("content-type", "text/html");
                            }
                            SPUtility.SendEmail(SPContext.Current.Web, dictionary2, bccBody);
                        }
                    }
                }
                catch (Exception exception11)
                {
                    // A failure anywhere in building or sending replaces the message label and
                    // clears host.OK.
                    this.lblMessageSent.Text = "Form Send Error: " + exception11.Message;
                    this.DebugLog = this.DebugLog + "<li>Error:" + exception11.Message + "<br>" + exception11.StackTrace;
                    host.OK = false;
                }
            }
            // host.fStream is the last upload stream read by the list stage. It is closed only
            // now, after the mail stage has attached it.
            if (host.fStream != null)
            {
                host.fStream.Close();
                host.fStream.Dispose();
            }
            // Only a submission with no failed stage clears the form, sets the submitted marker
            // and redirects. Otherwise customErrorMessage, when set, replaces the messages
            // gathered so far.
            if (host.OK)
            {
                try
                {
                    // A redi value of noclear keeps the typed values on the form after submitting,
                    // and is not used as a redirect target.
                    bool clearFields = this.redi != "noclear";
                    // Each field's submitted text is read before clearing. It fills {Column} in
                    // the redirect target and {Label} in the thanks message.
                    for (int num39 = 0; num39 < this.fields.Length; num39++)
                    {
                        string ftype = this.ftypes[num39];
                        string fieldText = "";
                        if ((ftype == "t") || (ftype == "m"))
                        {
                            fieldText = this.tbox[num39].Text;
                            if (clearFields)
                            {
                                this.tbox[num39].Text = "";
                            }
                        }
                        else if (ftype == "v")
                        {
                            this.captchaBox.Text = "";
                        }
                        else if (ftype == "h")
                        {
                            fieldText = this.HiddenFields[num39].Value;
                        }
                        else if (ftype == "y")
                        {
                            fieldText = this.richtext[num39].Text;
                            if (clearFields)
                            {
                                this.richtext[num39].Text = "";
                            }
                        }
                        else if ((ftype == "c") || (ftype == "b"))
                        {
                            // For checkboxes, the text of the last checked item is what the
                            // placeholders receive.
                            for (int num40 = 0; num40 < this.cbox[num39].Items.Count; num40++)
                            {
                                if (this.cbox[num39].Items[num40].Selected)
                                {
                                    fieldText = this.cbox[num39].Items[num40].Text;
                                    if (clearFields)
                                    {
                                        this.cbox[num39].Items[num40].Selected = false;
                                    }
                                }
                            }
                        }
                        else if (ftype == "r")
                        {
                            fieldText = this.radio[num39].SelectedValue;
                            if (clearFields)
                            {
                                // -1 leaves the radio list with no selection.
                                this.radio[num39].SelectedIndex = -1;
                            }
                        }
                        else if (ftype == "p")
                        {
                            if (!this.DateControls[num39].IsDateEmpty)
                            {
                                DateTime time4 = this.DateControls[num39].SelectedDate;
                                fieldText = time4.ToShortDateString();
                                if (!this.DateControls[num39].DateOnly)
                                {
                                    time4 = this.DateControls[num39].SelectedDate;
                                    fieldText = fieldText + " " + time4.ToShortTimeString();
                                }
                            }
                            if (clearFields)
                            {
                                // ClearSelection empties the date picker, so the next submission
                                // starts without a date.
                                this.DateControls[num39].ClearSelection();
                            }
                        }
                        else if (ftype == "d")
                        {
                            fieldText = this.drop[num39].SelectedValue;
                            if (clearFields)
                            {
                                // Dropdowns and lookups go back to their first option, not to no
                                // selection.
                                this.drop[num39].SelectedIndex = 0;
                            }
                        }
                        else if (ftype == "l")
                        {
                            fieldText = this.lookup[num39].SelectedItem.Text;
                            if (clearFields)
                            {
                                this.lookup[num39].SelectedIndex = 0;
                            }
                        }
                        else if (ftype == "s")
                        {
                            fieldText = this.ftexts[num39];
                        }
                        else if (ftype == "a")
                        {
                            // People pickers are emptied, but their text is not used for
                            // placeholders.
                            this.peopleEditors[num39].CommaSeparatedAccounts = "";
                        }
                        // Query parameters are replaced into redi on every pass. Repeating is
                        // harmless, because filled placeholders are gone after the first pass.
                        if (!string.IsNullOrEmpty(this.redi))
                        {
                            this.redi = this.redi.Replace("{" + this.columns[num39] + "}", fieldText);
                            foreach (string key in HttpContext.Current.Request.QueryString)
                            {
                                this.redi = this.redi.Replace("{" + key + "}", HttpContext.Current.Request.QueryString[key].ToString());
                            }
                        }
                        // The thanks message is filled by label, while the redirect target is
                        // filled by column name.
                        this.lblMessageSent.Text = this.lblMessageSent.Text.Replace("{" + this.labels[num39] + "}", fieldText);
                    }
                    // {id} in the thanks message is empty when no item was written.
                    this.lblMessageSent.Text = this.lblMessageSent.Text.Replace("{id}", host.itemID);
                    this.lblMessageSent.Text = this.lblMessageSent.Text.Replace("{list}", host.targetList);
                    if (host.userInfoPresent)
                    {
                        this.lblMessageSent.Text = this.lblMessageSent.Text.Replace("{username}", host.user.Name);
                    }
                }
                catch (Exception exception14)
                {
                    // A failure while filling values replaces the message label but keeps host.OK,
                    // so the cookie and redirect steps still run.
                    this.lblMessageSent.Text = "Redirect Error: " + exception14.Message;
                }
                // Forms limited to one submission, or hidden after submitting, get two markers
                // named cookieName: a cookie and a session entry. Each form configured with its
                // own name is tracked separately.
                if (this.submitOnlyOnce || this.hideFormAfterSubmit)
                {
                    try
                    {
                        HttpCookie cookie = new HttpCookie(this.cookieName);
                        // Created stores the time five seconds ahead, and the cookie expires after
                        // 300 days.
                        cookie.Values["Created"] = DateTime.Now.AddSeconds(5.0).ToString();
                        cookie.Expires = DateTime.Now.AddDays(300.0);
                        HttpContext.Current.Response.Cookies.Add(cookie);
                    }
                    catch (Exception exception15)
                    {
                        this.LiteralMarkup = this.LiteralMarkup + "<br>Cookie Set Error:" + exception15.Message;
                    }
                    // The part is marked as submitted for this request even when setting the
                    // cookie failed.
                    this.alreadySubmitted = true;
                    try
                    {
                        // A session is not always available, so a failure here is only traced.
                        HttpContext.Current.Session[this.cookieName] = 1;
                    }
                    catch (Exception exception16)
                    {
                        if (this.trace)
                        {
                            this.DebugLog = this.DebugLog + "<li>Session Cookie error:" + exception16.Message;
                        }
                    }
                }
                // hasRe records a /top redirect, so the dialog-closing script below does not run
                // after it.
                bool hasRe = false;
                // The redirect target is filled with page URLs, the new item's ID, the date, the
                // page path and ticks before it is used.
                if (!(string.IsNullOrEmpty(this.redi) || (this.redi == "noclear")))
                {
                    this.redi = this.redi.Replace("{url}", host.pageAbsUrl);
                    this.redi = this.redi.Replace("{siteurl}", host.pageSiteUrl);
                    this.redi = this.redi.Replace("{id}", host.itemID);
                    if (this.redi.Contains("{date}"))
                    {
                        // rediDateFormat is a .NET format string applied to the current time, such
                        // as yyyyMMdd.
                        this.redi = this.redi.Replace("{date}", string.Format("{0:" + this.rediDateFormat + "}", DateTime.Now));
                    }
                    // {rawurl} is the path of the requested page without server or query.
                    this.redi = this.redi.Replace("{rawurl}", HttpContext.Current.Request.Url.AbsolutePath);
                    if (this.redi.Contains("{ticks}"))
                    {
                        this.redi = this.redi.Replace("{ticks}", DateTime.Now.Ticks.ToString());
                    }
                    this.LogEvent("redirect=" + this.redi);
                    // {encode:text} becomes the UTF-8 bytes of text in URL-token form (base64 with
                    // - and _, and a trailing padding-count digit), so the value can pass through
                    // a query string. {encode:ab} becomes YWI1. Only the first occurrence is
                    // encoded.
                    if (this.redi.Contains("{encode:"))
                    {
                        int encodeIndex = this.redi.IndexOf("{encode:");
                        int num25 = this.redi.IndexOf("}", encodeIndex + 1);
                        string toEncode = this.redi.Substring(encodeIndex + 8, (num25 - encodeIndex) - 8);
                        string encoded = HttpServerUtility.UrlTokenEncode(Encoding.UTF8.GetBytes(toEncode));
                        this.redi = this.redi.Replace("{encode:" + toEncode + "}", encoded);
                    }
                    // /newwindow and /top are suffix markers removed before use, and
                    // ResponseHelper handles both.
                    if (this.redi.EndsWith("/newwindow"))
                    {
                        this.redi = this.redi.Replace("/newwindow", "");
                        ResponseHelper.Redirect(this.redi, "", false);
                    }
                    else if (this.redi.EndsWith("/top"))
                    {
                        // /top inside a dialog or an SPFx host only sets redirectSPFx instead of
                        // redirecting here.
                        hasRe = true;
                        this.redi = this.redi.Replace("/top", "");
                        if (this.isSPFx || this.isDialog)
                        {
                            this.redirectSPFx = true;
                        }
                        else
                        {
                            ResponseHelper.Redirect(this.redi, "", true);
                        }
                    }
                    else if (this.trace)
                    {
                        // With tracing on, a plain redirect is only logged, so the trace output
                        // stays on screen.
                        this.DebugLog = this.DebugLog + "<li>redirecting to:" + this.redi;
                    }
                    else
                    {
                        // Response.Redirect with one argument ends the response, so nothing after
                        // it runs for a plain redirect.
                        HttpContext.Current.Response.Redirect(this.redi);
                    }
                }
                // In a SharePoint modal dialog, the script commits the popup with result 1 and the
                // response is ended. It is skipped when tracing or after a /top redirect.
                if (this.isDialog && !this.trace && !hasRe)
                {
                    HttpContext current = HttpContext.Current;
                    current.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>");
                    current.Response.Flush();
                    current.Response.End();
                }
                if (this.trace)
                {
                    this.DebugLog = this.DebugLog + "<br>Form submitted..";
                }
                // checkMax adds the sent message and the limit message to the rendered markup.
                if (this.checkMax)
                {
                    this.LiteralMarkup = this.LiteralMarkup + this.messageSent + "<br>" + this.maxMessage;
                }
                if (host.OK)
                {
                    this.successfullySubmitted = true;
                }
                // A new captcha code is made after each successful submission, so the next
                // submission needs a fresh answer. The validator and the image URL receive the
                // same code.
                if (this.hasCaptcha)
                {
                    string captchaCode = this.CreateCaptcha(this.captchaSize);
                    if (this.trace)
                    {
                        this.DebugLog = this.DebugLog + "<br>SubmitCaptcha=" + captchaCode;
                    }
                    this.cvalidator.ValueToCompare = captchaCode;
                    this.captchaImg.ImageUrl = this.captchaImageUrl + this.captchaOptions + "&code=" + captchaCode;
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(this.customErrorMessage))
            {
                // A configured error text replaces every message gathered from the failed stages.
                this.lblMessageSent.Text = this.customErrorMessage;
            }
        }

        /// <summary>
        /// The e-mail of the site user that a recipient taken from the query string names, or empty
        /// when it names none, so that a visitor can send the form only to users of the site.
        /// </summary>
        string SiteUserMail(string address)
        {
            // Compares case-insensitively with every site user of the current web and returns the
            // stored spelling. Users without an e-mail are skipped, so null or empty input never
            // matches.
            foreach (SPUser user in SPContext.Current.Web.SiteUsers)
            {
                if (!string.IsNullOrEmpty(user.Email) && string.Equals(user.Email, address, StringComparison.OrdinalIgnoreCase))
                {
                    return user.Email;
                }
            }
            return "";
        }
    }
}
