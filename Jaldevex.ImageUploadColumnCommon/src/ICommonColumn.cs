namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// A column whose custom properties go through a CommonFieldHelper.
    /// </summary>
    public interface ICommonColumn
    {
        CommonFieldHelper Helper { get; }
    }
}
