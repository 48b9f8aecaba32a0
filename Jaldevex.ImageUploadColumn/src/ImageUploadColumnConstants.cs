/*
 * Enumerates image sizing modes and upload options; Current shares the value 0 with Min, and Max
 * closes the range at 3.
 */
namespace Jaldevex.ImageUploadColumn
{    
    public enum ImageSizeType
    {
        Default,
        Specified,
        Limited,
        AsInListViews        
    }

    enum EUploadOption
    {
        Min = 0,
        Current = Min,
        Delete,
        UploadNew,
        Max
    }

}
