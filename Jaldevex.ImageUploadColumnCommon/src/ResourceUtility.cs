using System.Globalization;

using Microsoft.SharePoint.Utilities;

namespace Jaldevex.ImageUploadColumnCommon
{
    public static class ResourceUtility
    {
        /// <summary>
        /// A SharePoint "core" resource text in the current UI culture.
        /// </summary>
        public static string GetResourceString(string key)
        {
            return SPUtility.GetLocalizedString("$Resources:" + key, "core", (uint)CultureInfo.CurrentUICulture.LCID);
        }
    }
}
