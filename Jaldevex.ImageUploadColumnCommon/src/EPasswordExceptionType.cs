namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Kind of a password exception.
    /// </summary>
    public enum EPasswordExceptionType
    {
        Unspecified = 0,
        IncorrectPassword,
        DoesNotMeetPolicy,
    }
}
