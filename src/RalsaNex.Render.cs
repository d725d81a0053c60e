/*
 * Prepares and renders a form web part for SharePoint. OnPreRender runs first and, depending on
 * how high aetrace is, fills the form's controls from a connected value, a query string value, a
 * list item or filter providers. It then works out a license state and applies submit-once rules
 * from session state. RenderContents then writes either the form or a message, and after it the
 * client script, the edit dialog, the CSS and the trace output. The two methods share state
 * through fields such as isDisabled, paramFileError, Licensed, lblMessageSent, javaScript,
 * cssStyle and DebugLog, so the pre-render steps must run before rendering.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.ObjectModel;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;

namespace CyraTia
{
    public partial class RalsaNex : System.Web.UI.WebControls.WebParts.WebPart
    {
	    /// <summary>
	    /// Runs once per request before rendering and stages its work on aetrace: below 100 it does
	    /// nothing, below 120 it skips licensing, and below 150 it skips the submit-once checks.
	    /// Each stage relies on the child controls (tbox, drop, HiddenFields and so on) already
	    /// existing at the indexes that ftypes describes.
	    /// </summary>
	    protected override void OnPreRender(EventArgs e)
	    {
            // A form that is disabled or has a parameter file error gets no presets.
            // RenderContents also returns at once when isDisabled is set.
            if (isDisabled || paramFileError)
                return;
            if (aetrace < 100)
                return;
            if (trace)
                DebugLog += "<br><b>ONPRERENDER</b>";
            //------------------------------------------------
            //---for connectedField, preset fields if given---
            //------------------------------------------------
            try
            {
                // AELSId from the URL takes priority over the connected field value, but
                // savedMyConnField keeps the original connection value before it is overwritten.
                String AELookupListIdList = HttpContext.Current.Request.QueryString["AELSId"];
                if(!string.IsNullOrEmpty(myConnField) ||  !string.IsNullOrEmpty(AELookupListIdList))
                {
                    savedMyConnField.Value = myConnField;
                    if(!string.IsNullOrEmpty(AELookupListIdList))
                        myConnField = AELookupListIdList;
                    
                    if(trace)
                        DebugLog+="<li>Connected Value="+myConnField+"|"+connectedPreset+"|"+connectedFieldType;
                    // A non-negative connectedPreset means "put the value into one control". A
                    // negative one means the value is treated as a list item ID and the whole form
                    // is loaded from that item.
                    if(connectedPreset >= 0)
                    {
		                if(trace)
                            DebugLog+="<li>setting connected value:"+connectedPreset;
                        // The letter codes used throughout are t for text box, m for multi-line
                        // text, h for hidden field, d for dropdown, c for checkbox list, y for
                        // rich text and p for date picker. In this branch only t, h and d are
                        // handled.
                        if(connectedFieldType == "t")
                            tbox[connectedPreset].Text = myConnField;
                        else if(connectedFieldType == "h")
                            HiddenFields[connectedPreset].Value = myConnField;
                        else if(connectedFieldType == "d")
                        {
                            // A semicolon-separated value becomes one dropdown entry per part, for
                            // example "A;B" adds A and B. These are appended to any items already
                            // in the dropdown, not replacing them.
                            string[] dlitems = myConnField.Split(';');
                            for(int i=0;i<dlitems.Length;i++)
                                 drop[connectedPreset].Items.Add(new ListItem(dlitems[i],dlitems[i]));   
                        }
                    }
                    // AffectedItemId from List formView:
                    else
                    {
                        // If the value does not parse, TryParse leaves updateItemID at 0 and the
                        // item lookup is skipped. tboxUpdateID then stays unset, so a later submit
                        // cannot treat the form as an update.
                        Int32.TryParse(myConnField,out updateItemID);
                        if(updateItemID > 0 && !string.IsNullOrEmpty((pTargetList)))
                        {
		                    if(trace)
                                DebugLog+="<li>Getting Item:"+updateItemID;
                            tboxUpdateID.Value=myConnField;
                            string updateStr=pTargetList;
                            string updateSite="";
                            string updateList=updateStr;
                            // pTargetList is split at its last slash into a site path and a list
                            // title. For example, "abc/My%20List" gives the site "abc" and the
                            // list "My List". With no slash the site stays empty and the whole
                            // string is used as the list title.
                            int xind = updateStr.LastIndexOf("/");
                            if(xind >= 0)
                            {
                                updateSite = updateStr.Substring(0,xind);
                                updateList = updateStr.Substring(xind+1);
                                updateList=updateList.Replace("%20"," ");
                            }
		                    if(trace)
                                DebugLog+="<li>Site="+updateSite+"<br>List="+updateList;
                            // Both the site and the web are disposed by the using blocks. Any
                            // failure inside, such as an unknown list, a missing item or an
                            // invalid cast, is caught below and shown in lblMessageSent instead of
                            // breaking the page.
                            using(SPSite site=new SPSite(updateSite))
                            {
                                using(SPWeb web = site.OpenWeb())
	                            {
                                    try
                                    {
                                        SPList list = web.Lists[updateList];
                                        SPListItem item = list.GetItemById(updateItemID);
                                    
                                        // fields, ftypes and columns are parallel arrays: index i
                                        // names the column whose value goes into control i of type
                                        // ftypes[i].
                                        for (int i=0;i<fields.Length;i++)
		                                {
			                                string ftype = ftypes[i];
                                            if(trace)
                                                DebugLog+="<br>- "+columns[i];
                                            string fv = "";
                                            // Empty columns come back as null, so fv stays "" and
                                            // the controls are cleared rather than throwing.
                                            if(item[columns[i]] != null)
			                                    fv = item[columns[i]].ToString();
                                            if(trace)
                                                DebugLog+="="+fv;

			                                if(ftype == "t" || ftype == "m")
			                                {
                                                tbox[i].Text = fv;
			                                }
			                                else if(ftype == "h")
			                                {
                                                HiddenFields[i].Value = fv;
			                                }
			                                else if(ftype == "y")
			                                {
                                                richtext[i].Text = fv;
			                                }
			                                else if(ftype == "d")
			                                {
                                            // The dropdown is rebuilt from the column's own
                                            // choices rather than kept from configuration. The one
                                            // matching the stored value exactly is selected, and j
                                            // tracks its index among the items just added.
                                            SPFieldChoice fc = (SPFieldChoice)list.Fields[columns[i]];
				                            int j=0;
                                            drop[i].Items.Clear();
				                            foreach(string cv in fc.Choices)
				                            {
					                            if(trace) DebugLog+="<br>choice="+cv;
                                                drop[i].Items.Add(new ListItem(cv,cv));
					                            if(cv == fv)
						                        drop[i].Items[j].Selected=true;
					                            j++;
				                            }
			                                }
			                                else if(ftype == "c")
			                                {
                                                SPFieldMultiChoice fc = (SPFieldMultiChoice)list.Fields[columns[i]];
				                                int j=0;
                                                cbox[i].Items.Clear();
				                                foreach(string cv in fc.Choices)
				                                {
					                                if(trace) DebugLog+="<br>choice="+cv;
                                                    cbox[i].Items.Add(new ListItem(cv,cv));
					                                // Multi-choice values are stored as ";#A;#B;#", so a
					                                // choice is selected when it appears wrapped in ";#"
					                                // on both sides. For example, "B" matches ";#B;#" in
					                                // the stored value, while a choice that only appears
					                                // as part of a longer one does not.
					                                if(fv.Contains(";#"+cv+";#"))
						                                    cbox[i].Items[j].Selected=true;
					                                j++;
				                                }
			                                }
			                                else if(ftype == "p")
			                                {
			                                    // A non-empty value is parsed with DateTime.Parse
			                                    // using the current culture. A format that does not
			                                    // parse throws into the catch below, so the
			                                    // remaining fields are left unfilled.
			                                    if(!String.IsNullOrEmpty(fv))
					                                DateControls[i].SelectedDate=DateTime.Parse(fv);
				                                else
					                                DateControls[i].ClearSelection();
			                                }
		                                }
	                                }
	                                catch(Exception ee)
	                                {
	                                    lblMessageSent.Text="List Update Setup Error: "+ee.Message;
	                                    if(trace)
		                                    DebugLog+= "<br>"+ee.StackTrace;
		                            }
                                    }
                                }
                            }
                    }
                }
            
                // wpManager records whether the page has a WebPartManager. Licensing later uses it
                // to decide whether personalization can be saved.
                System.Web.UI.WebControls.WebParts.WebPartManager wpm = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);
                wpManager= wpm == null? false : true;
                if(wpManager)
                {
                    if(trace)
                       DebugLog+="<li>wpManager|accept="+hasAcceptCheckbox;
                    // The submit button starts disabled when an accept checkbox or disabledButton
                    // is configured. The AEsubmitToggle script written in RenderContents enables
                    // it in the browser.
                    btnSendMessage.Enabled = hasAcceptCheckbox || disabledButton ? false : true;
                    // In edit mode the active submit control (image button or normal button) is
                    // always disabled so the form cannot be sent while the page is being edited.
                    if (wpm.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.EditDisplayMode)
                    {
                        if(hasImageButton)
                            imgButSubmit.Enabled=false;
                        else
                            btnSendMessage.Enabled = false;
                    }
                    // In design mode, text inputs stop triggering validation, so empty required
                    // fields do not block page actions while the layout is being changed.
                    if (wpm.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.DesignDisplayMode)
                    {
                       if(trace)
                           DebugLog+="<li>DesignMode=On";
                       for (int i = 0; i < fields.Length ; i++)
                       {
                          string ftype = ftypes[i];
                          if(ftype == "t" || ftype == "m")
                                tbox[i].CausesValidation=false;
                       }
                    }
                    else
                    {
                       if(trace)
                          DebugLog+="<li>DesignMode=Off";
                    }
                }
            }
            catch(Exception f)
            {
                DebugLog+="<br>Error:"+f.Message+"<br>"+f.StackTrace;
            }
        
            // Each connected filter provider is numbered from 1 in the order it is listed. A text
            // or hidden field whose current value is the placeholder "[filterN]" receives provider
            // N's values.
            if(filterProviders.Count > 0)
            {
               int filterCounter=1;
               foreach(IFilterValues providerSetting in filterProviders){
                 if(providerSetting != null){
                   if(trace)
                       DebugLog +="<li>Found filter values provider " + filterCounter;
                   string paramName = providerSetting.ParameterName;
                   if(trace)
                       DebugLog+= ":"+paramName;
                   ReadOnlyCollection<string> filterValues = providerSetting.ParameterValues;
                   if (paramName != null && filterValues != null){
                      var filterString="";
                      // Non-empty values are joined with no separator, so the values "A" and "B"
                      // produce "AB".
                      for (int i=0;i<filterValues.Count;i++){
                          string filterValue = filterValues[i];
                          if (filterValue == null || filterValue.Length == 0)
                              continue;
                          if(trace)
                            DebugLog+= "<br>- "+filterValue;
                          filterString+=filterValue;
                      }
                      for (int i = 0; i < fields.Length ; i++)
                      {
                        // Only exact placeholder matches are replaced. For example, a text box
                        // holding "[filter2]" takes the second non-null provider's joined values.
                        if(ftypes[i] == "t" && tbox[i].Text == "[filter" + filterCounter + "]")
                         tbox[i].Text = filterString;
                        else if(ftypes[i] == "h" && HiddenFields[i].Value == "[filter" + filterCounter + "]")
                         HiddenFields[i].Value = filterString;
                      }
                   }
                   // The counter only advances for non-null providers, so a null entry does not
                   // use up a placeholder number.
                   filterCounter++;
                 }//null
               }
            }
            //-------------------------------------------------------
            //--------- LICENSING -----------------------------------
            //-------------------------------------------------------
	        if(aetrace < 120)
		        return;

            //-------- START LICENSING --------
            //----For EVAL: Set Install Date on first load
            if((InstallDate == DateTime.MinValue) && string.IsNullOrEmpty(ConfigurationSettings.AppSettings["AEQF"]))
            {
                // The first load with no install date and no AEQF setting records the current
                // time. Personalization is only marked dirty when a WebPartManager exists, so that
                // the value can be persisted.
                InstallDate=DateTime.Now;
                if(wpManager)
                    SetPersonalizationDirty();
            }
            string errLic = "";
            // The key is looked up in order: the web part property, then the AEQF app setting,
            // then the AEWB app setting, and finally a License.txt file.
            string lickey = _LicenseKey;
            if(string.IsNullOrEmpty(lickey))
                lickey=ConfigurationSettings.AppSettings["AEQF"];
            if(string.IsNullOrEmpty(lickey))
                lickey=ConfigurationSettings.AppSettings["AEWB"];
            if(string.IsNullOrEmpty(lickey))
            {
	            try
	            {
                   // The file path is derived from the mapped _layouts folder, with "\14" swapped
                   // for the current version's number. The last path segment is then dropped and
                   // Features\CyraTia\License.txt is appended.
                   string fName = HttpContext.Current.Server.MapPath("~\\_layouts");
		    if(SPVersion == 15)
                      fName = fName.Replace("\\14","\\15");
                    else if(SPVersion == 16)
                      fName = fName.Replace("\\14","\\16");                 
		    if(trace) DebugLog+="<br>Feature Folder="+fName;
                    int xind = fName.LastIndexOf("\\");
                    string LicFile = fName.Substring(0,xind)+"\\Features\\CyraTia\\License.txt";
		    if(trace) DebugLog+="<br>LicFile="+LicFile;

		    StreamReader sr = new StreamReader(LicFile);
                    // The whole file content becomes the key, including any trailing line break. A
                    // read failure only adds a trace note and leaves the key empty.
                    lickey=sr.ReadToEnd();
			if(trace) DebugLog+="<br>LicKey=["+lickey+"]";
			sr.Close();
		    }
	            catch(Exception lf)
	            {
			if(trace) DebugLog+="<li>License File Read Error:"+lf.Message;
	            }   
            }
            if(trace)
                DebugLog+= "<li>LicensedTo=[" + lickey + "]";
            // Without a key, a tile takes the key from the lk query parameter. A dialog gets no
            // evaluation period. A normal web part is licensed only within 30 whole days of
            // _InstallDate.
            if(string.IsNullOrEmpty(lickey))
            {
                if(isTile){
                  lickey = HttpContext.Current.Request.QueryString["lk"];
                }
                else if(!isDialog)
                {
                    //evaluation period 30 days after installation
                    //but only for forms in webparts (not for tiles and not for dialogs)
                    TimeSpan ellapsed = System.DateTime.Now - _InstallDate;
                    if(ellapsed.Days > 30)
                        errLic="30 day Evaluation period has expired!";
                    else
                    {
                        Licensed=4;
                        licenseInfo="30 day Evaluation period: "+(30-ellapsed.Days).ToString()+" days left";
                    }
                }        
           }
           if(!string.IsNullOrEmpty(lickey))
            {
            try
            {
                  licenseInfo="";
                  errLic="Invalid License Key";
                  // A key is dash-separated into a prefix and numeric parts. Prefix AEQF also
                  // requires the second part to be "3". Any missing part or non-numeric value
                  // throws and is reported as "License Key Error".
                  string[] parts = lickey.Split('-');
                  if((parts[0] == "AEQF" && parts[1] == "3") || parts[0] == "AEWB")
                  {
                    int cust = int.Parse(parts[2]);
                    int inst = int.Parse(parts[3]);
                    int type = int.Parse(parts[4]);
                    // For version 16, inst must reach a minimum value that depends on SPBuild,
                    // unless type is 11. Otherwise the key is rejected before the checksum is
                    // computed.
                    if(SPVersion == 16 && SPBuild >10000 && (inst <28130 && type != 11))
                      errLic="No valid SP 2019 License Key";
                    else if(SPVersion == 16 && (inst <27254 && type != 11))
                      errLic="No valid SP 2016 License Key";
 	                else
	                {
	                    // The checksum adds a value built from the third and fourth letters of the
	                    // prefix to the three numbers, modulo 999. AEWB keys instead use only cust
	                    // plus inst, modulo 99. The sixth part must equal the result.
	                    int extra = (int)(parts[0][2]-'@')*1000+(int)(parts[0][3]-'@');
	                    int check = (cust+inst+type+extra)%999;
	                    if(parts[0] == "AEWB")
	                      check=(cust+inst)%99;
	                    if(check == int.Parse(parts[5]))
	                    {
	                        System.DateTime date1 = new System.DateTime(1951, 10, 17);
    	                    TimeSpan ellapsed = System.DateTime.Now - date1;
    	                    int dayssince = ellapsed.Days;
                		    // inst is compared with the number of days since a fixed base date.
                		    // The key is valid while that day count has not gone past inst, and
                		    // for type 11 the difference is shown as the days remaining.
                		    if(dayssince <= inst)
                    	    {
                    	        errLic="";
                    	        Licensed=4;
                    	        if(type == 11)
                    	        {
                                  errLic="Evaluation copy:"+(inst-dayssince).ToString()+" days left";
                    	        }
                    	    }
                            else
            	                errLic="Trial License has expired!";
		                }
	                }
                  }
               }
               catch
               {
                 errLic="License Key Error";
               }
           }
	        if(trace) DebugLog+="<li>Licensed="+Licensed.ToString();
	        // An unlicensed form outside tiles and dialogs shows the error with an evaluation
	        // notice and hides its submit control. Tiles and dialogs instead get a watermark in
	        // RenderContents.
	        if(Licensed == 0 && !isTile && !isDialog)
	        {
      	      lblMessageSent.Text=errLic+"<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5793'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2025 <a href='http://www.vendor.example'>EXAMPLE SOFTWARE LTD</a>)";
              lblMessageSent.Visible=true;
	          if(hasImageButton)
                imgButSubmit.Visible=false;
	          else
      	        btnSendMessage.Visible = false;
	        }
        
            //-------- END LICENSING --------

            if(trace)
    	    {
                // With trace on, the collected markup is appended to the message label so it
                // appears in the rendered output.
                lblMessageSent.Text+=LiteralMarkup;
                lblMessageSent.Visible=true;
            }
	        if(aetrace < 150)
		        return;
            if(submitOnlyOnce || hideFormAfterSubmit)
            {
              try
              {
                // The session entry under cookieName holds a non-zero value once the form has been
                // submitted. A missing entry makes the cast throw, which is caught and treated as
                // not yet submitted.
                if((int)HttpContext.Current.Session[cookieName] != 0)
                {
                    alreadySubmitted=true;
                    if(trace)
                        DebugLog+="<li>Session: already submitted!";
                }
              }
              catch(Exception se)
              {
                 if(trace) DebugLog+="<li>Session Cookie error:"+se.Message;
              }

              // An already-submitted form is either disabled entirely, so RenderContents writes
              // nothing, or just has its submit control disabled. With trace on, hiding is skipped
              // so the debug output stays visible.
              if(alreadySubmitted)
              {
                if(hideFormAfterSubmit)
                {
                  if(!trace)
                  {
                    isDisabled=true;
                    return;
                  }
                }
                else
                {
	             if(hasImageButton)
                    imgButSubmit.Enabled=false;
	             else
                    btnSendMessage.Enabled = false;
                 return;
                }
              }
	        }
        }

        /// <summary>
        /// Writes the web part's HTML. Below aetrace 200 it writes only the trace list. Otherwise
        /// it writes the form, its message or its error, and then appends the client scripts and
        /// styles built up in the javaScript and cssStyle fields.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
	
        if(isDisabled)
            return;
        if(trace)
            DebugLog+="<br><b>RENDER</b>";

	    if(aetrace < 200)
	    {
		    if(trace)
			    writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>"+DebugLog+"</ul>");
		    return;
	    }

        try
        {
        // After a successful submit that hides or disables the form, or for a list-checked form
        // that was already submitted, only the message label is written instead of the form.
        if((successfullySubmitted && (hideFormAfterSubmit || disableFormAfterSubmit)) || (submitListCheck && alreadySubmitted) || (successfullySubmitted && submitListCheck))
        {

            if(trace)
		        DebugLog += "<li>hiding form..";
            writer.Write(lblMessageSent.Text);
        }
        else if(successfullySubmitted && checkMax)
        {
            // Here the form is not rendered. Setting paramFileError makes the LiteralMarkup below
            // be written instead.
            paramFileError=true;
	    }
        else if(string.IsNullOrEmpty(errMess))
        {
	        // Render Form
            this.EnsureChildControls();
            this.RenderChildren(writer);
        }
        else
        {
            writer.Write(errMess);
        }

        //Write MaxSize Javascript 
        if(checkMaxSize)
        {
            // AEQFcheckMaxSize cuts a text box down to maxLength characters after an alert. It is
            // only emitted when checkMaxSize is set, for inputs that call it.
            string maxsizeScript = @"<script type='text/javascript'>
                    function AEQFcheckMaxSize(textBox, maxLength) 
                    {
                        if (textBox.value.length > maxLength) {
                            alert('Max. number of characters allowed are ' + maxLength);
                            textBox.value = textBox.value.substr(0, maxLength);
                        }
                    }
                    </script>";
            writer.Write(maxsizeScript);
        }

        }
        catch(Exception rre)
        {
            writer.Write("<br>Form Render Error: "+rre.Message);
            if(trace)
		        writer.Write("<hr>"+LiteralMarkup);
        }
        if(paramFileError)
	       writer.Write(LiteralMarkup);
        
        // right after Display...
        if(autoSubmit && !Page.IsPostBack)
        {
            // When a header exists, the form rows (class aeformrow) are hidden instead of the
            // button being clicked.
            if(string.IsNullOrEmpty(formHeader))
            {
	            javaScript += @"document.getElementById('ButtonID').click();";
            }
            //auto submit only if no Header for now to avoid duplicate clicks
	        // has header -> hide form instead
	        else
	        {
                javaScript += @"
                        const nodeList = document.querySelectorAll('.aeformrow');
                        for (let i = 0; i < nodeList.length; i++) {nodeList[i].style.display = 'none'};";
	        }
        }

        //prevent closing popup when clicking datepicker..
        if(datePickerFix && hasDatePicker)
        {
            // The date picker focus and scroll workaround is only added for Chrome and Firefox. It
            // keeps the s4-workspace scroll position while the picker opens.
            if(chromeBrowser || firefoxBrowser)
            {
            javaScript += @"
                    function OnIframeLoadFinish() {
                    ULSvmd:
                        ;
                        var picker;

                        if (typeof this.Picker != 'undefined')
                            picker = this.Picker;
                        if (picker != null && typeof picker.readyState != 'undefined' && picker.readyState != null && picker.readyState == 'complete') {
                            document.body.scrollLeft = g_scrollLeft;
                            document.body.scrollTop = g_scrollTop;
                            g_scrollTop = document.getElementById('s4-workspace').scrollTop;
                            picker.style.display = 'block';
                            if (typeof document.frames != 'undefined' && Boolean(document.frames)) {
                                var frame = document.frames[picker.id];

                                if (frame != null && typeof frame.focus == 'function')
                                    frame.focus();
                            }
                            else {
                                picker.focus();
                            }
                        }
                        setTimeout(function(){
                            document.getElementById('s4-workspace').scrollTop = g_scrollTop;
                        }, 1);
                    }";
            }
        }

        // Accept-Checkbox -> disable submit
        if(hasAcceptCheckbox || disabledButton)
        {
            javaScript += "function AEsubmitToggle(state) {document.getElementById('ButtonID').disabled = !state;}";
        }

        //-------------------
        //--- JAVA on bottom
        //-------------------
        if(!string.IsNullOrEmpty(javaScript))
        {
            //--- replace id of button:
            javaScript=javaScript.Replace("ButtonID",btnSendMessage.ClientID);
	    // Turns the shorthand hide(name) into a DOM call. For example, "hide(row1)" becomes
	    // document.getElementById('row1').style.display='none'. Replace rewrites every copy at
	    // once, and the loop repeats until no "hide(" is left or one has no closing parenthesis.
	    int startind=-1;
	    do
	    {
	      startind=javaScript.IndexOf("hide(");
              if(startind >= 0)
              {
	        int endind=javaScript.IndexOf(")",startind+1);
		if(endind > 0)
	        {
		    string lname=javaScript.Substring(startind+5,endind-startind-5);
                    javaScript=javaScript.Replace("hide("+lname+")","document.getElementById('"+lname+"').style.display='none'");
		}
		else break;
	      }
	    }
	    while(startind >= 0);
	    // Works the same way for show(name), but sets display to 'table-row', so the shorthand is
	    // meant for rows of a table layout.
	    do
	    {
	      startind=javaScript.IndexOf("show(");
              if(startind >= 0)
              {
	        int endind=javaScript.IndexOf(")",startind+1);
		if(endind > 0)
	        {
		    string lname=javaScript.Substring(startind+5,endind-startind-5);
                    javaScript=javaScript.Replace("show("+lname+")","document.getElementById('"+lname+"').style.display='table-row'");
		}
		else break;
	      }
	    }
	    while(startind >= 0);

            // If the script text ends in ".js", it is treated as a file name under imagePath and
            // loaded with a src tag instead of being written inline.
            if(javaScript.EndsWith(".js"))
                writer.Write("<script src='" + imagePath + javaScript + "'></script>");
            else
                writer.Write("<script type='text/javascript'>" + javaScript + "</script>");
        }

	    //------ EDIT HEADER BUTTON & DIALOG ---------
	    
        if ((_EditButton || fieldTemplate == "Please configure this Form"))
        {
           // The edit button and dialog are only written for users who can add and customize
           // pages. They appear either when _EditButton is on or when the form still has its
           // default template.
           if ((SPContext.Current.Web).DoesUserHavePermissions(SPBasePermissions.AddAndCustomizePages))
	       {

                // Taking the instance counter modulo 1000 gives a suffix for the function names.
                // For example, 1234 gives 234, so the functions become openAEEditPropertyDialog234
                // and saveAEEditPropertyDialog234, and several forms on one page do not override
                // each other's functions.
                int xTime = RalsaNexInstanceCounter % 1000;

                string abc = "<script type='text/javascript'>";
                abc += @"function openAEEditPropertyDialog??(s,tit,prop) {
                            var htmlElement = document.createElement('p');
                            var div = document.createElement('div');
                            var tex = s.replace(/squot/g, '\'');
                            tex = tex.replace(/¬/g, '\r\n');
                            tex+= '<div align=right style=\'margin-top:16px\'><span style=\'display:block;padding:7px;font-size:11px;border:1px solid #ababab;text-align:center;height:13px;width:60px\' class=AEQFsave><a style=\'color:#404040\' href=\'javascript:saveAEEditPropertyDialog??(""' + prop + '"")\'>Save</a></span></div>';
                            div.innerHTML = tex;
                            div.style.padding = '10px';
                            div.className = 'AEPopup';
                            htmlElement.appendChild(div);
                            var options = SP.UI.$create_DialogOptions();
                            options.title = tit;
                            options.html = htmlElement;
                            SP.UI.ModalDialog.showModalDialog(options);
                          }";
                abc+="\n";
                abc += "function saveAEEditPropertyDialog??(prop) {\n";
                abc+="  var rc = '"+webPartID+"' + document.getElementById('AEQFtex').value;\n";
                abc+="  __doPostBack('ctl00$m$g_9e53b597_b17e_4e20_bcef_ac36959260ac$g_9e53b597_b17e_4e20_bcef_ac36959260ac' + prop,rc);\n";
                abc+="}\n";
                abc+="</script>\n";
                abc=abc.Replace("EditPropertyDialog??","EditPropertyDialog"+xTime);

                writer.Write(abc);
                writer.Write("<div>");
                string abc1 = "<textarea id=squotAEQFtexsquot rows=40 cols=110 style=squotfont:12px Consolas;background:#f0f0f0;border:nonesquot>" ;
                string abc2 = "";
                string abc3 = "";
                // Single quotes become "squot" so the template can sit inside the single-quoted
                // JavaScript argument below. Double quotes become &quot; because the onclick
                // attribute is double-quoted. The dialog script turns squot back into quotes.
                abc2 += abc1 + fieldTemplate.Replace("'","squot").Replace("\"", "&quot;") + "</textarea>";

                abc3 = "onclick=\"javascript:openAEEditPropertyDialog"+xTime+"('" + abc2 + "','Edit Form','FieldTemplate');\" href='#'>";
                writer.Write("<a class=AEQFEditButton " + abc3 + "<img src='/_layouts/images/wpedit.gif' border=0 title='Edit Form..'> Edit Form..</a>");
                writer.Write("</div>");
	        cssStyle=".AEQFsave:hover {background:#e6f2fa} " + cssStyle;
                // From version 15 on, the dialog script library is loaded explicitly so that
                // SP.UI.ModalDialog exists when the edit link is clicked.
                if (SPVersion >= 15)
                {
                    writer.Write("<script type=\"text/javascript\">\n");
		            writer.Write("SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n");
   	                writer.Write("</script>\n");
                }
            }
        }
	
        // The cascade script file is only included when a cascaded lookup is configured.
        if(cascadedLookup)
            writer.Write("<script src='"+imagePath+"RalsaNexCascade.js'></script>");

	    //--- general CSS
	    cssStyle+=" .readonly {color:gray !important;border-color:#ddd !important}";
        if(SPVersion == 14)
	       cssStyle+=" .ms-dtinput {padding-right:4px}";
        else if(SPVersion > 14)
	       cssStyle+=" .ms-inputuserfield {padding-left:0 !important} .ms-taxonomy-writeableregion {border:1px solid silver !important}";
	  
        if(chromeBrowser)
	       cssStyle+=" .ms-dlgContent {position:fixed !important}";
        //field values with errors
	    cssStyle+=" .xxaeval {display:none} .aeval[style*=inline] + input,.aeval[style*=inline] + select,.aeval[style*=inline] + textarea {background-color:#ffcccc;border:1px solid #ff0000}";
       //write stylesheet
        if(!string.IsNullOrEmpty(cssStyle))
            writer.Write("<style>"+cssStyle+"</style>");

        // messageSent and redi are written straight into quoted script strings, so a quote in
        // either would end the string.
        if(redirectSPFx)
        {
            string abc = "<script type=\"text/javascript\">\n";
            abc+="alert('"+messageSent+"');\n";
            abc+="window.top.location.href = '"+redi+"';\n";
            abc+="</script>\n";
            writer.Write(abc);
        }
        if(isSPFx)
        {
            // The ifr query parameter names the parent page's iframe (AEIF_ plus the value). On
            // load, that iframe's height is set to this web part's scroll height so the embedded
            // form fits without scrolling.
            string ifrm = HttpContext.Current.Request.QueryString["ifr"];

            string abc = "<script type=\"text/javascript\">\n";
	    if(redirectSPFx)
	    {
	      abc+="console.log('redirecting SPFx..');\n";
              abc+="alert('"+messageSent+"');\n";
              abc+="window.top.location.href = '"+redi+"';\n";
            }
            abc+="window.onload=function() {";
            abc+="window.parent.document.getElementById('AEIF_"+HttpUtility.JavaScriptStringEncode(ifrm)+"').height=document.getElementById('"+this.ClientID+"').scrollHeight};\n";
            // A configured cssFile is injected as a link element at load time, because the framed
            // page does not carry the host's styles.
            if (!string.IsNullOrEmpty(cssFile))
            {
                abc+="  var head = window.document.head;\n";
                abc+="  var link = window.document.createElement('link');\n";
                abc+="  link.type = 'text/css';\n";
                abc+="  link.rel = 'stylesheet';\n";
                abc+="  link.href = '" + cssFile + "';\n";
                abc+="  head.appendChild(link);\n";
            }

            abc+="</script>\n";
            writer.Write(abc);
        }

        //WATERMARK FOR TILES & DIALOGS
        if(isTile || isDialog)
        {
        // Tiles and dialogs skip the label notice in OnPreRender, so unlicensed ones show this
        // watermark at the bottom instead.
        if(Licensed == 0)
    	    writer.Write("<div style='clear:both;font:12px Segoe UI;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.vendor.example/apps/page.asp?Q=5793' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2025 <a href='http://www.vendor.example' target=_blank>EXAMPLE SOFTWARE LTD</a></div>");
        }
        //--- Write trace-text on bottom, for debugging only
        if(trace)
            writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>"+DebugLog+"</ul>");
    }//render
 }//class
}//namespace
