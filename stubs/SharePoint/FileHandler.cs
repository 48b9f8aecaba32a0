// Stands in for SharePoint 2010's serving of stored files: files kept in the in-memory object model
// are answered at their server-relative URLs.
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.StandIn
{
    /// <summary>
    /// Registered as a module (httpModules / modules), it answers every request whose path names a file
    /// stored in a web of the content site, with a content type from the extension, and lets the
    /// others through. Registered as a handler, it answers 404 when the path names no stored file.
    /// </summary>
    public sealed class FileHandler : IHttpHandler, IHttpModule
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            if (!Serve(context))
                context.Response.StatusCode = 404;
        }

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) =>
            {
                if (Serve(application.Context))
                    application.CompleteRequest();
            };
        }

        public void Dispose()
        {
        }

        private static bool Serve(HttpContext context)
        {
            foreach (var web in SPWebService.ContentService.WebApplications[0].Sites[0].AllWebs)
            {
                var file = web.GetFileOrFolderObject(context.Request.Path) as SPFile;
                if (file != null)
                {
                    context.Response.ContentType = MimeMapping.GetMimeMapping(file.Name);
                    context.Response.BinaryWrite(file.OpenBinary());
                    return true;
                }
            }
            return false;
        }
    }
}
