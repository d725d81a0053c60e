/*
 * Builds the web part's form: the personalised properties are copied into working fields, the
 * Options text is written into private fields by name, and each line of the field template becomes
 * a label, an input control and its validators inside an HTML table, followed by the submit button
 * and any extra buttons. Field i of the template always gets the control ID "ff"+i and fills slot
 * i of the per-type arrays (tbox, drop, lookup, DateControls and the rest), so later handlers can
 * find each value by its template index. ParseOptions has to run before the template loop, because
 * options such as lookupParms, dtcCompareId, captchaSize and sectionCss decide which controls and
 * validators are built. Submit clicks run UpdateAutoNumber before btnSendMessage_Click. Delete and
 * Action clicks run ReadUpdateID first, so the item id is read before their own handler runs.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebControls;

namespace CyraTia
{
    public partial class RalsaNex : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// The fields that only the Options property sets, one option a line: name=value, or a
        /// bare name for true.
        /// </summary>
        static readonly string[] optionNames = {
            "trace", "aetrace", "logging", "submitOnlyOnce", "hideFormAfterSubmit", "disableFormAfterSubmit",
            "submitListCheck", "autoPostback", "autoSubmit", "disabledButton", "checkMaxSize", "uploadFileSizeLimit",
            "uploadMailFileSizeLimit", "numberAttachments", "fixFilenames", "attachmentTarget", "fillEndTime",
            "updateOnSubmit", "updateItemCaml", "updateError", "multiPost", "slaveList", "slaveLookup",
            "slaveStartIndex", "slaveColumns", "slaveLines", "anonCheckbox", "connectedPreset", "dtcCompareId",
            "dtcCompareDate", "lookupParms", "checkField", "checkMax", "maxMessage", "sideKick", "deleteButton",
            "actionField", "actionValue", "eventManager", "mailPriority", "replyTo", "replyToBcc",
            "customErrorMessage", "duplicateValueMessage", "tokenValueFormat", "rediDateFormat", "formHeader",
            "sectionCss", "cssStyle", "cssFile", "javaScript", "imagePath", "captchaSize", "captchaOptions",
            "captchaErrorMessage", "captchaImageUrl", "reCaptchaSecretKey", "reCaptchaErrorMessage", "datePickerFix" };

        /// <summary>
        /// Reads _Options line by line and writes each option into the private instance field of
        /// the same name, converting the value by that field's type. A bool is true only when the
        /// value is "true" in any case, an int goes through int.Parse, a string[] is split at
        /// commas, and any other field gets the raw string. For example, "captchaSize = 6" sets
        /// captchaSize to 6, and the bare line "trace" sets trace to true. A value that is not a
        /// whole number makes int.Parse throw out of CreateChildControls.
        /// </summary>
        void ParseOptions()
        {
            // Newline, carriage return and ¬ all end an option, so the whole set may also be
            // stored on one line with ¬ between options. A Windows line end only yields an empty
            // entry, which is skipped below.
            foreach (string line in _Options.Split('\n', '\r', '¬'))
            {
                string option = line.Trim();
                if (option == "")
                    continue;
                // Only the first '=' splits the line, so a value may itself hold '=' signs. A line
                // without '=' is a switch that is set to "true".
                int eq = option.IndexOf('=');
                string name = eq < 0 ? option : option.Substring(0, eq).Trim();
                string value = eq < 0 ? "true" : option.Substring(eq + 1).Trim();
                // Names are matched case-sensitively against optionNames, so "Trace" is reported
                // as unknown. Only the listed fields can be reached through the reflection below.
                if (Array.IndexOf(optionNames, name) < 0)
                {
                    // The name is HTML-encoded because errMess is built as HTML, as its "<br>"
                    // separators show.
                    errMess += "<br>Unknown option: " + HttpUtility.HtmlEncode(name);
                    continue;
                }
                FieldInfo field = typeof(RalsaNex).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field.FieldType == typeof(bool))
                    field.SetValue(this, value.ToLower() == "true");
                else if (field.FieldType == typeof(int))
                    field.SetValue(this, int.Parse(value));
                else if (field.FieldType == typeof(string[]))
                    field.SetValue(this, value.Split(','));
                else
                    field.SetValue(this, value);
                if(trace) DebugLog+="<li>Option "+name+"="+HttpUtility.HtmlEncode(value);
            }
        }

        /// <summary>Items "A,B,C" or "Text¦Value,...".</summary>
        static void AddItems(ListItemCollection items, string values)
        {
            // Empty entries from doubled or trailing commas are dropped. An entry with ¦ is split
            // into text and value, so "Yes¦1" gives text Yes and value 1. Any other entry uses the
            // trimmed text as both text and value. Neither part can contain a comma.
            foreach (string entry in values.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int cut = entry.IndexOf('¦');
                items.Add(cut < 0 ? new ListItem(entry.Trim()) : new ListItem(entry.Substring(0, cut).Trim(), entry.Substring(cut + 1).Trim()));
            }
        }

        /// <summary>
        /// Builds the validator's ID from the target ID, with '$' turned into '_', plus the current
        /// child count. For example, target "ff3$ff3Date" with 42 children gives
        /// "valff3_ff3Date42". The count keeps a required check and a custom check on the same
        /// control from sharing an ID. The validator is added to Controls here, so it renders where
        /// the form currently ends.
        /// </summary>
        void AddValidator(BaseValidator validator, string controlId, string message)
        {
            validator.ID = "val" + controlId.Replace("$", "_") + Controls.Count;
            validator.ControlToValidate = controlId;
            validator.ErrorMessage = message;
            validator.Display = ValidatorDisplay.Dynamic;
            validator.CssClass = "aeval";
            validator.ForeColor = System.Drawing.Color.Red;
            Controls.Add(validator);
        }

        /// <summary>
        /// Opens the table row for template field i. With the Vertical layout, the label, a line
        /// break and the control share one cell. Hidden leaves the label out. Every other layout
        /// uses a label cell aligned left (Leftadjust) or right, then a second cell for the
        /// control. When required names a control ID, a required-field validator goes ahead of the
        /// control. The row is left open, so the caller can add more validators before it writes
        /// "&lt;/td&gt;&lt;/tr&gt;".
        /// </summary>
        void AddRow(int i, Control control, string required)
        {
            string labelCell = "<td style='vertical-align:top;text-align:" + (_Layout == Layouts.Leftadjust ? "left" : "right") + ";" + _LabelStyle + "'>";
            if (_Layout == Layouts.Vertical)
                Controls.Add(new LiteralControl("<tr class='aeformrow'><td style='" + _LabelStyle + "'>"));
            else if (_Layout == Layouts.Hidden)
                Controls.Add(new LiteralControl("<tr class='aeformrow'><td>"));
            else
                Controls.Add(new LiteralControl("<tr class='aeformrow'>" + labelCell));
            if (_Layout != Layouts.Hidden)
                Controls.Add(flabels[i]);
            Controls.Add(new LiteralControl(_Layout == Layouts.Vertical ? "<br/>" : _Layout == Layouts.Hidden ? "" : "</td><td>"));
            if (required != null)
                AddValidator(new RequiredFieldValidator(), required, locales[1]);
            Controls.Add(control);
        }

        /// <summary>
        /// Builds the whole form in one pass, and the order of steps matters. A posted template
        /// from the Edit Form dialog is stored first. The properties are then copied, the options
        /// are parsed, and only then does the loop, which reads those options, run.
        /// </summary>
        protected override void CreateChildControls()
        {
            RalsaNexInstanceCounter++;
            webPartID = ID;
            // Both keys carry the web part's ID, so two instances of this part on one page keep
            // separate cookie and captcha state.
            cookieName = "AEQF" + webPartID;
            captchaViewstate = "AECaptcha" + webPartID;
            // locales[1] is the message used by every required-field validator built below.
            locales = new string[] { "Please enter the Recipient E-Mail and the Sender E-Mail of this form!", "Please enter a value!" };

            // The Edit Form dialog posts the new template behind the web part's id; like its link,
            // it is for users who may customise pages.
            string target = Page.Request.Form["__EVENTTARGET"];
            string argument = Page.Request.Form["__EVENTARGUMENT"];
            // The template is taken only when the event argument starts with this part's own ID,
            // so any other instance on the page ignores the post.
            if (Page.IsPostBack && target != null && target.EndsWith("FieldTemplate") && argument != null && argument.StartsWith(webPartID)
                && SPContext.Current.Web.DoesUserHavePermissions(SPBasePermissions.AddAndCustomizePages))
            {
                // The ID prefix is cut off and line breaks become ¬. For example, with ID "wp1"
                // the argument "wp1a;t\r\nb;m" stores "a;t¬b;m".
                FieldTemplate = argument.Substring(webPartID.Length).Replace("\r\n", "¬").Replace("\n", "¬");
                // Marks the personalization as changed, so that the web part framework saves the
                // new FieldTemplate.
                SetPersonalizationDirty();
            }

            // Everything below reads these working copies, not the properties.
            fieldTemplate = _FieldTemplate;
            sendTo = _SendTo;
            sentBy = _SentBy;
            subject = _Subject;
            messageSent = _MessageSent;
            pTargetList = _TargetList;
            emailTemplate = _EmailTemplate;
            redirectPage = _RedirectPage;
            redi = redirectPage;
            ParseOptions();
            if(trace) DebugLog+="<li><b>CREATECHILDCONTROLS</b> "+webPartID;

            isDialog = Page.Request.QueryString["IsDlg"] == "1";
            isSPFx = Page.Request.QueryString["isSPFxForm"] == "1";
            string agent = Page.Request.UserAgent ?? "";
            chromeBrowser = agent.Contains("Chrome");
            firefoxBrowser = agent.Contains("Firefox");
            remoteHost = Page.Request.UserHostName;
            // For example, build 16.0.4351.1000 gives SPVersion 16 and SPBuild 4351.
            Version build = SPFarm.Local.BuildVersion;
            SPVersion = build.Major;
            SPBuild = build.Build;

            lblMessageSent = new Label();
            lblMessageSent.ID = "lblMessageSent";
            lblMessageSent.Text = messageSent;
            lblMessageSent.Visible = false;
            // The two hidden fields are created here but added only after the buttons, at the end
            // of the method.
            tboxUpdateID = new HiddenField();
            tboxUpdateID.ID = "tboxUpdateID";
            savedMyConnField = new HiddenField();
            savedMyConnField.ID = "savedMyConnField";

            // Carriage returns are removed first. Empty lines are then dropped, so index i counts
            // only the non-empty template lines.
            fields = fieldTemplate.Replace("\r", "").Split(new char[] { '\n', '¬' }, StringSplitOptions.RemoveEmptyEntries);
            // One WebPartInfo is shared by every group loader and lookup filler made in this
            // build.
            WebPartInfo info = new WebPartInfo();
            info.wpID = webPartID;
            info.Owner = this;

            Controls.Add(new LiteralControl("<div class='aeform' style='" + (_Center ? "display:table;margin:0 auto;" : "") + _FormStyle + "'>"));
            if (!string.IsNullOrEmpty(formHeader))
                Controls.Add(new LiteralControl("<div class='aeformheader'>" + formHeader + "</div>"));
            Controls.Add(new LiteralControl("<table class='aeformtable'>"));
            for (int i = 0; i < fields.Length; i++)
            {
                // The line is split into at most four parts, so the fourth part, which holds
                // default text or an item list, may itself contain ';'. For example,
                // "Country*;d;CountryCol;A,B,C" gives label Country, required, type d, column
                // CountryCol and items A,B,C.
                string[] parts = fields[i].Split(new char[] { ';' }, 4);
                string label = parts[0].Trim();
                // labels[i] loses the trailing '*', but flabels[i] on the next lines shows the
                // label with the star.
                bool required = label.EndsWith("*");
                labels[i] = required ? label.Substring(0, label.Length - 1).Trim() : label;
                // A missing type means a one-line text box. A missing or blank column name falls
                // back to the label without its star.
                ftypes[i] = parts.Length > 1 ? parts[1].Trim() : "t";
                columns[i] = parts.Length > 2 && parts[2].Trim() != "" ? parts[2].Trim() : labels[i];
                ftexts[i] = parts.Length > 3 ? parts[3] : "";
                flabels[i] = new Label();
                flabels[i].Text = label;
                string id = "ff" + i;
                string req = required ? id : null;
                if(trace) DebugLog+="<li>Field "+i+": "+labels[i]+"|"+ftypes[i]+"|"+columns[i];
                // Cases that continue skip the closing "</td></tr>". Type h adds only a hidden
                // field with no row, s adds nothing, x writes its own complete row, and an unknown
                // type adds nothing but an error.
                switch (ftypes[i])
                {
                    case "t":
                    case "m":
                        tbox[i] = new TextBox();
                        tbox[i].ID = id;
                        tbox[i].Text = ftexts[i];
                        if (ftypes[i] == "m")
                        {
                            tbox[i].TextMode = TextBoxMode.MultiLine;
                            tbox[i].Rows = 5;
                        }
                        AddRow(i, tbox[i], req);
                        // A text field whose column equals the third lookupParms entry also gets a
                        // server-side check by LookupValidate.
                        if (lookupParms != null && lookupParms.Length > 2 && columns[i] == lookupParms[2])
                        {
                            CustomValidator lookupValidator = new CustomValidator();
                            lookupValidator.ServerValidate += LookupValidate;
                            AddValidator(lookupValidator, id, "No match for " + labels[i]);
                        }
                        break;
                    case "h":
                        HiddenFields[i] = new HiddenField();
                        HiddenFields[i].ID = id;
                        HiddenFields[i].Value = ftexts[i];
                        Controls.Add(HiddenFields[i]);
                        continue;
                    case "y":
                        richtext[i] = new InputFormTextBox();
                        richtext[i].ID = id;
                        richtext[i].Text = ftexts[i];
                        AddRow(i, richtext[i], req);
                        break;
                    case "c":
                    case "b":
                        cbox[i] = new ValidateableCheckBoxList();
                        cbox[i].ID = id;
                        // A b field with no item text of its own gets a single box whose text is
                        // its label. Clicking it calls AEsubmitToggle with the checked state of
                        // the first box.
                        AddItems(cbox[i].Items, ftypes[i] == "b" && ftexts[i] == "" ? labels[i] : ftexts[i]);
                        if (ftypes[i] == "b")
                        {
                            hasAcceptCheckbox = true;
                            cbox[i].Attributes["onclick"] = "AEsubmitToggle(this.getElementsByTagName('input')[0].checked)";
                        }
                        AddRow(i, cbox[i], req);
                        break;
                    case "r":
                        radio[i] = new RadioButtonList();
                        radio[i].ID = id;
                        AddItems(radio[i].Items, ftexts[i]);
                        AddRow(i, radio[i], req);
                        break;
                    case "d":
                        drop[i] = new NoValidationDropdownList();
                        drop[i].ID = id;
                        string items = ftexts[i];
                        // An item string starting with '#' or '@' is handed to GroupLoader, and
                        // whatever it leaves in MemberList.Members is parsed as the item list. Any
                        // other string is used as given.
                        if (items.StartsWith("#") || items.StartsWith("@"))
                        {
                            GroupLoader loader = new GroupLoader();
                            loader.MemberList = new GroupMemberList();
                            loader.MemberList.Members = items;
                            loader.Label = new LabelHolder();
                            loader.Label.label = labels[i];
                            loader.Index = new IndexHolder();
                            loader.Index.Index = i;
                            loader.Info = info;
                            loader.myWeb = SPContext.Current.Web;
                            loader.LoadGroups();
                            items = loader.MemberList.Members;
                        }
                        AddItems(drop[i].Items, items);
                        AddRow(i, drop[i], req);
                        break;
                    case "l":
                        lookup[i] = new DropDownList();
                        lookup[i].ID = id;
                        LookupFiller filler = new LookupFiller();
                        filler.Options = new LookupOptions();
                        // The options are split at commas. The first part is "list" or
                        // "list:view", a non-empty third part sets lookupAlternate, and a fourth
                        // part becomes a first item with an empty value. For example,
                        // "Cities:Active,Title,,Choose..." uses view Active with UseView 1, sets
                        // lookupAlternate to false, and starts the list with "Choose...".
                        filler.Options.luOptions = ftexts[i].Split(',');
                        filler.Label = new LabelHolder();
                        filler.Label.label = labels[i];
                        filler.Index = new IndexHolder();
                        filler.Index.Index = i;
                        filler.Info = info;
                        string[] listView = filler.Options.luOptions[0].Split(':');
                        filler.listName = listView[0];
                        if (listView.Length > 1)
                        {
                            filler.viewName = listView[1];
                            filler.UseView = 1;
                        }
                        lookupAlternate[i] = filler.Options.luOptions.Length > 2 && filler.Options.luOptions[2] != "";
                        if (filler.Options.luOptions.Length > 3)
                            lookup[i].Items.Add(new ListItem(filler.Options.luOptions[3], ""));
                        // The error is caught, so a broken lookup shows in errMess while the rest
                        // of the form still builds. The dropdown row is added either way.
                        try
                        {
                            filler.FillLookup();
                        }
                        catch (Exception le)
                        {
                            errMess += "<br>Lookup Error for label <b>" + labels[i] + "</b>: " + le.Message;
                            if(trace) DebugLog+="<li>"+le.StackTrace;
                        }
                        AddRow(i, lookup[i], req);
                        break;
                    case "p":
                        DateControls[i] = new DateTimeControl();
                        DateControls[i].ID = id;
                        DateControls[i].DateOnly = ftexts[i].Contains("dateonly");
                        DateControls[i].TimeOnly = ftexts[i].Contains("timeonly");
                        hasDatePicker = true;
                        // The date box is a nested child of the DateTimeControl, so the validators
                        // target its ID, for example "ff5$ff5Date" for field 5.
                        AddRow(i, DateControls[i], required ? id + "$" + id + "Date" : null);
                        // The range check is added only to the field whose index equals
                        // dtcCompareId, and only when dtcCompareDate is set or the query string
                        // has a date.
                        if (i == dtcCompareId && (!string.IsNullOrEmpty(dtcCompareDate) || !string.IsNullOrEmpty(Page.Request.QueryString["date"])))
                        {
                            dtcCompareName = id;
                            CustomValidator dateValidator = new CustomValidator();
                            dateValidator.ServerValidate += CustomValidate;
                            AddValidator(dateValidator, id + "$" + id + "Date", "Date out of range");
                        }
                        break;
                    case "a":
                        peopleEditors[i] = new PeopleEditor();
                        peopleEditors[i].ID = id;
                        peopleEditors[i].CommaSeparatedAccounts = ftexts[i];
                        AddRow(i, peopleEditors[i], req);
                        break;
                    case "i":
                        cped[i] = new ClientPeoplePicker();
                        cped[i].ID = id;
                        cped[i].CommaSeparatedAccounts = ftexts[i];
                        AddRow(i, cped[i], req);
                        break;
                    case "n":
                        // tax and taxValidator are single fields rather than per-index slots, so
                        // they hold the last n field built.
                        tax = new TaxonomyWebTaggingControl();
                        tax.ID = id;
                        AddRow(i, tax, null);
                        taxValidator = new CustomValidator();
                        // A CustomValidator skips empty input unless ValidateEmptyText is set, so
                        // TaxonomyValidate also runs on an empty value only when the field is
                        // required.
                        taxValidator.ValidateEmptyText = required;
                        taxValidator.ServerValidate += TaxonomyValidate;
                        AddValidator(taxValidator, id, locales[1]);
                        break;
                    case "s":
                        continue;
                    case "z":
                        AddRow(i, new LiteralControl(ftexts[i]), null);
                        break;
                    case "u":
                        fileUpload[i] = new HtmlInputFile();
                        fileUpload[i].ID = id;
                        usesUpload = true;
                        // Uploaded files are posted only when the form is encoded as
                        // multipart/form-data.
                        Page.Form.Enctype = "multipart/form-data";
                        AddRow(i, fileUpload[i], req);
                        break;
                    case "x":
                        // '[' and ']' become bold tags, and the raw label is used, star included.
                        // "[Contact]" gives "<b>Contact</b>" in a div styled by sectionCss. A
                        // section starting with '>' loses that '>' and gets a div without a style.
                        string section = label.Replace("[", "<b>").Replace("]", "</b>");
                        Controls.Add(new LiteralControl("<tr class='aeformrow'><td colspan='2'><div" + (section.StartsWith(">") ? ">" + section.Substring(1) : " style='" + sectionCss + "'>" + section) + "</div></td></tr>"));
                        continue;
                    case "v":
                        hasCaptcha = true;
                        captchaBox = new TextBox();
                        captchaBox.ID = id;
                        captchaBox.Columns = captchaSize + 2;
                        // On a postback the code kept in ViewState is reused, so the answer is
                        // compared with the code the user saw. A new code is made on first load,
                        // or when ViewState holds none.
                        string code = Page.IsPostBack ? (string)ViewState[captchaViewstate] : null;
                        if (code == null)
                            code = CreateCaptcha(captchaSize);
                        captchaImg.ImageUrl = captchaImageUrl + captchaOptions + "&code=" + code;
                        // The row holds the image. The answer box goes in last, after a line break
                        // and the validators.
                        AddRow(i, captchaImg, null);
                        Controls.Add(new LiteralControl("<br/>"));
                        // The compare validator checks the typed answer against this same code for
                        // equality, as text.
                        cvalidator.ValueToCompare = code;
                        cvalidator.Operator = ValidationCompareOperator.Equal;
                        AddValidator(cvalidator, id, captchaErrorMessage);
                        if (required)
                            AddValidator(new RequiredFieldValidator(), id, locales[1]);
                        Controls.Add(captchaBox);
                        break;
                    case "g":
                        hasReCaptchaV2 = true;
                        serverCertCheck = new RemoteCertificateValidationCallback(AcceptValidCertificate);
                        // ServicePointManager's callback applies to the outgoing HTTPS calls of
                        // the whole application domain, not only to this part's.
                        ServicePointManager.ServerCertificateValidationCallback = serverCertCheck;
                        // The field's text is used as the widget's site key.
                        AddRow(i, new LiteralControl("<div class='g-recaptcha' data-sitekey='" + ftexts[i] + "'></div><script src='https://www.google.com/recaptcha/api.js' async defer></script>"), null);
                        break;
                    case "k":
                        reCaptcha = new Recaptcha.RecaptchaControl();
                        reCaptcha.ID = id;
                        AddRow(i, reCaptcha, null);
                        break;
                    default:
                        errMess += "<br>Unknown field type '" + HttpUtility.HtmlEncode(ftypes[i]) + "' for label <b>" + labels[i] + "</b>";
                        continue;
                }
                Controls.Add(new LiteralControl("</td></tr>"));
            }
            Controls.Add(new LiteralControl("</table><div class='aeformbuttons'>"));

            // A negative connectedPreset means that no field is connected.
            if (connectedPreset >= 0)
                connectedFieldType = ftypes[connectedPreset];
            // Marks slaveColumns*(slaveLines+1) fields, starting at slaveStartIndex and capped at
            // the template length. For example, start 4 with 3 columns and 2 lines marks indexes 4
            // to 12.
            if (!string.IsNullOrEmpty(slaveList))
                for (int i = slaveStartIndex; i < slaveStartIndex + slaveColumns * (slaveLines + 1) && i < fields.Length; i++)
                    slaves[i] = true;

            // The text button is always created and wired, even when the image button below is the
            // one shown. Handlers run in the order they were added, so the auto number is counted
            // up before the send handler runs.
            btnSendMessage = new Button();
            btnSendMessage.ID = "btnSendMessage";
            btnSendMessage.Text = _Submit;
            btnSendMessage.Click += UpdateAutoNumber;
            btnSendMessage.Click += btnSendMessage_Click;
            string submitImage = _Submit.ToLower();
            // The check is case-insensitive, so "Send.PNG" gives an image button with that URL.
            hasImageButton = submitImage.EndsWith(".png") || submitImage.EndsWith(".gif") || submitImage.EndsWith(".jpg");
            if (hasImageButton)
            {
                imgButSubmit = new ImageButton();
                imgButSubmit.ID = "imgButSubmit";
                imgButSubmit.ImageUrl = _Submit;
                imgButSubmit.Click += UpdateAutoNumber;
                imgButSubmit.Click += btnSendMessage_Click;
                Controls.Add(imgButSubmit);
            }
            else
                Controls.Add(btnSendMessage);
            if (isDialog)
                btnCancelSubmit = AddButton("btnCancel", "Cancel", btnCancel_Click);
            // ReadUpdateID is passed first, so updateItemID is set before the delete or action
            // handler reads it.
            if (!string.IsNullOrEmpty(deleteButton))
                AddButton("btnDelete", deleteButton, ReadUpdateID, btnDelete_Click);
            if (!string.IsNullOrEmpty(actionField))
                AddButton("btnAction", actionValue, ReadUpdateID, btnAction_Click);
            Controls.Add(tboxUpdateID);
            Controls.Add(savedMyConnField);
            Controls.Add(new LiteralControl("</div>"));
            Controls.Add(lblMessageSent);
            Controls.Add(new LiteralControl("</div>"));
        }

        /// <summary>A button that skips validation and runs the handlers in turn.</summary>
        Button AddButton(string id, string text, params EventHandler[] handlers)
        {
            // CausesValidation is false, so Cancel, Delete and Action post back even when required
            // fields are empty or invalid.
            Button button = new Button();
            button.ID = id;
            button.Text = text;
            button.CausesValidation = false;
            foreach (EventHandler handler in handlers)
                button.Click += handler;
            Controls.Add(button);
            return button;
        }

        /// <summary>Delete and Action run before OnPreRender: the item id comes back in tboxUpdateID.</summary>
        void ReadUpdateID(object sender, EventArgs e)
        {
            // An empty or non-numeric value leaves updateItemID at 0.
            int.TryParse(tboxUpdateID.Value, out updateItemID);
        }

        /// <summary>Counts the form's auto number up on a valid submit when a hidden field holds {autonumber}.</summary>
        void UpdateAutoNumber(object sender, EventArgs e)
        {
            // On a submit click the validators have already run, so an invalid form leaves the
            // number unchanged.
            if (!Page.IsValid)
                return;
            for (int i = 0; i < fields.Length; i++)
            {
                // Only the first hidden field that contains {autonumber} triggers an update, so
                // there is at most one update per submit.
                if (ftypes[i] == "h" && HiddenFields[i].Value.Contains("{autonumber}"))
                {
                    AutoNumberUpdater updater = new AutoNumberUpdater();
                    updater.Info = new WebPartInfo();
                    updater.Info.wpID = webPartID;
                    updater.Info.Owner = this;
                    updater.webUrl = SPContext.Current.Web.Url;
                    // Runs the updater inside RunWithElevatedPrivileges, so that SharePoint
                    // objects it opens act for the elevated account rather than the submitting
                    // user.
                    SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(updater.UpdateAutoNumber));
                    return;
                }
            }
        }
    }
}
