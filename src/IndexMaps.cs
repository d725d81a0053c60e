/*
 * Declares five string-to-int dictionaries as static fields, so every request in the application
 * domain shares them. None is created here, so each stays null until other code assigns it.
 */
using System.Collections.Generic;
using System.Net.Mail;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.MobileControls;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebPartPages.Communication;

using Recaptcha;

internal class IndexMaps {
    static internal Dictionary<string,int> IndexMapOne;
    static internal Dictionary<string,int> IndexMapTwo;
    static internal Dictionary<string,int> IndexMapThree;
    static internal Dictionary<string,int> IndexMapFour;
    static internal Dictionary<string,int> IndexMapFive;
}
