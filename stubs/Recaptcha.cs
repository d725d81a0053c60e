// Stand-in for the Recaptcha control library (Recaptcha.RecaptchaControl). The real control asks
// Google's reCAPTCHA service to verify the answer; that service can't be reached here, so this
// plain control renders a notice and Validate() reports the answer as not verified.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Recaptcha
{
    public class RecaptchaControl : WebControl
    {
        public bool IsValid { get; private set; }

        public void Validate()
        {
            IsValid = false;
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("reCAPTCHA (service not reachable)");
        }
    }
}

namespace Recaptcha.Web
{
    /// <summary>Only imported by the web part; one type so that the using compiles.</summary>
    public class RecaptchaVerificationResult { }
}
