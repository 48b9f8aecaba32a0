namespace Jaldevex.ImageUploadColumn
{
    using Jaldevex.ImageUploadColumn.Resources;
    using Jaldevex.ImageUploadColumnCommon;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Globalization;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    /// <summary>
    /// Editor for a field's image size mode (default, specified, limited or as in list views) and
    /// its width and height, kept in view state across postbacks.
    /// </summary>
    public class ImageUploadSizeEditor : UserControl
    {
        protected Literal LiteralHeight;
        protected Literal LiteralMaxHeight;
        protected Literal LiteralMaxWidth;
        protected Literal LiteralWidth;
        protected RadioButton RadioDefaultSize;
        protected RadioButton RadioLimitSize;
        protected RadioButton RadioSpecifySize;
        protected RadioButton RadioUseTheSameAsInListViews;
        protected HtmlTable TableLimitSizeContent;
        protected HtmlTable TableSpecifySizeContent;
        protected TextBox TextImageHeight;
        protected TextBox TextImageMaxHeight;
        protected TextBox TextImageMaxWidth;
        protected TextBox TextImageWidth;
        protected HtmlTableRow TRImageSizeAsInListViews;

        #region  Private Properties

        /// <summary>
        /// Gets or sets the size of the image.
        /// </summary>
        /// <value>The size of the image.</value>
        public int ImageHeight
        {
            get
            {
                // A zero value means unset; SetImageSizeValue leaves the text box unchanged for
                // it.
                return ControlUtility.GetViewStateValue(ViewState, "ImageHeight", 0);
            }
            set
            {
                ControlUtility.SetViewStateValue(ViewState, "ImageHeight", value, 0);
            }
        }

        /// <summary>
        /// Gets or sets the size of the image.
        /// </summary>
        /// <value>The size of the image.</value>
        public int ImageWidth
        {
            get
            {
                return ControlUtility.GetViewStateValue(ViewState, "ImageWidth", 0);
            }
            set
            {
                ControlUtility.SetViewStateValue(ViewState, "ImageWidth", value, 0);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show radio size in list views].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [show radio size in list views]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowRadioSizeInListViews
        {
            get
            {
                return ControlUtility.GetViewStateValue(ViewState, "ShowRadioSizeInListViews", false);
            }
            set
            {
                ControlUtility.SetViewStateValue(ViewState, "ShowRadioSizeInListViews", value, false);
            }
        }

        /// <summary>
        /// Gets or sets the type of the size.
        /// </summary>
        /// <value>The type of the size.</value>
        public ImageSizeType SizeType
        {
            get
            {
                // The radio buttons must exist before their state is read.
                EnsureChildControls();

                return GetImageSizeType();
            }
            set
            {
                SetImageSizeType(value);
            }
        }

        /// <summary>
        /// Gets the size of the image type.
        /// </summary>
        /// <returns></returns>
        private ImageSizeType GetImageSizeType()
        {
            // Falls back to Default when no radio button is checked.
            ImageSizeType sizeType = ImageSizeType.Default;

            if (RadioDefaultSize.Checked)
            {
                sizeType = ImageSizeType.Default;
            }
            else if (RadioSpecifySize.Checked)
            {
                sizeType = ImageSizeType.Specified;
            }
            else if (RadioLimitSize.Checked)
            {
                sizeType = ImageSizeType.Limited;
            }
            else if (RadioUseTheSameAsInListViews.Checked)
            {
                sizeType = ImageSizeType.AsInListViews;
            }

            return sizeType;
        }

        /// <summary>
        /// Gets the size of the image sub type.
        /// </summary>
        /// <param name="width">if set to <c>true</c> [is width].</param>
        /// <returns></returns>
        private int GetImageSizeValue(bool width)
        {
            int imageSize = 0;
            int value;
            string text = string.Empty;

            // selected spec
            switch (SizeType)
            {
                case ImageSizeType.Specified:
                    text = (width) ? TextImageWidth.Text : TextImageHeight.Text;
                    break;
                case ImageSizeType.Limited:
                    text = (width) ? TextImageMaxWidth.Text : TextImageMaxHeight.Text;
                    break;
                // Default and AsInListViews carry no size, so both read as zero.
                default:
                    return imageSize;
            }

            // value
            if (int.TryParse(text, out value))
            {
                imageSize = value;
            }

            return imageSize;
        }

        /// <summary>
        /// Raises the <see cref="E:Load"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> object that contains the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();

            base.OnLoad(e);

            // The submitted text boxes are copied into view state on each postback, before
            // PreRender writes them back.
            if (Page.IsPostBack)
            {
                ImageHeight = GetImageSizeValue(false);
                ImageWidth = GetImageSizeValue(true);
            }
        }

        /// <summary>
        /// Raises the <see cref="E:PreRender"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> object that contains the event data.</param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            SetImageSizeValue();

            if (!IsPostBack)
            {
                // init when form is loaded
                string evtStr = @"ImageUpload_OnImageSizeChanged( '{0}', '{1}', {2} );";

                // The last argument is the mode code passed to the client script, 0, 1 or 2 for
                // the three options.
                RadioDefaultSize.Attributes["onclick"] = string.Format(evtStr, TableSpecifySizeContent.ClientID, TableLimitSizeContent.ClientID, "0");
                RadioSpecifySize.Attributes["onclick"] = string.Format(evtStr, TableSpecifySizeContent.ClientID, TableLimitSizeContent.ClientID, "1");
                RadioLimitSize.Attributes["onclick"] = string.Format(evtStr, TableSpecifySizeContent.ClientID, TableLimitSizeContent.ClientID, "2");

                LiteralHeight.Text = Jaldevex_ImageUpload.txt_Height;
                LiteralWidth.Text = Jaldevex_ImageUpload.txt_Width;
                LiteralMaxHeight.Text = Jaldevex_ImageUpload.txt_MaxHeight;
                LiteralMaxWidth.Text = Jaldevex_ImageUpload.txt_MaxWidth;

                RadioDefaultSize.Text = Jaldevex_ImageUpload.txt_UseDefaultImageSize;
                RadioSpecifySize.Text = Jaldevex_ImageUpload.txt_SpecifyImageSize;
                RadioLimitSize.Text = Jaldevex_ImageUpload.txt_LimitImageSize;
                RadioUseTheSameAsInListViews.Text = Jaldevex_ImageUpload.txt_UseTheSameAsInListViews;
            }

            // init when form is loaded
            // for multiple instange of this control, 
            // body.onload is not called multiple time, 
            // so should use the way of _spBodyOnLoadFunctionNames.push in SPPersonalVoiceCallDisplay
            string evtStrScript = @"
function ImageUpload_OnBodyLoad{3}()
{{
    if(window.ImageUpload_OnImageSizeChanged)ImageUpload_OnImageSizeChanged( '{0}', '{1}', {2} );
}}
_spBodyOnLoadFunctionNames.push( 'ImageUpload_OnBodyLoad{3}' );
";
            Page.ClientScript.RegisterStartupScript(
                typeof(CONTROLTEMPLATES.Jaldevex.ImageUploadColumn.ImageUploadFieldEditor),
                ClientID + "ImageUpload_OnBodyLoad",
                string.Format(evtStrScript, TableSpecifySizeContent.ClientID, TableLimitSizeContent.ClientID, (int)GetImageSizeType(), Guid.NewGuid().ToString("N")),
                true);

            TRImageSizeAsInListViews.Visible = ShowRadioSizeInListViews;
        }

        /// <summary>
        /// Sets the type of the image size.
        /// </summary>
        /// <param name="sizeType">Type of the size.</param>
        private void SetImageSizeType(ImageSizeType sizeType)
        {
            RadioDefaultSize.Checked = (sizeType == ImageSizeType.Default);
            RadioSpecifySize.Checked = (sizeType == ImageSizeType.Specified);
            RadioLimitSize.Checked = (sizeType == ImageSizeType.Limited);
            RadioUseTheSameAsInListViews.Checked = (sizeType == ImageSizeType.AsInListViews);
        }

        /// <summary>
        /// Sets the size of the image.
        /// </summary>
        private void SetImageSizeValue()
        {
            // size
            if ((SizeType == ImageSizeType.Specified) ||
                (SizeType == ImageSizeType.Limited))
            {
                // textbox
                TextBox textWidth = (SizeType == ImageSizeType.Specified) ? TextImageWidth : TextImageMaxWidth;
                TextBox textHeight = (SizeType == ImageSizeType.Specified) ? TextImageHeight : TextImageMaxHeight;

                // value
                if (ImageWidth > 0)
                    textWidth.Text = ImageWidth.ToString(CultureInfo.InvariantCulture);
                // Writes into the pair of boxes for the current mode only; the other pair keeps
                // whatever it held.
                if (ImageHeight > 0)
                    textHeight.Text = ImageHeight.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Validates the input.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="args">The <see cref="System.Web.UI.WebControls.ServerValidateEventArgs"/> instance containing the event data.</param>
        private void ValidateInputInteger(object source, ServerValidateEventArgs args, ImageSizeType sizeTypeValidator)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (args == null)
                throw new ArgumentNullException("args");

            InputFormCustomValidator validator = (InputFormCustomValidator)source;
            bool isValid = true;

            switch (SizeType)
            {
                case ImageSizeType.Specified:
                    if (sizeTypeValidator == ImageSizeType.Specified)
                    {
                        isValid = false;

                        if (ValidateTextBoxPositiveInteger(TextImageWidth, validator))
                        {
                            isValid = ValidateTextBoxPositiveInteger(TextImageHeight, validator);
                        }
                    }
                    break;
                case ImageSizeType.Limited:
                    if (sizeTypeValidator == ImageSizeType.Limited)
                    {
                        isValid = false;

                        if (ValidateTextBoxPositiveInteger(TextImageMaxWidth, validator))
                        {
                            isValid = ValidateTextBoxPositiveInteger(TextImageMaxHeight, validator);
                        }
                    }
                    break;
            }

            args.IsValid = isValid;
        }

        /// <summary>
        /// Validates the image max size.
        /// </summary>
        protected void ValidateImageMaxSize(object source, ServerValidateEventArgs args)
        {
            TryCatch.Run(
                delegate()
                {
                    ValidateInputInteger(source, args, ImageSizeType.Limited);
                });
        }

        /// <summary>
        /// Validates the image size.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="args">The <see cref="System.Web.UI.WebControls.ServerValidateEventArgs"/> instance containing the event data.</param>
        protected void ValidateImageSize(object source, ServerValidateEventArgs args)
        {
            TryCatch.Run(
                delegate()
                {
                    ValidateInputInteger(source, args, ImageSizeType.Specified);
                });
        }

        /// <summary>
        /// Validates the text box positive integer.
        /// </summary>
        /// <param name="textBox">The text box.</param>
        /// <param name="validator">The validator.</param>
        /// <returns></returns>
        internal static bool ValidateTextBoxPositiveInteger(TextBox textBox, InputFormCustomValidator validator)
        {
            bool isValid = true;
            string text = textBox.Text;

            if (!string.IsNullOrEmpty(text))
            {
                int value = 0;

                if (int.TryParse(text, out value))
                {
                    if (value > 0)
                        return isValid;
                }

                validator.ErrorMessage = Jaldevex_ImageUpload.ImageSizeNumber_Error_Text;

                isValid = false;
                textBox.Focus();
            }

            return isValid;
        }
        #endregion  //Private Properties
    }
}
