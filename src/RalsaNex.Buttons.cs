/*
 * Handles the web part's three button postbacks: cancelling the form, deleting the edited item,
 * and writing an action value into one of its fields. Delete and action both split pTargetList at
 * its last slash into a site part and a list name. They then look the list up by name in the
 * current web, so the site part only reaches the trace log. Cancel always writes a popup-commit
 * script and ends the response, while delete and action do so only when running as a dialog with
 * tracing off.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Taxonomy;


using Recaptcha;

namespace CyraTia
{
    public partial class RalsaNex : WebPart
    {
        protected void btnCancel_Click(object sender, EventArgs e)
        {
            string script = "";
            // When isSPFxForm is "1", the script first removes the two overlay elements from the
            // top document, then commits the popup.
            if (this.Page.Request.QueryString["isSPFxForm"] == "1")
            {
                script = "top.document.body.removeChild(top.document.getElementById('AEdimlayer'));";
                script += "top.document.body.removeChild(top.document.getElementById('AElightbox'));";
            }

            HttpContext context = HttpContext.Current;
            context.Response.Write("<script type='text/javascript'>" + script + "window.frameElement.commitPopup();</script>");
            context.Response.Flush();
            // Ending the response stops the rest of the page from rendering, so the browser
            // receives only the script.
            context.Response.End();
        }

        protected void btnDelete_Click(object sender, EventArgs e)
        {
            if (trace)
                DebugLog += "<li> Deleting item:" + updateItemID;

            string site = "";
            string list = pTargetList;
            // For "sites/a/My%20List" this gives site "sites/a" and list "My List". With no slash
            // the whole value is the list name and %20 is left as is.
            int cut = pTargetList.LastIndexOf("/");
            if (cut >= 0)
            {
                site = pTargetList.Substring(0, cut);
                list = pTargetList.Substring(cut + 1);
                list = list.Replace("%20", " "); 
            }

            SPList targetList;
            if (trace)
                DebugLog += "<br>Site=" + site + "<br>List=" + list;


            // Only the list name is used, and the list is resolved in the current context web, not
            // in the site part.
            targetList = SPContext.Current.Web.Lists[list];
            targetList.GetItemById(updateItemID).Delete();

            if (isDialog && !trace)
            {
                HttpContext context = HttpContext.Current;
                // With trace on, the response is not ended, so the page renders and DebugLog can
                // be shown.
                context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>");
                context.Response.Flush();
                context.Response.End();
            }
        }

        protected void btnAction_Click(object sender, EventArgs e) 
        {
            if (trace)
                DebugLog += "<li><b>Action clicked:</b>" + updateItemID;

            string site = "";
            string list = pTargetList;
            int cut = pTargetList.LastIndexOf("/");
            if (cut >= 0)
            {
                site = pTargetList.Substring(0, cut);
                list = pTargetList.Substring(cut + 1);
                list = list.Replace("%20", " "); 
            }

            SPList targetList;
            SPListItem item; 
            if (trace)
                DebugLog += "<br>Site=" + site + "<br>List=" + list;
           
            
            // SharePoint rejects item updates from a GET or from a request without a valid form
            // digest unless this is set, so the digest is checked first and the flag is set only
            // for this update.
            if (!SPUtility.ValidateFormDigest())
                return;
            SPContext.Current.Web.AllowUnsafeUpdates = true;
            targetList = SPContext.Current.Web.Lists[list];
            // updateItemID must name an existing item in the list.
            item = targetList.GetItemById(updateItemID);
            // The field name and value come from the web part's state and are written without any
            // conversion.
            item[actionField] = actionValue;
            item.Update();
            SPContext.Current.Web.AllowUnsafeUpdates = false;


            if (isDialog && !trace)
            {
                HttpContext context = HttpContext.Current;
                context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>");
                context.Response.Flush();
                context.Response.End();
            }
            
        }        
    }
}
