/*
 * Declares the state of a SharePoint form web part: configurable settings with defaults, per-field
 * metadata and control arrays, and assorted option strings. Arrays that share a field index keep
 * each form field's label, type, text and control together. A nested helper redirects the browser
 * through a startup script instead of a server redirect. FormHost and FormSettings bundle the
 * request and list context so it can be passed around as one object, with each pointing back to
 * its owner.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using System.Net.Mail;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Web.Script.Serialization;
using Recaptcha.Web;
using Microsoft.SharePoint.Administration;

namespace CyraTia
{
    public partial class RalsaNex : System.Web.UI.WebControls.WebParts.WebPart
    {
        #region Web Part variables
        /// <summary>
        /// These protected fields are the starting values of the configurable settings, so an
        /// unconfigured instance shows this template text, uses the right-adjusted layout and has
        /// empty mail recipients.
        /// </summary>
        protected string _FieldTemplate = "Please configure this Form";
        protected string _FormStyle = "";
        protected string _LabelStyle = "";
        protected Layouts _Layout = Layouts.Rightadjust;
        protected string _Submit = "Submit";
        protected string _SendTo = "";
        protected string _SendToCc = "";
        protected string _SendToBcc = "";
        protected string _SentBy = "";
        protected string _Subject = "Contact Form Message";
        protected string _EmailTemplate = "";
        protected string _MessageSent = "Your message has been sent. Thank you.";
        protected string _TargetList = "";
        protected string _RedirectPage = "";
        protected string _Options = "";
        protected string _LicenseKey = "";
        #endregion

        #region arrays
        /// <summary>
        /// These arrays run in parallel, so one index describes one form field across all of them.
        /// With a fixed length of 199, valid indexes are 0 to 198, and index 199 or higher throws
        /// IndexOutOfRangeException.
        /// </summary>
        string[] labels = new string[199];
        string[] ftypes = new string[199];
        string[] ftexts = new string[199];
        string[] labids = new string[199];
        string[] columns = new string[199];
        bool[] slaves = new bool[199];

        /// <summary>
        /// The control arrays use the same index as the metadata arrays above. Their elements start
        /// as null, and a slot holds a control only after one is assigned to it.
        /// </summary>
        Label[] flabels = new Label[199];
        TextBox[] tbox = new TextBox[199];
        HiddenField[] HiddenFields = new HiddenField[199];
        ValidateableCheckBoxList[] cbox = new ValidateableCheckBoxList[199];
        RadioButtonList[] radio = new RadioButtonList[199];
        NoValidationDropdownList[] drop = new NoValidationDropdownList[199];
        DropDownList[] lookup = new DropDownList[199];
        DateTimeControl[] DateControls = new DateTimeControl[199];
        InputFormTextBox[] richtext = new InputFormTextBox[199];
        PeopleEditor[] peopleEditors = new PeopleEditor[199];
        ClientPeoplePicker[] cped = new ClientPeoplePicker[199];
        bool[] lookupAlternate = new bool[199];
        bool[] lookupCc = new bool[199];
        string LiteralMarkup = "";
        HtmlInputFile[] fileUpload = new HtmlInputFile[199];
        #endregion

        public static class ResponseHelper
        {
            /// <summary>
            /// The page comes from the current handler. A handler that is not a Page makes the cast
            /// throw InvalidCastException, so the null check only covers a missing handler.
            /// </summary>
            public static void Redirect(string url,
                                string windowFeatures, bool top)
            {
                HttpContext context = HttpContext.Current;
                Page page = (Page)context.Handler;

                if (page == null) throw new InvalidOperationException("Cannot redirect to new window outside Page context.");

                // ResolveClientUrl turns an application-relative path such as "~/x.aspx" into one
                // the browser can use from the current page.
                url = page.ResolveClientUrl(url);

                string script;
                // top takes precedence over windowFeatures. For example, top=false with
                // windowFeatures="" falls through to the plain window.open(url) form.
                if (top)
                    script = @"window.top.location.href = ""{0}"";";
                else if (!String.IsNullOrEmpty(windowFeatures))
                    script = @"window.open(""{0}"", ""{1}"");";
                else
                    script = @"window.open(""{0}"");";

                // The format string has no {1} in the top and plain cases, so windowFeatures is
                // supplied but simply ignored there.
                script = String.Format(script, url, windowFeatures);

                // Script is registered under the key "Redirect" with type Page, and a second
                // registration with the same key in one request is ignored. Passing true makes the
                // script manager add the script tags itself.
                ScriptManager.RegisterStartupScript(page, typeof(Page), "Redirect", script, true);
            }
        }

        #region variables

        string decimalSeparator = "";
        string remoteHost = "";
        /// <summary>
        /// Being public and static, licenseInfo is one value shared by every instance in the
        /// application domain.
        /// </summary>
        public static string licenseInfo = "";
        int connectedPreset = -1;
        string connectedFieldType = "";
        string redi = "";
        CompareValidator cvalidator = new CompareValidator();
        Image captchaImg = new Image();
        string captchaOptions = "";
        string captchaErrorMessage = "No match - please re-enter the characters!";
        int captchaSize = 6;
        string DebugLog = "";
        string cssStyle = "";
        string mailPriority = "";
        string javaScript = "";
        string multiPost = "";
        string formHeader = "";
        string sectionCss = "text-align:left;margin-top:16px;margin-bottom:6px;border-top:4px solid #555;font-size:16px";
        /// <summary>
        /// The "G" format gives the short date plus the long time in the current culture.
        /// </summary>
        string rediDateFormat = "G";
        int anonCheckbox = -1; // -1 not available
        string attachmentTarget = "";
        /// <summary>
        /// cookieName belongs to this form, so each form keeps its own submitted flag under its own name.
        /// </summary>
        public string cookieName = "";
        string captchaImageUrl = @"/_layouts/CyraTia/AECaptcha.aspx?t=0";
        string customErrorMessage = "";
        string updateItemCaml = "";
        string updateError = "Item does not exist";
        /// <summary>
        /// This counter is static, so it is shared by every RalsaNex instance in the application
        /// domain, not kept per page.
        /// </summary>
        static int RalsaNexInstanceCounter = 0;
        int aetrace = 9999;
        /// <summary>
        /// The "N2" format gives two decimals with group separators; for example, 1234.5 becomes
        /// "1,234.50" under an en-US culture.
        /// </summary>
        string tokenValueFormat = "N2";
        string reCaptchaSecretKey = "";
        string reCaptchaErrorMessage = "<font color=red>Captcha did not match - please try again!</font>";
        string webPartID = "";
        string slaveList = "";
        string slaveLookup = "";
        string dtcCompareName = "";
        string dtcCompareDate = "";
        string deleteButton = "";
        string maxMessage = "Limit has been reached!";
        string imagePath = "/_layouts/images/CyraTia/";
        string errMess = "";
        string sideKick = "";
        string actionField = "";
        string actionValue = "";
        string duplicateValueMessage = "You already submitted this form before!";
        #endregion

        #region shadow variables
        string fieldTemplate = "";
        string sendTo = "";
        string sentBy = "";
        string subject = "";
        string messageSent = "";
        string pTargetList = "";
        string checkField = "";
        string replyTo = "";
        string replyToBcc = "";
        string captchaViewstate = "";
        string emailTemplate = "";
        string redirectPage = "";
        string cssFile = "";
        #endregion

        /// <summary>
        /// extraFields has exactly three slots, indexed 0 to 2.
        /// </summary>
        string[] extraFields = new string[3];
        string myConnField = "";
        /// <summary>
        /// The list starts empty for each instance, so filter values are never carried over from
        /// another web part.
        /// </summary>
        List<Microsoft.SharePoint.WebPartPages.IFilterValues> filterProviders =
        new List<Microsoft.SharePoint.WebPartPages.IFilterValues>();


        /// <summary>
        /// The constructor is empty, so every default comes from the field initializers, which run
        /// before its body.
        /// </summary>
        public RalsaNex()
        {

        }

        /// <summary>
        /// The signature matches RemoteCertificateValidationCallback. It accepts a certificate only
        /// when SslPolicyErrors is None, so a name mismatch, an unavailable certificate or a chain
        /// error all reject the connection.
        /// </summary>
        private static bool AcceptValidCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// FormHost carries one request's context in a single object: the user, the item, the page
        /// URLs, the target list, a stream and the owning web part in Form.
        /// </summary>
        private sealed class FormHost
        {
            public bool OK;
            public bool userInfoPresent;
            public int currentUserID;
            public SPUser user;
            public string itemID;
            public string pageAbsUrl;
            public string pageSiteUrl;
            public string targetList;
            public Stream fStream;
            public RalsaNex Form;
        }

        private sealed partial class FormSettings
        {
            /// <summary>
            /// FormSettings refers back to its FormHost through Host, which gives settings code
            /// access to the same request context.
            /// </summary>
            public FormHost Host;
            /// <summary>
            /// These settings copy per-form values such as the decimal separator and user IDs, so
            /// code holding FormSettings needs no reference to the web part's own fields.
            /// </summary>
            public bool fillAuthor;
            public bool newDiscussionTopic;
            public string attachmentExtension;
            public int userID;
            public string decimalSeparator;
            public int anonID;
            public string siteUrl;
            public string listNam;
            public string listPath;
        }
    }
}
