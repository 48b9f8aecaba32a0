/*
 * Code-behind for an image size editor that inherits everything from ImageUploadSizeEditor and
 * adds two custom validators, bound by ID to controls declared in the page markup.
 */
using Jaldevex.ImageUploadColumn;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Jaldevex.ImageUploadColumnCommon;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Jaldevex.ImageUploadColumn.CONTROLTEMPLATES.Jaldevex.ImageUploadColumn
{
  public class ImageSizeEditor : ImageUploadSizeEditor
  {


    protected InputFormCustomValidator ValidatorImageSize;
    protected InputFormCustomValidator ValidatorImageMaxSize;
  }
}
