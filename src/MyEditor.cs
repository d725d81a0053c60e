using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;


#region Accessing Site Content
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
#endregion

namespace CyraTia
{
    public class MyEditor : EditorPart
    {

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("ALTEVEL Quick Form Web Part" +
                "<br>&copy; 2025 " +
                "<a href='http://www.vendor.example/sharepoint' " +
                   "title='Vendor Sharepoint Homepage'>" +
                "VENDOR SOLUTIONS LTD</a>");
            writer.Write("<br><span style='color:gray'>Version 1.4.96</span>");
            writer.Write("&nbsp;&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5793' target=_blank>(Details..)</a>");
            // licenseInfo is read through the type name, so it is static and its text is shared by
            // every instance of the web part.
            if (CyraTia.RalsaNex.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>"+CyraTia.RalsaNex.licenseInfo+"</font>");
            }
        }
        public override void SyncChanges()
        {
            
        }

        /// <summary>
        /// Returning true tells the tool pane that applying succeeded, even though no value is
        /// written back to the web part.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }
    }
}
