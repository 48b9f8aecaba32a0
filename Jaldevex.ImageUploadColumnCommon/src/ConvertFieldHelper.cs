using Microsoft.SharePoint;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Parameters and actions of a FieldConverter, given by the column that uses it.
    /// </summary>
    public abstract class ConvertFieldHelper
    {
        public abstract SPList List { get; }

        /// <summary>
        /// The field to convert back, or null to offer converting an existing column.
        /// </summary>
        public abstract SPField Field { get; }

        public abstract string Convert_ListColumns_SelectColumn { get; }

        public abstract string Convert_ButtonText { get; }

        public abstract string Convert_ConfirmMessage { get; }

        public abstract bool CanFieldBeConvertedToJaldevexColumn(SPField field);

        public abstract void ConvertToJaldevexColumn(SPField field);

        public abstract void ConvertToCustomColumn(SPField field);
    }
}
