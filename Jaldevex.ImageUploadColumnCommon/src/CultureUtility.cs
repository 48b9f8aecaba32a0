using System.Globalization;

using Microsoft.SharePoint;

namespace Jaldevex.ImageUploadColumnCommon
{
    public static class CultureUtility
    {
        /// <summary>
        /// The web's number format, or the current culture's when web is null.
        /// </summary>
        public static NumberFormatInfo GetCurrentNumberFormatInfo(SPWeb web)
        {
            return web != null ? web.Locale.NumberFormat : CultureInfo.CurrentCulture.NumberFormat;
        }
    }
}
