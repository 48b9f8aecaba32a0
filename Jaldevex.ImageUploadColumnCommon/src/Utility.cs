using System;
using System.Collections.Generic;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Object model and string helpers.
    /// </summary>
    public static partial class Utility
    {
        /// <summary>
        /// The fields of type T, in collection order.
        /// </summary>
        public static List<T> GetFieldsByType<T>(SPFieldCollection fields) where T : SPField
        {
            List<T> result = new List<T>();
            foreach (SPField field in fields)
            {
                T typed = field as T;
                if (typed != null)
                {
                    result.Add(typed);
                }
            }
            return result;
        }

        /// <summary>
        /// The field with that internal name, or null when there is none.
        /// </summary>
        public static SPField GetFieldByInternalName(SPFieldCollection fields, string internalName)
        {
            try
            {
                return fields.GetFieldByInternalName(internalName);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The list with that id, or null when there is none.
        /// </summary>
        public static SPList GetListById(SPListCollection lists, Guid id)
        {
            try
            {
                return lists[id];
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The web of the request that raised the event, or the event's own web when there is no request.
        /// </summary>
        public static SPWeb OpenWebInEventReceiver(SPItemEventProperties properties, HttpContext context)
        {
            return context != null ? SPControl.GetContextWeb(context) : properties.Web;
        }

        /// <summary>
        /// True if the item has an attachment of that file name (case-insensitive).
        /// </summary>
        public static bool GetIsAttachmentExists(SPListItem item, string fileName)
        {
            foreach (string name in item.Attachments)
            {
                if (string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static string JoinStrings(string separator, params string[] values)
        {
            return string.Join(separator, values);
        }

        /// <summary>
        /// Joins the values; with skipEmpty, null and empty entries are left out.
        /// </summary>
        public static string JoinStrings(string separator, bool skipEmpty, params string[] values)
        {
            List<string> parts = new List<string>();
            foreach (string value in values)
            {
                if (!skipEmpty || !string.IsNullOrEmpty(value))
                {
                    parts.Add(value);
                }
            }
            return string.Join(separator, parts.ToArray());
        }

        public static void GoToAllFields(SPFieldCollection fields, Action<SPField> callback)
        {
            foreach (SPField field in fields)
            {
                callback(field);
            }
        }

        /// <summary>
        /// URL helpers.
        /// </summary>
        public static class Url
        {
            /// <summary>
            /// The last segment of a URL or client path ('/' or '\'), without a query string.
            /// </summary>
            public static string GetFileNameFromURL(string url)
            {
                if (string.IsNullOrEmpty(url))
                {
                    return url;
                }
                int pos = url.IndexOf('?');
                if (-1 != pos)
                {
                    url = url.Substring(0, pos);
                }
                return url.Substring(url.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            }

            /// <summary>
            /// The extension without the dot, or "" if none.
            /// </summary>
            public static string GetFileExtension(string url)
            {
                string name = GetFileNameFromURL(url) ?? "";
                int pos = name.LastIndexOf('.');
                return -1 == pos ? "" : name.Substring(pos + 1);
            }

            /// <summary>
            /// Joins the two parts with exactly one '/'.
            /// </summary>
            public static string CombineUrl(string baseUrl, string relative)
            {
                return (baseUrl ?? "").TrimEnd('/') + "/" + (relative ?? "").TrimStart('/');
            }

            public static string EnsureEndsWithPathSeparator(string url)
            {
                return url != null && url.EndsWith("/") ? url : url + "/";
            }

            /// <summary>
            /// Resolves a relative URL against the current request's URL; an absolute URL is returned as it is.
            /// </summary>
            public static string GetAbsoluteUrl(string url)
            {
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    return url;
                }
                return new Uri(HttpContext.Current.Request.Url, url).AbsoluteUri;
            }
        }
    }
}
