/*
 * SharePoint field control for an image column. In New and Edit modes it builds a table with a
 * preview, a radio list (keep current, delete, upload new), a file input and a description box; in
 * display mode it renders a linked image or a blank. The stored value is read through
 * GetFieldValue, which accepts an SPFieldUrlValue or its string form. On save, Validate checks the
 * required state and the file extension, then UpdateFieldValueInItem packs url, description, an
 * action word and the icon into a four-column value for the base class. The upload and description
 * rows are shown or hidden by the selected option, on the server in OnPreRender and on the client
 * through onclick.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Jaldevex.ImageUploadColumnCommon;
using Jaldevex.ImageUploadColumn.Resources;
using Microsoft.SharePoint.Administration;

namespace Jaldevex.ImageUploadColumn
{
  public class ImageUploadFieldControl : BaseFieldControl
  {
    private HtmlTableCell _cellDescription;
    private HtmlTableCell _cellUpload;
    private HtmlImage _imagePreview;
    private RadioButtonList _radioPictureOptions;
    private TextBox _txtDescription;
    private FileUpload _upload;
    private object _value;

    /// <summary>
    /// Looked up by the option's integer value, so each entry's position must equal that option's
    /// value.
    /// </summary>
    private string[] UploadOptionTexts = new string[] {
          Jaldevex_ImageUpload.txt_UploadOption_Current,
          Jaldevex_ImageUpload.txt_UploadOption_Delete,
          Jaldevex_ImageUpload.txt_UploadOption_UploadNew
        };

    /// <summary>
    /// Delete is disabled on a required field; otherwise, with no stored image, only UploadNew is
    /// enabled. UploadNew is preselected when empty, Current when an image exists. For example, a
    /// required field with a stored picture gets Current enabled and selected, Delete disabled, and
    /// UploadNew enabled.
    /// </summary>
    private void AddOption(EUploadOption uploadOption)
    {
      ListItem item = new ListItem();
      item.Attributes["class"] = "ms-authoringcontrols";
      item.Text = UploadOptionTexts[(int)uploadOption];
      item.Value = ((int)uploadOption).ToString();
      bool isImageEmpty = IsEmptyUrl();
      if (uploadOption == EUploadOption.Delete && this.Field.Required)
      {
        item.Enabled = false;
      }
      else
      {
        item.Enabled = !isImageEmpty || uploadOption == EUploadOption.UploadNew;
      }
      item.Selected =
           (isImageEmpty && uploadOption == EUploadOption.UploadNew) ||
           (!isImageEmpty && uploadOption == EUploadOption.Current);
      _radioPictureOptions.Items.Add(item);
      // Reads the cells' ClientIDs, so their IDs must be set and the cells placed in the tree
      // first, as CreateChildControls does before calling BuildUploadOptionArea.
      item.Attributes["onclick"] = string.Format(
            "ImageUpload_UpdateUploadOption({0}, \"{1}\", \"{2}\")",
            (int)uploadOption, _cellUpload.ClientID, _cellDescription.ClientID
            );
      item.Attributes["style"] = "white-space:nowrap;";
    }

    private void BuildDescriptionArea(HtmlTableCell cellDescription)
    {
      cellDescription.Style[HtmlTextWriterStyle.WhiteSpace] = "nowrap";

      Label lblDescription = new Label();
      lblDescription.Text = Jaldevex_ImageUpload.txt_TypeTheDescription;
      lblDescription.CssClass = "ms-formdescription";
      cellDescription.Controls.Add(lblDescription);
      cellDescription.Controls.Add(new LiteralControl("<br/>"));
      _txtDescription = new TextBox();
      _txtDescription.CssClass = "ms-long ms-spellcheck-true";
      _txtDescription.TextMode = TextBoxMode.SingleLine;
      _txtDescription.Width = Unit.Percentage(100);
      _txtDescription.ToolTip = Jaldevex_ImageUpload.txt_UsedAsAlternativeTextForThePicture;
      // Prefills the text box with the stored description, or an empty string when there is no
      // value.
      SPFieldUrlValue fieldValue = GetFieldValue();
      _txtDescription.Text = fieldValue == null ? "" : fieldValue.Description;

      cellDescription.Controls.Add(_txtDescription);
    }


    /// <summary>
    /// Shows the stored picture or a placeholder; when the value is shown as an icon and has a url,
    /// a link with the file name is added beside it.
    /// </summary>
    private void BuildPreviewImageArea(HtmlTableCell cellImage)
    {
      _imagePreview = new HtmlImage();
      UpdatePreviewImage();
      cellImage.Controls.Add(_imagePreview);
      if (this.GetIsShowImageAsIcon())
      {
        SPFieldUrlValue fieldValue = this.GetFieldValue();
        if (fieldValue != null && !string.IsNullOrEmpty(fieldValue.Url))
        {
          HtmlAnchor linkFileName = new HtmlAnchor();
          UpdateLinkSettings(linkFileName);

          cellImage.Controls.Add(linkFileName);
        }
      }
    }

    private void BuildUploadArea(HtmlTableCell cellUpload)
    {
      _upload = new FileUpload();
      _upload.CssClass = "ms-fileinput ms-long";
      _upload.Width = Unit.Percentage(100);
      _upload.Attributes["size"] = "56";
      // A fixed ID gives the file input a stable UniqueID, which UpdateFieldValueInItem stores as
      // the url column for a new upload.
      _upload.ID = "_upload";
      cellUpload.Controls.Add(_upload);
    }


    private void BuildUploadOptionArea(HtmlTableCell cellUploadOption)
    {
      _radioPictureOptions = new RadioButtonList();

      // Adds one item for each integer from Current to UploadNew, so Delete is included only if
      // its value lies between them.
      for (int i = (int)EUploadOption.Current; i <= (int)EUploadOption.UploadNew; i++)
      {
        AddOption((EUploadOption)i);
      }
      // The list joins the tree only after its items are added, so they are not kept in view
      // state and come back on postback only from the loop above.
      cellUploadOption.Controls.Add(_radioPictureOptions);
    }

    /// <summary>
    /// Controls are built only in New and Edit modes; display mode goes through
    /// RenderFieldForDisplay. The table joins this control and the cells get IDs before the Build
    /// methods run, because AddOption reads the cells' ClientIDs. The body runs inside
    /// TryCatch.Run.
    /// </summary>
    protected override void CreateChildControls()
    {
      base.CreateChildControls();

      TryCatch.Run(() =>
      {
        if (this.ControlMode == SPControlMode.New ||
           this.ControlMode == SPControlMode.Edit)
        {

          HtmlTable table = new HtmlTable();
          table.CellSpacing = 0;
          table.CellPadding = 0;
          table.Style[HtmlTextWriterStyle.Width] = "386px";
          table.Attributes["class"] = "ms-authoringcontrols";

          HtmlTableRow trOptions = new HtmlTableRow();
          HtmlTableRow trUpload = new HtmlTableRow();
          HtmlTableRow trDescription = new HtmlTableRow();


          HtmlTableCell cellImage = new HtmlTableCell();
          cellImage.Style[HtmlTextWriterStyle.TextAlign] = "center";
          cellImage.Style[HtmlTextWriterStyle.Width] = "30%";
          cellImage.Style[HtmlTextWriterStyle.WhiteSpace] = "nowrap";
          cellImage.Style[HtmlTextWriterStyle.Padding] = "2px";

          HtmlTableCell cellUploadOptions = new HtmlTableCell();

          _cellUpload = new HtmlTableCell();
          _cellDescription = new HtmlTableCell();

          cellUploadOptions.Style[HtmlTextWriterStyle.Padding] = "2px";
          cellUploadOptions.Style[HtmlTextWriterStyle.Width] = "70%";
          cellUploadOptions.Style[HtmlTextWriterStyle.VerticalAlign] = "top";
          _cellUpload.ColSpan = 2;
          _cellDescription.Style[HtmlTextWriterStyle.Width] = "100%";
          _cellDescription.ColSpan = 2;
          this.Controls.Add(table);
          table.Rows.Add(trOptions);
          table.Rows.Add(trUpload);
          table.Rows.Add(trDescription);

          trOptions.Cells.Add(cellImage);
          trOptions.Cells.Add(cellUploadOptions);

          trUpload.Cells.Add(_cellUpload);
          trDescription.Cells.Add(_cellDescription);

          _cellDescription.ID = "DescriptionTD";
          _cellUpload.ID = "UploadTD";

          this.BuildPreviewImageArea(cellImage);
          this.BuildDescriptionArea(_cellDescription);
          this.BuildUploadArea(_cellUpload);
          this.BuildUploadOptionArea(cellUploadOptions);
        }
      });
    }

    /// <summary>
    /// Accepts the item value as an SPFieldUrlValue (including ImageUploadField.ImageUrlValue) or
    /// as its string form, parsed by the SPFieldUrlValue constructor; null or any other type yields
    /// null.
    /// </summary>
    private SPFieldUrlValue GetFieldValue()
    {
      object fieldValueObj = this.ItemFieldValue;
      SPFieldUrlValue fieldValue = fieldValueObj as SPFieldUrlValue;
      if (fieldValue == null && fieldValueObj is string)
      {
        fieldValue = new SPFieldUrlValue((string)fieldValueObj);
      }
      return fieldValue;
    }

    /// <summary>
    /// Icons are served from /_layouts/images. A TIFF the requesting browser can't display gets the
    /// fixed TIFF icon, even when another icon name is stored.
    /// </summary>
    private string GetIconUrl(ImageUploadField.ImageUrlValue urlVal)
    {
      string url = "/_layouts/images/" + urlVal.Icon;
      ImageUploadField field = (ImageUploadField)base.Field;
      if (field.IsTiffImage(urlVal.Url) &&
          !field.IsBrowserSupportTiff(this.Page.Request))
      {
        url = "/_layouts/images/lg_ictif.gif";
      }
      return url;
    }

    /// <summary>
    /// Only ImageUrlValue values can show as an icon, either when an icon name is stored or when
    /// the url is a TIFF the browser does not support; a plain SPFieldUrlValue shows as an image.
    /// </summary>
    private bool GetIsShowImageAsIcon()
    {
      bool showIcon = false;
      ImageUploadField.ImageUrlValue urlVal = this.GetFieldValue() as ImageUploadField.ImageUrlValue;
      if (urlVal != null)
      {
        string icon = urlVal.Icon;
        ImageUploadField field = (ImageUploadField)this.Field;
        showIcon = !string.IsNullOrEmpty(icon) ||
            (field.IsTiffImage(urlVal.Url) && !field.IsBrowserSupportTiff(this.Page.Request));
      }
      return showIcon;
    }

    /// <summary>
    /// False when no file was posted or the field rejects the file name's extension.
    /// </summary>
    private bool GetIsUploadFileAllowed()
    {
      ImageUploadField imageField = (ImageUploadField)this.Field;
      HttpPostedFile uploadedFile = _upload.PostedFile;
      return uploadedFile != null && imageField.IsFileUploadAllowed(uploadedFile.FileName);
    }

    private bool IsEmptyUrl()
    {
      SPFieldUrlValue fieldValue = this.GetFieldValue();
      return fieldValue == null || string.IsNullOrEmpty(fieldValue.Url);
    }

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      // Only the first load of a New or Edit form ensures the list's event receiver; postbacks
      // skip it.
      if (!this.Page.IsPostBack &&
        (this.ControlMode == SPControlMode.New || this.ControlMode == SPControlMode.Edit))
      {
        ImageUploadField.EnsureAddEventReceiver(this.List, true);
      }
    }

    protected override void OnPreRender(EventArgs e)
    {
      base.OnPreRender(e);
      TryCatch.Run(() =>
      {
        ScriptLink.Register(this.Page, "/_layouts/Jaldevex.ImageUploadColumn/imageupload.js", false);
        if (this.ControlMode == SPControlMode.Edit ||
           this.ControlMode == SPControlMode.New)
        {
          string browser = this.Page.Request.Browser.Browser;
          // For browsers reported as anything other than IE or Firefox, the form's enctype is set
          // to multipart/form-data so the posted file reaches the server.
          if (string.Compare(browser, "IE", StringComparison.InvariantCultureIgnoreCase) != 0 &&
             string.Compare(browser, "Firefox", StringComparison.InvariantCultureIgnoreCase) != 0)
          {
            this.Page.Form.Enctype = "multipart/form-data";
          }

          // The description row hides only for Delete, and the upload row shows only for
          // UploadNew, matching the current selection after a postback.
          int deleteValue = (int)EUploadOption.Delete;
          bool isDescriptionVisible = !deleteValue.ToString().Equals(_radioPictureOptions.SelectedValue);

          int uploadValue = (int)EUploadOption.UploadNew;
          bool isUploadSelected = uploadValue.ToString().Equals(_radioPictureOptions.SelectedValue);

          _cellUpload.Style[HtmlTextWriterStyle.Display] = isUploadSelected ? "" : "none";
          _cellDescription.Style[HtmlTextWriterStyle.Display] = isDescriptionVisible ? "" : "none";
        }
      });
    }

    /// <summary>
    /// An empty value renders a non-breaking space; otherwise the preview image is wrapped in a
    /// link to the url. The child is added to Controls before rendering so it has a parent.
    /// </summary>
    protected override void RenderFieldForDisplay(HtmlTextWriter output)
    {
      Control childControl = null;
      if (IsEmptyUrl())
      {
        childControl = new LiteralControl("&nbsp;");
      }
      else
      {
        _imagePreview = new HtmlImage();
        UpdatePreviewImage();
        SetImageSize();
        HtmlAnchor linkImage = new HtmlAnchor();
        linkImage.Controls.Add(_imagePreview);

        UpdateLinkSettings(linkImage);
        childControl = linkImage;
      }

      this.Controls.Add(childControl);
      childControl.RenderControl(output);
    }

    /// <summary>
    /// Sizing applies only to a stored image that is not shown as an icon. AsInListViews takes the
    /// list-view size type, but width and height still come from the item-form settings. Specified
    /// sets each positive dimension in pixels; for example, width 200 and height 0 gives
    /// width:200px with the natural height. Limited shrinks the image to 1x1 and passes both
    /// numbers to ImageUpload_UpdateImage on load. Any other type leaves the image unstyled.
    /// </summary>
    private void SetImageSize()
    {
      if (!IsEmptyUrl() && !GetIsShowImageAsIcon())
      {
        ImageUploadField field = this.Field as ImageUploadField;
        ImageSizeType sizeType = field.ImageSizeTypeInItemForm;
        if (sizeType == ImageSizeType.AsInListViews)
        {
          sizeType = field.ImageSizeType;
        }
        int width = field.ImageWidthInItemForm;
        int height = field.ImageHeightInItemForm;
        if (sizeType == ImageSizeType.Specified)
        {
          if (0 < width)
          {
            _imagePreview.Style[HtmlTextWriterStyle.Width] = width + "px";
          }
          if (0 < height)
          {
            _imagePreview.Style[HtmlTextWriterStyle.Height] = height + "px";
          }

        }
        else if (sizeType == ImageSizeType.Limited)
        {
          if (0 < width || 0 < height)
          {
            _imagePreview.Style[HtmlTextWriterStyle.Width] = "1px";
            _imagePreview.Style[HtmlTextWriterStyle.Height] = "1px";
            _imagePreview.Attributes["onload"] = string.Format("ImageUpload_UpdateImage( this, {0}, {1} );", width, height);
          }
        }
      }
    }

    /// <summary>
    /// Nothing is written when no option is selected. The columns are 0 url, 1 description, 2
    /// action word and 3 icon; they start from the stored value, and the selection overrides them.
    /// For example, Delete gives an empty url, description and icon with action "delete", while an
    /// allowed upload stores the file input's UniqueID with action "upload".
    /// </summary>
    public override void UpdateFieldValueInItem()
    {
      TryCatch.Run(() => {
        string uploadOption = _radioPictureOptions.SelectedValue;
        if (!string.IsNullOrEmpty(uploadOption))
        {
          // SelectedValue holds the integer strings written by AddOption, so parsing with the
          // invariant culture maps it back to the enum.
          EUploadOption selection = (EUploadOption)int.Parse(uploadOption, System.Globalization.CultureInfo.InvariantCulture);
          SPFieldUrlValue fieldUrlValue = this.GetFieldValue();
          SPFieldMultiColumnValue colsValue = new SPFieldMultiColumnValue(4);
          if (fieldUrlValue != null)
          {
            colsValue[0] = fieldUrlValue.Url;
            colsValue[1] = fieldUrlValue.Description;
            colsValue[2] = "";

            ImageUploadField.ImageUrlValue urlVal = fieldUrlValue as ImageUploadField.ImageUrlValue;
            colsValue[3] = urlVal == null ? "" : urlVal.Icon;
          }

          switch (selection)
          {
            case EUploadOption.Current:
              colsValue[1] = _txtDescription.Text;
              colsValue[2] = "current";
              break;
            case EUploadOption.Delete:
              colsValue[0] = "";
              colsValue[1] = "";
              colsValue[2] = "delete";
              colsValue[3] = "";
              break;
            case EUploadOption.UploadNew:
              // If the file is missing or rejected, the stored columns remain and the action
              // column stays empty; with no stored picture either, the column is written empty.
              if (this.GetIsUploadFileAllowed())
              {
                colsValue[0] = _upload.UniqueID;
                colsValue[1] = _txtDescription.Text;
                colsValue[2] = "upload";
              }
              else if (string.IsNullOrEmpty(colsValue[0]))
              {
                colsValue = null;
              }
              break;
          }
          this.Value = colsValue;
          base.UpdateFieldValueInItem();
        }
      });
    }

    private void UpdateLinkSettings(HtmlAnchor link)
    {
      SPFieldUrlValue fieldValue = this.GetFieldValue();
      if (this.GetIsShowImageAsIcon())
      {
        string fileName = Utility.Url.GetFileNameFromURL(fieldValue.Url);
        link.Controls.Add(new LiteralControl(fileName));
      }
      link.HRef = fieldValue.Url;
      link.Title = fieldValue.Description;
      link.Style[HtmlTextWriterStyle.WhiteSpace] = "nowrap";
    }

    private void UpdatePreviewImage()
    {
      if (IsEmptyUrl())
      {
        _imagePreview.Src = "/_layouts/images/Jaldevex.ImageUploadColumn/ImageUpload/picture_default.png";
      }
      else
      {
        SPFieldUrlValue fieldValue = this.GetFieldValue();
        _imagePreview.Src = this.GetIsShowImageAsIcon() && (fieldValue is ImageUploadField.ImageUrlValue) ?
          GetIconUrl((ImageUploadField.ImageUrlValue)fieldValue) : fieldValue.Url;
        _imagePreview.Alt = fieldValue.Description;
      }

      _imagePreview.Border = 0;
      _imagePreview.Style[HtmlTextWriterStyle.VerticalAlign] = "middle";
      _imagePreview.Style[HtmlTextWriterStyle.MarginRight] = "3px";
      SetImageSize();
    }

    /// <summary>
    /// Runs only in New and Edit modes and only when earlier checks have passed. A required field
    /// fails when no file was posted and no url is stored. A posted file fails when the field
    /// disallows its extension or the administration web application blocks it, and the message
    /// shows the extension as *.ext.
    /// </summary>
    public override void Validate()
    {
      if ((this.ControlMode == SPControlMode.Edit ||
         this.ControlMode == SPControlMode.New) &&
         this.IsValid)
      {
        base.Validate();
        if (this.IsValid)
        {
          HttpPostedFile uploadFile = _upload.PostedFile;
          // True when no file was posted or the posted file is empty.
          bool isImageNew = uploadFile == null || uploadFile.ContentLength == 0;

          SPFieldUrlValue fieldValue = this.GetFieldValue();
          if (this.Field.Required && isImageNew && (fieldValue == null || string.IsNullOrEmpty(fieldValue.Url)))
          {
            this.ErrorMessage = SPResource.GetString("MissingRequiredField");
            this.IsValid = false;
          }
          else if (!isImageNew)
          {
            string ext = ImageUploadField.GetFileExtension(uploadFile.FileName);
            if (!((ImageUploadField)this.Field).IsFileUploadAllowed(uploadFile.FileName))
            {
              this.ErrorMessage = string.Format(Jaldevex_ImageUpload.txt_TheFileHasUnacceptableTypeForUploading,
                string.IsNullOrEmpty(ext) ? "" : ("*." + ext));
              this.IsValid = false;
            }
            else if (SPAdministrationWebApplication.Local.BlockedFileExtensions.Contains(ext))
            {
              this.ErrorMessage = string.Format(Jaldevex_ImageUpload.txt_TheFileHasBeenBlockedByAdministrator,
                string.IsNullOrEmpty(ext) ? "" : ("*." + ext));
              this.IsValid = false;
            }
          }
        }
      }
    }

    /// <summary>
    /// A plain backing field, set by UpdateFieldValueInItem just before the base call; it does not
    /// read the list item.
    /// </summary>
    public override object Value
    {
      get
      {
        return _value;
      }
      set
      {
        this._value = value;
      }
    }
  }
}
