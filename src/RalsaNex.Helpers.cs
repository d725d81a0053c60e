/*
 * Nested helper classes of the RalsaNex web part. Each one bundles the inputs for a single
 * SharePoint operation and exposes one method for it: loading a user token, saving a comment item,
 * ensuring a picked user, advancing a stored counter, expanding a group into a member string, and
 * filling a lookup dropdown. Small holder objects wrap single values, so several helpers can read
 * and change the same value by reference. The methods open their own SPSite inside using blocks
 * and append to the owner's DebugLog when trace is on. Some of them catch failures into message
 * fields, while others let exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.MobileControls;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebPartPages.Communication;

using Recaptcha;

namespace CyraTia
{
    public partial class RalsaNex : System.Web.UI.WebControls.WebParts.WebPart
    {
        #region userToken
        /// <summary>
        /// Settings and Host must be assigned before LoadUserToken is called. The token is looked
        /// up in the root web of the configured site, by the numeric user ID held in settings.
        /// </summary>
        private sealed class ImpersonationContext {
            public FormSettings Settings;
            public FormHost Host;
            public SPUserToken userToken;

            public void LoadUserToken() {
                using (SPSite site=new SPSite(Settings.siteUrl)) {
                    // AllUsers.GetByID throws when the ID is unknown, and nothing catches it here,
                    // so the failure reaches the caller.
                    userToken=site.RootWeb.AllUsers.GetByID(Settings.userID).UserToken;
                    if (Host.Form.trace) { Host.Form.DebugLog+="<li>userToken="+userToken.ToString(); }
                }
            }
        }
        #endregion

        #region holders
        /// <summary>
        /// Mutable reference cells. For example, one CommentTextHolder can be set as both
        /// CommentInsertContext.Comment and EntityContext.CommentBody, so a change made through one
        /// is visible through the other.
        /// </summary>
        private sealed class WebHolder {
            public SPWeb myWeb;
        }

        private sealed class CommentStatusHolder {
            public string commentStatus;
        }

        private sealed class CommentTextHolder {
            public string Text;
        }

        /// <summary>
        /// EnsureUser only ever clears okay. It therefore reads true afterwards only if the caller
        /// set it true before the call.
        /// </summary>
        private sealed class EnsuredUserHolder {
            public SPUser myUser;
            public bool okay;
        }

        /// <summary>
        /// wpID keys the stored autonumber property. Owner gives the helpers access to the web
        /// part's trace flag, DebugLog, errMess, autoCount and lookup controls.
        /// </summary>
        private sealed class WebPartInfo {
            public string wpID;
            public RalsaNex Owner;
        }

        private sealed class IndexHolder {
            public int Index;
        }

        private sealed class LabelHolder {
            public string label;
        }

        private sealed class GroupMemberList {
            public string Members;
        }

        /// <summary>
        /// In luOptions, index 1 names the display column and index 2 names the alternate value
        /// column. A length above 3 shifts the preset selection by one. lid is an output that is
        /// overwritten for each row.
        /// </summary>
        private sealed class LookupOptions {
            public string lid;
            public string preset;
            public string[] luOptions;
            public bool lookupDuplicates;
        }
        #endregion

        #region comments
        private sealed class CommentInsertContext {
            public CommentTextHolder Comment;
            public CommentStatusHolder Status;
            public WebHolder Web;
            public FormSettings Config;
            public FormHost Host;
            public string commSiteUrl;

            /// <summary>
            /// Adds one item to the list titled AEComments in the root web of the site at
            /// commSiteUrl. The item links the comment to the target list and to the item being
            /// edited.
            /// </summary>
            public void SaveComment() {
                using (SPSite site=new SPSite(commSiteUrl)) {
                    SPWeb web=site.RootWeb;
                    // AllowUnsafeUpdates lets item writes go through without form-digest
                    // validation, for example on a GET request.
                    web.AllowUnsafeUpdates=true;
                    // The title indexer throws if the list is missing, and this is not caught.
                    SPList list=web.Lists["AEComments"];
                    if (Host.Form.trace) { Host.Form.DebugLog+="<br>AEComments URL="+list.ParentWebUrl+"|ID="+list.ID; }
                    SPListItem item=list.Items.Add();
                    item["ListID"]=Host.targetList;
                    item["ItemID"]=Host.Form.updateItemID;
                    // The poster is the current request's user, not a user of the site opened from
                    // commSiteUrl. The value is stored in the "ID;#login" user-field format.
                    SPUser user=SPContext.Current.Web.CurrentUser;
                    item["PostedBy"]=user.ID.ToString()+";#"+user.LoginName.ToString();
                    // The status prefix is written back into the shared holder. With status
                    // "Approved" and text "ok", the text becomes "Status - <font
                    // color=green>Approved</font>. ok", and a second call would add the prefix
                    // again.
                    if (!string.IsNullOrEmpty(Status.commentStatus)) {
                        string color="black";
                        if (Status.commentStatus=="Rejected") {color="red";}
                        else if (Status.commentStatus=="Approved") {color="green";}
                        Comment.Text="Status - <font color="+color+">"+Status.commentStatus+"</font>. "+Comment.Text;
                    }
                    item["Comment"]=Comment.Text;
                    item.Update();
                }
            }
        }
        #endregion

        #region userValue
        private sealed class EntityContext {
            public EnsuredUserHolder EnsuredUser;
            public CommentTextHolder CommentBody;
            public CommentStatusHolder Status;
            public WebHolder Web;
            public FormSettings Config;
            public FormHost Host;
            public PickerEntity selectedEntity;

            /// <summary>
            /// Reopens the site and web from myWeb's IDs. Both using blocks dispose these new
            /// objects, while myWeb itself stays open.
            /// </summary>
            public void EnsureUser() {
                using (SPSite site=new SPSite(Web.myWeb.Site.ID)) {
                    using (SPWeb web=site.OpenWeb(Web.myWeb.ID)) {
                        if (Host.Form.trace) { Host.Form.DebugLog+="<br>Ensuring user.."; }
                        web.AllowUnsafeUpdates=true;
                        if (Host.Form.trace) { Host.Form.DebugLog+="."; }
                        try {
                            // EnsureUser resolves the picker key to an SPUser and adds the account
                            // to the web when it is missing, which is why unsafe updates are
                            // switched on first.
                            EnsuredUser.myUser=web.EnsureUser(selectedEntity.Key);
                            if (Host.Form.trace) { Host.Form.DebugLog+="="+EnsuredUser.myUser.LoginName; }
                        }
                        catch (Exception eu) {
                            EnsuredUser.okay=false;
                            // The message is appended, so failures from repeated calls pile up in
                            // the label.
                            Host.Form.lblMessageSent.Text+="EnsureUser Error:"+eu.Message;
                        }
                    }
                }
            }
        }
        #endregion

        #region autoNumber
        private sealed class AutoNumberUpdater {
            public LabelHolder Label;
            public IndexHolder Index;
            public WebPartInfo Info;
            public string webUrl;

            /// <summary>
            /// Keeps a per-web-part counter in the web property bag under "RalsaNexAutoNumber" plus
            /// wpID. If the stored value is "41", autoCount becomes 42 and 42 is saved. If the
            /// property is absent, the owner's current autoCount is incremented and stored instead.
            /// </summary>
            public void UpdateAutoNumber() {
                using(SPSite site=new SPSite(webUrl)) {
                    using (SPWeb web = site.OpenWeb()) {
                        web.AllowUnsafeUpdates = true;
                        try {
                            String pName="RalsaNexAutoNumber"+Info.wpID;
                            if (web.AllProperties.ContainsKey(pName)) {
                                String anum=web.AllProperties[pName].ToString();
                                if (Info.Owner.trace) { Info.Owner.DebugLog+= "<li>Autonumber=" +anum; }
                                // int.Parse throws on non-numeric text. The outer catch then sets
                                // errMess, and no increment is made.
                                Info.Owner.autoCount=int.Parse(anum);
                            }
                            Info.Owner.autoCount+=1;
                            try {
                                // The value is stored as an int, then read back with ToString and
                                // parsed on the next call.
                                web.AllProperties[pName]=Info.Owner.autoCount;
                                web.Update();
                            }
                            catch (Exception ex) {
                                // If only the save fails, autoCount is still incremented in
                                // memory, so the in-memory value and the stored value differ.
                                Info.Owner.errMess="Autonumber Inner Update Error: "+ex.Message;
                            }
                        }
                        catch (Exception ex) {
                            Info.Owner.errMess="<br>Autonumber Update Error: "+ex.Message;
                            if (Info.Owner.trace) { Info.Owner.DebugLog+="<li>"+ex.StackTrace;}
                        }
                    }
                }
            }
        }
        #endregion

        #region groupName
        private sealed class GroupLoader {
            public GroupMemberList MemberList;
            public LabelHolder Label;
            public IndexHolder Index;
            public WebPartInfo Info;
            public SPWeb myWeb;

            /// <summary>
            /// On input, Members names a group after a one-character prefix: "#12" means group ID
            /// 12, and any other first character is dropped and the rest is used as the group name.
            /// On output, Members holds one ",Name¦ID;#login" entry per user, with a leading comma.
            /// </summary>
            public void LoadGroups() {
                using(SPSite site=new SPSite(myWeb.Site.Url)) {
                    try {
                        SPWeb rootWeb=site.RootWeb;
                        if (Info.Owner.trace) {Info.Owner.DebugLog+="<br>Web="+rootWeb.Url;
                            foreach (SPGroup sgz in rootWeb.SiteGroups)
                            {Info.Owner.DebugLog+="<br>-"+sgz.Name;}}
                        SPGroup mygr;
                        if (MemberList.Members.StartsWith("#")) {
                            // A value such as "#abc" makes int.Parse throw, and the catch below
                            // reports it as a group error.
                            int gid=int.Parse(MemberList.Members.Substring(1));
                            if (Info.Owner.trace) { Info.Owner.DebugLog+="<br>Group ID="+gid; }
                            mygr=rootWeb.SiteGroups.GetByID(gid);
                        }
                        else {
                            // The name indexer throws for an unknown group, which is also caught
                            // below.
                            mygr=rootWeb.SiteGroups[MemberList.Members.Substring(1)];
                        }
                        // Members is cleared only after the group is found. If the lookup fails,
                        // Members keeps its input string; if the user loop fails, Members holds a
                        // partial list.
                        MemberList.Members="";
                        foreach (SPUser us in mygr.Users) {
                            string user=us.LoginName;
                            if (Info.Owner.trace) { Info.Owner.DebugLog+="<li>-"+us.Name+"; "+user; }
                            if (user.Contains("w|"))
                            {
                                int lastIndex = user.LastIndexOf("w|");
                                user = user.Substring(lastIndex + 2);
                            }
                            MemberList.Members += ","+us.Name+"¦"+us.ID+";#"+user.ToLower();
                        }
                    }
                    catch (Exception ex) {
                        Info.Owner.lblMessageSent.Text="Group Error: "+ex.Message;
                        if (Info.Owner.trace) { Info.Owner.DebugLog+="<li>"+ex.StackTrace; }
                    }
                }
            }
        }
        #endregion

        #region lookupValue
        private sealed class LookupFiller {
            public LookupOptions Options;
            public LabelHolder Label;
            public IndexHolder Index;
            public WebPartInfo Info;
            public string listName;
            public string viewName;
            public int UseView;

            /// <summary>
            /// Fills the owner's lookup dropdown at Index from a list, optionally through a view. A
            /// path in listName selects the web: "/sub/Cities" opens web "/sub" and list "Cities",
            /// and "/Cities" opens the root web "/". A name without a slash uses the current
            /// context web.
            /// </summary>
            public void FillLookup() {
                String myWEB=SPContext.Current.Site.Url;
                using (SPSite lookupSite = new SPSite(myWEB)) {
                    SPWeb lookupMyWeb = null;
                    int s=listName.LastIndexOf("/");
                    if (s>=0) {
                        string pp=listName.Substring(0,s);
                        if (string.IsNullOrEmpty(pp)) {pp="/";}
                        // The listName field itself is overwritten with the last segment, so a
                        // second call on the same instance uses the bare name against the current
                        // web.
                        listName=listName.Substring(s+1);
                        if (Info.Owner.trace) { Info.Owner.DebugLog+= "<br>Lookup Site="+pp; }
                        //opened through lookupSite, whose Dispose closes it
                        lookupMyWeb=lookupSite.OpenWeb(pp);
                    }
                    else {
                        if (Info.Owner.trace) { Info.Owner.DebugLog+= "<br>Lookup "+Label.label+"="+listName; }
                        lookupMyWeb = SPContext.Current.Web;
                    }
                    if (Info.Owner.trace) { Info.Owner.DebugLog+= "<br>Lookup List="+listName; }
                    // The title indexer throws for a missing list, and this is not caught.
                    SPList lookupList = lookupMyWeb.Lists[listName];
                    if (Info.Owner.trace) { Info.Owner.DebugLog+= "..opened"; }
                    SPListItemCollection auslist = null;
                    if (UseView>0) {
                        try {
                            if (Info.Owner.trace)   { Info.Owner.DebugLog+="<br>View="+viewName; }
                            SPView spView=lookupList.Views[viewName];
                            auslist=lookupList.GetItems(spView);
                        }
                        catch(Exception ex) {
                            Info.Owner.errMess+="<br>Lookup Error for label <b>"+Label.label+"</b>: Sharepoint View not found: "+viewName;
                            Info.Owner.DebugLog+="<li>"+ex.StackTrace;
                        }
                    }
                    else {auslist=lookupList.Items;}
                    // auslist is null only when the view lookup failed. In that case nothing is
                    // added to the dropdown.
                    if (auslist==null) { return; }

                    if (Info.Owner.trace) { Info.Owner.DebugLog+=" ..items found:"+auslist.Count;}
                    // luOptions must have at least two entries, and at least three when
                    // lookupAlternate is set for this index.
                    if (Info.Owner.trace) { Info.Owner.DebugLog+="<br>filling combo:"+Options.luOptions[1];}
                    int j=0;
                    foreach (SPListItem aus in auslist) {
                        if (aus[Options.luOptions[1]]!=null) {
                            string luOutput=aus[Options.luOptions[1]].ToString();
                            if (Info.Owner.trace) { Info.Owner.DebugLog+="<br>"+luOutput; }
                            if (aus.Fields[Options.luOptions[1]].Type==SPFieldType.URL) {
                                // URL field values have the form "address, description", so only
                                // the text before the first comma is shown.
                                int m=luOutput.IndexOf(",");
                                if (m>=0) {
                                    luOutput=luOutput.Substring(0, m);
                                }
                            }
                            else if (aus.Fields[Options.luOptions[1]].Type==SPFieldType.Calculated) {
                                // Calculated values such as "string;#Red" become "Red". When there
                                // is no '#', IndexOf returns -1 and Remove(0,0) leaves the text
                                // unchanged.
                                luOutput=luOutput.Remove(0,luOutput.IndexOf("#")+1);
                            }
                            bool display=true;
                            string rowID=aus.ID.ToString();
                            // lid is reassigned for every row, so after the loop it holds the last
                            // row's value.
                            Options.lid=rowID;
                            // In alternate mode, rows whose alternate column is null are skipped
                            // entirely: they are neither added nor counted in j.
                            if (Info.Owner.lookupAlternate[Index.Index]) {
                                display=false;
                                if (aus[Options.luOptions[2]]!=null) {
                                    Options.lid=aus[Options.luOptions[2]].ToString();
                                    if (Options.lookupDuplicates) {
                                        // For row 5 with alternate value "X", the value becomes
                                        // "¬5$$X", so rows sharing an alternate value still get
                                        // distinct values.
                                        Options.lid="¬"+rowID+"$$"+Options.lid;
                                    }
                                    display=true;
                                }
                            }
                            if (display) {
                                Info.Owner.lookup[Index.Index].Items.Add(new System.Web.UI.WebControls.ListItem(luOutput,Options.lid));
                                if (Info.Owner.trace)  { Info.Owner.DebugLog+=" ..adding item "+rowID+" to:"+j; }
                                if (!string.IsNullOrEmpty(Options.preset)) {
                                    // The preset is matched against the row ID or the display
                                    // text, never against the alternate value.
                                    if (Options.preset==rowID || Options.preset==luOutput) {
                                        int spo=j;
                                        // With j=2, four luOptions entries and no duplicates,
                                        // Items[3] is selected. Items[j+1] exists only if the
                                        // dropdown already held an entry before filling began.
                                        if (Options.luOptions.Length>3 && !Options.lookupDuplicates) {
                                            spo=j+1;
                                        }
                                        if (Info.Owner.trace) { Info.Owner.DebugLog+=" preset to "+spo; }
                                        Info.Owner.lookup[Index.Index].Items[spo].Selected=true;
                                    }
                                }
                                j++;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Enum values take the ints 0 to 3 in declaration order, from Vertical=0 to Hidden=3.
        /// </summary>
        public enum Layouts
        {
            Vertical,Leftadjust,Rightadjust,Hidden
        }
	}
}
