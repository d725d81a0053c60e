/*
 * Saves one submitted form into a SharePoint list, library or discussion board, and then
 * optionally writes child rows to a second list. The target web is opened first, and the number of
 * items to write is chosen. That is one item per selected option of the multi-post checkbox
 * column, one per upload field when the target is a picture or document library, or one otherwise.
 * For each item, a target is picked: a new discussion, the uploaded file's item, an item found by
 * a CAML query, an item fetched by ID, or a new item. Every form field is copied into that target
 * by its type code, and the item is saved. Fields are read from the parallel arrays on Host.Form
 * by the same index i. Errors go to lblMessageSent, DebugLog and Host.OK, and a few cases end the
 * method early.
 */
namespace CyraTia {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.SharePoint.Workflow;
	using Microsoft.SharePoint.Taxonomy;
	using System.Text.RegularExpressions;
	using System.IO;
	using System.Web.UI.HtmlControls;
	using System.Web.Script.Serialization;
	using Recaptcha;

	public partial class RalsaNex : System.Web.UI.WebControls.WebParts.WebPart {
		private sealed partial class FormSettings {
			/// <summary>
			/// Every per-field array on the form (fields, ftypes, columns, labels and the control
			/// arrays) must be indexed in step, because index i means the same field in all of
			/// them. Field order matters: people-picker fields fill the values that later hidden
			/// fields read, and "Start Time" has to come before "End Time" for the day calculation.
			/// </summary>
			public void WriteList() {
				RalsaNex form = this.Host.Form;
				// The site and web sit in using blocks, so they are disposed on every exit,
				// including the early returns below.
				using (SPSite oSiteCollection = new SPSite(siteUrl)) {
					using (SPWeb oWebsite = oSiteCollection.OpenWeb()) {
						// Lets item, file and attachment updates go ahead through this web object
						// while the request is handled.
						oWebsite.AllowUnsafeUpdates = true;
						SPList theList = oWebsite.Lists[listNam];
						SPFile fil = null;
						int listTemplate = (int)theList.BaseTemplate;
						// True only for picture and document libraries; in those, an upload
						// becomes a library file, not an attachment.
						bool listType = theList.BaseTemplate == SPListTemplateType.PictureLibrary || theList.BaseTemplate == SPListTemplateType.DocumentLibrary;
						if (form.trace) form.DebugLog += "<br>List Type=" + listTemplate + "/" + listType;
						// Both default to today and are replaced by the "Start Time" and "End
						// Time" date fields; they feed the half-day and Days calculations.
						DateTime startDate = System.DateTime.Today, fixEndDate = System.DateTime.Today;
						string uEmail, uDisplayName;
						// Filled by the people-picker branches; a hidden field holding {pp_email}
						// or {pp_displayname} only sees pickers that were processed before it in
						// field order.
						uEmail = uDisplayName = "";
						//*** get submitting user ***
						if (this.Host.userInfoPresent) {
							try {
								if (form.trace) form.DebugLog += "<br>getting Author:";
								// A positive anonID swaps the user later written as Author/Editor
								// for the site user with that ID; otherwise Host.user is kept.
								if (anonID > 0) this.Host.user = oWebsite.SiteUsers.GetByID(anonID);
								if (form.trace) form.DebugLog += this.Host.user.ID + "|" + this.Host.user.Name;
							} catch (Exception ea) {
								form.DebugLog += "<br>Author Error: " + ea.Message;
							}
						}
						//*** multipost operation ***
						int itemNbr = 1;
						// itemArray holds the text of each selected multi-post option, and
						// docArray holds the field index of each upload field, by pass number.
						string[] itemArray = new string[30];
						int[] docArray = new int[10];
						// Multi-post: the first checkbox field whose column equals multiPost
						// yields one item per selected option. For example, with options A, B and
						// C where A and C are ticked, itemNbr is 2 and itemArray starts {"A","C"}.
						// Pass 0 then writes "A" to that column and pass 1 writes "C". With
						// nothing ticked, no item is written.
						if (!string.IsNullOrEmpty(form.multiPost)) {
							itemNbr = 0;
							for (int i = 0; i < form.fields.Length; i++) {
								if (form.ftypes[i] == "c" & form.columns[i] == form.multiPost) {
									for (int j = 0; j < form.cbox[i].Items.Count; j++) {
										if (form.cbox[i].Items[j].Selected) {
											itemArray[itemNbr] = form.cbox[i].Items[j].Text;
											if (form.trace) form.DebugLog += "<br>Multipost:" + form.columns[i] + "=" + itemArray[itemNbr];
											itemNbr += 1;
										}
									}
									// Only the first matching checkbox column drives multi-post.
									break;
								}
							}
						} else if (listType) {
							itemNbr = 0;
							for (int i = 0; i < form.fields.Length; i++) {
								if (form.ftypes[i] == "u" & form.usesUpload) {
									docArray[itemNbr] = i;
									if (form.trace) form.DebugLog += "<br>DocUpload:" + i;
									itemNbr += 1;
								}
							}
						}
						for (int itemLoop = 0; itemLoop < itemNbr; itemLoop++) {
							SPListItem myItem = null;
							//add or modify normal and discussion list items
							if (newDiscussionTopic) {
								string discTopic = "";
								for (int i = 0; i < form.fields.Length; i++) {
									if (form.ftypes[i] == "t" & form.columns[i] == "Subject") {
										if (string.IsNullOrEmpty(form.tbox[i].Text)) {
											break;
										}
										discTopic = form.tbox[i].Text;
										break;
									}
								}
								myItem = SPUtility.CreateNewDiscussion(theList.Items, discTopic);
							} else if (listType & form.usesUpload) {
								// Maps this pass to the upload field it stands for.
								int lInt = docArray[itemLoop];
								//*** create a file in a Document Library and assign to myItem ***
								if (form.trace) form.DebugLog += "<br>Library Upload:" + lInt;
								// A missing or empty upload leaves myItem null, and the pass is
								// skipped at the null check below.
								if (form.fileUpload[lInt].PostedFile != null && form.fileUpload[lInt].PostedFile.ContentLength > 0) {
									if (form.trace) form.DebugLog += "<br>-Filesize=" + form.fileUpload[lInt].PostedFile.ContentLength;
									// The limit is in KB. With a limit of 500, any file over
									// 512000 bytes is refused. The return also drops every later
									// pass and the child rows, but items already updated in
									// earlier passes stay saved.
									if (form.uploadFileSizeLimit > 0 & form.fileUpload[lInt].PostedFile.ContentLength > form.uploadFileSizeLimit * 1024) {
										form.lblMessageSent.Text = "File size exceeds limit of " + form.uploadFileSizeLimit + "KB";
										return;
									}
									try {
										if (form.trace) form.DebugLog += "<br>-Upload size=" + form.fileUpload[lInt].PostedFile.ContentLength;
										this.Host.fStream = form.fileUpload[lInt].PostedFile.InputStream;
										// Rewinds before copying, so bytes already read from the
										// stream are not lost from the copy.
										this.Host.fStream.Seek(0, System.IO.SeekOrigin.Begin);
										Byte[] fileBytes = new Byte[this.Host.fStream.Length];
										this.Host.fStream.Read(fileBytes, 0, (int)this.Host.fStream.Length);
										// Keeps only the file-name part of the posted name.
										string fileName = System.IO.Path.GetFileName(form.fileUpload[lInt].PostedFile.FileName);
										if (form.trace) form.DebugLog += "<br>-adding file:" + fileName;
										// Marks the request's form digest as validated before the
										// file is added to the folder.
										HttpContext.Current.Items["FormDigestValidated"] = true;
										SPFolder destFolder = oWebsite.GetFolder(listPath);
										// The true argument overwrites an existing file of the
										// same name in listPath, and the file's list item becomes
										// the item the fields are written to.
										fil = destFolder.Files.Add(fileName, fileBytes, true);
										myItem = fil.Item;
									} catch (Exception eb) {
										// On failure, myItem stays null, so this pass writes
										// nothing.
										form.lblMessageSent.Text += "<br>File Upload Error: " + eb.Message + form.DebugLog;
										this.Host.OK = false;
									}
								}
							} else {
								//modify normal and discussion list items
								if (!string.IsNullOrEmpty(form.tboxUpdateID.Value)) {
									// A non-numeric ID makes TryParse set updateItemID to 0, which
									// leads to a new item in the known-ID branch.
									int.TryParse(form.tboxUpdateID.Value, out form.updateItemID);
									if (form.trace) form.DebugLog += "<br>Updating ID=" + form.updateItemID;
								}
								// Update by query: each field's value replaces its placeholder in
								// updateItemCaml, and the placeholder name is the label, or the
								// column when the label is empty. {#Name} takes a date, converted
								// with Convert.ToDateTime to ISO 8601. {Name} takes text escaped
								// for XML, so "A&B" becomes "A&amp;B".
								if (form.updateOnSubmit) {
									//CAML enabled modify list item update operation
									for (int i = 0; i < form.labels.Length; i++) {
										string sfld = "";
										// Types not listed here leave sfld as "", so their
										// placeholders are replaced with empty text.
										switch (form.ftypes[i]) {
											case "t":
											case "m":
												sfld = form.tbox[i].Text;
												break;
											case "h":
												sfld = form.HiddenFields[i].Value;
												break;
											case "r":
												sfld = form.radio[i].SelectedValue;
												break;
											case "d":
												sfld = form.drop[i].SelectedValue;
												break;
											case "l":
												// Lookups put the displayed text into the query, not
												// the selected value.
												sfld = form.lookup[i].SelectedItem.Text;
												break;
											case "p":
												// An empty date keeps sfld "", which empties a
												// {#Name} placeholder and skips the date conversion.
												if (form.DateControls[i].IsDateEmpty) break;
												sfld = form.DateControls[i].SelectedDate.ToShortDateString();
												if (!form.DateControls[i].DateOnly) sfld += " " + form.DateControls[i].SelectedDate.ToShortTimeString();
												break;
											case "a":
												int j;
												// Several resolved people are joined as "First,
												// Second".
												if (form.peopleEditors[i].ResolvedEntities.Count > 0) {
													for (j = 0; j <= form.peopleEditors[i].ResolvedEntities.Count - 1; j++) {
														if (j > 0) sfld += ", ";
														PickerEntity pe = (PickerEntity)form.peopleEditors[i].ResolvedEntities[j];
														sfld += pe.DisplayText;
													}
												}
												break;
											case "s":
												sfld = form.ftexts[i];
												break;
											default:
												break;
										}
										string updateName = form.labels[i];
										if (string.IsNullOrEmpty(updateName)) updateName = form.columns[i];
										// When the date form {#Name} is present, the plain {Name}
										// form for the same name is not replaced in this pass.
										if (form.updateItemCaml.Contains("{#" + updateName + "}")) {
											//date value
											form.updateItemCaml = form.updateItemCaml.Replace("{#" + updateName + "}", sfld == "" ? "" : SPUtility.CreateISO8601DateTimeFromSystemDateTime(Convert.ToDateTime(sfld)));
										} else {
											//string value
											form.updateItemCaml = form.updateItemCaml.Replace("{" + updateName + "}", System.Security.SecurityElement.Escape(sfld));
										}
									}
									// Angle brackets are swapped for square ones so the query
									// shows as text in the HTML debug log.
									if (form.trace) form.DebugLog += "<li>CAML=" + form.updateItemCaml.Replace("<", "[").Replace(">", "]");
									SPQuery itemQuery = new SPQuery();
									itemQuery.Query = "<Where>" + form.updateItemCaml + "</Where>";
									// Only the first returned item is modified.
									itemQuery.RowLimit = 11;
									itemQuery.ViewFields = "";
									SPListItemCollection itemColl = theList.GetItems(itemQuery);
									if (form.trace) form.DebugLog += "<br>Nbr. Items=" + itemColl.Count;
									if (itemColl.Count > 0) {
										myItem = itemColl[0];
									} else {
										// With no match, the update error is shown and the method
										// ends, so no item is written for this or any later pass
										// and no child rows are added.
										form.lblMessageSent.Text = form.updateError;
										return;
									}
									if (form.trace) form.DebugLog += "<br>Item ID=" + myItem.ID;
								} else {
									//modify list item given known ID
									if (form.updateItemID > 0) myItem = theList.GetItemById(form.updateItemID); else myItem = theList.Items.Add();
								}
							}
							//no file to store in the library: no item
							if (myItem == null) continue;
							//*** loop thru columns and save data ***
							for (int i = 0; i < form.fields.Length; i++) {
								//skip special type and section field types
								string ftyp = form.ftypes[i];
								// Types x, b and k carry no data and are not written.
								if (ftyp == "x" | ftyp == "b" | ftyp == "k") {
									//do nothing
								} else {
									// A column named "contenttype" (any case) is not written
									// directly. Its chosen value stays in tempValue and is applied
									// as a content type name at the end of this field.
									bool isContentType = (form.columns[i].ToLower() == "contenttype");
									SPFieldType fldType = SPFieldType.Text;
									// Upload fields ("u") skip the column type lookup, because
									// their column need not exist on the item; fldType then stays
									// Text.
									if (ftyp != "u") {
										if (form.trace) form.DebugLog += "<br>Field=" + form.columns[i] + "|" + ftyp + "|" + isContentType;
										fldType = myItem.Fields[form.columns[i]].Type;
										if (form.trace) form.DebugLog += "|coltype=" + fldType;
									}
									// Slave fields are written to the child list after the main
									// loop, not to the main item.
									if (form.slaves[i]) {
										if (form.trace) form.DebugLog += " ..skipping slave";
										continue;
									}
									string tempValue = "";
									if (ftyp == "t" | ftyp == "m") {
										if (!string.IsNullOrEmpty(form.tbox[i].Text)) {
											tempValue = form.tbox[i].Text;
											if (!isContentType) {
												if (fldType == SPFieldType.Number | fldType == SPFieldType.Currency) {
													// A comma decimal separator is turned into a dot, so
													// "12,5" is stored as "12.5".
													if (decimalSeparator == ",") tempValue = tempValue.Replace(",", ".");
												}
											}
											// A multi-choice column with fill-in keeps its stored
											// choices and adds the typed value. Stored A and B
											// plus typed C gives A, B and C.
											if (fldType == SPFieldType.MultiChoice) {
												//multi-choice field with fill-in option
												if (form.trace) form.DebugLog += "<br>Other MultiChoice:" + myItem[form.columns[i]];
												SPFieldMultiChoiceValue lookupValues = new SPFieldMultiChoiceValue();
												if (myItem[form.columns[i]] != null) {
													if (form.trace) form.DebugLog += "..appending " + tempValue;
													var tval = new SPFieldMultiChoiceValue(myItem[form.columns[i]].ToString());
													for (int j = 0; j < tval.Count; j++) {
														if (form.trace) form.DebugLog += "..found " + tval[j];
														lookupValues.Add(tval[j]);
													}
												}
												lookupValues.Add(tempValue);
												myItem[form.columns[i]] = lookupValues;
											} else if (fldType == SPFieldType.URL & tempValue.Contains(",")) {
												//url field with description
												string[] cspArray = tempValue.Split(new char[] { ',' });
												myItem[form.columns[i]] = cspArray[0].Trim() + ", " + cspArray[1].Trim();
											} else if (fldType == SPFieldType.DateTime) {
												if (form.trace) form.DebugLog += "<br>Date Field=" + tempValue;
												DateTime datTmp;
												// Text that does not parse as a date leaves the
												// column unchanged.
												if (DateTime.TryParse(tempValue, out datTmp)) {
													if (form.trace) form.DebugLog += " IsDate ";
													myItem[form.columns[i]] = datTmp;
												}
											} else {
												if (!isContentType) myItem[form.columns[i]] = tempValue;
											}
										}
									} else if (ftyp == "h") {
										if (!string.IsNullOrEmpty(form.HiddenFields[i].Value)) {
											tempValue = form.HiddenFields[i].Value;
											// Only a value that is exactly {pp_email} is replaced,
											// with the semicolon-joined picker emails.
											// {pp_displayname} is replaced anywhere with the last
											// picker display name.
											if (tempValue == "{pp_email}") tempValue = uEmail;
											if (tempValue.Contains("{pp_displayname}")) tempValue = tempValue.Replace("{pp_displayname}", uDisplayName);
											if (fldType == SPFieldType.DateTime) {
												if (form.trace) form.DebugLog += "<br>Date Field=" + tempValue;
												DateTime datTmp;
												if (DateTime.TryParse(tempValue, out datTmp)) {
													if (form.trace) form.DebugLog += " IsDate ";
													myItem[form.columns[i]] = datTmp;
												}
											} else {
												myItem[form.columns[i]] = tempValue;
											}
										}
									} else if (ftyp == "y") {
										if (!string.IsNullOrEmpty(form.richtext[i].Text)) {
											myItem[form.columns[i]] = form.richtext[i].Text;
										}
									} else if (ftyp == "c" & i != form.anonCheckbox) {
										if (form.columns[i] == form.multiPost) {
											// The multi-post column receives only this pass's
											// single option.
											if (!isContentType) myItem[form.columns[i]] = itemArray[itemLoop];
										} else {
											int j;
											for (j = 0; j < form.cbox[i].Items.Count; j++) {
												if (form.trace) form.DebugLog += "|value=" + form.cbox[i].Items[j].Value + "|" + form.cbox[i].Items[j].Selected;
												if (form.cbox[i].Items[j].Selected) {
													// add separator if not at start, for multiple selection
													if (tempValue.Length > 0) {
														if (fldType == SPFieldType.Text) {
															tempValue += ",";
														} else {
															tempValue += ";#";
														}
													}
													tempValue += form.cbox[i].Items[j].Value;
												}
											}
											if (!isContentType) myItem[form.columns[i]] = tempValue;
										}
									} else if (ftyp == "r") {
										tempValue = form.radio[i].SelectedValue;
										if (!isContentType) myItem[form.columns[i]] = tempValue;
									} else if (ftyp == "d") {
										//*** dropdown operation ***
										if (form.lookupAlternate[i] | form.lookupCc[i]) tempValue = form.drop[i].SelectedItem.Text; else tempValue = form.drop[i].SelectedValue;
										if (form.trace) form.DebugLog += "|value=" + tempValue + "|" + form.drop[i].SelectedIndex + "|" + form.drop[i].SelectedItem.Text;
										if (!isContentType) {
											if (fldType == SPFieldType.User && !string.IsNullOrEmpty(tempValue) && tempValue.IndexOf(";#") < 0) {
												SPUser usr = oWebsite.EnsureUser(tempValue);
												tempValue = usr.ID + ";#" + tempValue;
												if (form.trace) form.DebugLog += "|tex=" + tempValue;
											}
											myItem[form.columns[i]] = tempValue;
										}
									} else if (ftyp == "l") {
										//*** lookup operation ***
										if (fldType == SPFieldType.Lookup) {
											//populate lookup column by value
											if (!string.IsNullOrEmpty(form.lookup[i].SelectedValue)) myItem[form.columns[i]] = new SPFieldLookupValue(form.lookup[i].SelectedValue);
										} else {
											//populate  all other non-lookups fields
											if (form.lookupAlternate[i]) tempValue = form.lookup[i].SelectedValue; else tempValue = form.lookup[i].SelectedItem.Text;
											if (fldType == SPFieldType.DateTime) {
												if (form.trace) form.DebugLog += "<br>Date Field=" + tempValue;
												DateTime datTmp;
												if (DateTime.TryParse(tempValue, out datTmp)) {
													if (form.trace) form.DebugLog += " IsDate ";
													myItem[form.columns[i]] = datTmp;
												}
											} else {
												if (!isContentType) myItem[form.columns[i]] = tempValue;
											}
										}
									} else if (ftyp == "p") {
										//*** date operation ***
										if (!form.DateControls[i].IsDateEmpty) {
											DateTime siteDate = form.DateControls[i].SelectedDate;
											//*** catch start and end dates to use in duration or fixEnd calcs
											if (form.columns[i] == "Start Time") {
												startDate = siteDate;
											} else if (form.columns[i] == "End Time") {
												// With fillEndTime, the chosen end date moves
												// forward by 23:59, so a midnight selection becomes
												// the last minute of that day.
												if (form.fillEndTime) siteDate = siteDate.AddHours(23).AddMinutes(59);
												fixEndDate = siteDate;
											}
											myItem[form.columns[i]] = siteDate;
										} else if (form.fillEndTime && form.columns[i] == "End Time") {
											//*** adjust fixed end-time if date is empty and end-time is the field
											fixEndDate = startDate.AddHours(23).AddMinutes(59);
											myItem["End Time"] = fixEndDate;
											for (int j = 0; j < form.fields.Length; j++) {
												if (form.columns[j] == "HalfDay") {
													//*** catch morning-only or afternoon-only setting ***
													string sd = form.drop[j].SelectedValue;
													if (sd == "Morning") {
														fixEndDate = startDate.AddHours(12);
														myItem["End Time"] = fixEndDate;
													} else if (sd == "Afternoon") {
														startDate = startDate.AddHours(12);
														myItem["Start Time"] = startDate;
													}
													break;
												}
											}
										}
										if (form.fillEndTime && form.columns[i] == "End Time") {
											//*** adjust fixed days field if date is empty and end-time is the field
											Double dayNbr = form.WorkDays(startDate, fixEndDate);
											Decimal daysPass = (decimal)dayNbr;
											daysPass = Decimal.Round(daysPass, 1);
											myItem["Days"] = daysPass.ToString();
										}
									} else if (ftyp == "a") {
										//*** people picker operation ***
										int j;
										// SharePoint groups are added by group ID and login name.
										// Every other entity is ensured as a site user, its email
										// is appended with ";", and its display name overwrites
										// uDisplayName, so the last person wins.
										if (form.peopleEditors[i].ResolvedEntities.Count > 0) {
											if (form.trace) form.DebugLog += "<br>PickerCount=" + form.peopleEditors[i].ResolvedEntities.Count;
											tempValue = "";
											//*** get site user or site group info ***
											SPFieldUserValueCollection persons = new SPFieldUserValueCollection();
											for (j = 0; j <= form.peopleEditors[i].ResolvedEntities.Count - 1; j++) {
												PickerEntity pe = (PickerEntity)form.peopleEditors[i].ResolvedEntities[j];
												if (pe.EntityData["PrincipalType"] != null && pe.EntityData["PrincipalType"].ToString() == "SharePointGroup") {
													//****** source is a SP Group *****
													SPGroup sg = oWebsite.SiteGroups[pe.Key];
													persons.Add(new SPFieldUserValue(oWebsite, sg.ID, sg.LoginName));
												} else {
													//****** source is an Active Directory account, results have nulls ******
													if (!string.IsNullOrEmpty(uEmail)) uEmail += ";";
													uEmail += Convert.ToString(pe.EntityData["Email"]);
													uDisplayName = pe.DisplayText;
													if (form.trace) {
														form.DebugLog += "<br>- PP SPuserID=" + pe.EntityData["SPUserID"];
														form.DebugLog += "<br>- PP DisplayN=" + pe.EntityData["DisplayName"];
														form.DebugLog += "<br>- PP Key=" + pe.Key;
														form.DebugLog += "<br>- PP Email=" + uEmail;
														form.DebugLog += "<br>- PP DisplayText=" + pe.DisplayText;
														form.DebugLog += "<br>- PP PrincType=" + pe.EntityData["PrincipalType"];
													}
													try {
														SPUser su = oWebsite.EnsureUser(pe.Key);
														if (form.trace) form.DebugLog += "<br>PP User=" + su.ID + "|" + su.LoginName;
														persons.Add(new SPFieldUserValue(oWebsite, su.ID, su.LoginName));
														// The key is cut after its first "|", so
														// "prefix|login" becomes "login". A Text column
														// receives only the last person's login, while other
														// column types receive the whole collection.
														tempValue = pe.Key;
														if (tempValue.Contains("|")) {
															int tvidx = tempValue.IndexOf("|");
															tempValue = tempValue.Substring(tvidx + 1);
														}
													} catch (Exception pe0) {
														// A person who cannot be ensured sets Host.OK false,
														// but the remaining entities and fields are still
														// processed.
														form.lblMessageSent.Text = "Form List Insert Error (People Picker): " + pe0.Message;
														this.Host.OK = false;
													}
												}
											}
											if (fldType == SPFieldType.Text) {
												myItem[form.columns[i]] = tempValue;
											} else {
												myItem[form.columns[i]] = persons;
											}
										}
									} else if (ftyp == "i") {
										//*** AD people picker operation ***
										int j;
										// Mirrors the picker branch above but reads form.cped; a
										// change to one branch must be made to both to keep them
										// in step.
										if (form.cped[i].ResolvedEntities.Count > 0) {
											if (form.trace) form.DebugLog += "<br>PickerCount=" + form.cped[i].ResolvedEntities.Count;
											tempValue = "";
											//*** get site user or site group info ***
											SPFieldUserValueCollection persons = new SPFieldUserValueCollection();
											for (j = 0; j <= form.cped[i].ResolvedEntities.Count - 1; j++) {
												PickerEntity pe = (PickerEntity)form.cped[i].ResolvedEntities[j];
												if (pe.EntityData["PrincipalType"] != null && pe.EntityData["PrincipalType"].ToString() == "SharePointGroup") {
													//****** source is a SP Group *****
													SPGroup sg = oWebsite.SiteGroups[pe.Key];
													persons.Add(new SPFieldUserValue(oWebsite, sg.ID, sg.LoginName));
												} else {
													//****** source is an Active Directory account, results have nulls ******
													if (!String.IsNullOrEmpty(uEmail)) uEmail += ";";
													uEmail += Convert.ToString(pe.EntityData["Email"]);
													uDisplayName = pe.DisplayText;
													if (form.trace) {
														form.DebugLog += "<br>- PP SPuserID=" + pe.EntityData["SPUserID"];
														form.DebugLog += "<br>- PP DisplayN=" + pe.EntityData["DisplayName"];
														form.DebugLog += "<br>- PP Key=" + pe.Key;
														form.DebugLog += "<br>- PP Email=" + uEmail;
														form.DebugLog += "<br>- PP DisplayText=" + pe.DisplayText;
														form.DebugLog += "<br>- PP PrincType=" + pe.EntityData["PrincipalType"];
													}
													try {
														SPUser su = oWebsite.EnsureUser(pe.Key);
														if (form.trace) form.DebugLog += "<br>PP User=" + su.ID + "|" + su.LoginName;
														persons.Add(new SPFieldUserValue(oWebsite, su.ID, su.LoginName));
														tempValue = pe.Key;
														if (tempValue.Contains("|")) {
															int tvidx = tempValue.IndexOf("|");
															tempValue = tempValue.Substring(tvidx + 1);
														}
													} catch (Exception pe0) {
														form.lblMessageSent.Text = "Form List Insert Error (People Picker): " + pe0.Message;
														this.Host.OK = false;
													}
												}
											}
											if (fldType == SPFieldType.Text) {
												myItem[form.columns[i]] = tempValue;
											} else {
												myItem[form.columns[i]] = persons;
											}
										}
									} else if (ftyp == "n") {
										//*** metadata field operation ***
										TaxonomyFieldValueCollection taxVals = new TaxonomyFieldValueCollection(string.Empty);
										// Only the first term parsed from form.tax.Text is stored;
										// if nothing parses, the column is left unchanged.
										taxVals.PopulateFromLabelGuidPairs(form.tax.Text);
										if (form.trace) form.DebugLog += "|count=" + taxVals.Count;
										if (taxVals.Count > 0) {
											if (form.trace) form.DebugLog += "|value=" + taxVals[0].Label + "|" + taxVals[0].TermGuid;
											myItem[form.columns[i]] = taxVals[0];
										}
									} else if (ftyp == "s" | ftyp == "z") {
										//*** static field operation ***
										tempValue = form.ftexts[i];
										if (form.trace) form.DebugLog += "|value=" + tempValue;
										// Values containing "/mailonly" are never written to the
										// list.
										if (!tempValue.Contains("/mailonly")) {
											if (this.Host.userInfoPresent) {
												// Without user info, these tokens stay in place and
												// fall through to the field-reference step below.
												tempValue = tempValue.Replace("{usermail}", this.Host.user.Email);
												tempValue = tempValue.Replace("{username}", this.Host.user.Name);
												tempValue = tempValue.Replace("{uid}", this.Host.user.LoginName);
												tempValue = tempValue.Replace("{userid}", this.Host.user.ID.ToString());
											}
											tempValue = tempValue.Replace("{url}", this.Host.pageAbsUrl);
											tempValue = tempValue.Replace("{siteurl}", this.Host.pageSiteUrl);
											if (tempValue.Contains("{ip}")) tempValue = tempValue.Replace("{ip}", HttpContext.Current.Request.ServerVariables["Remote_Addr"].ToString());
											if (tempValue.Contains("{host}")) tempValue = tempValue.Replace("{host}", form.remoteHost);
											// attachmentExtension is set by an attachment upload
											// earlier in this method, so only upload fields
											// processed before this one can affect it.
											if (tempValue.Contains("{fileextension}")) tempValue = tempValue.Replace("{fileextension}", attachmentExtension);
											// Each query-string key becomes a token, so "?dept=HR"
											// turns {dept} into "HR".
											foreach (string s in HttpContext.Current.Request.QueryString) {
												tempValue = tempValue.Replace("{" + s + "}", HttpContext.Current.Request.QueryString[s].ToString());
											}
											if (tempValue.Contains("{url")) {
												string urlString = this.Host.pageAbsUrl;
												int urlPos = urlString.IndexOf("://");
												if (urlPos > 0) {
													urlString = urlString.Substring(urlPos + 3);
												}
												string[] urlParm = urlString.Split(new char[] { '/' });
												for (int j = 0; j < urlParm.Length; j++) {
													tempValue = tempValue.Replace("{url" + j + "}", urlParm[j]);
												}
											}
											// Profile tokens are read from the current site's user
											// information list item for currentUserID, and each
											// token maps to a fixed field. A failure is reported
											// but the value keeps its remaining tokens.
											if (tempValue.Contains("{") & this.Host.currentUserID >= 0) {
												//*** update from user information list ***
												try {
													SPList userList = SPContext.Current.Site.RootWeb.SiteUserInfoList;
													SPListItem userItem = userList.Items.GetItemById(this.Host.currentUserID);
													if (tempValue.Contains("{firstname}")) { tempValue = tempValue.Replace("{firstname}", (string)userItem["FirstName"]); }
													if (tempValue.Contains("{lastname}")) { tempValue = tempValue.Replace("{lastname}", (string)userItem["LastName"]); }
													if (tempValue.Contains("{first name}")) { tempValue = tempValue.Replace("{first name}", (string)userItem["First name"]); }
													if (tempValue.Contains("{last name}")) { tempValue = tempValue.Replace("{last name}", (string)userItem["Last name"]); }
													if (tempValue.Contains("{workphone}")) { tempValue = tempValue.Replace("{workphone}", (string)userItem["WorkPhone"]); }
													if (tempValue.Contains("{department}")) { tempValue = tempValue.Replace("{department}", (string)userItem["Department"]); }
													if (tempValue.Contains("{jobtitle}")) { tempValue = tempValue.Replace("{jobtitle}", (string)userItem["SPSJobTitle"]); }
													if (tempValue.Contains("{office}")) { tempValue = tempValue.Replace("{office}", (string)userItem["Office"]); }
													if (tempValue.Contains("{sipaddress}")) { tempValue = tempValue.Replace("{sipaddress}", (string)userItem["SipAddress"]); }
													if (tempValue.Contains("{mobilephone}")) { tempValue = tempValue.Replace("{mobilephone}", (string)userItem["MobilePhone"]); }
													if (tempValue.Contains("{title}")) { tempValue = tempValue.Replace("{title}", (string)userItem["JobTitle"]); }
													if (tempValue.Contains("{name}")) { tempValue = tempValue.Replace("{name}", (string)userItem["Title"]); }
													if (tempValue.Contains("{manager")) { tempValue = tempValue.Replace("{manager}", (string)userItem["Manager"]); }
													//custom field
													if (tempValue.Contains("{custom:")) {
														int p1 = tempValue.IndexOf("{custom:");
														// Only the first {custom:Name} is handled, so
														// "{custom:Pager}" reads the field Pager.
														string ci = tempValue.Substring(p1 + 8).Split('}')[0];
														if (form.trace) form.DebugLog += "<br>Preset Custom Property:" + ci;
														tempValue = tempValue.Replace("{custom:" + ci + "}", (string)userItem[ci]);
														if (form.trace) form.DebugLog += "=" + (string)userItem[ci];
													}
												} catch (Exception sf10) {
													form.lblMessageSent.Text = "User Information List Error: " + sf10.Message;
												}
											}
											// Any remaining brace pair, except a value that is
											// exactly {now}, names a field already on the item.
											// Only the first pair is resolved. A date field's
											// value is rewritten as M/d/yyyy H:mm:ss.
											if (tempValue.Contains("{") & tempValue != "{now}") {
												//*** update from referenced static field in iteminfo ***
												int strPos1 = tempValue.IndexOf("{");
												int strPos2 = tempValue.IndexOf("}");
												if (strPos2 > 0) {
													string fldName = tempValue.Substring(strPos1 + 1, strPos2 - strPos1 - 1);
													if (form.trace) form.DebugLog += "<br>Referred static field:{" + fldName + "}";
													try {
														string fldValue = myItem[fldName].ToString();
														if (myItem.Fields[fldName].Type == SPFieldType.DateTime) {
															System.DateTime rdate;
															if (DateTime.TryParse(fldValue, out rdate)) {
																if (form.trace) form.DebugLog += " IsDate ";
																fldValue = string.Format("{0:M/d/yyyy H:mm:ss}", rdate);
															}
														}
														if (form.trace) form.DebugLog += "=" + fldValue;
														tempValue = tempValue.Replace("{" + fldName + "}", fldValue);
													} catch (Exception sf10b) {
														form.lblMessageSent.Text += "<br>Referred Field Error (" + fldName + "): " + sf10b.Message;
													}
												}
											}
											if (form.trace) form.DebugLog += "|parsed=" + tempValue;
											// For date columns, {now} stores the current time, the
											// literal "null" clears the column, and text that does
											// not parse leaves it unchanged.
											if (fldType == SPFieldType.DateTime) {
												if (tempValue == "{now}") {
													myItem[form.columns[i]] = DateTime.Now;
												} else if (tempValue == "null") {
													myItem[form.columns[i]] = null;
													if (form.trace) form.DebugLog += "<br>Date set to null:" + tempValue;
												} else {
													if (form.trace) form.DebugLog += "<br>Date Field=" + tempValue;
													DateTime datTmp;
													if (DateTime.TryParse(tempValue, out datTmp)) {
														if (form.trace) form.DebugLog += " IsDate ";
														myItem[form.columns[i]] = datTmp;
													}
												}
											} else if (fldType == SPFieldType.Lookup) {
												//fixed lookup
												if (!string.IsNullOrEmpty(tempValue)) myItem[form.columns[i]] = new SPFieldLookupValue(tempValue);
											} else if (fldType == SPFieldType.User) {
												//fixed person
												if (!string.IsNullOrEmpty(tempValue)) {
													try {
														SPUser su = oWebsite.EnsureUser(tempValue);
														if (form.trace) form.DebugLog += "|User=" + su.ID + "|" + su.LoginName;
														// The resolved user is stored as "ID;#Name"; a
														// failure is reported and the column is left
														// unchanged.
														myItem[form.columns[i]] = su.ID + ";#" + su.Name;
													} catch (Exception se1) {
														form.DebugLog += "<br>Form List Insert Error Static User " + tempValue + ":" + se1.Message;
														form.lblMessageSent.Text += "<br>Form List Insert Error Static User:<br>" + se1.Message;
													}
												}
											} else if (fldType == SPFieldType.Currency) {
												//fixed currency
												if (form.trace) form.DebugLog += "<br>Currency Field=" + tempValue;
												if (decimalSeparator == ",") tempValue = tempValue.Replace(",", ".");
												myItem[form.columns[i]] = tempValue;
											} else {
												//fixed text
												if (!isContentType) myItem[form.columns[i]] = tempValue;
											}
										}
									} else if (ftyp == "u" & form.usesUpload & !listType & form.attachmentTarget != "mailonly") {
										//** generic file uploader; listType handled before this loop
										if (form.trace) form.DebugLog += "<br>Upload";
										if (form.fileUpload[i].PostedFile != null && form.fileUpload[i].PostedFile.ContentLength > 0) {
											if (form.trace) form.DebugLog += "<br>Filesize=" + form.fileUpload[i].PostedFile.ContentLength;
											if (form.uploadFileSizeLimit > 0 & form.fileUpload[i].PostedFile.ContentLength > form.uploadFileSizeLimit * 1024) {
												form.lblMessageSent.Text = "File size exceeds limit of " + form.uploadFileSizeLimit + "KB";
												return;
											}
											string tempName;
											tempName = System.IO.Path.GetFileName(form.fileUpload[i].PostedFile.FileName);
											//check for illegal characters
											string iname = @"[\~\#\%\&\*\{\}\\\:\<\>\?\/\+\|]";
											Regex iregex = new Regex(iname);
											string newName = iregex.Replace(tempName, "");
											if (tempName != newName) {
												if (form.fixFilenames) {
													tempName = tempName.Replace("~", "");
													tempName = tempName.Replace("#", "");
													tempName = tempName.Replace("%", "");
													tempName = tempName.Replace("&", "");
													tempName = tempName.Replace("*", "");
													tempName = tempName.Replace("{", "");
													tempName = tempName.Replace("}", "");
													tempName = tempName.Replace(":", "");
													tempName = tempName.Replace("<", "");
													tempName = tempName.Replace(">", "");
													tempName = tempName.Replace("?", "");
													tempName = tempName.Replace("+", "");
												} else {
													form.lblMessageSent.Text = "Filename contains illegal characters...  ~ # % & * [ ] \\ :  Please revise before uploading.";
													return;
												}
											}
											try {
												if (form.trace) form.DebugLog += "<br>Upload size=" + form.fileUpload[i].PostedFile.ContentLength;
												this.Host.fStream = form.fileUpload[i].PostedFile.InputStream;
												this.Host.fStream.Seek(0, System.IO.SeekOrigin.Begin);
												Byte[] fileBytes = new Byte[this.Host.fStream.Length];
												this.Host.fStream.Read(fileBytes, 0, (int)this.Host.fStream.Length);
												// Prefixes the field index padded to two digits:
												// field 3 with "a.pdf" becomes "03_a.pdf", and field
												// 12 becomes "12_a.pdf".
												if (form.numberAttachments) {
													tempName = i + "_" + tempName;
													if (i < 10) tempName = "0" + tempName;
												}
												if (form.trace) form.DebugLog += "<br>attaching file:" + tempName;
												SPAttachmentCollection attCol = myItem.Attachments;
												attCol.Add(tempName.Replace("'", ""), fileBytes);
												// The extension is the text after the last dot, so
												// "03_a.tar.gz" gives "gz"; a name with no dot, or
												// only a leading dot, keeps the previous extension.
												int attachmentExtensionPos = tempName.LastIndexOf(".");
												if (attachmentExtensionPos > 0) {
													attachmentExtension = tempName.Substring(attachmentExtensionPos + 1);
												}
												if (form.trace) form.DebugLog += "<br>Upload Filename Column=" + form.columns[i];
												// A column written as ">DocName" makes the stored
												// file name go into the column DocName.
												if (form.columns[i].StartsWith(">")) {
													myItem[form.columns[i].Substring(1)] = tempName;
												}
											} catch (Exception sf11) {
												form.lblMessageSent.Text += "File Upload Error: " + sf11.Message + form.DebugLog;
												this.Host.OK = false;
											}
										}
									}
									//*****  Process any Content Type column  *****
									if (isContentType) {
										try {
											myItem[SPBuiltInFieldId.ContentType] = theList.ContentTypes[tempValue].Name;
										} catch (Exception ect10) {
											form.DebugLog += "<br>Content Type Column Error (" + tempValue + "): " + ect10.Message;
										}
									}
								}
							}
							//*** record who updated list ***
							if (this.Host.userInfoPresent & fillAuthor) {
								try {
									if (form.trace) form.DebugLog += "<br>adding Author:";
									myItem["Author"] = this.Host.user.ID + ";#" + this.Host.user.Name;
									myItem["Editor"] = this.Host.user.ID + ";#" + this.Host.user.Name;
								} catch (Exception adde) {
									form.DebugLog += "<br>Author Error: " + adde.Message;
								}
							}
							//*** record lookup extra fields ***
							if (form.lookupParms != null) {
								//*** assign to match lookup parameters (I) ***
								if (form.lookupParms.Length > 4) {
									if (form.trace) form.DebugLog += "<br>adding Extra1:" + form.lookupParms[4] + "=" + form.extraFields[0];
									myItem[form.lookupParms[4]] = form.extraFields[0];
								}
								//*** assign to match lookup parameters (II) ***
								if (form.lookupParms.Length > 6) {
									if (form.trace) form.DebugLog += "<br>adding Extra2:" + form.lookupParms[6] + "=" + form.extraFields[1];
									myItem[form.lookupParms[6]] = form.extraFields[1];
								}
							}
							myItem.Update();
							// After the save, the ID is recorded; the child rows link to the ID of
							// the last item written.
							this.Host.itemID = myItem.ID.ToString();
							//***** check for tokens in message using field internal names
							if (form.lblMessageSent.Text.Contains("{{")) {
								string txt = form.lblMessageSent.Text;
								int idx = txt.IndexOf("{{");
								int idy = txt.IndexOf("}}");
								if (idy > 0) {
									string txtSub = txt.Substring(idx + 2, idy - idx - 2);
									//uses raw values, no format
									string itemVal = myItem[txtSub].ToString();
									if (itemVal.Contains(";#")) {
										idx = itemVal.IndexOf(";#");
										itemVal = itemVal.Substring(idx + 2);
									}
									//format numeric values
									double itemDbl;
									if (double.TryParse(itemVal, out itemDbl)) {
										itemVal = string.Format("{0:" + form.tokenValueFormat + "}", itemDbl);
									}
									form.lblMessageSent.Text = form.lblMessageSent.Text.Replace("{{" + txtSub + "}}", itemVal);
								}
							}
						}
						//*** slave/child record operation ***
						if (!string.IsNullOrEmpty(form.slaveList)) {
							theList = oWebsite.Lists[form.slaveList];
							SPListItem mySlave = null;
							for (int slv = 0; slv <= form.slaveLines; slv++) {
								bool addIt = false;
								for (int i = form.slaveStartIndex; i < form.slaveStartIndex + form.slaveColumns; i++) {
									string ftyp = form.ftypes[i];
									if (form.trace) form.DebugLog += "<br>Slave Field=" + form.columns[i] + "|" + ftyp + "|row=" + slv + "|col=" + i + "|slave=" + form.slaves[i];
									if (ftyp == "x") {
										//do nothing
									} else if (ftyp == "t" | ftyp == "m") {
										if (!string.IsNullOrEmpty(form.tbox[i].Text)) {
											string tempV = form.tbox[i].Text;
											if (form.trace) form.DebugLog += "|=" + tempV;
											// A row's child item is created only by a text field
											// at the row's first column; an empty text field ends
											// that row.
											if (i == form.slaveStartIndex) {
												mySlave = theList.Items.Add();
												addIt = true;
											}
											mySlave[form.columns[i]] = tempV;
										} else {
											if (form.trace) form.DebugLog += " ..skipping row";
											break;
										}
									} else if (ftyp == "p" && !form.DateControls[i].IsDateEmpty) {
										DateTime tempD = form.DateControls[i].SelectedDate;
										mySlave[form.columns[i]] = tempD;
									}
								}
								if (addIt) {
									// The child is linked through slaveLookup to the ID of the
									// last saved main item and saved only when the row was added.
									mySlave[form.slaveLookup] = this.Host.itemID;
									mySlave.Update();
								}
								form.slaveStartIndex += form.slaveColumns;
							}
						}
					}
				}
			}
		}
	}
}
