using System.Text.RegularExpressions;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Field value helpers.
    /// </summary>
    public static class FieldUtility
    {
        /// <summary>
        /// When the markup carries the attribute (NAME="..." or NAME='...', any case), returns true with
        /// its value in attributeValue and the markup itself in url; otherwise returns false and leaves both.
        /// </summary>
        public static bool GetValueFromCAMLHTML(string html, string attributeName, ref string attributeValue, ref string url)
        {
            Match match = Regex.Match(html, @"\b" + Regex.Escape(attributeName) + @"\s*=\s*(""|')(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                return false;
            }
            attributeValue = match.Groups[2].Value;
            url = html;
            return true;
        }
    }
}
