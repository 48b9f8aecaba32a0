/*
 * Renders the site map trail for a list settings page inside a separate ASP.NET application domain
 * and checks its HTML. The xUnit class fixture Host builds that domain once for the class: it
 * copies the DLLs beside the test assembly into a temp bin folder and creates a Renderer there
 * through ApplicationHost. Each test calls Renderer.Render across the domain boundary and gets
 * back plain strings. Render sets HttpContext.Current to a request whose List query holds the
 * list's ID, renders the control with a provider that finds no nodes, and clears the context
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using Jaldevex.ImageUploadColumnCommon;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Common
{
    /// <summary>
    /// CommonSiteMapPath rendered on a Page for /_layouts/listedit.aspx?List=&lt;id&gt;. Mono's Page and
    /// SiteMapPath need ASP.NET's configuration, so this runs in an ASP.NET application domain of its own.
    /// </summary>
    public class CommonSiteMapPathTests : IClassFixture<CommonSiteMapPathTests.Host>
    {
        readonly Renderer _renderer;

        public CommonSiteMapPathTests(Host host)
        {
            _renderer = host.Renderer;
        }

        /// <summary>The ASP.NET domain on a temp folder whose bin holds this test's assemblies; unloaded and deleted after the tests.</summary>
        public sealed class Host : IDisposable
        {
            /// <summary>
            /// The GUID in "N" form keeps the folder of each run apart from any other.
            /// </summary>
            readonly string _dir = Path.Combine(Path.GetTempPath(), "sitemappath-" + Guid.NewGuid().ToString("N"));
            public readonly Renderer Renderer;

            public Host()
            {
                Directory.CreateDirectory(Path.Combine(_dir, "bin"));
                // The DLLs beside the test assembly are copied so that the new domain's bin can
                // load Renderer, the column's Common library and the SharePoint classes.
                foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                    File.Copy(dll, Path.Combine(_dir, "bin", Path.GetFileName(dll)));
                // CreateApplicationHost returns a proxy to a Renderer made in the new domain.
                // Because Renderer is a MarshalByRefObject, calls cross over to that domain and
                // only the string array comes back.
                Renderer = (Renderer)ApplicationHost.CreateApplicationHost(typeof(Renderer), "/", _dir);
            }

            public void Dispose()
            {
                // Domain is read inside the ASP.NET domain, so this unloads that domain and not
                // the test runner's. The folder is deleted after the unload.
                AppDomain.Unload(Renderer.Domain);
                Directory.Delete(_dir, true);
            }
        }

        /// <summary>Runs in the ASP.NET domain: the list "Pictures", its default view URL, the trail's HTML and the settings node's URL.</summary>
        public sealed class Renderer : MarshalByRefObject
        {
            public AppDomain Domain { get { return AppDomain.CurrentDomain; } }

            public string[] Render(string pageTitle)
            {
                var list = new SPSite("/").RootWeb.Lists["Pictures"];
                // The List query value is the list's ID, which the settings link is built from, as
                // the first test asserts. Output goes to TextWriter.Null.
                HttpContext.Current = new HttpContext(new HttpRequest("listedit.aspx", "http://localhost/_layouts/listedit.aspx", "List=" + list.ID), new HttpResponse(TextWriter.Null));
                try
                {
                    var path = new CommonSiteMapPath { CurrentPageTitle = pageTitle, Provider = new NoSiteMap() };
                    new Page().Controls.Add(path);
                    var html = new StringWriter();
                    path.RenderControl(new HtmlTextWriter(html));
                    // First throws if no child node is titled "List Settings", and that fails the
                    // test.
                    var settings = path.Controls.OfType<CommonSiteMapPath.SiteMapPathNode>().First(node => node.Title == "List Settings");
                    // The order is fixed: [0] encoded ID, [1] default view URL, [2] HTML, [3]
                    // settings URL. The tests index into this array.
                    return new[] { SPHttpUtility.UrlKeyValueEncode(list.ID), list.DefaultViewUrl, html.ToString(), settings.Url };
                }
                finally
                {
                    // Clearing the context in finally keeps a failed render from leaving it set
                    // for the next call in this domain.
                    HttpContext.Current = null;
                }
            }
        }

        /// <summary>A site map with no nodes: the trail comes from the list alone.</summary>
        sealed class NoSiteMap : SiteMapProvider
        {
            public override SiteMapNode FindSiteMapNode(string rawUrl) { return null; }

            public override SiteMapNodeCollection GetChildNodes(SiteMapNode node) { return null; }

            public override SiteMapNode GetParentNode(SiteMapNode node) { return null; }

            protected override SiteMapNode GetRootNodeCore() { return null; }
        }

        [Fact]
        public void TrailIsTheListThenItsSettingsThenThePageTitle()
        {
            // The title contains "<b>" to show that it is HTML-encoded in the last span.
            var r = _renderer.Render("Columns <b>");
            Assert.Contains("<span><a href=\"" + r[1] + "\" style=\"text-decoration:none;\">Pictures</a></span><span> &gt; </span>"
                + "<span><a href=\"/_layouts/listedit.aspx?List=" + r[0] + "\" style=\"text-decoration:none;\">List Settings</a></span>"
                + "<span> &gt; </span><span>Columns &lt;b&gt;</span>", r[2]);
            Assert.Equal("/_layouts/listedit.aspx?List=" + r[0], r[3]);
        }

        [Fact]
        public void WithoutAPageTitleTheTrailEndsAtTheSettingsLink()
        {
            var html = _renderer.Render("")[2];
            // With an empty title, nothing from ">List Settings</a>" to the end may contain a
            // separator.
            Assert.DoesNotContain("&gt;", html.Substring(html.IndexOf(">List Settings</a>")));
        }
    }
}
