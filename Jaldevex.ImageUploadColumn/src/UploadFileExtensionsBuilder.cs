/*
 * Converts between a lowercase comma-separated extension string and its list form, and decides
 * whether an extension filter is active; a value of null, "*" or "*.*" turns filtering off.
 */
namespace Jaldevex.ImageUploadColumn
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    internal class UploadFileExtensionsBuilder
    {
        /// <summary>
        /// Splitting on dot and asterisk as well strips wildcard prefixes, so "*.JPG; png" becomes
        /// ["jpg", "png"].
        /// </summary>
        static string[] SEPARATOR = new string[] { ";", ",", " ", "*", ".", };

        public static string ConvertToString(List<string> fileExtensions)
        {
            StringBuilder sbFileExtensions = new StringBuilder();
            // No comma precedes the first entry.
            bool isFirst = true;
            for (int i = 0; i < fileExtensions.Count; i++)
            {
                string fileExt = fileExtensions[i];
                // Null and empty entries are skipped, so ["JPG", "", "Png"] gives "jpg,png".
                if (!string.IsNullOrEmpty(fileExt))
                {
                    if (!isFirst)
                    {
                        sbFileExtensions.Append(",");
                    }
                    else
                    {
                        isFirst = false;
                    }

                    sbFileExtensions.Append(fileExt.ToLowerInvariant());
                }
            }

            return sbFileExtensions.ToString();
        }

        public static string[] GetFileExtensions(string files)
        {
            string[] fileExtensions = null;
            if (!string.IsNullOrEmpty(files))
            {
                files = files.ToLowerInvariant();
                fileExtensions = files.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            }
            if (fileExtensions == null)
            {
                fileExtensions = new string[0]; // no extensions disables filter
            }

            return fileExtensions;
        }

        public static bool GetIsFileUploadingFilterEnabled(string fileExtensions)
        {
            // The comparison is exact and case-sensitive, so an empty string or " *" leaves the
            // filter enabled.
            return (fileExtensions != "*") &&
                    (fileExtensions != "*.*") &&
                    (fileExtensions != null);
        }
    }
}
