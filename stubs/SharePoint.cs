// Stand-in for the SharePoint server object model (Microsoft.SharePoint, .Utilities,
// .Administration): one in-memory site loaded from the site file that the appSetting
// "SiteFile" names (users, groups, lists with typed fields, items, views, terms). Items keep
// what is written, GetItems evaluates CAML, SendEmail goes through System.Net.Mail to the SMTP
// server that the appSetting "OutboundSmtpServer" names, and the signed-in user is the one whose
// login the appSetting "CurrentUserLogin" names (the sign-in stand-in). The form digest is a
// keyed hash of the signed-in user's login, under a key made anew for each loaded site.
// Called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public enum SPFieldType { Invalid, Integer, Text, Note, DateTime, Counter, Choice, Lookup, Boolean, Number, Currency, URL, Calculated, MultiChoice, User }

    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, DiscussionBoard = 108, PictureLibrary = 109 }

    [Flags]
    public enum SPBasePermissions : long { AddAndCustomizePages = 0x40000 }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid ContentType = new Guid("c042a256-787d-4a6f-8a8a-cf6ab767f12d");
    }

    public static class SPSecurity
    {
        [ThreadStatic] internal static bool Elevated;
        public delegate void CodeToRunElevated();
        /// <summary>
        /// This stub only sets a thread-static flag while the code runs, so that SPSite objects
        /// created inside act as the system account. SharePoint instead runs the code under the
        /// application pool identity.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code)
        {
            bool was = Elevated;
            Elevated = true;
            try { code(); }
            finally { Elevated = was; }
        }
    }

    /// <summary>The whole in-memory site, loaded once per application from the site file.</summary>
    internal class SiteData
    {
        static SiteData current;
        static readonly object loadLock = new object();
        internal readonly object Sync = new object();
        internal Guid SiteId = Guid.NewGuid(), WebId = Guid.NewGuid();
        readonly byte[] digestKey = Guid.NewGuid().ToByteArray();
        internal List<SPUser> Users = new List<SPUser>();
        internal List<SPGroup> Groups = new List<SPGroup>();
        internal List<SPList> Lists = new List<SPList>();
        internal Hashtable Properties = new Hashtable();
        internal Dictionary<Guid, string> Terms = new Dictionary<Guid, string>();
        internal readonly SPUser SystemAccount = new SPUser(1073741823, "SHAREPOINT\\system", "System Account", "");
        internal SPUser SignedIn { get { return FindUser(ConfigurationManager.AppSettings["CurrentUserLogin"]); } }

        internal static SiteData Current
        {
            get
            {
                lock (loadLock)
                {
                    if (current == null)
                    {
                        string file = ConfigurationManager.AppSettings["SiteFile"] ?? "~/App_Data/site.xml";
                        if (file.StartsWith("~") && HttpContext.Current != null)
                            file = HttpContext.Current.Server.MapPath(file);
                        current = Load(file);
                    }
                    return current;
                }
            }
        }

        internal static SiteData Load(string file)
        {
            SiteData site = new SiteData();
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement u in doc.SelectNodes("/site/users/user"))
            {
                SPUser user = new SPUser(int.Parse(u.GetAttribute("id")), u.GetAttribute("login"), u.GetAttribute("name"), u.GetAttribute("email"));
                user.CanCustomize = u.GetAttribute("customize") == "true";
                foreach (XmlAttribute a in u.Attributes)
                    user.Info[a.Name] = a.Value;
                site.Users.Add(user);
            }
            foreach (XmlElement g in doc.SelectNodes("/site/groups/group"))
            {
                SPGroup group = new SPGroup(int.Parse(g.GetAttribute("id")), g.GetAttribute("name"));
                foreach (XmlElement m in g.SelectNodes("member"))
                    group.Users.Add(site.Users.First(x => x.ID == int.Parse(m.GetAttribute("id"))));
                site.Groups.Add(group);
            }
            foreach (XmlElement t in doc.SelectNodes("/site/terms/term"))
                site.Terms[new Guid(t.GetAttribute("id"))] = t.GetAttribute("label");
            foreach (XmlElement l in doc.SelectNodes("/site/lists/list"))
            {
                SPList list = new SPList(site, l.GetAttribute("title"));
                if (l.HasAttribute("contenttypes"))
                    list.ContentTypeNames = new List<string>(l.GetAttribute("contenttypes").Split(','));
                if (l.HasAttribute("template"))
                    list.BaseTemplate = (SPListTemplateType)int.Parse(l.GetAttribute("template"));
                foreach (string builtIn in new[] { "ID:Counter", "Title:Text", "Created:DateTime", "Modified:DateTime", "Author:User", "Editor:User", "ContentType:Text" })
                    list.Fields.Add(new SPField(builtIn.Split(':')[0], (SPFieldType)Enum.Parse(typeof(SPFieldType), builtIn.Split(':')[1])));
                foreach (XmlElement f in l.SelectNodes("field"))
                {
                    SPFieldType type = (SPFieldType)Enum.Parse(typeof(SPFieldType), f.GetAttribute("type"));
                    SPField field = type == SPFieldType.Choice ? new SPFieldChoice() : type == SPFieldType.MultiChoice ? new SPFieldMultiChoice() : new SPField();
                    field.InternalName = f.GetAttribute("name");
                    field.Title = f.HasAttribute("title") ? f.GetAttribute("title") : field.InternalName;
                    field.Type = type;
                    field.LookupList = f.GetAttribute("list");
                    field.LookupField = f.HasAttribute("showfield") ? f.GetAttribute("showfield") : "Title";
                    if (field is SPFieldMultiChoice)
                        ((SPFieldMultiChoice)field).Choices.AddRange(f.GetAttribute("choices").Split(','));
                    list.Fields.Replace(field);
                }
                foreach (XmlElement v in l.SelectNodes("view"))
                    list.Views.Add(new SPView(v.GetAttribute("name"), v.InnerXml));
                foreach (XmlElement it in l.SelectNodes("item"))
                {
                    SPListItem item = list.Items.Add();
                    foreach (XmlAttribute a in it.Attributes)
                        item[a.Name] = a.Value;
                    item.Update();
                }
                site.Lists.Add(list);
            }
            return site;
        }

        /// <summary>The form digest of the signed-in user: what FormDigest writes and ValidateFormDigest expects back.</summary>
        internal string FormDigest()
        {
            using (HMACSHA256 mac = new HMACSHA256(digestKey))
                return Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes(SignedIn == null ? "" : SignedIn.LoginName)));
        }

        internal SPUser FindUser(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            foreach (SPUser u in Users)
                if (string.Equals(u.LoginName, key, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, key, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Name, key, StringComparison.OrdinalIgnoreCase))
                    return u;
            return null;
        }
    }

    public class SPContext
    {
        /// <summary>
        /// This stub builds a context even without a web request and caches it per request.
        /// SharePoint returns null when there is no SharePoint request context.
        /// </summary>
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext ctx = http == null ? null : http.Items[typeof(SPContext)] as SPContext;
                if (ctx == null)
                {
                    ctx = new SPContext();
                    ctx.Site = new SPSite("");
                    ctx.Site.User = ctx.Site.Data.SignedIn;
                    ctx.Web = ctx.Site.RootWeb;
                    if (http != null)
                        http.Items[typeof(SPContext)] = ctx;
                }
                return ctx;
            }
        }
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }

    public class SPUserToken
    {
        internal SPUser User;
        public override string ToString() { return "token:" + User.LoginName; }
    }

    public class SPSite : IDisposable
    {
        internal SiteData Data = SiteData.Current;
        /// <summary>Whom the site acts for: its token's user, else the system account inside RunWithElevatedPrivileges, else the signed-in user.</summary>
        internal SPUser User;
        /// <summary>
        /// The url, and the Guid of the next constructor, are ignored here: every SPSite opens the
        /// one in-memory site. SharePoint opens the site collection at that address and throws when
        /// there is none.
        /// </summary>
        public SPSite(string url) : this(url, null) { }
        public SPSite(Guid id) : this("", null) { }
        public SPSite(string url, SPUserToken token)
        {
            User = token != null ? token.User : SPSecurity.Elevated ? Data.SystemAccount : Data.SignedIn;
        }
        public Guid ID { get { return Data.SiteId; } }
        public string Url { get { return RootWeb.Url; } }
        public SPWeb RootWeb { get { return new SPWeb(this); } }
        public SPWeb OpenWeb() { return RootWeb; }
        /// <summary>
        /// The url and Guid are ignored and the root web is always returned. SharePoint opens the
        /// named subsite.
        /// </summary>
        public SPWeb OpenWeb(string url) { return RootWeb; }
        public SPWeb OpenWeb(Guid id) { return RootWeb; }
        /// <summary>
        /// Dispose does nothing in this stub. SharePoint's releases the site's unmanaged resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site) { Site = site; }
        internal SiteData Data { get { return Site.Data; } }
        public SPSite Site { get; private set; }
        public Guid ID { get { return Data.WebId; } }
        public bool AllowUnsafeUpdates { get; set; }
        public string Url
        {
            // This stub returns only the scheme and host of the current request. SharePoint gives
            // the web's full absolute URL, including its path.
            get { return HttpContext.Current == null ? "http://localhost" : HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority); }
        }
        public SPListCollection Lists { get { return new SPListCollection(Data.Lists, Site.User); } }
        public SPUser CurrentUser { get { return Site.User; } }
        public SPUserCollection SiteUsers { get { return new SPUserCollection(Data.Users); } }
        public SPUserCollection AllUsers { get { return SiteUsers; } }
        public SPGroupCollection SiteGroups { get { return new SPGroupCollection(Data.Groups); } }
        public Hashtable AllProperties { get { return Data.Properties; } }
        /// <summary>
        /// Update does nothing in this stub, so changes to AllProperties stay only in memory.
        /// SharePoint saves web changes to the content database on Update.
        /// </summary>
        public void Update() { }
        public void Dispose() { }

        /// <summary>
        /// In this stub an unknown name is never rejected: a new user is made with the next free ID
        /// and the text after the last '\' or '|' as its name. SharePoint must resolve the login
        /// and throws when it cannot.
        /// </summary>
        public SPUser EnsureUser(string logonName)
        {
            lock (Data.Sync)
            {
                SPUser user = Data.FindUser(logonName);
                if (user == null)
                {
                    string name = logonName.Substring(logonName.LastIndexOfAny(new[] { '\\', '|' }) + 1);
                    user = new SPUser(Data.Users.Max(u => u.ID) + 1, logonName, name, name.Contains("@") ? name : "");
                    Data.Users.Add(user);
                }
                return user;
            }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            SPUser user = CurrentUser;
            // In this stub, only AddAndCustomizePages is checked, against the user's customize
            // flag. Any other permission is granted to every known user, whereas SharePoint checks
            // each requested permission against the user's role assignments.
            return user != null && ((permissions & SPBasePermissions.AddAndCustomizePages) == 0 || user.CanCustomize);
        }

        public SPFolder GetFolder(string url)
        {
            return new SPFolder(Lists[url.Split('/')[0]]);
        }

        public SPList SiteUserInfoList
        {
            get
            {
                SPList list = new SPList(Data, "User Information List");
                foreach (SPUser u in Data.Users)
                {
                    SPListItem item = new SPListItem(list, u.ID);
                    item.Values["Title"] = u.Name;
                    foreach (KeyValuePair<string, string> kv in u.Info)
                        item.Values[kv.Key] = kv.Value;
                    list.Stored.Add(item.Values);
                }
                return list;
            }
        }
    }

    public class SPUser
    {
        internal bool CanCustomize;
        internal Dictionary<string, string> Info = new Dictionary<string, string>();
        internal SPUser(int id, string login, string name, string email) { ID = id; LoginName = login; Name = name; Email = email; }
        public int ID { get; private set; }
        public string LoginName { get; private set; }
        public string Name { get; private set; }
        public string Email { get; private set; }
        public SPUserToken UserToken { get { return new SPUserToken { User = this }; } }
    }

    public class SPGroup
    {
        internal SPGroup(int id, string name) { ID = id; Name = name; Users = new SPUserCollection(new List<SPUser>()); }
        public int ID { get; private set; }
        public string Name { get; private set; }
        public string LoginName { get { return Name; } }
        public SPUserCollection Users { get; private set; }
    }

    public class SPUserCollection : IEnumerable
    {
        List<SPUser> users;
        internal SPUserCollection(List<SPUser> users) { this.users = users; }
        internal void Add(SPUser user) { users.Add(user); }
        public SPUser this[string loginName]
        {
            get
            {
                SPUser u = users.FirstOrDefault(x => string.Equals(x.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (u == null) throw new SPException("User cannot be found.");
                return u;
            }
        }
        public SPUser GetByID(int id)
        {
            SPUser u = users.FirstOrDefault(x => x.ID == id);
            if (u == null) throw new SPException("User cannot be found.");
            return u;
        }
        public IEnumerator GetEnumerator() { return users.GetEnumerator(); }
    }

    public class SPGroupCollection : IEnumerable
    {
        List<SPGroup> groups;
        internal SPGroupCollection(List<SPGroup> groups) { this.groups = groups; }
        public SPGroup this[string name]
        {
            get
            {
                SPGroup g = groups.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (g == null) throw new SPException("Group cannot be found.");
                return g;
            }
        }
        public SPGroup GetByID(int id)
        {
            SPGroup g = groups.FirstOrDefault(x => x.ID == id);
            if (g == null) throw new SPException("Group cannot be found.");
            return g;
        }
        public IEnumerator GetEnumerator() { return groups.GetEnumerator(); }
    }

    public class SPListCollection
    {
        List<SPList> lists;
        SPUser user;
        internal SPListCollection(List<SPList> lists, SPUser user) { this.lists = lists; this.user = user; }
        public SPList this[string title]
        {
            get
            {
                SPList l = lists.FirstOrDefault(x => string.Equals(x.Title, title, StringComparison.OrdinalIgnoreCase));
                if (l == null) throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + SPContext.Current.Web.Url + "'.");
                return l.For(user);
            }
        }
    }

    public class SPList
    {
        internal SiteData Data;
        internal List<Dictionary<string, object>> Stored = new List<Dictionary<string, object>>();
        internal int[] NextId = { 1 };
        internal SPUser User;
        /// <summary>The list as a site that acts for user reaches it: the same items, fields and ID counter; items written through it are written as user.</summary>
        internal SPList For(SPUser user)
        {
            SPList copy = (SPList)MemberwiseClone();
            copy.User = user;
            return copy;
        }
        internal SPList(SiteData data, string title)
        {
            Data = data; Title = title; ID = Guid.NewGuid();
            BaseTemplate = SPListTemplateType.GenericList;
            Fields = new SPFieldCollection(); Views = new SPViewCollection();
        }
        public string Title { get; private set; }
        public Guid ID { get; private set; }
        public SPListTemplateType BaseTemplate { get; internal set; }
        public SPFieldCollection Fields { get; private set; }
        public SPViewCollection Views { get; private set; }
        public string ParentWebUrl { get { return "/"; } }
        internal List<string> ContentTypeNames = new List<string> { "Item" };
        public SPContentTypeCollection ContentTypes { get { return new SPContentTypeCollection(ContentTypeNames); } }

        public SPListItemCollection Items
        {
            get
            {
                lock (Data.Sync)
                    return new SPListItemCollection(this, Stored.Select(v => new SPListItem(this, v)).ToList());
            }
        }

        public SPListItem GetItemById(int id) { return Items.GetItemById(id); }

        /// <summary>
        /// In this stub, only the Where part and RowLimit are applied. OrderBy and ViewFields are
        /// ignored, so items come back in stored order, whereas SharePoint sorts by OrderBy.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            List<SPListItem> found = Caml.Filter(Items.Cast<SPListItem>(), query.Query);
            if (query.RowLimit > 0)
                found = found.Take((int)query.RowLimit).ToList();
            return new SPListItemCollection(this, found);
        }

        public SPListItemCollection GetItems(SPView view)
        {
            return new SPListItemCollection(this, Caml.Filter(Items.Cast<SPListItem>(), view.Query));
        }
    }

    public class SPContentType
    {
        public string Name { get; internal set; }
    }

    public class SPContentTypeCollection
    {
        List<string> names;
        internal SPContentTypeCollection(List<string> names) { this.names = names; }
        public SPContentType this[string name]
        {
            get
            {
                string found = names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (found == null) throw new ArgumentException("Content type '" + name + "' is not in the list.");
                return new SPContentType { Name = found };
            }
        }
    }

    public class SPView
    {
        internal SPView(string title, string query) { Title = title; Query = query; }
        public string Title { get; private set; }
        public string Query { get; private set; }
    }

    public class SPViewCollection
    {
        List<SPView> views = new List<SPView>();
        internal void Add(SPView view) { views.Add(view); }
        public SPView this[string title]
        {
            get
            {
                SPView v = views.FirstOrDefault(x => string.Equals(x.Title, title, StringComparison.OrdinalIgnoreCase));
                if (v == null) throw new ArgumentException("View '" + title + "' does not exist.");
                return v;
            }
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public string ViewFields { get; set; }
    }

    /// <summary>Evaluates the Where part of a CAML query against items.</summary>
    internal static class Caml
    {
        internal static List<SPListItem> Filter(IEnumerable<SPListItem> items, string query)
        {
            if (string.IsNullOrEmpty(query))
                return items.ToList();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Query>" + query + "</Query>");
            XmlElement where = doc.DocumentElement.SelectSingleNode("Where") as XmlElement;
            if (where == null || where.FirstChild == null)
                return items.ToList();
            return items.Where(i => Matches(i, (XmlElement)where.FirstChild)).ToList();
        }

        static bool Matches(SPListItem item, XmlElement cond)
        {
            if (cond.Name == "And" || cond.Name == "Or")
            {
                bool a = Matches(item, (XmlElement)cond.ChildNodes[0]), b = Matches(item, (XmlElement)cond.ChildNodes[1]);
                return cond.Name == "And" ? a && b : a || b;
            }
            XmlElement fieldRef = (XmlElement)cond.SelectSingleNode("FieldRef");
            object raw = item.Fields.Contains(fieldRef.GetAttribute("Name")) ? item[fieldRef.GetAttribute("Name")] : null;
            string have = raw == null ? "" : raw is DateTime ? ((DateTime)raw).ToString("o") : Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (fieldRef.GetAttribute("LookupId") != "TRUE" && have.Contains(";#"))
                have = have.Substring(have.IndexOf(";#") + 2).Trim(';', '#');
            if (cond.Name == "IsNull") return have == "";
            if (cond.Name == "IsNotNull") return have != "";
            XmlElement value = (XmlElement)cond.SelectSingleNode("Value");
            string want = value.InnerText;
            if (cond.Name == "Contains") return have.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
            if (cond.Name == "BeginsWith") return have.StartsWith(want, StringComparison.OrdinalIgnoreCase);
            int cmp;
            string type = value.GetAttribute("Type");
            double x, y;
            DateTime d1, d2;
            if ((type == "Number" || type == "Counter" || type == "Integer" || type == "Currency") && double.TryParse(have, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                cmp = x.CompareTo(y);
            else if (type == "DateTime" && DateTime.TryParse(have, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d1) && DateTime.TryParse(want, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d2))
                cmp = d1.CompareTo(d2);
            else
                cmp = string.Compare(have, want, StringComparison.OrdinalIgnoreCase);
            switch (cond.Name)
            {
                case "Eq": return cmp == 0;
                case "Neq": return cmp != 0;
                case "Gt": return cmp > 0;
                case "Geq": return cmp >= 0;
                case "Lt": return cmp < 0;
                case "Leq": return cmp <= 0;
            }
            throw new SPException("Unsupported CAML element: " + cond.Name);
        }
    }

    public class SPField
    {
        internal SPField() { }
        internal SPField(string name, SPFieldType type) { InternalName = Title = name; Type = type; }
        public string InternalName { get; internal set; }
        public string Title { get; internal set; }
        public SPFieldType Type { get; internal set; }
        internal string LookupList, LookupField;
    }

    public class SPFieldMultiChoice : SPField
    {
        public StringCollection Choices { get; private set; }
        internal SPFieldMultiChoice() { Choices = new StringCollection(); }
    }

    public class SPFieldChoice : SPFieldMultiChoice { }

    public class SPFieldCollection
    {
        List<SPField> fields = new List<SPField>();
        internal void Add(SPField field) { fields.Add(field); }
        internal void Replace(SPField field)
        {
            fields.RemoveAll(f => f.InternalName == field.InternalName);
            fields.Add(field);
        }
        internal SPField Find(string name)
        {
            return fields.FirstOrDefault(f => f.InternalName == name) ?? fields.FirstOrDefault(f => f.Title == name);
        }
        public bool Contains(string name) { return Find(name) != null; }
        public SPField this[string name]
        {
            get
            {
                SPField f = Find(name);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range. (field '" + name + "')");
                return f;
            }
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        SPList list;
        List<SPListItem> items;
        internal SPListItemCollection(SPList list, List<SPListItem> items) { this.list = list; this.items = items; }
        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }
        public SPListItem Add() { return new SPListItem(list, 0); }
        public SPListItem GetItemById(int id)
        {
            SPListItem item = items.FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPListItem
    {
        SPList list;
        Dictionary<string, object> stored;
        internal Dictionary<string, object> Values;
        HashSet<string> written = new HashSet<string>();

        internal SPListItem(SPList list, int id)
        {
            this.list = list;
            Values = new Dictionary<string, object>();
            if (id > 0) Values["ID"] = id;
            Attachments = new SPAttachmentCollection();
        }

        internal SPListItem(SPList list, Dictionary<string, object> stored) : this(list, 0)
        {
            this.stored = stored;
            Values = new Dictionary<string, object>(stored);
            if (stored.ContainsKey("__Attachments"))
                Attachments = (SPAttachmentCollection)stored["__Attachments"];
        }

        public int ID { get { return Values.ContainsKey("ID") ? (int)Values["ID"] : 0; } }
        public SPFieldCollection Fields { get { return list.Fields; } }
        public SPAttachmentCollection Attachments { get; private set; }

        public object this[Guid fieldId]
        {
            get { return this["ContentType"]; }
            set { this["ContentType"] = value; }
        }

        public object this[string name]
        {
            get
            {
                SPField f = Fields[name];
                object v;
                return Values.TryGetValue(f.InternalName, out v) ? v : null;
            }
            set
            {
                SPField f = Fields[name];
                written.Add(f.InternalName);
                if (value == null || (value is string && (string)value == "" && f.Type != SPFieldType.Text && f.Type != SPFieldType.Note))
                    Values.Remove(f.InternalName);
                else
                    Values[f.InternalName] = Convert(f, value);
            }
        }

        object Convert(SPField f, object value)
        {
            string text = value is DateTime ? null : value.ToString();
            switch (f.Type)
            {
                case SPFieldType.Number:
                case SPFieldType.Currency:
                    return value is string ? double.Parse(text, CultureInfo.InvariantCulture) : System.Convert.ToDouble(value);
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                    return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case SPFieldType.DateTime:
                    return value is DateTime ? value : DateTime.Parse(text);
                case SPFieldType.MultiChoice:
                    return new SPFieldMultiChoiceValue(text.StartsWith(";#") ? text : ";#" + text + ";#").ToString();
                case SPFieldType.Lookup:
                    SPFieldLookupValue lv = new SPFieldLookupValue(text);
                    if (lv.LookupValue == "" && !string.IsNullOrEmpty(f.LookupList))
                    {
                        object shown = list.Data.Lists.First(l => l.Title == f.LookupList).GetItemById(lv.LookupId)[f.LookupField];
                        lv = new SPFieldLookupValue(lv.LookupId, shown == null ? "" : shown.ToString());
                    }
                    return lv.ToString();
                case SPFieldType.User:
                    if (value is SPFieldUserValueCollection || value is SPFieldUserValue)
                        return text;
                    int id;
                    if (!text.Contains(";#") && !int.TryParse(text, out id))
                        text = new SPWeb(new SPSite("")).EnsureUser(text).ID + ";#" + text;
                    return text;
                case SPFieldType.Calculated:
                    throw new SPException("Calculated field '" + f.InternalName + "' cannot be written.");
                default:
                    return text;
            }
        }

        public void Update()
        {
            lock (list.Data.Sync)
            {
                Values["Modified"] = DateTime.Now;
                if (list.User != null)
                {
                    string user = list.User.ID + ";#" + list.User.Name;
                    if (stored == null && !written.Contains("Author")) Values["Author"] = user;
                    if (!written.Contains("Editor")) Values["Editor"] = user;
                }
                if (stored == null)
                {
                    Values["ID"] = list.NextId[0]++;
                    if (!Values.ContainsKey("Created")) Values["Created"] = DateTime.Now;
                    stored = new Dictionary<string, object>();
                    list.Stored.Add(stored);
                }
                stored.Clear();
                foreach (KeyValuePair<string, object> kv in Values)
                    stored[kv.Key] = kv.Value;
                stored["__Attachments"] = Attachments;
            }
        }

        public void Delete()
        {
            lock (list.Data.Sync)
                list.Stored.Remove(stored);
        }
    }

    public class SPAttachmentCollection : IEnumerable
    {
        internal Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public void Add(string leafName, byte[] data) { Files[leafName] = data; }
        public IEnumerator GetEnumerator() { return Files.Keys.GetEnumerator(); }
    }

    public class SPFolder
    {
        SPList list;
        internal SPFolder(SPList list) { this.list = list; Files = new SPFileCollection(list); }
        public SPFileCollection Files { get; private set; }
    }

    public class SPFileCollection
    {
        SPList list;
        internal SPFileCollection(SPList list) { this.list = list; }
        /// <summary>
        /// In this stub, the file is stored as an attachment of a list item whose Title is the file
        /// name. SharePoint adds a document to the folder of the library.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            SPListItem item = list.Items.Cast<SPListItem>().FirstOrDefault(i => (string)i["Title"] == urlOfFile);
            if (item != null && !overwrite)
                throw new SPException("A file with the name " + urlOfFile + " already exists.");
            item = item ?? list.Items.Add();
            item["Title"] = urlOfFile;
            item.Attachments.Add(urlOfFile, file);
            item.Update();
            return new SPFile { Item = item };
        }
    }

    public class SPFile
    {
        public SPListItem Item { get; internal set; }
    }

    public class SPFieldMultiChoiceValue
    {
        List<string> values = new List<string>();
        public SPFieldMultiChoiceValue() { }
        public SPFieldMultiChoiceValue(string fieldValue)
        {
            values.AddRange(fieldValue.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
        }
        public void Add(string value) { values.Add(value); }
        public int Count { get { return values.Count; } }
        public string this[int index] { get { return values[index]; } }
        public override string ToString() { return values.Count == 0 ? "" : ";#" + string.Join(";#", values) + ";#"; }
    }

    public class SPFieldLookupValue
    {
        public SPFieldLookupValue(int id, string value) { LookupId = id; LookupValue = value; }
        public SPFieldLookupValue(string fieldValue)
        {
            string[] parts = fieldValue.Split(new[] { ";#" }, 2, StringSplitOptions.None);
            LookupId = int.Parse(parts[0]);
            LookupValue = parts.Length > 1 ? parts[1] : "";
        }
        public int LookupId { get; private set; }
        public string LookupValue { get; private set; }
        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public class SPFieldUserValue
    {
        public SPFieldUserValue(SPWeb web, int id, string value) { LookupId = id; LookupValue = value; }
        public int LookupId { get; private set; }
        public string LookupValue { get; private set; }
        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>
        /// This stub always returns true or throws, and it sends through the SMTP server from the
        /// OutboundSmtpServer app setting, ignoring web. SharePoint reports a failed send by
        /// returning false.
        /// </summary>
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            MailMessage mail = new MailMessage();
            mail.From = new MailAddress(messageHeaders["from"]);
            foreach (string key in new[] { "to", "cc", "bcc" })
            {
                if (string.IsNullOrEmpty(messageHeaders[key]))
                    continue;
                MailAddressCollection target = key == "to" ? mail.To : key == "cc" ? mail.CC : mail.Bcc;
                foreach (string address in messageHeaders[key].Replace(',', ';').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    target.Add(new MailAddress(address.Trim()));
            }
            mail.Subject = messageHeaders["subject"];
            mail.IsBodyHtml = messageHeaders["content-type"] == "text/html";
            mail.Body = messageBody;
            foreach (string key in messageHeaders.Keys)
                if (key.StartsWith("x-") || key == "importance")
                    mail.Headers[key] = messageHeaders[key];
            using (SmtpClient smtp = new SmtpClient(ConfigurationManager.AppSettings["OutboundSmtpServer"]))
                smtp.Send(mail);
            return true;
        }

        public static bool ValidateFormDigest()
        {
            HttpRequest request = HttpContext.Current.Request;
            return request.HttpMethod == "POST" && request.Form["__REQUESTDIGEST"] == SiteData.Current.FormDigest();
        }

        public static SPListItem CreateNewDiscussion(SPListItemCollection items, string title)
        {
            SPListItem item = items.Add();
            item["Title"] = title;
            return item;
        }

        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPServer
    {
        public string Address { get { return ConfigurationManager.AppSettings["OutboundSmtpServer"]; } }
    }

    public class SPOutboundMailServiceInstance
    {
        public SPServer Server { get { return new SPServer(); } }
    }

    public class SPAdministrationWebApplication
    {
        public static SPAdministrationWebApplication Local { get { return new SPAdministrationWebApplication(); } }
        public SPOutboundMailServiceInstance OutboundMailServiceInstance { get { return new SPOutboundMailServiceInstance(); } }
    }

    /// <summary>The stand-in farm: a SharePoint 2016 build.</summary>
    public class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }
        public Version BuildVersion { get { return new Version(16, 0, 4351, 1000); } }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    /// <summary>Only imported by the web part; one type so that the using compiles.</summary>
    public class SPWorkflow { }
}

namespace Microsoft.SharePoint.MobileControls
{
    /// <summary>Only imported by the web part; one type so that the using compiles.</summary>
    public class SPMobileControl { }
}
