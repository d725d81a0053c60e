/*
 * A SharePoint web part that builds a configurable form from personalized settings, such as the
 * field template, styles, mail recipients, target list and redirect page, and edits them through a
 * custom editor part. It can consume a single field value and up to nine filter values per
 * connected filter provider, which are kept for use elsewhere in the part. Helper methods append
 * log lines to a shared file under elevated privileges, count working days between two times and
 * create a captcha string stored in ViewState. Three server-side validators check a date against
 * limits, a taxonomy selection and a lookup value against a list. Most steps append trace text to
 * DebugLog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Timers;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace CyraTia
{
    public partial class RalsaNex : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Personalizable lets the web part framework save the value with the page's
        /// personalization data, and WebBrowsable shows it in the tool pane; every setting below
        /// follows this pattern.
        /// </summary>
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Form Template")]
        [WebDescription("Enter the Form fields")]
        public string FieldTemplate
        {
            get { return _FieldTemplate; }
            set { _FieldTemplate = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Form CSS Style")]
        [WebDescription("Enter the Form CSS style attributes")]
        public string FormStyle
        {
            get { return _FormStyle; }
            set { _FormStyle = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Field Label CSS Style")]
        [WebDescription("Enter the Field Label CSS style attributes")]
        public string LabelStyle
        {
            get { return _LabelStyle; }
            set { _LabelStyle = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Form Label Layout")]
        [WebDescription("choose how the form label should be positioned")]
        public RalsaNex.Layouts Layout
        {
            get { return _Layout; }
            set { _Layout = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Center Web Part")]
        [WebDescription("Horizontally center the web part in the available space")]
        public bool Center
        {
            get { return _Center; }
            set { _Center = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Submit Button Text")]
        [WebDescription("Enter the Submit Button text")]
        public string Submit
        {
            get { return _Submit; }
            set { _Submit = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Recipient E-Mail")]
        [WebDescription("Enter the recipient's e-mail address")]
        public string SendTo
        {
            get { return _SendTo; }
            set { _SendTo = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Recipient E-Mail Cc:")]
        [WebDescription("Enter the recipient's Cc: e-mail address")]
        public string SendToCc
        {
            get { return _SendToCc; }
            set { _SendToCc = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Recipient E-Mail Bcc:")]
        [WebDescription("Enter the recipient's Bcc: e-mail address")]
        public string SendToBcc
        {
            get { return _SendToBcc; }
            set { _SendToBcc = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Sender E-Mail")]
        [WebDescription("Enter the sender e-mail address")]
        public string SentBy
        {
            get { return _SentBy; }
            set { _SentBy = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Mail Subject")]
        [WebDescription("Enter the e-mail Subject")]
        public string Subject
        {
            get { return _Subject; }
            set { _Subject = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("E-Mail Template")]
        [WebDescription("Enter the optional custom E-Mail template")]
        public string EmailTemplate
        {
            get { return _EmailTemplate; }
            set { _EmailTemplate = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Completion Message")]
        [WebDescription("Enter the message to be displayed after form submission")]
        public string MessageSent
        {
            get { return _MessageSent; }
            set { _MessageSent = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Target List")]
        [WebDescription("optionally save the forma data in the specified Sharepoint List")]
        public string TargetList
        {
            get { return _TargetList; }
            set { _TargetList = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Page Redirection")]
        [WebDescription("Enter the optional URL of the target page after submission")]
        public string RedirectPage
        {
            get { return _RedirectPage; }
            set { _RedirectPage = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Show Edit Button")]
        [WebDescription("display or hide Form Edit for page authors")]
        public bool EditButton
        {
            get { return _EditButton; }
            set { _EditButton = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Options")]
        [WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }
        /// <summary>
        /// Hidden from the tool pane by WebBrowsable(false), but still saved through
        /// personalization, so only code can set it.
        /// </summary>
        [Personalizable]
        [WebBrowsable(false)]
        [WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }

        /// <summary>
        /// Replaces the default editing UI with a single MyEditor part. Its ID is built from this
        /// part's ID so that two instances on one page give their editor parts different IDs.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editorParts = new ArrayList();

            MyEditor editorPart = new MyEditor();
            editorPart.ID = ID + "_editorPart";
            editorParts.Add(editorPart);

            return new EditorPartCollection(editorParts);
        }

        private string[] fields;
        Microsoft.SharePoint.Taxonomy.TaxonomyWebTaggingControl tax;
        CustomValidator taxValidator;
        Button btnSendMessage;
        Button btnCancelSubmit;
        ImageButton imgButSubmit;
        bool hasImageButton;
        Label lblMessageSent;
        protected bool _Center ;
        protected bool _EditButton ;
        protected DateTime _InstallDate ;
        bool trace;
        bool wpManager;
        public const string version = "1.4.96";
        /// <summary>
        /// Index 1 holds the message used when a taxonomy field is left empty.
        /// </summary>
        string[] locales ;
        bool usesUpload;
        bool submitOnlyOnce;
        bool alreadySubmitted;
        bool checkMaxSize;
        bool autoPostback;
        TextBox captchaBox;
        bool hasCaptcha;
        bool isDisabled;
        int uploadFileSizeLimit;
        bool fillEndTime;
        bool isDialog;
        int SPVersion;
        bool numberAttachments;
        bool hideFormAfterSubmit;
        bool disableFormAfterSubmit;
        bool successfullySubmitted;
        int updateItemID;
        bool updateOnSubmit;
        HiddenField tboxUpdateID;
        bool paramFileError;
        bool autoSubmit;
        bool chromeBrowser;
        bool firefoxBrowser;
        bool hasDatePicker;
        bool hasAcceptCheckbox;
        bool datePickerFix;
        bool hasReCaptchaV2;
        bool submitListCheck;
        bool disabledButton;
        int slaveLines;
        int slaveColumns;
        int slaveStartIndex;
        bool cascadedLookup;
        bool fixFilenames;
        /// <summary>
        /// Index into DateControls of the date control that CustomValidate reads the hours and
        /// minutes from.
        /// </summary>
        int dtcCompareId;
        bool checkMax;
        int SPBuild;
        Recaptcha.RecaptchaControl reCaptcha;
        HiddenField savedMyConnField;
        int uploadMailFileSizeLimit;
        string[] uploadFileTypes;
        int autoCount;
        bool isTile;
        bool isSPFx;
        int Licensed;
        bool logging;
        bool redirectSPFx;
        /// <summary>
        /// Read by LookupValidate by position: 0 site URL, 1 list title, 2 field to match, and
        /// optionally 3 and 5 field names whose values are copied out. Index 4 is not read here.
        /// </summary>
        string[] lookupParms;
        bool eventManager;

        static RemoteCertificateValidationCallback serverCertCheck;

        /// <summary>
        /// Callback passed to the field provider. A null value leaves myConnField unchanged, and a
        /// value that is not a string makes the cast throw, which is caught and stores an empty
        /// string.
        /// </summary>
        private void ReceiveField(object objField)
        {
            if (objField != null)
            {
                try
                {
                    myConnField = (string)objField;
                    DebugLog += "<li>Receive Field=" + myConnField;
                } catch
                {myConnField = "";}
           }
        }

        IWebPartField myProvider = null;
        /// <summary>
        /// The value is requested as soon as the connection is set, and it arrives asynchronously
        /// through ReceiveField, not as a return value.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            provider.GetFieldValue(new FieldCallback(ReceiveField));
            DebugLog += "<li>Get Connection Interface";
        }

        /// <summary>
        /// AllowsMultipleConnections means this can run once per connected provider, and each call
        /// appends the provider to filterProviders.
        /// </summary>
        [ConnectionConsumer("Filter Values", "RalsaNexFilterValuesProvider", AllowsMultipleConnections = true)]
        public void SetConsumerFilterConnection(IFilterValues filterProvider)
        {
            DebugLog += "<li>Set Consumer Filter Connection, Set Consumer Parameters (IFilterValues)";
            filterProviders.Add(filterProvider);
            if (filterProvider != null)
            {
                // set consumer parameters for this Web Part’s data consumer
                List<ConsumerParameter> consumerParameters = new List<ConsumerParameter>();

                // Declares nine parameters, named "Filter Value {1}" to "Filter Value {9}", each
                // accepting multiple, all or empty values, so a provider can map up to nine of its
                // filters to this part.
                for (int f = 1; f <= 9; f++)
                {
                    consumerParameters.Add(new ConsumerParameter(
                        "Filter Value {" + f + "}", ConsumerParameterCapabilities.SupportsMultipleValues |
                        ConsumerParameterCapabilities.SupportsAllValues | ConsumerParameterCapabilities.SupportsEmptyValue));
                }
                filterProvider.SetConsumerParameters(
                  new ReadOnlyCollection<ConsumerParameter>(consumerParameters));
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance in the process and serializes all writes to
        /// the one log file.
        /// </summary>
        static readonly object logLock = new object();

        /// <summary>
        /// Does nothing unless logging is set. Runs the write with elevated privileges so that the
        /// process identity, not the current user, needs write access to the layouts folder. Each
        /// line gets an "AEQF" prefix and the local time.
        /// </summary>
        void LogEvent(string message)
        {
                  if (this.logging)
                  {
                      SPSecurity.CodeToRunElevated elevatedCode = delegate() {

                   // The file is opened in append mode, one request at a time, so that concurrent
                   // requests do not collide on the file lock.
                   lock (logLock)
                   using (StreamWriter log = new StreamWriter(HttpContext.Current.Server.MapPath("~/_layouts") + "\\aelog.txt", true))
                   {
                   log.WriteLine("AEQF " + DateTime.Now.ToString() + ":" + message);
                   log.Close();
                   }
                      };
                  SPSecurity.RunWithElevatedPrivileges(elevatedCode);
                  }
        }

        /// <summary>
        /// Returns the span from startDate to endDate in days with weekend time removed, including
        /// fractions of a day. The result is 0 when the end is before or equal to the start.
        /// </summary>
        public double WorkDays(DateTime startDate, DateTime endDate)
        {
            double days, weekendDays;
            DateTime iterDate;
            days = endDate.Subtract(startDate).TotalDays;
            if (days < 0)
                return 0;
            // Moves startDate back to the Monday of its week, because DayOfWeek counts Sunday as
            // 0. Example: a Wednesday (3) goes back 2 days, and a Sunday (0) goes back 6 days to
            // the Monday of its own week.
            iterDate = startDate.AddDays(-(((int)startDate.DayOfWeek + 6) % 7)).Date;
            // Normalizes the end to the Monday of its week in the same way, so the two Mondays are
            // a whole number of weeks apart.
            DateTime endAdjusted = endDate.AddDays(-(((int)endDate.DayOfWeek + 6) % 7)).Date;
            // round out to full week for simple calculation
            weekendDays = Math.Floor(endAdjusted.Subtract(iterDate).TotalDays / 7.0) * 2;
            // A positive result means the start falls in the weekend (Saturday 0:00 gives 0,
            // Sunday noon 1.5), so the weekend time before the start is taken off.
            double startAdjusted = startDate.Subtract(iterDate).TotalDays - 5;
            // remove monday or subtract saturday
            double endEdit = endDate.Subtract(endAdjusted).TotalDays - 5;
            // add monday or remove saturday
            if (startAdjusted > 0)
                weekendDays = weekendDays - startAdjusted;
            // Example: start Friday 0:00, end Sunday 12:00 of the same week. days is 2.5, both
            // Mondays are equal so weekendDays starts at 0, startAdjusted is 4-5=-1 (ignored),
            // endEdit is 6.5-5=1.5, so 2.5-1.5 gives 1 working day.
            if (endEdit > 0)
                weekendDays = weekendDays + endEdit;
            // Example: Monday 0:00 to the next Monday 0:00 gives 7 days minus one full weekend of
            // 2, so 5.
            return days - weekendDays;
        }

        /// <summary>
        /// Builds nbrChars characters, and 0 gives an empty string. Each character takes four fresh
        /// random bytes, read as an unsigned integer modulo the 30-character alphabet. The result
        /// is kept in ViewState so that a later postback can compare it with what the user typed.
        /// </summary>
        private string CreateCaptcha(int nbrChars)
        {
        if (trace)
            DebugLog += "<li>Creating new captcha:";
        string cchars = "12345679ACDEFGHJKLMNPQRSTUVWXZ";
        string captchaName = "";
        byte[] rndBytes = new byte[4];
        using (RNGCryptoServiceProvider rndNums = new RNGCryptoServiceProvider())
        {
            for (int i = 0; i < nbrChars; i++)
            {
                rndNums.GetBytes(rndBytes);
                captchaName += cchars[(int)(BitConverter.ToUInt32(rndBytes, 0) % (uint)cchars.Length)];
            }
        }
        if (trace)
            DebugLog += captchaName;
        // Stored before returning, so the value survives the round trip even if the caller only
        // renders the returned text.
        ViewState[captchaViewstate] = captchaName;
        return captchaName;
        }

        /// <summary>
        /// Builds a date and time from the validated date text and the hour and minute drop-downs
        /// of the selected date control. The result must not be later than dtcCompareDate when that
        /// is set, and must be strictly later than the "date" query string value when that parses.
        /// </summary>
        protected void CustomValidate(object source, ServerValidateEventArgs args)
        {
            if (trace)
                DebugLog += "<br>CustomValidation:" + args.Value;
            // Looks the drop-downs up by the date control's name plus the "DateHours" and
            // "DateMinutes" suffixes.
            DropDownList hours = this.DateControls[dtcCompareId].FindControl(dtcCompareName + "DateHours") as DropDownList;
            DropDownList minutes = this.DateControls[dtcCompareId].FindControl(dtcCompareName + "DateMinutes") as DropDownList;
            if (trace)
                DebugLog += "|hh=" + hours.SelectedValue + "|mm=" + minutes.SelectedValue;
            string time = hours.SelectedValue;
            string ampm = "";
            // A 12-hour value such as "3 PM" becomes "3:" plus the minutes plus " PM". With
            // minutes "30" the parsed text is "<date> 3:30 PM".
            if (time.EndsWith("AM")) { ampm = " AM"; time = time.Replace(" AM", ":"); }
            else if (time.EndsWith("PM")) { ampm = " PM"; time = time.Replace(" PM", ":"); }
            string ftime = args.Value + " " + time + minutes.SelectedValue + ampm;
            if (trace)
                DebugLog += "|edate=" + ftime;
            // Parsed with the current culture, and text that does not parse throws here instead of
            // failing validation.
            DateTime dte = DateTime.Parse(ftime);
            if (trace)
                DebugLog += "|date=" + dte.ToString();
            bool isValid = true;
            if (!String.IsNullOrEmpty(dtcCompareDate))
            {
                DateTime dtcMax = DateTime.Parse(dtcCompareDate);
                if (trace)
                    DebugLog += "<br>maxdate=" + dtcMax.ToString();
                isValid = (dte <= dtcMax);
            }
            // The query string limit is checked only if the maximum check passed, and a missing or
            // unparseable value is ignored.
            string qDate = Page.Request.QueryString["date"];
            DateTime qdte;
            if (isValid && DateTime.TryParse(qDate, out qdte))
            {
                if (trace)
                    DebugLog += "<br>fromdate=" + qdte.ToString();
                isValid = (dte > qdte);
            }
            if (trace)
                DebugLog += "|OK=" + isValid;
            args.IsValid = isValid;
        }

        /// <summary>
        /// Reads the control's text as label and GUID pairs. No pairs means nothing was chosen,
        /// which gives the locales[1] message. Otherwise the control's own Validate decides, and
        /// its reason becomes the error message.
        /// </summary>
        protected void TaxonomyValidate(object source, ServerValidateEventArgs args)
        {
            if (trace)
                DebugLog += "<br>TaxonomyValidation:" + args.Value;
            Microsoft.SharePoint.Taxonomy.TaxonomyFieldValueCollection taxValues = new Microsoft.SharePoint.Taxonomy.TaxonomyFieldValueCollection(String.Empty);
            taxValues.PopulateFromLabelGuidPairs(tax.Text);
            if (trace)
                DebugLog += "|count=" + taxValues.Count;
            if (taxValues.Count == 0)
            {
                taxValidator.ErrorMessage = locales[1] + "<br/>";
                args.IsValid = false;
                return;
            }
            string reason = "";
            bool isValid = tax.Validate(out reason);
            if (trace)
                DebugLog += "|isvalid=" + isValid + "|reason=" + reason;
            if (!isValid)
                taxValidator.ErrorMessage = reason;
            args.IsValid = isValid;
            return;
        }

        /// <summary>
        /// Valid only when the list at lookupParms[0] and [1] has at least one item whose
        /// lookupParms[2] field equals the entered text. Extra columns of the first match are
        /// copied into extraFields for later use.
        /// </summary>
        protected void LookupValidate(object source, ServerValidateEventArgs args)
        {
            if (trace)
                DebugLog += "<br>LookupValidation:" + args.Value ;
            bool isValid = false;
            using (SPSite oSPSite = new SPSite(lookupParms[0]))
            {
                using (SPWeb oSPWeb = oSPSite.OpenWeb())
                {
                    try
                    {
                        SPList oSPList = oSPWeb.Lists[lookupParms[1]];
                        SPQuery oSPQuery = new SPQuery();
                        // The entered value is XML-escaped before it goes into the CAML query, so
                        // characters such as < or & cannot break the query text.
                        oSPQuery.Query = "<Where><Eq><FieldRef Name='" + lookupParms[2] + "'" +
                            " /><Value Type='Text'>" + System.Security.SecurityElement.Escape(args.Value) + "</Value></Eq></Where>";
                        // One row is enough, because only whether a match exists and the first
                        // match's columns are used.
                        oSPQuery.RowLimit = 1;
                        SPListItemCollection collListItems = oSPList.GetItems(oSPQuery);
                        if (trace)
                            DebugLog += "<br>Nbr. Lookup Items=" + collListItems.Count;
                        // Set before the extra fields are read, so an exception from reading them
                        // does not change the result. When nothing matches and extra fields are
                        // requested, indexing the first item throws, and the value stays invalid.
                        isValid = collListItems.Count > 0;
                        if (lookupParms.Length > 3)
                        {
                            extraFields[0] = collListItems[0][lookupParms[3]].ToString() ;
                            if (trace)
                                DebugLog += "<br>LookupExtra:" + lookupParms[3] + "=" +  extraFields[0];
                        }
                        if (lookupParms.Length > 5)
                        {
                            extraFields[1] = collListItems[0][lookupParms[5]].ToString();
                            if (trace)
                                DebugLog += "<br>LookupExtra:" + lookupParms[5] + "=" + extraFields[1];
                        }
                    }
                    catch (Exception ey)
                    {
                        // Exceptions are logged even when trace is off and the value then counts
                        // as invalid. A failure to open the site or web is not caught here.
                        DebugLog += "<br>" + ey.Message + "<br>" + ey.StackTrace;
                    }
                }
            }
            if (trace)
                DebugLog += "|OK=" + isValid;
            args.IsValid = isValid;

        }

   }
}
