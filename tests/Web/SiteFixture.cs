/*
 * Runs the web site for tests and drives its forms over HTTP. The constructor picks a loopback
 * port, runs a start script with bash against a temp directory named after that port, and builds
 * two HTTP clients that share one cookie jar. Dispose runs the stop script and deletes that
 * directory. Get and Submit wrap each response as a WebPage, and Submit rebuilds its form post
 * from a page fetched earlier. WebPage reads form controls from raw HTML with regular expressions,
 * and xUnit shares one fixture across the "site" collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Web
{
    /// <summary>Starts the site in the stand-in with the start script on free loopback ports, and stops it.</summary>
    public sealed class SiteFixture : IDisposable
    {
        /// <summary>
        /// Passed to both scripts as SITE and deleted on Dispose.
        /// </summary>
        public readonly string Directory;
        public readonly string BaseUrl;
        public readonly HttpClient Client;
        public readonly HttpClient NoRedirect;

        public SiteFixture()
        {
            var port = FreePort();
            Directory = Path.Combine(Path.GetTempPath(), "imageupload-site-" + port);
            BaseUrl = "http://127.0.0.1:" + port;
            // A non-zero exit fails the assertion inside Script, so the constructor throws before
            // either client exists.
            Script("start.sh", "-d " + port);
            var cookies = new CookieContainer();
            // Both clients share this container, so a session cookie set while following redirects
            // is also sent by NoRedirect, which lets a test inspect redirect responses.
            Client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { Timeout = TimeSpan.FromMinutes(3) };
            NoRedirect = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
        }

        public void Dispose()
        {
            Script("stop.sh", "");
            // Errors are swallowed so a missing or locked directory does not fail teardown.
            try { System.IO.Directory.Delete(Directory, true); } catch { }
        }

        void Script(string name, string args)
        {
            // The arguments are appended after the script path with one space, and stop.sh gets an
            // empty string.
            var info = new ProcessStartInfo("bash", Path.Combine(RepoRoot(), "stubs", name) + " " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["SITE"] = Directory;
            info.EnvironmentVariables["SKIP_BUILD"] = "1";
            using (var process = Process.Start(info))
            {
                // Draining stdout before WaitForExit keeps the child from blocking on a full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, name + " failed");
            }
        }

        static int FreePort()
        {
            // Asks the OS for a free port by binding port 0 and releasing it. The port is returned
            // only if the next one also binds, so 40000 is kept only when 40001 is free. From the
            // 22nd failed check onward, the SocketException propagates.
            for (var i = 0; ; i++)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                try
                {
                    var next = new TcpListener(IPAddress.Loopback, port + 1);
                    next.Start();
                    next.Stop();
                    return port;
                }
                catch (SocketException) { if (i > 20) throw; }
            }
        }

        internal static string RepoRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries' folder to the first ancestor holding README.md.
            // TrimEnd makes GetDirectoryName return the parent rather than the same folder.
            while (!File.Exists(Path.Combine(dir, "README.md")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            return dir;
        }

        public WebPage Get(string url)
        {
            // Blocks on the async calls. Url comes from the final request URI after any redirects,
            // as path and query only.
            var response = Client.GetAsync(BaseUrl + url).Result;
            return new WebPage(response.RequestMessage.RequestUri.PathAndQuery, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Posts the page's form back as a browser would when the named button is clicked.</summary>
        public WebPage Submit(WebPage page, string button, IDictionary<string, string> values = null, string fileField = null, string fileName = null, byte[] file = null)
        {
            var fields = page.FormFields();
            // A null value removes that field and any other value overrides or adds it.
            if (values != null)
                foreach (var pair in values)
                    if (pair.Value == null) fields.Remove(pair.Key); else fields[pair.Key] = pair.Value;
            if (button != null)
                fields[button] = page.ButtonValue(button);
            var content = new MultipartFormDataContent();
            foreach (var pair in fields)
                content.Add(new StringContent(pair.Value), pair.Key);
            if (fileField != null)
                content.Add(new ByteArrayContent(file ?? new byte[0]), fileField, fileName ?? "");
            // Posts to the page's own URL, not to any form action.
            var response = Client.PostAsync(BaseUrl + page.Url, content).Result;
            return new WebPage(response.RequestMessage.RequestUri.PathAndQuery, response.Content.ReadAsStringAsync().Result);
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }

    /// <summary>A fetched page and the successful controls of its form.</summary>
    public sealed class WebPage
    {
        public readonly string Url;
        public readonly string Html;

        public WebPage(string url, string html)
        {
            Url = url;
            Html = html;
        }

        static string Attr(string tag, string name)
        {
            // The leading \s keeps "name" from matching inside "data-name". Only quoted values are
            // found: group 2 holds a double-quoted value and group 3 a single-quoted one.
            var m = Regex.Match(tag, "\\s" + name + "\\s*=\\s*(\"([^\"]*)\"|'([^']*)')", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
        }

        public Dictionary<string, string> FormFields()
        {
            var fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Html, "<input[^>]*>", RegexOptions.IgnoreCase))
            {
                var tag = m.Value;
                var name = Attr(tag, "name");
                var type = (Attr(tag, "type") ?? "text").ToLowerInvariant();
                if (name == null || type == "submit" || type == "button" || type == "file" || type == "image" || Attr(tag, "disabled") != null)
                    continue;
                // Unchecked boxes and radios are left out. A checked one without a value sends
                // "on", and a later input with the same name overwrites an earlier one.
                if ((type == "checkbox" || type == "radio") && !Regex.IsMatch(tag, "\\schecked", RegexOptions.IgnoreCase))
                    continue;
                fields[name] = Attr(tag, "value") ?? (type == "checkbox" || type == "radio" ? "on" : "");
            }
            // Only matches a textarea whose text contains no '<'. The name is read from the
            // opening tag alone.
            foreach (Match m in Regex.Matches(Html, "<textarea[^>]*>([^<]*)</textarea>", RegexOptions.IgnoreCase))
            {
                var name = Attr(m.Value.Substring(0, m.Value.IndexOf('>') + 1), "name");
                if (name != null) fields[name] = WebUtility.HtmlDecode(m.Groups[1].Value);
            }
            foreach (Match m in Regex.Matches(Html, "<select[^>]*>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var name = Attr(m.Value.Substring(0, m.Value.IndexOf('>') + 1), "name");
                // Takes the first option with "selected" in its tag, or else the first option. The
                // value is null when that option has no quoted value.
                var option = Regex.Match(m.Groups[1].Value, "<option[^>]*selected[^>]*>", RegexOptions.IgnoreCase);
                if (!option.Success) option = Regex.Match(m.Groups[1].Value, "<option[^>]*>", RegexOptions.IgnoreCase);
                if (name != null && option.Success) fields[name] = Attr(option.Value, "value");
            }
            return fields;
        }

        public string ButtonValue(string name)
        {
            // Only matches a name written as name="…" in double quotes. A missing button or value
            // yields an empty string.
            var m = Regex.Match(Html, "<input[^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>", RegexOptions.IgnoreCase);
            return m.Success ? Attr(m.Value, "value") ?? "" : "";
        }
    }
}
