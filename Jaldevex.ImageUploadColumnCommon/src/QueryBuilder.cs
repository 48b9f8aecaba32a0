using System.Text;

using Microsoft.SharePoint;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// CAML query parts.
    /// </summary>
    public static class QueryBuilder
    {
        /// <summary>
        /// The ViewFields part: one FieldRef per field, by internal name.
        /// </summary>
        public static string BuildViewFieldsPart(params SPField[] fields)
        {
            StringBuilder result = new StringBuilder();
            foreach (SPField field in fields)
            {
                result.Append("<FieldRef Name='").Append(field.InternalName).Append("'/>");
            }
            return result.ToString();
        }
    }
}
