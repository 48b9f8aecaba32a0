/*
 * Tests the image column's rules without a web server by calling ImageResizer,
 * UploadFileExtensionsBuilder and ImageUploadField directly, on the Pictures list of the root web.
 * Value is a stored field value separated by ";#": picture URL, description, the word new and an
 * empty icon part. The HTML tests show how ImageSizeType picks the img: the stored URL as it is,
 * the upload handler with a width, or a one-pixel image fitted on load. The template test sets
 * HttpContext.Current to a savetmpl.aspx request, which makes the text value carry a web URL
 * token.
 */
using System;
using System.Drawing;
using System.IO;
using System.Web;
using Jaldevex.ImageUploadColumn;
using Microsoft.SharePoint;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Rules
{
    /// <summary>Rules of the column that need no web server, through the column's own classes.</summary>
    public class ColumnRuleTests
    {
        const string Value = ";#/Lists/Pictures/UploadImages/0a1b/harbour.jpg;#Harbour;#new;#;#";

        static SPList Pictures()
        {
            return new SPSite("http://localhost/").RootWeb.Lists["Pictures"];
        }

        static ImageUploadField NewField()
        {
            // Every call builds a fresh field, so property changes in one test do not reach
            // another.
            return new ImageUploadField(Pictures().Fields, "ImageUpload", "Picture");
        }

        [Theory]
        [InlineData(1600, 1200, 800, 600, 800, 600)]   // width and height limit alike
        [InlineData(1000, 2000, 200, 150, 75, 150)]    // the height decides
        [InlineData(1600, 1200, 300, 0, 300, 225)]     // one axis only
        [InlineData(100, 50, 200, 150, 100, 50)]       // small pictures keep their size
        public void ThumbnailDimensionsKeepTheAspectRatioWithinTheLimits(int w, int h, int maxW, int maxH, int expectedW, int expectedH)
        {
            // Example: 1000x2000 into 200x150. Height gives 150/2000 = 0.075 and width gives
            // 200/1000 = 0.2, so the smaller ratio scales both sides to 75x150. A zero limit
            // leaves that axis free, so 1600x1200 into 300 wide gives 300x225. A 100x50 picture is
            // not enlarged.
            Assert.Equal(new Size(expectedW, expectedH), ImageResizer.GetThumbnailDimensions(new Size(w, h), new Size(maxW, maxH)));
        }

        [Fact]
        public void ExtensionFilterSplitsLowerCasesAndIsOffOnlyForNullOrWildcards()
        {
            // "*.JPG; png" gives jpg and png: the "*." prefix and spaces are dropped and the
            // letters lower-cased.
            Assert.Equal(new[] { "jpg", "png" }, UploadFileExtensionsBuilder.GetFileExtensions("*.JPG; png"));
            Assert.Empty(UploadFileExtensionsBuilder.GetFileExtensions(null));
            Assert.False(UploadFileExtensionsBuilder.GetIsFileUploadingFilterEnabled(null));
            Assert.False(UploadFileExtensionsBuilder.GetIsFileUploadingFilterEnabled("*.*"));
            // Null and "*.*" turn the filter off, but an empty text turns it on.
            Assert.True(UploadFileExtensionsBuilder.GetIsFileUploadingFilterEnabled(""));
        }

        [Fact]
        public void UploadIsAllowedByExtensionOnlyWhenTheFilterIsOn()
        {
            var field = NewField();
            // With no extensions set, any named file passes but an empty name never does.
            Assert.True(field.IsFileUploadAllowed("notes.exe"));
            Assert.False(field.IsFileUploadAllowed(""));

            field.AcceptableFileExtensions = "jpg,png,tif";
            // The extension match ignores case. Once the filter is on, a name without an extension
            // is refused.
            Assert.True(field.IsFileUploadAllowed("Photo.JPG"));
            Assert.False(field.IsFileUploadAllowed("photo.bmp"));
            Assert.False(field.IsFileUploadAllowed("photo"));
        }

        [Fact]
        public void DefaultSizeShowsTheStoredPicture()
        {
            // At default size, the stored URL is the src and the description is both alt and
            // title.
            Assert.Equal("<img src=\"/Lists/Pictures/UploadImages/0a1b/harbour.jpg\" border='0' alt=\"Harbour\" title=\"Harbour\" />",
                NewField().GetFieldValueAsHtml(Value));
        }

        [Fact]
        public void SpecifiedSizeGoesThroughTheHandlerWithTheGivenWidthOnly()
        {
            var field = NewField();
            field.ImageSizeType = ImageSizeType.Specified;
            field.ImageWidth = 300;
            var html = field.GetFieldValueAsHtml(Value);
            // The handler URL carries the URL-encoded ImageUrl, then FieldName after an
            // HTML-encoded ampersand.
            Assert.Contains("src=\"/_layouts/Jaldevex.ImageUploadColumn/ImageUploadHandler.ashx?ImageUrl=%2fLists%2fPictures%2fUploadImages%2f0a1b%2fharbour.jpg&amp;FieldName=", html);
            Assert.Contains("style='width:300px;'", html);
            // Only the limited mode adds an onload script.
            Assert.DoesNotContain("onload", html);
        }

        [Fact]
        public void LimitedSizeDrawsOnePixelAndFitsOnLoad()
        {
            var field = NewField();
            field.ImageSizeType = ImageSizeType.Limited;
            field.ImageWidth = 200;
            field.ImageHeight = 150;
            var html = field.GetFieldValueAsHtml(Value);
            // The limits are passed as strings to ImageUpload_UpdateImage, which the browser runs
            // once the image has loaded. Until then the image is drawn 1x1.
            Assert.Contains("onload=\"ImageUpload_UpdateImage( this, '200','150');\"", html);
            Assert.Contains("style='width:1px;height:1px;'", html);
            // GetThumbnailRestriction returns the same limits as a Size.
            Assert.Equal(new Size(200, 150), field.GetThumbnailRestriction());
        }

        [Fact]
        public void ShowAsLinkWrapsThePictureInALinkToTheFile()
        {
            var field = NewField();
            field.ShowAsLink = true;
            Assert.StartsWith("<a href=\"/Lists/Pictures/UploadImages/0a1b/harbour.jpg\" title='Harbour' ><img ", field.GetFieldValueAsHtml(Value));
        }

        [Fact]
        public void AStoredIconReplacesThePicture()
        {
            var html = NewField().GetFieldValueAsHtml(";#/Lists/Pictures/UploadImages/0a1b/notes.txt;#Notes;#new;#lg_ictxt.gif;#");
            // A non-empty fourth part names an image under /_layouts/images/ that takes the
            // picture's place.
            Assert.Contains("src=\"/_layouts/images/lg_ictxt.gif\"", html);
        }

        [Fact]
        public void TextValueIsFileNameAndDescription()
        {
            // The text is the file name, a comma and the description. Null gives an empty string.
            Assert.Equal("harbour.jpg, Harbour", NewField().GetFieldValueAsText(Value));
            Assert.Equal("", NewField().GetFieldValueAsText(null));
        }

        [Fact]
        public void SavingAsTemplateSwapsTheWebUrlForTheTokenAndReadingSwapsItBack()
        {
            var field = NewField();
            // A savetmpl.aspx request is what switches GetFieldValueAsText to the template form.
            // The context is reset in finally.
            HttpContext.Current = new HttpContext(new HttpRequest("savetmpl.aspx", "http://localhost/_layouts/savetmpl.aspx", ""), new HttpResponse(TextWriter.Null));
            string text;
            try
            {
                text = field.GetFieldValueAsText(Value);
            }
            finally
            {
                HttpContext.Current = null;
            }
            // The leading "/" of the root web's URL becomes the "[curent_web]" token. The other
            // parts stay as they were.
            Assert.Equal(";#[curent_web]Lists/Pictures/UploadImages/0a1b/harbour.jpg;#Harbour;#new;#;#", text);

            // GetFieldValue turns the token back into the web URL and returns an ImageUrlValue.
            var back = (ImageUploadField.ImageUrlValue)field.GetFieldValue(text);
            Assert.Equal("/Lists/Pictures/UploadImages/0a1b/harbour.jpg", back.Url);
            Assert.Equal("Harbour", back.Description);
        }
    }
}
