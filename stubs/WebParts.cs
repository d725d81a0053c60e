// Stand-in for the parts of the ASP.NET web part framework that Mono's System.Web lacks or leaves
// unimplemented (WebPart.Direction and SetPersonalizationDirty throw, no CreateEditorParts, no
// WebPartManager, WebPartDisplayMode or ConnectionConsumerAttribute). Defined in the framework's
// own namespace, so it wins over Mono's types (CS0436); Mono's EditorPart, attributes and
// IWebPartField stay in use. Personalization is kept per page and part in App_Data.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace System.Web.UI.WebControls.WebParts
{
    /// <summary>
    /// Each part records its [Personalizable] property values as text in its own OnInit, before the
    /// manager overwrites them from the saved file, so the recorded values are the markup's. The
    /// manager must have run its OnInit first to be found through Page.Items; otherwise a part
    /// neither restores nor saves.
    /// </summary>
    public abstract class WebPart : Panel, INamingContainer
    {
        Dictionary<string, string> markupValues = new Dictionary<string, string>();

        public virtual EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection();
        }

        internal IEnumerable<PropertyInfo> PersonalizableProperties()
        {
            foreach (PropertyInfo p in GetType().GetProperties())
                if (p.CanWrite && p.IsDefined(typeof(PersonalizableAttribute), true))
                    yield return p;
        }

        internal static string ToText(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(Type type, string text)
        {
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        protected override void OnInit(EventArgs e)
        {
            foreach (PropertyInfo p in PersonalizableProperties())
                markupValues[p.Name] = ToText(p.GetValue(this, null));
            WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(Page);
            if (wpm != null)
                wpm.Restore(this);
            base.OnInit(e);
        }

        /// <summary>Saves the [Personalizable] properties that differ from the page's markup.</summary>
        protected void SetPersonalizationDirty()
        {
            // ASP.NET's WebPart only marks its personalization dirty for the framework to save
            // later; this one writes the differing values to the file at once, and does nothing
            // when the page has no manager.
            WebPartManager wpm = WebPartManager.GetCurrentWebPartManager(Page);
            if (wpm == null)
                return;
            Dictionary<string, string> changed = new Dictionary<string, string>();
            foreach (PropertyInfo p in PersonalizableProperties())
            {
                string text = ToText(p.GetValue(this, null));
                if (text != markupValues[p.Name])
                    changed[p.Name] = text;
            }
            wpm.Save(this, changed);
        }
    }

    public class WebPartDisplayMode
    {
        public WebPartDisplayMode(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// The page's web part manager: holds the display mode, restores and saves the parts'
    /// personalization (App_Data/personalization.xml) and, in edit mode, shows the tool pane with
    /// the editor parts of the parts on its page.
    /// </summary>
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
        public static readonly WebPartDisplayMode DesignDisplayMode = new WebPartDisplayMode("Design");
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");
        static readonly object fileLock = new object();

        public WebPartManager() { DisplayMode = BrowseDisplayMode; }

        public WebPartDisplayMode DisplayMode { get; set; }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            // A null page gives null here, where ASP.NET throws ArgumentNullException.
            return page == null ? null : page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        protected override void OnInit(EventArgs e)
        {
            Page.Items[typeof(WebPartManager)] = this;
            base.OnInit(e);
        }

        string FilePath { get { return Context.Server.MapPath("~/App_Data/personalization.xml"); } }

        string Key(WebPart part) { return Page.AppRelativeVirtualPath + "|" + part.ID; }

        XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(FilePath))
                doc.Load(FilePath);
            else
                doc.AppendChild(doc.CreateElement("personalization"));
            return doc;
        }

        XmlElement PartElement(XmlDocument doc, WebPart part)
        {
            foreach (XmlElement el in doc.DocumentElement.ChildNodes)
                if (el.GetAttribute("key") == Key(part))
                    return el;
            return null;
        }

        internal void Restore(WebPart part)
        {
            XmlElement el;
            lock (fileLock)
                el = PartElement(Load(), part);
            if (el == null)
                return;
            foreach (PropertyInfo p in part.PersonalizableProperties())
            {
                XmlElement v = el.SelectSingleNode("property[@name='" + p.Name + "']") as XmlElement;
                if (v != null)
                    p.SetValue(part, WebPart.FromText(p.PropertyType, v.InnerText), null);
            }
        }

        internal void Save(WebPart part, Dictionary<string, string> values)
        {
            lock (fileLock)
            {
                XmlDocument doc = Load();
                XmlElement el = PartElement(doc, part);
                if (el != null)
                    doc.DocumentElement.RemoveChild(el);
                el = doc.CreateElement("part");
                el.SetAttribute("key", Key(part));
                foreach (KeyValuePair<string, string> kv in values)
                {
                    XmlElement v = doc.CreateElement("property");
                    v.SetAttribute("name", kv.Key);
                    v.InnerText = kv.Value;
                    el.AppendChild(v);
                }
                doc.DocumentElement.AppendChild(el);
                doc.Save(FilePath);
            }
        }

        /// <summary>The tool pane: Mono's EditorPart refuses to run outside an editor zone, so the manager draws them itself.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if (DisplayMode != EditDisplayMode)
                return;
            writer.Write("<div class='toolpane'>");
            foreach (WebPart part in FindParts(Page))
                foreach (EditorPart editor in part.CreateEditorParts())
                    editor.RenderControl(writer);
            writer.Write("</div>");
        }

        static IEnumerable<WebPart> FindParts(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is WebPart)
                    yield return (WebPart)c;
                else
                    foreach (WebPart p in FindParts(c))
                        yield return p;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName) { DisplayName = displayName; }
        public ConnectionConsumerAttribute(string displayName, string id) { DisplayName = displayName; ID = id; }
        public string DisplayName { get; private set; }
        public string ID { get; private set; }
        public bool AllowsMultipleConnections { get; set; }
    }
}
