/*
 * Tests drive the picture column through the list forms and the thumbnail handler over HTTP. Each
 * test first calls AddColumn, which activates the feature, takes the list id and adds a column
 * with a fresh name; it keeps both in _list and _column, which every other helper reads. NewItem
 * and Edit post the item form with the column's fields and an optional upload. Afterwards the
 * stored value, list cell, display form and handler answers are read back by regular expressions
 * over the returned markup. Tests that make the column required delete it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Utilities;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Web
{
    /// <summary>Jobs 4 to 8: upload, edit, display, list view and the thumbnail handler.</summary>
    [Collection("site")]
    public class PictureJobTests
    {
        const string Editor = "ctl00$PlaceHolderMain$Editor$ifsImageUploadColumnSettings$";
        const string Handler = "/_layouts/Jaldevex.ImageUploadColumn/ImageUploadHandler.ashx";
        /// <summary>
        /// Start of the stored value: a ";#" separator, the [curent_web] token, the UploadImages
        /// folder of the Pictures list and a 32-hex-digit folder. Each test appends the file name
        /// and the remaining ";#" parts.
        /// </summary>
        const string Stored = "^;#\\[curent_web\\]/?Lists/Pictures/UploadImages/[0-9a-f]{32}/";
        readonly SiteFixture _site;
        /// <summary>
        /// Set by AddColumn; Field, the form helpers and the cell readers all depend on them, so
        /// AddColumn must run first in each test.
        /// </summary>
        internal string _list, _column;

        public PictureJobTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Prefix of the column's controls on the item form. As the tests use them, ctl10 is the
        /// description box, ctl11 the picture option and _upload the file input.
        /// </summary>
        string Field { get { return "ctl00$PlaceHolderMain$Field_" + _column + "$"; } }

        /// <summary>Adds a column set up as in job 2, with changes (name, value, ...; a null value removes the field).</summary>
        internal void AddColumn(params string[] changes)
        {
            _list = SetupJobTests.ListId(SetupJobTests.ListView(_site, true));
            // Eight hex digits of a new GUID keep the names of columns added to the shared list
            // apart between tests.
            _column = "Pic" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var values = new Dictionary<string, string>();
            // changes are read as name and value pairs, so their count must be even; an odd count
            // makes changes[i + 1] read past the end and throw.
            for (var i = 0; i < changes.Length; i += 2)
                values[changes[i]] = changes[i + 1];
            SetupJobTests.AddColumn(_site, _list, SetupJobTests.Job2Settings(_column, values));
        }

        /// <summary>Saves a new item with the file in the column; answers the list view, or the form with its errors.</summary>
        internal WebPage NewItem(string title, string fileName, byte[] file, string description = "")
        {
            var form = _site.Get("/_layouts/listform.aspx?List=" + _list + "&Mode=New");
            var values = new Dictionary<string, string> { { "ctl00$PlaceHolderMain$TitleBox", title }, { Field + "ctl10", description } };
            // With no file name no upload part is sent, which leaves the column empty.
            return _site.Submit(form, "ctl00$PlaceHolderMain$Save", values, fileName == null ? null : Field + "_upload", fileName, file);
        }

        void Edit(string id, string option, string description = null, string fileName = null, byte[] file = null)
        {
            // ctl11 carries the chosen picture option; the description is only added to the posted
            // values when one is given.
            var values = new Dictionary<string, string> { { Field + "ctl11", option } };
            if (description != null)
                values[Field + "ctl10"] = description;
            _site.Submit(_site.Get(ItemForm(id, "Edit")), "ctl00$PlaceHolderMain$Save", values, fileName == null ? null : Field + "_upload", fileName, file);
        }

        string ItemForm(string id, string mode)
        {
            return "/_layouts/listform.aspx?List=" + _list + "&ID=" + id + "&Mode=" + mode;
        }

        internal static string Id(WebPage listView, string title)
        {
            // The title goes into the pattern unescaped, so titles passed here must hold no regex
            // metacharacters.
            return Regex.Match(listView.Html, "<td>(\\d+)</td><td>" + title + "</td>").Groups[1].Value;
        }

        /// <summary>The column's cell, as markup, in the row of table#<paramref name="table"/> that starts with <paramref name="row"/>.</summary>
        string Cell(string html, string table, string row)
        {
            var t = Regex.Match(html, "<table id=\"" + table + "\".*?</table>", RegexOptions.Singleline).Value;
            // The column's position among the table's header cells picks the cell in the row; a
            // column not in the table gives -1, and the indexer then throws.
            var index = Regex.Matches(t, "<th>([^<]*)</th>").Cast<Match>().Select(m => m.Groups[1].Value).ToList().IndexOf(_column);
            // row is a regex fragment matched right after the row's opening tag, so it must
            // describe the row's first cells.
            var r = Regex.Match(t, "<tr>\\s*" + row + ".*?</tr>", RegexOptions.Singleline).Value;
            return Regex.Matches(r, "<td>(.*?)</td>", RegexOptions.Singleline)[index].Groups[1].Value.Trim();
        }

        internal string ListCell(string html, string title)
        {
            return Cell(html, "items", "<td>\\d+</td><td>" + title + "</td>");
        }

        /// <summary>The item's value as the column serialises it (savetmpl.aspx shows it with the web's URL as a token).</summary>
        string Value(string id)
        {
            // savetmpl.aspx lists the items in a "values" table whose rows start with the id;
            // decoding lets patterns match the raw ";#" value.
            return WebUtility.HtmlDecode(Cell(_site.Get("/_layouts/savetmpl.aspx?List=" + _list).Html, "values", "<td>" + id + "</td>"));
        }

        internal static string Href(string cell)
        {
            // First link target in the cell, or "" when the cell has no link.
            return Regex.Match(cell, "<a href=\"([^\"]+)\"").Groups[1].Value;
        }

        HttpResponseMessage Fetch(string url, string agent = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _site.BaseUrl + url);
            if (agent != null)
                request.Headers.TryAddWithoutValidation("User-Agent", agent);
            // NoRedirect hands back redirects as they are, so the failure test can read a 302 and
            // its Location header.
            return _site.NoRedirect.SendAsync(request).Result;
        }

        static byte[] Body(HttpResponseMessage answer)
        {
            return answer.Content.ReadAsByteArrayAsync().Result;
        }

        internal static byte[] Picture(int width, int height, ImageFormat format)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                // The bitmap is blank; only its size and encoding matter to the tests.
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }

        internal Size SizeAt(string url)
        {
            var answer = Fetch(url);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            // A non-200 answer fails the test before the body is decoded as an image to read its
            // pixel size.
            using (var image = Image.FromStream(new MemoryStream(Body(answer))))
                return image.Size;
        }

        [Fact]
        public void NewItemStoresTheShrunkPictureAndItsThumbnail()
        {
            AddColumn();
            var title = "Harbour" + _column;
            var listView = NewItem(title, "harbour.jpg", Picture(1600, 1200, ImageFormat.Jpeg), "Harbour");
            // The value holds the file, the description, the "new" marker and an icon part, which
            // is empty for a picture.
            Assert.Matches(Stored + "harbour\\.jpg;#Harbour;#new;#;#$", Value(Id(listView, title)));
            var url = Href(ListCell(listView.Html, title));
            // From Job2Settings, 1600x1200 is shrunk to fit 800x600, giving 800x600; the 200x150
            // thumbnail sits in a t_200_150 folder beside the file.
            Assert.Equal(new Size(800, 600), SizeAt(url));
            Assert.Equal(new Size(200, 150), SizeAt(url.Replace("/harbour.jpg", "/t_200_150/harbour.jpg")));
        }

        [Fact]
        public void NonImageIsStoredAndShownByItsTypeIcon()
        {
            // Removing the filter checkbox lets a .txt through; its value names the type icon
            // lg_ictxt.gif, which is shown instead of a thumbnail.
            AddColumn(Editor + "CheckBoxUseFilter", null);
            var title = "Notes" + _column;
            var listView = NewItem(title, "notes.txt", new byte[] { 65, 66 }, "Notes");
            var id = Id(listView, title);
            Assert.Matches(Stored + "notes\\.txt;#Notes;#new;#lg_ictxt\\.gif;#$", Value(id));
            Assert.Contains("<img src=\"/_layouts/images/lg_ictxt.gif\"", ListCell(listView.Html, title));
            Assert.Matches("<a href=\"[^\"]+/notes.txt\"[^>]*><img src=\"/_layouts/images/lg_ictxt.gif\"[^>]*/>notes.txt</a>", _site.Get(ItemForm(id, "Display")).Html);
        }

        [Fact]
        public void ArchivesGetTheColumnsOwnIcon()
        {
            // The upper-case extension must still map to the column's own zip.gif.
            Assert.Equal("Jaldevex.ImageUploadColumn/ImageUpload/Icons/zip.gif", ImageUploadEnabler.GetIconFileName(null, "backup.TAR", IconSize.Size32));
        }

        [Theory]
        [InlineData("photo.bmp", "on", "No", "The file you are attempting to upload has unacceptable type.")]
        [InlineData("tool.exe", null, "No", "The file you are attempting to upload has been blocked by your system administrator.")]
        [InlineData(null, "on", "Yes", "You must specify a value for this required field.")]
        public void NewItemIsRefused(string fileName, string filter, string required, string message)
        {
            AddColumn(Editor + "CheckBoxUseFilter", filter, "ctl00$PlaceHolderMain$Required", required);
            try
            {
                var page = NewItem("Refused" + _column, fileName, new byte[] { 1 });
                Assert.Contains("<span class=\"ms-formvalidation\">" + message + "</span>", page.Html);
                // After the refusal the form lists all three picture options again.
                Assert.Equal(new[] { "0", "1", "2" }, Options(page.Html, false));
            }
            finally
            {
                // A required column left behind would refuse every other test's new items.
                _site.Submit(SetupJobTests.ListView(_site, false), null, new Dictionary<string, string> { { "deleteField", _column } });
            }
        }

        /// <summary>The values of the column's picture options, all or only those rendered enabled.</summary>
        string[] Options(string html, bool enabledOnly)
        {
            // Takes every input named ...ctl11 and reads the single digit of its value; with
            // enabledOnly, an input whose tag contains "disabled" is dropped.
            return Regex.Matches(html, "<input[^>]*name=\"" + Regex.Escape(Field + "ctl11") + "\"[^>]*>").Cast<Match>()
                .Where(m => !enabledOnly || !m.Value.Contains("disabled")).Select(m => Regex.Match(m.Value, "value=\"(\\d)\"").Groups[1].Value).ToArray();
        }

        [Fact]
        public void OptionsWithNothingToKeepOrThatARequiredColumnForbidsAreDisabled()
        {
            AddColumn("ctl00$PlaceHolderMain$Required", "Yes");
            try
            {
                // A new item has nothing to keep and a required column forbids deleting, so only 2
                // is enabled; once a picture exists, 0 becomes enabled as well.
                Assert.Equal(new[] { "2" }, Options(_site.Get("/_layouts/listform.aspx?List=" + _list + "&Mode=New").Html, true));
                var title = "Required" + _column;
                var id = Id(NewItem(title, "harbour.jpg", Picture(40, 30, ImageFormat.Jpeg)), title);
                Assert.Equal(new[] { "0", "2" }, Options(_site.Get(ItemForm(id, "Edit")).Html, true));
            }
            finally
            {
                _site.Submit(SetupJobTests.ListView(_site, false), null, new Dictionary<string, string> { { "deleteField", _column } });
            }
        }

        [Fact]
        public void ColumnLeftEmptyShowsNothing()
        {
            AddColumn();
            var title = "Empty" + _column;
            // Saving with no file must leave the list cell empty.
            Assert.Equal("", ListCell(NewItem(title, null, null).Html, title));
        }

        [Fact]
        public void EditKeepsReplacesOrDeletesThePicture()
        {
            AddColumn();
            var title = "Edit" + _column;
            var id = Id(NewItem(title, "harbour.jpg", Picture(400, 300, ImageFormat.Jpeg), "Harbour"), title);
            var first = Href(ListCell(_site.Get("/_layouts/listview.aspx?List=" + _list).Html, title));

            // Option 0 keeps the file and only changes the description; option 2 without a file
            // also keeps it, so the first link still answers 200.
            Edit(id, "0", "Harbour at dusk");
            Assert.Matches(Stored + "harbour\\.jpg;#Harbour at dusk;#", Value(id));
            Edit(id, "2");
            Assert.Matches(Stored + "harbour\\.jpg;#Harbour at dusk;#", Value(id));
            Assert.Equal(HttpStatusCode.OK, Fetch(first).StatusCode);

            // Option 2 with a file replaces the picture: the old file and its thumbnail answer 404
            // and the new link answers 200.
            Edit(id, "2", "Green", "green.png", Picture(40, 30, ImageFormat.Png));
            Assert.Matches(Stored + "green\\.png;#Green;#new;#;#$", Value(id));
            Assert.Equal(HttpStatusCode.NotFound, Fetch(first).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Fetch(first.Replace("/harbour.jpg", "/t_200_150/harbour.jpg")).StatusCode);
            var second = Href(ListCell(_site.Get("/_layouts/listview.aspx?List=" + _list).Html, title));
            Assert.Equal(HttpStatusCode.OK, Fetch(second).StatusCode);

            // Option 1 deletes: the stored value becomes empty and the file answers 404.
            Edit(id, "1");
            Assert.Equal("", Value(id));
            Assert.Equal(HttpStatusCode.NotFound, Fetch(second).StatusCode);
        }

        [Theory]
        [InlineData("RadioSpecifySize", "width:300px;\"")]
        [InlineData("RadioLimitSize", "width:1px;height:1px;\" onload=\"ImageUpload_UpdateImage( this, 120, 90 );\"")]
        public void DisplayFormSizesThePictureByTheItemFormSettingsAndLinksIt(string size, string style)
        {
            AddColumn(Editor + "ctl07$ImageSize", size, Editor + "ctl07$TextImageMaxWidth", "120", Editor + "ctl07$TextImageMaxHeight", "90");
            var title = "Display" + _column;
            var listView = NewItem(title, "harbour.jpg", Picture(400, 300, ImageFormat.Jpeg), "Harbour");
            // Escaped because the URL holds regex characters such as dots; the same URL must serve
            // as both the link and the image source.
            var url = Regex.Escape(Href(ListCell(listView.Html, title)));
            var display = _site.Get(ItemForm(Id(listView, title), "Display")).Html;
            Assert.Matches("<a href=\"" + url + "\"[^>]*><img src=\"" + url + "\"[^>]*style=\"[^\"]*" + Regex.Escape(style), display);
        }

        [Fact]
        public void ListViewShowsTheLinkedThumbnailAndTheTiffIconForOldBrowsers()
        {
            AddColumn();
            var title = "View" + _column;
            var listView = NewItem(title, "harbour.tif", Picture(400, 300, ImageFormat.Tiff), "Harbour");
            var cell = ListCell(listView.Html, title);
            var url = Href(cell);
            // The handler query carries the file URL, encoded with SPHttpUtility, and the column
            // name; the image starts at 1px and the script sizes it to 200x150.
            Assert.Equal("<a href=\"" + url + "\" title='Harbour' ><img src=\"" + Handler + "?ImageUrl=" + SPHttpUtility.UrlKeyValueEncode(url) + "&amp;FieldName=" + _column
                + "\" border='0' alt=\"Harbour\" title=\"Harbour\" onload=\"ImageUpload_UpdateImage( this, '200','150');\"  style='width:1px;height:1px;'/></a>", cell);
            Assert.Contains("<script type=\"text/javascript\" src=\"/_layouts/Jaldevex.ImageUploadColumn/imageupload.js\">", listView.Html);
            // For each of these user agents the cell shows the TIFF type icon in place of the
            // thumbnail.
            foreach (var agent in new[] { "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0)", "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1)", "Mozilla/5.0 (X11; Linux x86_64; rv:115.0) Gecko/20100101 Firefox/115.0" })
                Assert.Contains("<img src=\"/_layouts/images/lg_ictif.gif\"", ListCell(Encoding.UTF8.GetString(Body(Fetch(listView.Url, agent))), title));
        }

        [Fact]
        public void HandlerServesTheThumbnailAndMakesACopyForANewSize()
        {
            AddColumn();
            var title = "Thumb" + _column;
            var url = Href(ListCell(NewItem(title, "green.png", Picture(400, 300, ImageFormat.Png)).Html, title));
            var query = Handler + "?ImageUrl=" + url + "&FieldName=" + _column;
            // The handler serves the 200x150 thumbnail made at upload.
            Assert.Equal(new Size(200, 150), SizeAt(query));

            var copy = url.Replace("/green.png", "/t_100_75/green.png");
            // No 100x75 copy exists before the settings change.
            Assert.Equal(HttpStatusCode.NotFound, Fetch(copy).StatusCode);
            var settings = _site.Get("/_layouts/fldedit.aspx?List=" + _list + "&Field=" + _column);
            // A 100x100 limit fits 400x300 to 100x75 while keeping the 4:3 shape. The handler then
            // makes the copy under t_100_75, and the third request checks it is served again.
            _site.Submit(settings, "ctl00$PlaceHolderMain$OK", new Dictionary<string, string> { { Editor + "ctl06$TextImageMaxWidth", "100" }, { Editor + "ctl06$TextImageMaxHeight", "100" } });
            Assert.Equal(new Size(100, 75), SizeAt(query));
            Assert.Equal(new Size(100, 75), SizeAt(copy));
            Assert.Equal(new Size(100, 75), SizeAt(query));
        }

        [Fact]
        public void HandlerRedirectsFailuresOnThisHostAndOtherwiseAnswersEmpty()
        {
            // With the list view size set to RadioDefaultSize, the handler answers empty even for
            // the column's own file, as the last query below shows.
            AddColumn(Editor + "ctl06$ImageSize", "RadioDefaultSize");
            var title = "Fail" + _column;
            var url = Href(ListCell(NewItem(title, "green.png", Picture(40, 30, ImageFormat.Png)).Html, title));
            var outside = Fetch(Handler + "?ImageUrl=/_layouts/images/blank.gif&FieldName=" + _column);
            // This address on the same host comes back as a 302 whose Location is the requested
            // URL.
            Assert.Equal(HttpStatusCode.Found, outside.StatusCode);
            Assert.Equal("/_layouts/images/blank.gif", outside.Headers.Location.OriginalString);
            // No query, a file on another host and the column's own file each answer 200 with an
            // empty body.
            foreach (var query in new[] { "", "?ImageUrl=http://example.com/a.png&FieldName=" + _column, "?ImageUrl=" + url + "&FieldName=" + _column })
            {
                var answer = Fetch(Handler + query);
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Empty(Body(answer));
            }
        }
    }
}
