/*
 * Runs the example web application as a separate process for integration tests, together with an
 * in-process SMTP listener that captures the mail it sends. ExampleHost copies the example
 * directory to a temporary folder and points its web.config at the listener. It then starts the
 * site on a free port and warms it with a first request, and it stops and deletes everything in
 * Dispose. Browser drives pages over one cookie-keeping HttpClient, posting each page back with
 * its hidden fields plus the part's values. SmtpSink serves each connection on its own background
 * thread and stores messages under a lock so Find can poll them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CyraTia.Tests
{
    /// <summary>
    /// The example host as README starts it, run from a copy of example/ with an SMTP listener of
    /// the test on the port that web.config names. Tests add pages of their own to the copy.
    /// </summary>
    public sealed class ExampleHost : IDisposable
    {
        /// <summary>
        /// Root of the temporary copy, unique per host through a GUID; Page and Item write their
        /// extra pages here.
        /// </summary>
        public readonly string Dir;
        public readonly int Port;
        public readonly SmtpSink Smtp;
        /// <summary>
        /// Static, so page numbers keep counting across hosts in one process; Interlocked keeps
        /// names distinct even when tests run in parallel.
        /// </summary>
        static int pageCounter;

        public ExampleHost()
        {
            // Resolves four directory levels above the test assembly's output directory.
            string example = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example"));
            Dir = Path.Combine(Path.GetTempPath(), "cyratia-host-" + Guid.NewGuid().ToString("N"));
            Copy(example, Dir);
            // Removes stored personalization so each run starts from the copy's markup alone.
            File.Delete(Path.Combine(Dir, "App_Data/personalization.xml"));
            Smtp = new SmtpSink();
            string config = Path.Combine(Dir, "web.config");
            // Only the exact text port="2525" is rewritten; if web.config spells it differently,
            // mail goes to the configured port and Find sees nothing.
            File.WriteAllText(config, File.ReadAllText(config).Replace("port=\"2525\"", "port=\"" + Smtp.Port + "\""));
            Port = FreePort();
            // Run asserts exit code 0, so a failing start script fails the fixture and every test
            // in the collection.
            Run("bash", Path.Combine(Dir, "start") + " " + Port);
            // the pages referenced below compile on their first request
            Get("/Default.aspx");
        }

        /// <summary>
        /// Recursive copy that skips every directory named .run, at any depth.
        /// </summary>
        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                if (Path.GetFileName(d) != ".run")
                    Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is released at once for the
        /// start script to use; ports above 50000 are rejected by trying again.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port > 50000 ? FreePort() : port;
        }

        /// <summary>
        /// Stdout is read to the end before WaitForExit so a child that fills the pipe cannot
        /// block.
        /// </summary>
        static void Run(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        public string Url(string path) { return "http://127.0.0.1:" + Port + path; }

        /// <summary>
        /// Uses a fresh Browser, so no cookies carry over between these internal requests.
        /// </summary>
        string Get(string path) { return new Browser(this).Get(path); }

        /// <summary>Writes a page like Default.aspx whose web part has the given properties; returns its path.</summary>
        public string Page(params string[] properties)
        {
            // For example "/page3.aspx"; the leading slash is dropped when building the file path.
            string name = "/page" + Interlocked.Increment(ref pageCounter) + ".aspx";
            string markup = File.ReadAllText(Path.Combine(Dir, "Default.aspx"));
            string part = "<ae:RalsaNex ID=\"QuickForm\" runat=\"server\"";
            // Properties come as name, value pairs; a trailing unpaired name is ignored, and
            // values are HTML-encoded for the attribute. Page("Layout", "Vertical") yields
            // <ae:RalsaNex ID="QuickForm" runat="server" Layout="Vertical" />.
            for (int i = 0; i + 1 < properties.Length; i += 2)
                part += " " + properties[i] + "=\"" + WebUtility.HtmlEncode(properties[i + 1]) + "\"";
            // The lazy Singleline pattern spans line breaks up to the first "/>" of each RalsaNex
            // tag; "$" is doubled because Regex.Replace treats it as a substitution marker.
            markup = Regex.Replace(markup, "<ae:RalsaNex .*?/>", part.Replace("$", "$$") + " />", RegexOptions.Singleline);
            File.WriteAllText(Path.Combine(Dir, name.Substring(1)), markup);
            return name;
        }

        /// <summary>The values of an item of the in-memory site, read by a page of the test; empty when there is no such item.</summary>
        public Dictionary<string, string> Item(string list, int id)
        {
            string dump = Path.Combine(Dir, "dump.aspx");
            // Written once per host; the page runs inside the site and prints Name=value lines for
            // a fixed list of fields, dates in sortable "s" form, and one attachment= line per
            // attachment.
            if (!File.Exists(dump))
                File.WriteAllText(dump, @"<%@ Page Language=""C#"" %><%
                    foreach (Microsoft.SharePoint.SPListItem item in Microsoft.SharePoint.SPContext.Current.Web.Lists[Request[""list""]].Items)
                    {
                        if (item.ID != int.Parse(Request[""id""])) continue;
                        foreach (string f in new[] { ""Title"", ""Email"", ""Amount"", ""Due"", ""Category"", ""Options"", ""Priority"", ""Department"", ""Owner"", ""Status"", ""Page"", ""Source"", ""Ticket"", ""Author"", ""Body"" })
                        {
                            object v = item.Fields.Contains(f) ? item[f] : null;
                            Response.Write(f + ""="" + (v is DateTime ? ((DateTime)v).ToString(""s"") : v) + ""\n"");
                        }
                        foreach (string a in item.Attachments) Response.Write(""attachment="" + a + ""\n"");
                    } %>");
            // list and id go into the query unencoded.
            string text = Get("/dump.aspx?list=" + list + "&id=" + id);
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Splits at the first '=', so values may contain '='; repeated keys keep the last
            // line, so of several attachments only the last remains. A missing item yields an
            // empty dictionary.
            foreach (string line in text.Split('\n').Where(l => l.Contains("=")))
                values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            return values;
        }

        public void Dispose()
        {
            // The site is stopped before the listener it mails to, and deletion errors are
            // swallowed so cleanup cannot fail the run.
            Run("bash", Path.Combine(Dir, "stop"));
            Smtp.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// One ExampleHost is shared by every test class marked [Collection("host")], and xUnit does
    /// not run those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<ExampleHost> { }

    /// <summary>What a user's browser does: GET a page, post its form back with the view state.</summary>
    public sealed class Browser
    {
        readonly ExampleHost host;
        readonly HttpClient client;
        public string Html = "";
        public HttpStatusCode Status;
        public string Location;
        /// <summary>
        /// Post targets the path of the last Get, so a page must be fetched before it is posted.
        /// </summary>
        string lastPath;

        public Browser(ExampleHost host)
        {
            this.host = host;
            // The cookie container keeps the session between Get and Post; automatic redirects are
            // off so a redirect shows up in Status and Location.
            client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
            // Generous because pages compile on their first request.
            client.Timeout = TimeSpan.FromMinutes(3);
        }

        public string Get(string path)
        {
            lastPath = path;
            return Read(client.GetAsync(host.Url(path)).Result);
        }

        /// <summary>
        /// Every request goes through here, replacing Status, Location and Html with the latest
        /// response.
        /// </summary>
        string Read(HttpResponseMessage response)
        {
            Status = response.StatusCode;
            Location = response.Headers.Location == null ? null : response.Headers.Location.ToString();
            Html = response.Content.ReadAsStringAsync().Result;
            return Html;
        }

        /// <summary>The hidden inputs of the page, as the browser would post them.</summary>
        public Dictionary<string, string> Hidden()
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Only inputs whose markup contains type="hidden" in double quotes are picked up;
            // values are HTML-decoded because the page renders them encoded, and a missing value
            // posts as empty.
            foreach (Match m in Regex.Matches(Html, "<input[^>]*type=\"hidden\"[^>]*>"))
            {
                Match name = Regex.Match(m.Value, "name=\"([^\"]*)\""), value = Regex.Match(m.Value, "value=\"([^\"]*)\"");
                if (name.Success)
                    fields[name.Groups[1].Value] = value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : "";
            }
            return fields;
        }

        /// <summary>Posts the page back: its hidden fields, the given "name", "value" pairs of the part (QuickForm$ is added) and a submit.</summary>
        public string Post(string button, params string[] values)
        {
            return PostWithFile(button, null, null, values);
        }

        public string PostWithFile(string button, string fileField, byte[] file, params string[] values)
        {
            Dictionary<string, string> fields = Hidden();
            for (int i = 0; i + 1 < values.Length; i += 2)
                fields[values[i].StartsWith("__") ? values[i] : "QuickForm$" + values[i]] = values[i + 1];
            if (button != null)
                fields["QuickForm$" + button] = "x";
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (KeyValuePair<string, string> kv in fields)
                content.Add(new StringContent(kv.Value, Encoding.UTF8), kv.Key);
            if (fileField != null)
                content.Add(new ByteArrayContent(file), "QuickForm$" + fileField, "note.txt");
            return Read(client.PostAsync(host.Url(lastPath), content).Result);
        }

        /// <summary>The completion or error message of the form.</summary>
        public string Message
        {
            // Inner text of the message span, spanning line breaks; null when the span is absent.
            get { Match m = Regex.Match(Html, "id=\"QuickForm_lblMessageSent\">(.*?)</span>", RegexOptions.Singleline); return m.Success ? m.Groups[1].Value : null; }
        }

        /// <summary>
        /// First word after "code=" in the page; empty string when there is none.
        /// </summary>
        public string CaptchaCode { get { return Regex.Match(Html, "code=(\\w+)").Groups[1].Value; } }
    }

    /// <summary>An SMTP listener that keeps every message it is given.</summary>
    public sealed class SmtpSink : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<string> messages = new List<string>();
        public readonly int Port;

        public SmtpSink()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Background threads do not keep the test process alive.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            try
            {
                // The loop ends only through a SocketException, which Dispose triggers by stopping
                // the listener during a pending accept.
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }

        /// <summary>
        /// Minimal SMTP dialogue: greeting 220, QUIT answered 221 and closed, DATA answered 354 and
        /// read up to a lone ".", everything else answered 250. Commands match case-insensitively.
        /// </summary>
        void Serve(TcpClient c)
        {
            using (c)
            using (NetworkStream s = c.GetStream())
            using (StreamReader r = new StreamReader(s, Encoding.ASCII))
            using (StreamWriter w = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                w.WriteLine("220 sink");
                StringBuilder envelope = new StringBuilder();
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    string cmd = line.ToUpperInvariant();
                    if (cmd.StartsWith("DATA"))
                    {
                        w.WriteLine("354 go");
                        // A stored message is its RCPT TO lines followed by the data lines, joined
                        // by "\n"; clearing the envelope afterwards keeps a second message on the
                        // same connection from inheriting earlier recipients.
                        StringBuilder data = new StringBuilder(envelope.ToString());
                        while ((line = r.ReadLine()) != null && line != ".")
                            data.Append(line).Append("\n");
                        // Locked because Find reads the list from test threads.
                        lock (messages) messages.Add(data.ToString());
                        envelope.Clear();
                        w.WriteLine("250 ok");
                    }
                    else if (cmd.StartsWith("QUIT")) { w.WriteLine("221 bye"); return; }
                    else
                    {
                        if (cmd.StartsWith("RCPT TO")) envelope.Append(line).Append("\n");
                        w.WriteLine("250 ok");
                    }
                }
            }
        }

        /// <summary>The messages that contain the marker, waiting a little for them to arrive.</summary>
        public List<string> Find(string marker, int expected = 1)
        {
            // Polls up to 50 times at 100 ms, about five seconds. It returns as soon as at least
            // expected messages contain the marker, and on the last try it returns whatever
            // matched, possibly fewer or none.
            for (int i = 0; i < 50; i++)
            {
                lock (messages)
                {
                    List<string> found = messages.Where(m => m.Contains(marker)).ToList();
                    if (found.Count >= expected || i == 49)
                        return found;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        public void Dispose() { listener.Stop(); }
    }
}
