/*
 * Serves a resized copy of an uploaded image over HTTP, taking the image URL and field name from
 * the query string. It opens the site and web for that URL and asks ImageResizer.EnsureThumbnail
 * for the thumbnail, or for the original file when the field applies no size. It reads that file
 * through IUImage and writes the bytes as image/jpeg with public caching for a year. The second
 * delegate given to TryCatch.Run receives an exception and redirects to the image URL itself, but
 * only to paths on the requesting host. With no ImageUrl or FieldName, the response ends empty.
 */
namespace Jaldevex.ImageUploadColumn.Layouts.Jaldevex.ImageUploadColumn
{
    using global::Jaldevex.ImageUploadColumnCommon;
    using Microsoft.SharePoint;
    using System;
    using System.IO;
    using System.Web;
    using System.Web.UI;

    public class ImageUploadHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;

            string url = request.QueryString["ImageUrl"];
            if (!string.IsNullOrEmpty(url))
            {
                TryCatch.Run(
                    delegate()
                    {
                        string fieldName = request.QueryString["FieldName"];
                        if (!string.IsNullOrEmpty(fieldName))
                        {
                            // SPSite is opened from the absolute form of the URL, OpenWeb returns
                            // the web that contains that URL, and both are disposed when the block
                            // ends.
                            using (SPSite site = new SPSite(Utility.Url.GetAbsoluteUrl(url)))
                            {
                                using (SPWeb web = site.OpenWeb())
                                {
                                    SPFile fileThumbnail = ImageResizer.EnsureThumbnail(url, web, fieldName);
                                    if (fileThumbnail != null)
                                    {
                                        using (Stream streamThumbnail = fileThumbnail.OpenBinaryStream())
                                        {
                                            response.ContentType = @"image/jpeg";
                                            // Clear discards any output already buffered, so the
                                            // body holds only the image bytes written below.
                                            response.Clear();
                                            response.BufferOutput = true;

                                            byte[] imageBody;
                                            using (IUImage thumb = IUImage.FromStream(streamThumbnail))
                                            {
                                                imageBody = thumb.ToBytes();
                                                response.BinaryWrite(imageBody);
                                            }

                                            // Policy
                                            HttpCachePolicy cachePolicy = response.Cache;
                                            cachePolicy.SetCacheability(HttpCacheability.Public);
                                            // The cached copy is keyed on these query values, so
                                            // two fields with different limits on one image URL
                                            // keep an entry each.
                                            cachePolicy.VaryByParams["ImageUrl"] = true;
                                            cachePolicy.VaryByParams["FieldName"] = true;
                                            cachePolicy.VaryByParams["ImageWidth"] = true;
                                            cachePolicy.VaryByParams["ImageHeight"] = true;
                                            cachePolicy.SetOmitVaryStar(true);
                                            // An expiry one year ahead, together with
                                            // SetValidUntilExpires, keeps the server cache entry
                                            // until then even when a browser asks for a fresh
                                            // copy, so changes to the stored file are not seen
                                            // until the cached copy expires.
                                            cachePolicy.SetExpires(DateTime.Now.AddDays(365));
                                            cachePolicy.SetValidUntilExpires(true);
                                            cachePolicy.SetLastModified(DateTime.Now);
                                        }
                                    }
                                }
                            }
                        }
                    },
                    delegate(Exception ex)
                    {
                        string localUrl = GetLocalRedirectUrl(request, url);
                        if (localUrl != null)
                        {
                            response.Redirect(localUrl);
                        }
                    });
            }

            // Runs on every path, including when no ImageUrl was given; in ASP.NET, End stops the
            // request by throwing ThreadAbortException.
            response.End();
        }

        public bool IsReusable
        {
            get
            {
                // False makes ASP.NET create a new handler instance for each request.
                return false;
            }
        }

        private static string GetLocalRedirectUrl(HttpRequest request, string url)
        {
            Uri target;
            // The URL is resolved against the request URL, so a relative path becomes absolute on
            // the current host while an absolute URL stays as given.
            if (!Uri.TryCreate(request.Url, url, out target))
                return null;

            bool isHttp = (target.Scheme == Uri.UriSchemeHttp) || (target.Scheme == Uri.UriSchemeHttps);
            // Only http or https targets with the same host and port as the request pass; an
            // absolute URL to another host yields null, and no redirect happens.
            if (!isHttp || !string.Equals(target.Authority, request.Url.Authority, StringComparison.OrdinalIgnoreCase))
                return null;

            // Only the path and query are returned, so the redirect stays on the current host.
            return target.PathAndQuery;
        }
    }


}
