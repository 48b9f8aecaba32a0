/*
 * Drives the shared test site through item and column deletion, attachments, moving the site and
 * list templates, and checks the picture files and URLs that the column keeps. Each
 * ItemLifecycleJobTests test first calls NewPicture, which uses PictureJobTests to add a column
 * limited to 200x150 in the list view and an item holding a 400x300 PNG, then records that item's
 * title, ID and picture URL. Act posts form fields to the list view and returns the page, whose
 * "files" and "receivers" paragraphs show what the site holds. ItemLifecycleRuleTests call
 * ImageUploadField directly on a list in a new sub-web.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Web
{
    /// <summary>Jobs 9 to 13: deleting items and columns, attachments, moving the site, list templates.</summary>
    [Collection("site")]
    public class ItemLifecycleJobTests
    {
        readonly SiteFixture _site;
        /// <summary>
        /// Helper for the column steps that also holds the column name and list. NewPicture
        /// replaces it on each call.
        /// </summary>
        PictureJobTests _column;
        string _title, _id, _url;

        public ItemLifecycleJobTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// The picture URL up to and including its last '/', so the folder's thumbnails and files
        /// match it as a prefix.
        /// </summary>
        string Folder { get { return _url.Substring(0, _url.LastIndexOf('/') + 1); } }

        /// <summary>Adds a column as in job 2 (list view limited to 200x150) and an item with a 400x300 picture in it.</summary>
        void NewPicture()
        {
            _column = new PictureJobTests(_site);
            _column.AddColumn();
            // The title carries the column name, so each item is unique on the shared list view.
            _title = "Item" + _column._column;
            var listView = _column.NewItem(_title, "green.png", PictureJobTests.Picture(400, 300, ImageFormat.Png));
            _id = PictureJobTests.Id(listView, _title);
            _url = PictureJobTests.Href(_column.ListCell(listView.Html, _title));
        }

        /// <summary>Posts the fields (name, value, ...) to the list view, with a file of that name as the item's attachment; answers the list view.</summary>
        WebPage Act(string attachment, params string[] fields)
        {
            var values = new Dictionary<string, string>();
            // Fields come in name/value pairs. An odd count reads past the end of the array and
            // throws.
            for (var i = 0; i < fields.Length; i += 2)
                values[fields[i]] = fields[i + 1];
            // The file input is named "attachment" plus the item ID and holds a single byte. A
            // null attachment sends no file.
            return _site.Submit(SetupJobTests.ListView(_site, false), null, values, attachment == null ? null : "attachment" + _id, attachment, new byte[] { 1 });
        }

        static string Paragraph(WebPage page, string id)
        {
            // Singleline lets the match span newlines. If the paragraph is missing, the result is
            // an empty string.
            return Regex.Match(page.Html, "<p id=\"" + id + "\">(.*?)</p>", RegexOptions.Singleline).Groups[1].Value;
        }

        /// <summary>The picture the item's cell of this list view shows, as the browser gets it.</summary>
        Size Shown(WebPage listView)
        {
            // The img src is HTML-decoded before it is fetched, because a handler URL appears in
            // the HTML with &amp; between its parameters.
            return _column.SizeAt(WebUtility.HtmlDecode(Regex.Match(_column.ListCell(listView.Html, _title), "<img src=\"([^\"]+)\"").Groups[1].Value));
        }

        [Fact]
        public void DeletingAnItemDeletesItsPictureFolder()
        {
            NewPicture();
            // Before deletion, the 200x150 thumbnail sits in the t_200_150 subfolder of the
            // picture's folder.
            Assert.Contains(Folder + "t_200_150/green.png", Paragraph(SetupJobTests.ListView(_site, false), "files"));
            Assert.DoesNotContain(Folder, Paragraph(Act(null, "deleteItem", _id), "files"));
        }

        [Fact]
        public void AttachmentNamedLikeThePictureIsRemovedAndOthersStay()
        {
            NewPicture();
            // An attachment with the picture's name is posted first. After notes.txt is added, the
            // text before the file input must list notes.txt alone.
            Act("green.png", "attach", _id);
            var attachments = Regex.Match(Act("notes.txt", "attach", _id).Html, "<td>\\s*([^<]*?)\\s*<input type=\"file\" name=\"attachment" + _id + "\"");
            Assert.Equal("notes.txt", attachments.Groups[1].Value);
        }

        [Fact]
        public void DeletingOneOfTwoColumnsDeletesOnlyItsPictures()
        {
            NewPicture();
            // Saved before the second NewPicture overwrites _column and _url.
            var first = _column._column;
            var firstFolder = Folder;
            NewPicture();
            var files = Paragraph(Act(null, "deleteField", first), "files");
            Assert.DoesNotContain(firstFolder, files);
            // The second column's picture is still in its folder.
            Assert.Contains(Folder + "green.png", files);
        }

        [Fact]
        public void DeletingTheLastColumnRemovesTheReceiversAndTheUploadFolder()
        {
            NewPicture();
            var listView = SetupJobTests.ListView(_site, false);
            // Each deleteField post returns the new list view, and the last one is kept for the
            // checks.
            foreach (Match column in Regex.Matches(listView.Html, "name=\"deleteField\" value=\"([^\"]+)\""))
                listView = Act(null, "deleteField", column.Groups[1].Value);
            Assert.Equal("Files: ", Paragraph(listView, "files"));
            // With no image column left, the list and web receiver entries are empty and
            // ImageUpload_Lists has no value.
            Assert.Matches("^Receivers: list ;\\s+web ;\\s+ImageUpload_Lists=$", Paragraph(listView, "receivers"));
        }

        [Fact]
        public void MovingTheSiteRebasesThePictureUrls()
        {
            NewPicture();
            // The column name makes the target path unique to this test.
            var moved = "/moved" + _column._column;
            try
            {
                var listView = Act(null, "newUrl", moved, "move", "1");
                Assert.Equal(moved + _url, PictureJobTests.Href(_column.ListCell(listView.Html, _title)));
                // After the move the picture still resolves and shows at 200x150.
                Assert.Equal(new Size(200, 150), Shown(listView));
            }
            finally
            {
                // Moving back to "/" in finally leaves the shared site at its root for the other
                // tests.
                Act(null, "newUrl", "/", "move", "1");
            }
        }

        [Fact]
        public void ListMadeFromTheSavedTemplateInAnotherSiteShowsThePictures()
        {
            NewPicture();
            var template = "Template" + _column._column;
            // Posting save with a name to savetmpl.aspx for the column's list stores the list as a
            // template.
            var saved = _site.Submit(_site.Get("/_layouts/savetmpl.aspx?List=" + _column._list), null, new Dictionary<string, string> { { "save", "1" }, { "name", template } });
            var copy = "/copy" + _column._column;
            var created = _site.Submit(saved, null, new Dictionary<string, string> { { "create", template }, { "webUrl", copy } });
            // The link with id "copy" leads to the list made from the template in the new web.
            var listView = _site.Get(WebUtility.HtmlDecode(Regex.Match(created.Html, "<a id=\"copy\" href=\"([^\"]+)\"").Groups[1].Value));
            // The picture's href is the original URL under the new web's path.
            Assert.Equal(copy + _url, PictureJobTests.Href(_column.ListCell(listView.Html, _title)));
            Assert.Equal(new Size(200, 150), Shown(listView));
        }
    }

    /// <summary>Branches of jobs 12 and 13 that no action of the site reaches: picture URLs that lie elsewhere.</summary>
    public class ItemLifecycleRuleTests
    {
        /// <summary>
        /// A picture URL that is not under UploadImages.
        /// </summary>
        const string Elsewhere = ";#/Lists/Pictures/a.png;#A;#new;#;#";

        /// <summary>An image column on a copy of the stand-in's list, in a sub-web of its own.</summary>
        static ImageUploadField NewColumn()
        {
            var root = new SPSite("http://localhost/").RootWeb;
            var name = "rules" + Guid.NewGuid().ToString("N");
            // The root list is saved as a template and a list is created from it in a new sub-web,
            // so each test works on a list of its own.
            root.Lists["Pictures"].SaveAsTemplate(name + ".stp", name, "", false);
            var web = root.Webs.Add(name);
            var list = web.Lists[web.Lists.Add("Pictures", "", root.Site.GetCustomListTemplates(web)[name])];
            var field = new ImageUploadField(list.Fields, "ImageUpload", "Picture");
            list.Fields.Add(field);
            return field;
        }

        static int AddItem(ImageUploadField field, string value)
        {
            var item = field.ParentList.AddItem();
            item["Picture"] = value;
            item.SystemUpdate(false);
            return item.ID;
        }

        static string Url(ImageUploadField field, int id)
        {
            // The stored value is read back as an SPFieldUrlValue, and only its Url is compared.
            return ((SPFieldUrlValue)field.ParentList.GetItemById(id)[field.Id]).Url;
        }

        [Fact]
        public void MovingTheWebLeavesUrlsOutsideUploadImagesAsTheyAre()
        {
            var field = NewColumn();
            var web = field.ParentList.ParentWeb;
            // One URL lies under this web's UploadImages and one lies elsewhere.
            var inside = AddItem(field, ";#" + web.ServerRelativeUrl + "/Lists/Pictures/UploadImages/0a1b/a.png;#A;#new;#;#");
            var outside = AddItem(field, Elsewhere);
            web.ServerRelativeUrl = "/moved" + Guid.NewGuid().ToString("N");
            web.Update();
            // Only the URL under UploadImages takes the web's new path.
            Assert.Equal(web.ServerRelativeUrl + "/Lists/Pictures/UploadImages/0a1b/a.png", Url(field, inside));
            Assert.Equal("/Lists/Pictures/a.png", Url(field, outside));
        }

        [Fact]
        public void SavingAsTemplateKeepsUrlsOutsideTheWeb()
        {
            var field = NewColumn();
            HttpContext.Current = new HttpContext(new HttpRequest("savetmpl.aspx", "http://localhost/_layouts/savetmpl.aspx", "List=" + field.ParentList.ID), new HttpResponse(TextWriter.Null));
            try
            {
                // Elsewhere is not under the web, so no token is inserted and the text comes back
                // unchanged.
                Assert.Equal(Elsewhere, field.GetFieldValueAsText(Elsewhere));
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
