// Stands in for SharePoint 2010's object model: SPUtility, the HTTP and URL helpers and the few
// SharePoint resource texts the code asks for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public enum IconSize
    {
        Size16,
        Size32
    }

    public static class SPUtility
    {
        private static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
        {
            { "txt", "txt" }, { "doc", "doc" }, { "docx", "docx" }, { "xls", "xls" }, { "xlsx", "xlsx" }, { "ppt", "ppt" },
            { "pptx", "pptx" }, { "htm", "htm" }, { "html", "htm" }, { "xml", "xml" }, { "zip", "zip" }, { "jpg", "jpg" },
            { "jpeg", "jpg" }, { "gif", "gif" }, { "png", "png" }, { "bmp", "bmp" }, { "tif", "tif" }, { "tiff", "tif" }
        };

        private static readonly Dictionary<string, string> CoreTexts = new Dictionary<string, string>
        {
            { "lstsetng_settings", "List Settings" }
        };

        /// <summary>The stock icon file name for the extension, e.g. "ictxt.gif", "lg_ictxt.gif" at 32 px, "icgen.gif" when unknown.</summary>
        public static string MapToIcon(SPWeb web, string fileName, string progId, IconSize iconSize)
        {
            string icon;
            if (!Icons.TryGetValue(Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant(), out icon))
                icon = "gen";
            return (iconSize == IconSize.Size32 ? "lg_ic" : "ic") + icon + ".gif";
        }

        /// <summary>Parses "yyyy-MM-ddTHH:mm:ssZ".</summary>
        public static DateTime CreateSystemDateTimeFromXmlDataDateTimeFormat(string strDT)
        {
            return DateTime.ParseExact(strDT, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Resolves "$Resources:key" or "$Resources:file,key;" from SharePoint's core texts; other text is returned as it is.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            const string prefix = "$Resources:";
            if (source == null || !source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return source;
            var key = source.Substring(prefix.Length).TrimEnd(';');
            string text;
            return CoreTexts.TryGetValue(key.Substring(key.IndexOf(',') + 1), out text) ? text : source;
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlDecode(string s)
        {
            return HttpUtility.HtmlDecode(s);
        }

        public static string HtmlEncode(string s)
        {
            return HttpUtility.HtmlEncode(s);
        }

        /// <summary>Encodes a URL for an HTML attribute: spaces and non-ASCII characters, then HTML.</summary>
        public static string HtmlUrlAttributeEncode(string s)
        {
            return HttpUtility.HtmlAttributeEncode(HttpUtility.UrlPathEncode(s));
        }

        /// <summary>"{GUID}" in upper case, URL-encoded.</summary>
        public static string UrlKeyValueEncode(Guid keyValue)
        {
            return UrlKeyValueEncode(keyValue.ToString("B").ToUpperInvariant());
        }

        public static string UrlKeyValueEncode(string keyOrValueToEncode)
        {
            return HttpUtility.UrlEncode(keyOrValueToEncode);
        }
    }

    public static class SPUrlUtility
    {
        /// <summary>Joins with exactly one '/'.</summary>
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            return (baseUrlPath ?? "").TrimEnd('/') + "/" + (additionalNodes ?? "").TrimStart('/');
        }
    }
}

namespace Microsoft.SharePoint
{
    public static class SPResource
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "MissingRequiredField", "You must specify a value for this required field." },
            { "FailedToSaveWebConfig", "The web.config file {0} could not be saved." },
            { "WebConfigModNodeNotFound", "The web.config file {0} has no node at {1}." },
            { "WebConfigEmptyChildNodeValue", "The child node {0} has no value." },
            { "WebConfigModificationError", "A web.config modification could not be applied to {0}." }
        };

        /// <summary>The text for the name, formatted with the values; the name itself when unknown.</summary>
        public static string GetString(string name, params object[] values)
        {
            string text;
            return Texts.TryGetValue(name, out text) ? string.Format(CultureInfo.CurrentCulture, text, values) : name;
        }
    }
}
