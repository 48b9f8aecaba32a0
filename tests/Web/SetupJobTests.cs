/*
 * Tests cover feature activation, the column settings form and adding a column, posting forms
 * through the shared site fixture. ListView, ListId, Job2Settings and AddColumn are internal
 * static because the picture tests reuse them. ListView posts activate=1 when asked, and ListId
 * reads the List parameter from the answered URL. Job2Settings builds the settings form values
 * that AddColumn posts to fldedit.aspx. Each test reads its results back from the rendered list
 * view and settings pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Web
{
    /// <summary>Jobs 1 to 3: feature activation, column settings, adding the column.</summary>
    [Collection("site")]
    public class SetupJobTests
    {
        const string Editor = "ctl00$PlaceHolderMain$Editor$ifsImageUploadColumnSettings$";
        /// <summary>
        /// Name under which the trial date shows in the list view markup, followed by "=value;".
        /// </summary>
        const string TrialDate = "Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Date";
        readonly SiteFixture _site;

        public SetupJobTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>The list view, after the feature was activated when <paramref name="activate"/> is set.</summary>
        internal static WebPage ListView(SiteFixture site, bool activate)
        {
            var page = site.Get("/_layouts/listview.aspx");
            // Activation is a postback of the list view carrying activate=1; without it the page
            // is returned as fetched.
            return activate ? site.Submit(page, null, new Dictionary<string, string> { { "activate", "1" } }) : page;
        }

        internal static string ListId(WebPage listView)
        {
            // The id comes back still URL-escaped; the receivers test unescapes it before
            // comparing.
            return Regex.Match(listView.Url, "List=([^&]+)").Groups[1].Value;
        }

        /// <summary>The settings of the column of job 2, with <paramref name="changes"/> on top.</summary>
        internal static Dictionary<string, string> Job2Settings(string name, IDictionary<string, string> changes = null)
        {
            // Defaults: filter on with png and jpg plus tif, list view limit 200x150, display
            // width 300, uploads shrunk to 800x600, shown as a link. Each change overwrites or
            // adds a key.
            var values = new Dictionary<string, string>
            {
                { "ctl00$PlaceHolderMain$ColumnName", name },
                { Editor + "CheckBoxUseFilter", "on" }, { Editor + "CheckBoxList$1", "png" }, { Editor + "CheckBoxList$3", "jpg" },
                { Editor + "TextBoxAdditionalExtensions", "tif" },
                { Editor + "ctl06$ImageSize", "RadioLimitSize" }, { Editor + "ctl06$TextImageMaxWidth", "200" }, { Editor + "ctl06$TextImageMaxHeight", "150" },
                { Editor + "ctl07$ImageSize", "RadioSpecifySize" }, { Editor + "ctl07$TextImageWidth", "300" },
                { Editor + "ResizeImage", "RadioResizeYes" }, { Editor + "TextMaxWidth", "800" }, { Editor + "TextMaxHeight", "600" },
                { Editor + "CheckShowAsLink", "on" },
            };
            if (changes != null)
                foreach (var pair in changes)
                    values[pair.Key] = pair.Value;
            return values;
        }

        /// <summary>Adds a column through the column settings page and answers the page that follows.</summary>
        internal static WebPage AddColumn(SiteFixture site, string listId, Dictionary<string, string> settings)
        {
            var form = site.Get("/_layouts/fldedit.aspx?List=" + listId);
            return site.Submit(form, "ctl00$PlaceHolderMain$OK", settings);
        }

        static string Checked(WebPage page, string name, string value)
        {
            // With a null value the first input of that name is taken; when no input matches, the
            // empty match reads as "unchecked".
            var m = Regex.Match(page.Html, "<input[^>]*name=\"" + Regex.Escape(name) + "\"[^>]*" + (value == null ? "" : "value=\"" + Regex.Escape(value) + "\"[^>]*") + ">");
            return m.Value.Contains("checked") ? "checked" : "unchecked";
        }

        [Fact]
        public void ActivationStoresTheTrialDateOnce()
        {
            var first = Regex.Match(ListView(_site, true).Html, TrialDate + "=([^;]+);");
            Assert.True(first.Success);
            // A second activation must keep the date stored by the first.
            var second = Regex.Match(ListView(_site, true).Html, TrialDate + "=([^;]+);");
            Assert.Equal(first.Groups[1].Value, second.Groups[1].Value);
        }

        [Fact]
        public void SettingsStayHiddenWhileNoTrialDateExists()
        {
            // A fresh web application domain holds a fresh farm with no trial date.
            var before = ListId(ListView(_site, false));
            // Touching web.config makes ASP.NET restart the application domain. The loop polls
            // once a second for up to 60 tries until the list id changes, ignoring
            // AggregateException from requests made during the restart.
            File.SetLastWriteTimeUtc(Path.Combine(_site.Directory, "web.config"), DateTime.UtcNow);
            var listId = before;
            for (var i = 0; i < 60 && listId == before; i++)
            {
                Thread.Sleep(1000);
                try { listId = ListId(ListView(_site, false)); } catch (AggregateException) { }
            }
            Assert.NotEqual(before, listId);

            var hidden = _site.Get("/_layouts/fldedit.aspx?List=" + listId);
            // With no trial date stored, neither the size settings nor the trial notice render.
            Assert.DoesNotContain("TextMaxWidth", hidden.Html);
            Assert.DoesNotContain("Your trial license", hidden.Html);

            // Activating stores the date, after which the settings and a trial notice linking to
            // the licence page render.
            ListView(_site, true);
            var shown = _site.Get("/_layouts/fldedit.aspx?List=" + listId);
            Assert.Contains("TextMaxWidth", shown.Html);
            Assert.Matches("href='[^']*/_admin/Jaldevex.ImageUploadColumnPL/ProductLicense.aspx\\?fid=1500de69-20d7-4efe-8744-e4f416a891be&[^']*'[^>]*>Your trial license for the product will expire in 30 day\\(s\\).", shown.Html);
        }

        [Fact]
        public void ColumnSettingsAreSavedAndShownAgain()
        {
            var listId = ListId(ListView(_site, true));
            AddColumn(_site, listId, Job2Settings("Settings" + Guid.NewGuid().ToString("N").Substring(0, 6)));
            // The first Field=Settings link on the list view gives the column's name.
            var name = Regex.Match(ListView(_site, false).Html, "Field=(Settings\\w+)\"").Groups[1].Value;

            var page = _site.Get("/_layouts/fldedit.aspx?List=" + listId + "&Field=" + name);
            var fields = page.FormFields();
            Assert.Equal("checked", Checked(page, Editor + "CheckBoxUseFilter", null));
            Assert.Equal("checked", Checked(page, Editor + "CheckBoxList$3", "jpg"));
            Assert.Equal("checked", Checked(page, Editor + "CheckBoxList$1", "png"));
            Assert.Equal("unchecked", Checked(page, Editor + "CheckBoxList$0", "gif"));
            Assert.Equal("tif", fields[Editor + "TextBoxAdditionalExtensions"]);
            Assert.Equal("RadioLimitSize", fields[Editor + "ctl06$ImageSize"]);
            Assert.Equal("200", fields[Editor + "ctl06$TextImageMaxWidth"]);
            Assert.Equal("150", fields[Editor + "ctl06$TextImageMaxHeight"]);
            Assert.Equal("RadioSpecifySize", fields[Editor + "ctl07$ImageSize"]);
            Assert.Equal("300", fields[Editor + "ctl07$TextImageWidth"]);
            // The height box, absent from Job2Settings, comes back empty.
            Assert.Equal("", fields[Editor + "ctl07$TextImageHeight"]);
            Assert.Equal("RadioResizeYes", fields[Editor + "ResizeImage"]);
            Assert.Equal("800", fields[Editor + "TextMaxWidth"]);
            Assert.Equal("600", fields[Editor + "TextMaxHeight"]);
            Assert.Equal("on", fields[Editor + "CheckShowAsLink"]);
        }

        [Theory]
        [InlineData("ctl06$TextImageMaxWidth", "0")]
        [InlineData("ctl07$TextImageWidth", "abc")]
        [InlineData("TextMaxHeight", "-5")]
        public void NonPositiveSizesAreRefused(string box, string text)
        {
            var listId = ListId(ListView(_site, true));
            var name = "Refused" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var answer = AddColumn(_site, listId, Job2Settings(name, new Dictionary<string, string> { { Editor + box, text } }));
            Assert.Contains("Please specify an integer more than zero.", answer.Html);
            Assert.DoesNotContain(name, ListView(_site, false).Html);
        }

        [Fact]
        public void AddingTheColumnRegistersTheReceiversAndTheList()
        {
            var listView = ListView(_site, true);
            AddColumn(_site, ListId(listView), Job2Settings("Receivers" + Guid.NewGuid().ToString("N").Substring(0, 6)));
            var receivers = Regex.Match(ListView(_site, false).Html, "<p id=\"receivers\">(.*?)</p>", RegexOptions.Singleline).Groups[1].Value;
            // The list view must name the four list events, then the web event.
            Assert.Matches("list ItemAdding, ItemAttachmentAdded, ItemUpdating, ItemDeleting;\\s+web WebMoved;", receivers);
            // Unescaping and trimming the braces leaves the bare GUID, which is matched ignoring
            // case.
            var listGuid = Uri.UnescapeDataString(ListId(listView)).Trim('{', '}');
            Assert.Contains(listGuid, receivers, StringComparison.OrdinalIgnoreCase);
        }
    }
}
