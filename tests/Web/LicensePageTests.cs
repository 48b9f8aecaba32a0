/*
 * Tests drive the licence page over HTTP through the shared site fixture. Page loads the page and,
 * for any type but "Farm", posts the licence type list back so the server renders it for that
 * type; Activate then fills the key box on that page and presses the activate button. The checks
 * compare the labels with the values in Feature.xml, check that the licence grids are empty and
 * check the site collection selectors. They also check that a key that does not verify is refused
 * and leaves no licence entry in the farm properties shown on the list view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Web
{
    /// <summary>Job 14: the licence page. No test makes, stores or passes a licence key.</summary>
    [Collection("site")]
    public class LicensePageTests
    {
        /// <summary>
        /// Prefix of the server-side names of the page's controls; the rendered ids use underscores
        /// instead, as the first test's patterns show.
        /// </summary>
        const string Main = "ctl00$PlaceHolderMain$";
        readonly SiteFixture _site;

        public LicensePageTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>The licence page with <paramref name="type"/> chosen in the licence type list.</summary>
        WebPage Page(string type)
        {
            var page = _site.Get("/_admin/Jaldevex.ImageUploadColumnPL/ProductLicense.aspx?fid=1500de69-20d7-4efe-8744-e4f416a891be");
            // "Farm" is the type the page opens with, so only other types need the postback.
            // Naming the list in __EVENTTARGET makes the post count as a change of that list.
            return type == "Farm" ? page : _site.Submit(page, null, new Dictionary<string, string> { { "__EVENTTARGET", Main + "ddlLicenseType" }, { Main + "ddlLicenseType", type } });
        }

        WebPage Activate(string type, string key)
        {
            return _site.Submit(Page(type), Main + "btnActivate", new Dictionary<string, string> { { Main + "txtLicenseKey", key } });
        }

        /// <summary>
        /// 128 random bytes give a well-formed Base64 string, so a refusal comes from verification
        /// and not from the key's format.
        /// </summary>
        static string RandomBase64()
        {
            var bytes = new byte[128];
            new Random().NextBytes(bytes);
            return Convert.ToBase64String(bytes);
        }

        [Fact]
        public void ShowsTheFeaturePropertiesAndEmptyLicenceTables()
        {
            var html = Page("Farm").Html;
            var feature = File.ReadAllText(Path.Combine(SiteFixture.RepoRoot(), "Jaldevex.ImageUploadColumn/src/Features/Jaldevex/ImageUploadColumn/Feature.xml"));
            foreach (var label in new[] { "ProductName", "Version", "Description" })
            {
                // Reads the Value of the Key="label" pair in Feature.xml; it is HTML-encoded
                // before comparing because the label renders it encoded.
                var value = Regex.Match(feature, "Key=\"" + label + "\" Value=\"([^\"]+)\"").Groups[1].Value;
                Assert.Contains("id=\"ctl00_PlaceHolderMain_lbl" + label + "\">" + WebUtility.HtmlEncode(value) + "<", html);
            }
            foreach (var grid in new[] { "gvFarm", "gvServers", "gvSiteCollections" })
                Assert.Matches("id=\"ctl00_PlaceHolderMain_" + grid + "\"[^>]*>\\s*<tr>\\s*<td colspan=\"\\d\">None</td>\\s*</tr>\\s*</table>", html);
        }

        [Fact]
        public void SiteCollectionTypeShowsTheFarmsWebApplicationsAndSites()
        {
            var page = Page("Site Collection");
            Assert.Matches("<select name=\"" + Regex.Escape(Main) + "ddlWebApplication\"[^>]*>\\s*<option selected=\"selected\" value=\"" + _site.BaseUrl + "/\">", page.Html);
            Assert.Matches("<select name=\"" + Regex.Escape(Main) + "ddlSiteCollection\"[^>]*>\\s*<option selected=\"selected\" value=\"/\">", page.Html);
            Assert.Contains("href=\"javascript: ShowDialog(&#39;" + _site.BaseUrl + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + _site.BaseUrl + "/&amp;SiteColl=/&#39;)\"", page.Html);

            // Switching to "Server" must drop both selectors from the markup again.
            var other = _site.Submit(page, null, new Dictionary<string, string> { { "__EVENTTARGET", Main + "ddlLicenseType" }, { Main + "ddlLicenseType", "Server" } });
            Assert.Contains("<option selected=\"selected\" value=\"Server\">", other.Html);
            Assert.DoesNotContain("ddlWebApplication", other.Html);
            Assert.DoesNotContain("ddlSiteCollection", other.Html);
        }

        [Fact]
        public void AnEmptyKeyIsAskedFor()
        {
            Assert.Contains(">Please enter license key</span>", Activate("Farm", "").Html);
        }

        [Theory]
        [InlineData("Farm", null)]
        [InlineData("Server", "not Base64!")]
        [InlineData("Server", ",")]
        [InlineData("Site Collection", null)]
        public void AKeyThatDoesNotVerifyIsRefusedAndNotStored(string type, string key)
        {
            // "," stands for a list of two random keys.
            key = key == null ? RandomBase64() : key == "," ? RandomBase64() + "," + RandomBase64() : key;
            var html = Activate(type, key).Html;
            Assert.Contains("message('NotRegistered');", html);
            Assert.DoesNotContain("message('Activated');", html);
            // The farm properties are read from the farmProperties paragraph of the list view;
            // after the refusal no name in it may contain "_License".
            var farm = Regex.Match(SetupJobTests.ListView(_site, false).Html, "<p id=\"farmProperties\">(.*?)</p>", RegexOptions.Singleline).Groups[1].Value;
            Assert.StartsWith("Farm properties:", farm);
            Assert.DoesNotContain("_License", farm);
        }
    }
}
