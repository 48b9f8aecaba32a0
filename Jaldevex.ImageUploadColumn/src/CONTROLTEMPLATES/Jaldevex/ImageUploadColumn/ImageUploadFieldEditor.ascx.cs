/*
 * Edits the settings of an image-upload column in SharePoint's field editor: allowed file
 * extensions, two sets of display sizes, an optional maximum size and a show-as-link flag. On the
 * first request, InitializeWithField copies the values from the ImageUploadField into the
 * controls, and OnSaveChange writes them back as field properties. OnInit, and OnPreRender on the
 * first request, run CheckLicense, which decrypts license records from the local farm's property
 * bag with an RSA public key. The result shows or hides the settings section and a status banner.
 * The license methods share the `split` array, `licenselink` and the hidden `lblLicenseCheck`
 * value, which is "0" when settings are usable and "1" when they are blocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Jaldevex.ImageUploadColumnCommon;
using Jaldevex.ImageUploadColumn.Resources;
using System.Web.UI;
using System.Drawing;
using Jaldevex.ImageUploadColumnPL;
using Microsoft.SharePoint.Administration;
using System.Web;
using System.Web.Hosting;
namespace Jaldevex.ImageUploadColumn.CONTROLTEMPLATES.Jaldevex.ImageUploadColumn
{
    /// <summary>
    /// Zusammenfassung für ImageUploadFieldEditor.
    /// </summary>
    public class ImageUploadFieldEditor : System.Web.UI.UserControl, IFieldEditor
    {
        /// <summary>
        /// Holds the status banner HTML. Each CheckLicense run starts with it hidden, and only
        /// branches that need a message make it visible and fill it.
        /// </summary>
        protected System.Web.UI.WebControls.Literal LicenseStatus;
        /// <summary>
        /// Hidden input that every license outcome sets, to "0" when the settings section is shown
        /// and "1" when it is hidden.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden lblLicenseCheck;
        /// <summary>
        /// Settings section cast to InputFormSection for its title and description. The license
        /// checks toggle its Visible flag, which hides the whole editor when a license is rejected.
        /// </summary>
        protected System.Web.UI.UserControl ifsImageUploadColumnSettings;
        /// <summary>
        /// Block of extension controls that OnPreRender enables or disables to follow
        /// CheckBoxUseFilter. The client script named in CheckBoxUseFilter's onclick receives its
        /// ClientID.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl DivFileExtensions;
        protected System.Web.UI.WebControls.Label lbChoiseFileExtensions;
        /// <summary>
        /// Fixed extension choices, rebuilt from ShownFileExtensions each time child controls are
        /// created.
        /// </summary>
        protected System.Web.UI.WebControls.CheckBoxList CheckBoxList;
        protected System.Web.UI.WebControls.Label lbAdditionalFileExtensions;
        /// <summary>
        /// Extensions that have no checkbox. On save they are parsed with
        /// UploadFileExtensionsBuilder.GetFileExtensions and stored together with the checked
        /// boxes.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox TextBoxAdditionalExtensions;
        protected System.Web.UI.WebControls.Label lbExample;
        /// <summary>
        /// When unchecked, OnSaveChange stores "*" instead of an extension list, and OnPreRender
        /// disables the controls in DivFileExtensions.
        /// </summary>
        protected System.Web.UI.WebControls.CheckBox CheckBoxUseFilter;
        protected System.Web.UI.WebControls.Literal LiteralImageSize;
        protected System.Web.UI.HtmlControls.HtmlGenericControl contImageSize;
        protected System.Web.UI.WebControls.Literal LiteralImageSizeInItemForm;
        protected System.Web.UI.HtmlControls.HtmlGenericControl contImageSizeInItemForm;
        protected System.Web.UI.WebControls.Literal LiteralResizeImage;
        /// <summary>
        /// With RadioResizeNo, decides whether the max width and height boxes are saved and
        /// validated. GetMaxSize yields 0 while this is unchecked.
        /// </summary>
        protected System.Web.UI.WebControls.RadioButton RadioResizeYes;
        protected System.Web.UI.WebControls.RadioButton RadioResizeNo;
        protected Microsoft.SharePoint.WebControls.InputFormCustomValidator ValidatorMaxSize;
        /// <summary>
        /// Table holding the max width and height inputs. OnPreRender hides it server-side when
        /// RadioResizeNo is chosen, and ImageUpload_CheckResize toggles it on the client.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlTable TableMaxSizeContent;
        protected System.Web.UI.WebControls.Literal LiteralMaxWidth;
        protected System.Web.UI.WebControls.Literal LiteralMaxHeight;
        protected System.Web.UI.WebControls.TextBox TextMaxWidth;
        protected System.Web.UI.WebControls.TextBox TextMaxHeight;
        protected System.Web.UI.WebControls.CheckBox CheckShowAsLink;

        /// <summary>
        /// Fields of the most recently decrypted license record, split on ';'. Every license and
        /// date method overwrites it. userCount reads field 2 as the user limit, so it depends on
        /// whichever record was decrypted just before it.
        /// </summary>
        private string[] split;

        /// <summary>
        /// Needs LoadPublicFromXml, which OnInit and OnPreRender call before CheckLicense, before
        /// any PublicDecryption call can work.
        /// </summary>
        private RSAEncryption myRsa = new RSAEncryption();
        /// <summary>
        /// Built in OnPreRender on the first request and placed in every banner's href. During
        /// OnInit it is still empty, so banners made there have an empty link until the OnPreRender
        /// check rebuilds them.
        /// </summary>
        private string licenselink = "";
        /// <summary>
        /// Extensions offered as checkboxes, each preselected when created. A stored extension
        /// missing from this list appears in TextBoxAdditionalExtensions instead.
        /// </summary>
        private static readonly string[] ShownFileExtensions = new string[]
		{
			"gif",
			"png",
			"bmp",
			"jpg",
			"jpeg",
			"jpe"
		};

        /// <summary>
        /// Set to 1 by the server, site collection and farm checks once a decrypted record's
        /// identifier matches the local server, site collection or farm.
        /// </summary>
        int t=0;
        /// <summary>
        /// frm used for SPFarm
        /// </summary>

        SPFarm frm = SPFarm.Local;
        /// <summary>
        /// Sets the control hierarchy.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            TryCatch.Run(delegate
            {
                // Both size editors are loaded from the same template and added again on every
                // request. Dynamically added controls must exist on postbacks too for ASP.NET to
                // restore their posted values and view state.
                _sizeEditor = (this.Page.LoadControl("~/_controltemplates/Jaldevex.ImageUploadColumn/ImageSizeEditor.ascx") as ImageUploadSizeEditor);
                contImageSize.Controls.Add(_sizeEditor);

                _sizeEditorInItemForm = (this.Page.LoadControl("~/_controltemplates/Jaldevex.ImageUploadColumn/ImageSizeEditor.ascx") as ImageUploadSizeEditor);
                // Only the item-form editor offers the "as in list views" choice.
                // InitializeWithField defaults it to ImageSizeType.AsInListViews when there is no
                // field.
                _sizeEditorInItemForm.ShowRadioSizeInListViews = true;
                contImageSizeInItemForm.Controls.Add(_sizeEditorInItemForm);

                /*****        CheckBoxes with file extensions        *****/
                CheckBoxList.Items.Clear();
                // Items are recreated with Selected = true. On the first request
                // InitializeWithField then clears them and reselects only the stored extensions.
                foreach (string ext in ShownFileExtensions)
                {
                    ListItem item = new ListItem()
                    {
                        Text = string.Format("*.{0}", ext),
                        Value = ext,
                        Selected = true
                    };

                    item.Attributes["class"] = "ms-authoringcontrols";

                    CheckBoxList.Items.Add(item);
                }

                // Captions and the client onclick are set only on the first request. Label,
                // CheckBox and section text are kept in view state across postbacks.
                if (!IsPostBack)
                {
                    (ifsImageUploadColumnSettings as InputFormSection).Title = Jaldevex_ImageUpload.txt_ImageUploadColumnSettings;
                    (ifsImageUploadColumnSettings as InputFormSection).Description = Jaldevex_ImageUpload.txt_PropertiesGroupDescription;
                    CheckBoxUseFilter.Text = Jaldevex_ImageUpload.txt_UseFileExtensionsFilter;
                    // Passes the extension block's ClientID so the client function can toggle it
                    // without a postback. The same rule is applied server-side in OnPreRender.
                    CheckBoxUseFilter.Attributes["onclick"] = string.Format("UseFileExtensionFilterChanged(this,'{0}')", DivFileExtensions.ClientID);
                    lbChoiseFileExtensions.Text = Jaldevex_ImageUpload.txt_ChoiseAcceptableFileExtensions;
                    lbAdditionalFileExtensions.Text = Jaldevex_ImageUpload.txt_AdditionalListOfFileExtensions;
                    lbExample.Text = Jaldevex_ImageUpload.txt_ExampleFileExtensions;

                    LiteralImageSize.Text = Jaldevex_ImageUpload.txt_ImageSize;
                    LiteralImageSizeInItemForm.Text = Jaldevex_ImageUpload.txt_ImageSizeInItemForm;
                }
            });
        }

        /// <summary>
        /// Returns the max width (width = true) or max height entered, or 0 when RadioResizeNo is
        /// chosen or the text is not an integer. For example, Yes with "800" gives 800, while Yes
        /// with "abc" or an empty box gives 0. InitializeWithField treats 0 as no limit and shows
        /// an empty box.
        /// </summary>
        int GetMaxSize(bool width)
        {
            int nSize = 0;
            if (RadioResizeYes.Checked)
            {
                int n;
                TextBox textBox = width ? TextMaxWidth : TextMaxHeight;
                // int.TryParse with default integer styles, so text such as "1,000" or "12.5"
                // fails and the size stays 0.
                if (int.TryParse(textBox.Text, out n))
                    nSize = n;
            }

            return nSize;
        }

        /// <summary>
        /// Called by the SharePoint framework to initialize the control with the current field.
        /// </summary>
        /// <param name="field">Current field</param>
		public void InitializeWithField(SPField field)
		{
            TryCatch.Run(delegate
            {
                // Makes sure the size editors and the checkbox items exist before this method
                // assigns to them, because SharePoint can call it before the controls would
                // otherwise be built.
                EnsureChildControls();

                ImageUploadField imageField = field as ImageUploadField;
                // Loads stored values only on the first request. On postbacks the controls keep
                // what the user entered.
                if (field != null && !Page.IsPostBack)
                {
                    string fileExtensions = imageField.AcceptableFileExtensions;
                    if (!UploadFileExtensionsBuilder.GetIsFileUploadingFilterEnabled(fileExtensions))
                    {
                        CheckBoxUseFilter.Checked = false;
                    }
                    else
                    {
                        CheckBoxUseFilter.Checked = true;

                        // Clears the default selection so that afterwards only stored extensions
                        // are checked.
                        for (int i = 0; i < CheckBoxList.Items.Count; i++)
                        {
                            CheckBoxList.Items[i].Selected = false;
                        }

                        string[] aExtensions = UploadFileExtensionsBuilder.GetFileExtensions(fileExtensions);

                        string strAdditional = "";
                        // Stored extensions with a matching checkbox select it, and the rest are
                        // joined with ", " into the text box. For example, a parsed array {"jpg",
                        // "tiff", "svg"} checks *.jpg and sets the text to "tiff, svg".
                        // FindByValue compares exactly, so "JPG" would go to the text box.
                        for (int i = 0; i < aExtensions.Length; i++)
                        {
                            string ext = aExtensions[i];
                            ListItem item = CheckBoxList.Items.FindByValue(ext);
					        if (item == null)
					        {
						        if (!string.IsNullOrEmpty(strAdditional))
						        {
							        strAdditional += ", ";
						        }
						        strAdditional += ext;
					        }
					        else
					        {
						        item.Selected = true;
					        }
                        }

                        TextBoxAdditionalExtensions.Text = strAdditional;
                    }

                    _sizeEditor.ImageWidth = imageField.ImageWidth;
                    _sizeEditor.ImageHeight = imageField.ImageHeight;

                    // Only positive sizes are shown, formatted with the invariant culture. Zero or
                    // below leaves the box empty.
                    TextMaxHeight.Text = (0 < imageField.MaxHeight) ? imageField.MaxHeight.ToString(CultureInfo.InvariantCulture) : "";
                    TextMaxWidth.Text = (0 < imageField.MaxWidth) ? imageField.MaxWidth.ToString(CultureInfo.InvariantCulture) : "";

                    _sizeEditorInItemForm.ImageWidth = imageField.ImageWidthInItemForm;
                    _sizeEditorInItemForm.ImageHeight = imageField.ImageHeightInItemForm;
                }

                // Runs on the first request even when there is no field, such as a new column, so
                // the radios and size types get defaults.
                if (!IsPostBack)
                {
                    _sizeEditor.SizeType = (imageField != null) ? imageField.ImageSizeType : ImageSizeType.Default;
                    _sizeEditorInItemForm.SizeType = (imageField != null) ? imageField.ImageSizeTypeInItemForm : ImageSizeType.AsInListViews;
                    CheckShowAsLink.Checked = (imageField != null) ? imageField.ShowAsLink : false;
                    CheckShowAsLink.Text = Jaldevex_ImageUpload.txt_ShowAsLink;

                    // "Yes" is preselected when either stored maximum is positive. For example,
                    // MaxWidth 0 and MaxHeight 600 selects Yes.
                    bool bMaxSize = (imageField != null) && (0 < imageField.MaxWidth || 0 < imageField.MaxHeight);
                    RadioResizeYes.Checked = bMaxSize;
                    RadioResizeNo.Checked = !bMaxSize;
                }
            });
		}

        /// <summary>
        /// OnInit
        /// </summary>
        /// <param name="e">Event argument</param>
        protected override void OnInit(EventArgs e)
        {
            // Runs the license check on every request, postbacks included.
            // HostingEnvironment.Impersonate switches to the process identity for the farm
            // property reads.
            base.OnInit(e);
            using (HostingEnvironment.Impersonate())
            {
                string str = "<RSAKeyValue><Modulus>xK+COvabn1IKQRU4ZE+mP4kMIvUWBg1uzArc/x2PNokCHRRvUdTxoWuLO5G3EcIRyj/rO63TiEjvAxieUl8TcXnQIag2/hnPns2LDrpvAPH5PHse2uQdWFsTBJYPLRMfgGSMSgcC4L2U9G8J0/HnV3XqfCskiOQl5ObEJMfoirs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                // Loads the public key from RSA XML form. Every later PublicDecryption call in the
                // license methods needs it.
                myRsa.LoadPublicFromXml(str);
                // Hides the banner first, so a check that finds nothing to report leaves no stale
                // banner.
                LicenseStatus.Visible = false;
                CheckLicense();
            }
            // Keeps the scroll position across postbacks, since radio and checkbox clicks can post
            // back inside a long form.
            this.Page.MaintainScrollPositionOnPostBack = true;
        }
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            string str = "<RSAKeyValue><Modulus>xK+COvabn1IKQRU4ZE+mP4kMIvUWBg1uzArc/x2PNokCHRRvUdTxoWuLO5G3EcIRyj/rO63TiEjvAxieUl8TcXnQIag2/hnPns2LDrpvAPH5PHse2uQdWFsTBJYPLRMfgGSMSgcC4L2U9G8J0/HnV3XqfCskiOQl5ObEJMfoirs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            using (HostingEnvironment.Impersonate())
            {
                // Builds the license link and repeats the license check only on the first request.
                if (IsPostBack == false)
                {
                    SPSite site = null;
                    SPSite site1 = null;
                    SPAdministrationWebApplication webApp = null;
                    try
                    {
                        // The site is opened from the context URL so its ID can go into the link.
                        // Both sites are disposed in the finally block even if building the link
                        // throws.
                        site = new SPSite(SPContext.Current.Site.Url);
                        webApp = SPAdministrationWebApplication.Local;
                        // Uses the first site of the Central Administration web application as the
                        // base URL of the license page. The query string carries this site
                        // collection's ID and the local server's ID.
                        site1 = webApp.Sites[0];
                        SPServer spserver = SPServer.Local;
                        string sId = spserver.Id.ToString();
                        string siteId = site.ID.ToString();
                        licenselink = site1.Url + "/_admin/Jaldevex.ImageUploadColumnPL/ProductLicense.aspx?fid=1500de69-20d7-4efe-8744-e4f416a891be&sid=" + siteId + "&sv=" + sId;
                    }
                    finally
                    {
                        if (site != null) site.Dispose();
                        if (site1 != null) site1.Dispose();
                    }
                    myRsa.LoadPublicFromXml(str);

                    LicenseStatus.Visible = false;
                    // Repeats the check now that licenselink is set, so the banner left from
                    // OnInit is replaced by one with a working link.
                    CheckLicense();
                }
            }
            TryCatch.Run(delegate
            {
                // Runs on every request, so after a postback the extension controls match the
                // current state of CheckBoxUseFilter. For example, unchecking it disables the
                // checkbox list and the text box.
                bool bDisabled = !CheckBoxUseFilter.Checked;
                for (int i = 0; i < DivFileExtensions.Controls.Count; i++)
                {
                    Control control = DivFileExtensions.Controls[i];
                    // HTML controls use Disabled and web controls use Enabled. Child controls of
                    // any other type, such as literal text, are not changed.
                    if (control is HtmlControl)
                    {
                        (control as HtmlControl).Disabled = bDisabled;
                    }
                    else if (control is WebControl)
                    {
                        (control as WebControl).Enabled = !bDisabled;
                    }
                }

                if (!IsPostBack)
                {
                    LiteralMaxHeight.Text = Jaldevex_ImageUpload.txt_MaxHeight;
                    LiteralMaxWidth.Text = Jaldevex_ImageUpload.txt_MaxWidth;

                    LiteralResizeImage.Text = Jaldevex_ImageUpload.txt_ResizeImageCaption;
                    RadioResizeNo.Text = Jaldevex_ImageUpload.txt_ResizeNo;
                    RadioResizeNo.ToolTip = Jaldevex_ImageUpload.txt_ResizeNo_desc;

                    RadioResizeYes.Text = Jaldevex_ImageUpload.txt_ResizeYes;
                    RadioResizeYes.ToolTip = Jaldevex_ImageUpload.txt_ResizeYes_desc;

                    // Each radio passes the table's ClientID and the state it stands for to
                    // ImageUpload_CheckResize, which shows or hides the table on the client.
                    RadioResizeNo.Attributes["onclick"] = string.Format("ImageUpload_CheckResize( this, '{0}', false )", TableMaxSizeContent.ClientID);
                    RadioResizeYes.Attributes["onclick"] = string.Format("ImageUpload_CheckResize( this, '{0}', true )", TableMaxSizeContent.ClientID);
                }

                // Hides the max-size table server-side unless "Yes" is checked, so a re-rendered
                // page matches the radio state.
                TableMaxSizeContent.Style[HtmlTextWriterStyle.Display] = RadioResizeYes.Checked ? "" : "none";
            });
        }

        /// <summary>
        /// Called by the SharePoint framework to save the field properties.
        /// </summary>
        /// <param name="field">Current field, or null if creating a new field</param>
        /// <param name="bNewField">Is a new field?</param>
		public void OnSaveChange(SPField field, bool bNewField)
		{
            TryCatch.Run(delegate
            {
                // The filtered list, or "*" when the filter is off, is what InitializeWithField
                // later passes to GetIsFileUploadingFilterEnabled and GetFileExtensions.
                string strAcceptableExtensions = "";
                if (CheckBoxUseFilter.Checked)
                {
                    // Collects typed extensions first and then checked boxes. For example, the
                    // text "tif" with *.jpg and *.png checked gives {"tif", "jpg", "png"}, which
                    // ConvertToString turns into the stored string.
                    List<string> extensions = new List<string>();
                    string[] additionalExtensions = UploadFileExtensionsBuilder.GetFileExtensions(TextBoxAdditionalExtensions.Text);
                    for (int i = 0; i < additionalExtensions.Length; i++)
                    {
                        extensions.Add(additionalExtensions[i]);
                    }
                    for (int i = 0; i < CheckBoxList.Items.Count; i++)
                    {
                        ListItem item = CheckBoxList.Items[i];
                        if (item.Selected)
                        {
                            extensions.Add(item.Value);
                        }
                    }
                    strAcceptableExtensions = UploadFileExtensionsBuilder.ConvertToString(extensions);
                }
                else
                {
                    strAcceptableExtensions = "*";
                }

                ImageUploadField imageField = field as ImageUploadField;
                // Each setting is written through the field's Helper.SetPropertyValue, with
                // bNewField passed along. Sizes come from the two editors, maximums from
                // GetMaxSize.
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_AcceptableFileExtensions, strAcceptableExtensions, bNewField);
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_ImageSizeType, (int)_sizeEditor.SizeType, bNewField);
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_ImageWidth, _sizeEditor.ImageWidth, bNewField);
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_ImageHeight, _sizeEditor.ImageHeight, bNewField);
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_ImageSizeTypeInItemForm, (int)_sizeEditorInItemForm.SizeType, bNewField);
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_ImageWidthInItemForm, _sizeEditorInItemForm.ImageWidth, bNewField);
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_ImageHeightInItemForm, _sizeEditorInItemForm.ImageHeight, bNewField);
                // GetMaxSize gives 0 for both when "No" is chosen, which clears the stored limits.
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_MaxWidth, GetMaxSize(true), bNewField);
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_MaxHeight, GetMaxSize(false), bNewField);
                imageField.Helper.SetPropertyValue(ImageUploadField.PROPERTY_ShowAsLink, CheckShowAsLink.Checked, bNewField);

                // For an existing field, ensures the event receiver on its parent list. A field
                // without a parent list is skipped.
                if (!bNewField)
                {
                    SPList list = field.ParentList;

                    if (list != null)
                    {
                        ImageUploadWebEventReceiver.EnsureAddEventReceiver(list.ParentWeb, true, list);
                    }
                }
            });
		}

        /// <summary>
        /// Speichert benutzerdefiniertes Rendering.
        /// </summary>
        protected ImageUploadSizeEditor _sizeEditor;

        /// <summary>
        /// Speichert benutzerdefiniertes Rendering.
        /// </summary>
        protected ImageUploadSizeEditor _sizeEditorInItemForm;
        /// <summary>
        /// Validate Max Size 
        /// </summary>
        /// <param name="source">source object</param>
        /// <param name="args">ServerValidateEvent</param>
        protected void ValidateMaxSize(object source, ServerValidateEventArgs args)
        {
            // The validator framework supplies both arguments, and a null value throws
            // ArgumentNullException.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }
            InputFormCustomValidator validator = (InputFormCustomValidator)source;
            // Valid when "No" is chosen. Otherwise height and then width must pass
            // ValidateTextBoxPositiveInteger. Because && short-circuits, the width box is not
            // checked when the height check fails.
            bool ret = RadioResizeNo.Checked ||
            ((ImageUploadSizeEditor.ValidateTextBoxPositiveInteger(TextMaxHeight, validator) &&
            ImageUploadSizeEditor.ValidateTextBoxPositiveInteger(TextMaxWidth, validator)));
            args.IsValid = ret;
        }

        /// <summary>
        /// Display as a new section
        /// </summary>
        public bool DisplayAsNewSection
        {
            // Returning true asks SharePoint to show the editor in its own section.
            get { return true; }
        }
        /// <summary>
        /// CheckTrialLicense used for Check Trial License.
        /// </summary>
        /// <returns>Return type is boolean</returns>
        protected bool CheckTrialLicense()
        {
            // Reads the trial start date from a farm property. A missing property converts to
            // DateTime.MinValue and ends in the final else, which blocks the editor without a
            // banner. The result is true only inside the 30-day window.
            bool getf = false;
            using (HostingEnvironment.Impersonate())
            {
                DateTime date = Convert.ToDateTime(frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Date"]);
                if (date != DateTime.MinValue)
                {
                    // Expired once more than 30 days have passed since the stored date. For
                    // example, a date 31 days ago shows the expired banner and hides the settings.
                    if (DateTime.Now > date.AddDays(Convert.ToDouble(30)))
                    {
                        lblLicenseCheck.Value = "1";
                        LicenseStatus.Visible = true;
                        LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank' > Trial license EXPIRED. Please, click here to manage license. </a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>"; ;
                        ifsImageUploadColumnSettings.Visible = false;
                        getf = false;
                    }
                    else if (DateTime.Now < date)
                    {
                        // A start date in the future is reported as an invalid trial and blocks
                        // the editor.
                        lblLicenseCheck.Value = "1";
                        LicenseStatus.Visible = true;
                        LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid Trial License.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>"; ;
                        ifsImageUploadColumnSettings.Visible = false;
                        getf = false;
                    }
                    else
                    {
                        lblLicenseCheck.Value = "0";
                        TimeSpan span = DateTime.Now.Subtract(date);
                        // Remaining days are 30 minus the whole days elapsed. For example, 10 days
                        // and 5 hours since the start date shows "20 day(s)".
                        int days = 30 - span.Days;

                        LicenseStatus.Visible = true;
                        LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s3' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_2' role='alert' title='Important' tabindex='0'><span id='status_2_hiddenPriMsg' class='ms-hidden'>Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your trial license for the product will expire in " + days + " day(s).</a></b>&nbsp;<span id='status_2_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                        ifsImageUploadColumnSettings.Visible = true;
                        getf = true;
                    }
                }
                else
                {
                    LicenseStatus.Visible = false;
                    lblLicenseCheck.Value = "1";
                    ifsImageUploadColumnSettings.Visible = false;
                    getf = false;
                }
            }
            return getf;
        }

        /// <summary>
        /// CheckServerLicense used for Check Server License.
        /// </summary>
        /// <param name="str">This value license key.</param>
        /// <returns>Return type is boolean</returns>
        protected bool CheckServerLicense(string str)
        {
            // Decrypts the server record stored under the given property key. Field 0 must be
            // "Server", field 1 must equal the local server ID without hyphens, and fields 4 and 5
            // are the start and end dates. Returns true only while the current time lies between
            // them.
            bool getf = false;
            using (HostingEnvironment.Impersonate())
            {
                try
                {
                    if (!string.IsNullOrEmpty(str))
                    {
                        string key = Convert.ToString(frm.Properties[str]);
                        split = null;

                        try
                        {
                            // From here, a bad Base64 string, a decryption failure, missing fields
                            // or unparsable dates fall to the empty catch below. The result then
                            // stays false and the banner keeps whatever was set before.
                            byte[] k2 = System.Convert.FromBase64String(key);
                            byte[] pb = null;
                            pb = myRsa.PublicDecryption(k2);
                            string plainT = System.Text.Encoding.UTF8.GetString(pb);
                            // Continues only when the decrypted text differs from the stored
                            // string.
                            if (plainT != key)
                            {
                                split = plainT.Split(';');

                                if (split.Length > 0)
                                {
                                    if (split[0] == "Server")
                                    {
                                        SPServer spserver = SPServer.Local;
                                        // Compares the ID's default string form with hyphens
                                        // removed against field 1, using exact string equality.
                                        if (spserver.Id.ToString().Replace("-", "") == (split[1]))
                                        {
                                            t = 1;
                                            // Before the start date in field 4, the license is
                                            // treated as invalid and the settings are hidden.
                                            if (DateTime.Now < Convert.ToDateTime(split[4]))
                                            {
                                                lblLicenseCheck.Value = "1";
                                                LicenseStatus.Visible = true;
                                                LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid License.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                                ifsImageUploadColumnSettings.Visible = false;
                                                getf = false;
                                            }
                                            else if (DateTime.Now < Convert.ToDateTime(split[5]))
                                            {
                                                // Adds one day to the time left, so 4 days and 6
                                                // hours remaining reads as "5 day(s)". The warning
                                                // banner appears only for 1 to 30 days. Otherwise
                                                // the banner is hidden, but the license still
                                                // passes.
                                                TimeSpan diff = Convert.ToDateTime(split[5]).Subtract(DateTime.Now);
                                                TimeSpan span1 = new TimeSpan(1, 0, 0, 0, 0);
                                                diff = diff.Add(span1);
                                                if (Math.Abs(diff.Days) <= 30 && Math.Abs(diff.Days) > 0)
                                                {
                                                    LicenseStatus.Visible = true;
                                                    LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s3' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_2' role='alert' title='Important' tabindex='0'><span id='status_2_hiddenPriMsg' class='ms-hidden'>Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your server license for the product will expire in " + Math.Abs(diff.Days) + " day(s).</a></b>&nbsp;<span id='status_2_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                                }
                                                else
                                                {
                                                    LicenseStatus.Visible = false;
                                                }
                                                lblLicenseCheck.Value = "0";
                                                ifsImageUploadColumnSettings.Visible = true;
                                                getf = true;
                                            }
                                            else if (DateTime.Now > Convert.ToDateTime(split[5]))
                                            {
                                                // Past the end date in field 5, the settings are
                                                // hidden and the expired banner is shown.
                                                lblLicenseCheck.Value = "1";
                                                LicenseStatus.Visible = true;
                                                LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your server license has been expired.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                                ifsImageUploadColumnSettings.Visible = false;
                                                getf = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception)
                {
                    // Reached when something outside the inner try fails, for example reading the
                    // farm property or the property key. It shows an invalid-license banner and
                    // blocks the settings.
                    lblLicenseCheck.Value = "1";
                    LicenseStatus.Visible = true;
                    LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid License.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>"; ;
                    ifsImageUploadColumnSettings.Visible = false;
                }
            }
            return getf;
        }

        /// <summary>
        /// CheckSiteCollectionLicense used to Check SiteCollection License.
        /// </summary>
        /// <param name="str">This value license key.</param>
        /// <returns>Return type is boolean</returns>
        protected bool CheckSiteCollectionLicense(string str)
        {
            // Same decryption and date logic as the server check, but field 1 is matched against
            // the current site collection's ID. On a valid date range, userCount decides whether
            // the settings are shown. All exceptions are swallowed, giving false.
            bool getf = false;
            try
            {
                using (HostingEnvironment.Impersonate())
                {
                    if (!string.IsNullOrEmpty(str))
                    {
                        string key = Convert.ToString(frm.Properties[str]);
                        split = null;
                        try
                        {
                            byte[] k = System.Convert.FromBase64String(key);
                            byte[] pb = null;
                            pb = myRsa.PublicDecryption(k);
                            string plainT = System.Text.Encoding.UTF8.GetString(pb);
                            if (plainT != key)
                            {
                                split = plainT.Split(';');

                                if (split.Length > 0)
                                {
                                    // Opens a separate SPSite from the context URL to read its ID,
                                    // and closes it once the match and date checks finish.
                                    SPSite site = new SPSite(SPContext.Current.Site.Url);
                                    if (site.ID.ToString().Replace("-", "") == (split[1]))
                                    {
                                        t = 1;
                                        if (DateTime.Now < Convert.ToDateTime(split[4]))
                                        {
                                            lblLicenseCheck.Value = "1";
                                            LicenseStatus.Visible = true;
                                            LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid License.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                            ifsImageUploadColumnSettings.Visible = false;
                                            getf = false;
                                        }
                                        else if (DateTime.Now < Convert.ToDateTime(split[5]))
                                        {
                                            TimeSpan diff = Convert.ToDateTime(split[5]).Subtract(DateTime.Now);
                                            TimeSpan span1 = new TimeSpan(1, 0, 0, 0, 0);
                                            diff = diff.Add(span1);
                                            if (Math.Abs(diff.Days) <= 30 && Math.Abs(diff.Days) > 0)
                                            {
                                                LicenseStatus.Visible = true;
                                                LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s3' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_2' role='alert' title='Important' tabindex='0'><span id='status_2_hiddenPriMsg' class='ms-hidden'>Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your site collection license for the product will expire in " + Math.Abs(diff.Days) + " day(s).</a></b>&nbsp;<span id='status_2_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                            }
                                            else
                                            {
                                                LicenseStatus.Visible = false;
                                            }
                                            // Within the valid range, userCount alone sets
                                            // lblLicenseCheck and the section's visibility from
                                            // the user limit in split[2].
                                            userCount();
                                            getf = true;
                                        }
                                        else if (DateTime.Now > Convert.ToDateTime(split[5]))
                                        {
                                            lblLicenseCheck.Value = "1";
                                            LicenseStatus.Visible = true;
                                            LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your site collection license has been expired.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                            ifsImageUploadColumnSettings.Visible = false;
                                            getf = false;
                                        }
                                    }
                                    site.Close();
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception)
            {
            }
            return getf;
        }

        /// <summary>
        /// userCount used for user Count.
        /// </summary>
        protected void userCount()
        {
            // Counts users of the site collection's web, leaving out domain groups, site admins
            // and two built-in accounts, and compares the count with split[2] from the record
            // decrypted just before. For example, 12 counted against a limit of 10 blocks the
            // settings with the user-limit banner.
            int total_users = 0;
            using (HostingEnvironment.Impersonate())
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.Url))
                {
                    // OpenWeb without arguments opens the web at the URL the SPSite was built
                    // from, here the site collection URL.
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPUserCollection users = web.AllUsers;
                        foreach (SPUser user in users)
                        {
                            if (user.IsDomainGroup == false && user.IsSiteAdmin == false && user.LoginName != "NT AUTHORITY\\LOCAL SERVICE" && user.LoginName != "NT AUTHORITY\\authenticated users")
                            {
                                total_users = total_users + 1;
                            }
                        }
                        // A count equal to the limit is allowed.
                        if (total_users <= Convert.ToInt32(split[2]))
                        {
                            lblLicenseCheck.Value = "0";
                            ifsImageUploadColumnSettings.Visible = true;
                        }
                        else
                        {
                            lblLicenseCheck.Value = "1";
                            LicenseStatus.Visible = true;
                            LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>No. of users in the site collection exceeded the limit.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                            ifsImageUploadColumnSettings.Visible = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CheckFarmLicense used to Check Farm License.
        /// </summary>
        /// <param name="str">This value license key.</param>
        /// <returns>Return type is boolean</returns>
        protected bool CheckFarmLicense(string str)
        {
            // Farm-level version of the license check: field 0 must be "Farm" and field 1 must
            // equal the farm ID without hyphens. It has no try/catch or impersonation of its own,
            // so decoding or parsing errors reach the caller, and it runs under the caller's
            // impersonation.
            bool getf = false;
            string key = Convert.ToString(frm.Properties[str]);
            if (!string.IsNullOrEmpty(key))
            {
                byte[] k = System.Convert.FromBase64String(key);
                byte[] pb = null;
                pb = myRsa.PublicDecryption(k);
                string plainT = System.Text.Encoding.UTF8.GetString(pb);
                if (plainT != key)
                {
                    split = plainT.Split(';');

                    if (split.Length > 0)
                    {
                        if (split[0] == "Farm")
                        {
                            // Convert.ToString on the farm's Guid gives its default hyphenated
                            // form, which is then stripped of hyphens for comparison.
                            if (Convert.ToString(frm.Id).Replace("-", "") == Convert.ToString(split[1]))
                            {
                                t = 1;
                                if (DateTime.Now < Convert.ToDateTime(split[4]))
                                {
                                    lblLicenseCheck.Value = "1";
                                    LicenseStatus.Visible = true;
                                    LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid License</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                    ifsImageUploadColumnSettings.Visible = false;
                                    getf = false;
                                }
                                else if (DateTime.Now < Convert.ToDateTime(split[5]))
                                {
                                    TimeSpan diff = Convert.ToDateTime(split[5]).Subtract(DateTime.Now);
                                    TimeSpan span1 = new TimeSpan(1, 0, 0, 0, 0);
                                    diff = diff.Add(span1);
                                    if (Math.Abs(diff.Days) <= 30 && Math.Abs(diff.Days) > 0)
                                    {
                                        LicenseStatus.Visible = true;
                                        LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s3' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_2' role='alert' title='Important' tabindex='0'><span id='status_2_hiddenPriMsg' class='ms-hidden'>Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your farm license for the product will expire in " + Math.Abs(diff.Days) + " day(s).</a></b>&nbsp;<span id='status_2_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                    }
                                    else
                                    {
                                        LicenseStatus.Visible = false;
                                    }
                                    lblLicenseCheck.Value = "0";
                                    ifsImageUploadColumnSettings.Visible = true;
                                    // userCount runs after the "0" and visible settings, so
                                    // exceeding the user limit overrides them to blocked while
                                    // this method still returns true.
                                    userCount();
                                    getf = true;
                                }
                                else if (DateTime.Now > Convert.ToDateTime(split[5]))
                                {
                                    lblLicenseCheck.Value = "1";
                                    LicenseStatus.Visible = true;
                                    LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your farm license has been expired.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                    ifsImageUploadColumnSettings.Visible = false;
                                    getf = false;
                                }
                            }
                        }
                    }
                }
            }
            return getf;
        }
        /// <summary>
        /// To Get SiteCollection License Start Date and End Date
        /// </summary>
        /// <param name="str">license Key</param>
        /// <param name="sitecollectionSD">start date</param>
        /// <param name="sitecollectionED">end date</param>
        protected void getSiteCollectionLicenseDates(string str, out DateTime sitecollectionSD, out DateTime sitecollectionED)
        {
            // Returns the site collection record's start and end dates, or DateTime.MinValue when
            // the property is empty, the record is not "SiteCollection", or the ID does not match.
            // If the end date fails to parse, the start date keeps its parsed value.
            sitecollectionSD = DateTime.MinValue;
            sitecollectionED = DateTime.MinValue;
            try
            {
                string key = Convert.ToString(frm.Properties[str]);
                if (!string.IsNullOrEmpty(key))
                {
                    byte[] k = System.Convert.FromBase64String(key);
                    byte[] pb = null;
                    pb = myRsa.PublicDecryption(k);
                    string plainT = System.Text.Encoding.UTF8.GetString(pb);
                    if (plainT != key)
                    {
                        split = plainT.Split(';');

                        if (split.Length > 0)
                        {
                            if (split[0] == "SiteCollection")
                            {
                                // Opens the site by URL only to compare its ID, and closes it
                                // before leaving this block.
                                SPSite site = new SPSite(SPContext.Current.Site.Url);
                                if (site.ID.ToString().Replace("-", "") == (split[1]))
                                {
                                    sitecollectionSD = Convert.ToDateTime(split[4]);
                                    sitecollectionED = Convert.ToDateTime(split[5]);
                                }
                                site.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// To Get Server License Start Date and End Date
        /// </summary>
        /// <param name="str">license Key</param>
        /// <param name="serverSD">start date</param>
        /// <param name="serverED">end date</param>
        protected void getServerLicenseDates(string str, out DateTime serverSD, out DateTime serverED)
        {
            // Returns the server record's start and end dates, or DateTime.MinValue unless the
            // record is "Server" and field 1 matches the local server ID. Errors are swallowed.
            serverSD = DateTime.MinValue;
            serverED = DateTime.MinValue;
            try
            {
                string key = Convert.ToString(frm.Properties[str]);
                if (!string.IsNullOrEmpty(key))
                {
                    byte[] k = System.Convert.FromBase64String(key);
                    byte[] pb = null;
                    pb = myRsa.PublicDecryption(k);
                    string plainT = System.Text.Encoding.UTF8.GetString(pb);
                    if (plainT != key)
                    {
                        split = plainT.Split(';');

                        if (split.Length > 0)
                        {
                            if (split[0] == "Server")
                            {
                                SPServer spserver = SPServer.Local;
                                if (spserver.Id.ToString().Replace("-", "") == (split[1]))
                                {
                                    serverSD = Convert.ToDateTime(split[4]);
                                    serverED = Convert.ToDateTime(split[5]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// To Get Farm License Start Date and End Date
        /// </summary>
        /// <param name="str">license Key</param>
        /// <param name="farmSD">start date</param>
        /// <param name="farmED">end date</param>
        protected void getFarmLicenseDates(string str, out DateTime farmSD, out DateTime farmED)
        {
            // Returns the farm record's start and end dates, or DateTime.MinValue unless the
            // record is "Farm" and field 1 matches this farm's ID. Errors are swallowed.
            farmSD = DateTime.MinValue;
            farmED = DateTime.MinValue;
            try
            {
                string key = Convert.ToString(frm.Properties[str]);
                if (!string.IsNullOrEmpty(key))
                {
                    byte[] k = System.Convert.FromBase64String(key);
                    byte[] pb = null;
                    pb = myRsa.PublicDecryption(k);
                    string plainT = System.Text.Encoding.UTF8.GetString(pb);
                    if (plainT != key)
                    {
                        split = plainT.Split(';');

                        if (split.Length > 0)
                        {
                            if (split[0] == "Farm")
                            {
                                if (Convert.ToString(frm.Id).Replace("-", "") == Convert.ToString(split[1]))
                                {
                                    farmSD = Convert.ToDateTime(split[4]);
                                    farmED = Convert.ToDateTime(split[5]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Picks which stored license decides the editor's state. A server record keyed by the
        /// local server ID comes first; then farm and site collection records, the latter keyed by
        /// the site ID; then the trial when no record exists. Each check overwrites the banner and
        /// visibility, so the check that runs last determines what the user sees.
        /// </summary>
        protected void CheckLicense()
        {
            bool fl = false;
            /// Server level start and end dates
            DateTime serverSD = DateTime.MinValue;
            DateTime serverED = DateTime.MinValue;

            /// Farm Level start and end dates
            DateTime farmSD = DateTime.MinValue;
            DateTime farmED = DateTime.MinValue;

            /// SiteCollection Level start and end dates
            DateTime sitecollectionSD = DateTime.MinValue;
            DateTime sitecollectionED = DateTime.MinValue;
            // count marks that a server record exists. lccount marks that any license record was
            // found, which rules out the trial check.
            int count = 0;
            int lccount = 0;
            using (HostingEnvironment.Impersonate())
            {
                /// ---First check Server level if not valid check Farm and site collection level ---
                SPServer spserver = SPServer.Local;
                // A server record takes precedence. Its dates are read first so the fallback
                // branch below can compare end dates.
                if (frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + Convert.ToString(spserver.Id)))
                {
                    lccount = 1;
                    getServerLicenseDates("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + Convert.ToString(spserver.Id), out serverSD, out serverED);
                    fl = CheckServerLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + Convert.ToString(spserver.Id));
                    count = 1;
                }
                /// if server licenses are not there chech farm or site collection levels
                if (count == 0)
                {
                    SPSite site = SPContext.Current.Site;
                    if (frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License") && frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID)))
                    {
                        lccount = 1;
                        getFarmLicenseDates("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License", out farmSD, out farmED);
                        getSiteCollectionLicenseDates("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID), out sitecollectionSD, out sitecollectionED);

                        /// if farm license start date is greater than site Collection license then check farm license.
                        if (farmSD >= sitecollectionSD)
                        {
                            fl = CheckFarmLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License");
                            if (fl == false)
                            {
                                fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                            }
                            // When both fail, the record with the later end date is checked again
                            // so its message is the one left showing. For example, a farm license
                            // that ended last month and a site collection license that ended last
                            // week shows the site collection's expiry banner.
                            if (fl == false)
                            {
                                if (farmED >= sitecollectionED)
                                    fl = CheckFarmLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License");
                                else
                                    fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                            }
                        }
                        /// if site Collection license start date is greater than farm license then check site Collection license.
                        else
                        {
                            // The site collection record started later, so it is checked first,
                            // with the farm record as fallback.
                            fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                            if (fl == false)
                            {
                                fl = CheckFarmLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License");
                            }
                            if (fl == false)
                            {
                                if (farmED >= sitecollectionED)
                                    fl = CheckFarmLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License");
                                else
                                    fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                            }
                        }
                    }
                    else if (frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License"))
                    {
                        // Only a farm record exists.
                        lccount = 1;
                        fl = CheckFarmLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License");
                    }
                    else if (frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID)))
                    {
                        // Only a site collection record exists.
                        lccount = 1;
                        fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                    }
                }
                /// if the server license is not valid, check farm and site collection levels.
                else if (count == 1 && fl == false)
                {
                    // scli records whether a site collection record was examined, which decides
                    // how many end dates are compared below.
                    int scli = 0;
                    SPSite site = SPContext.Current.Site;
                    if (frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License"))
                    {
                        lccount = 1;
                        getFarmLicenseDates("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License", out farmSD, out farmED);
                        fl = CheckFarmLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License");
                        if (fl == false)
                        {
                            if (frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID)))
                            {
                                lccount = 1;
                                scli = 1;
                                getSiteCollectionLicenseDates("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID), out sitecollectionSD, out sitecollectionED);
                                fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                            }
                        }

                        if (fl == false && scli == 1)
                        {
                            // Re-checks whichever record ends last, so its banner stays. Ties
                            // favour the server record, then the farm record.
                            if (serverED >= farmED && serverED >= sitecollectionED)
                                fl = CheckServerLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + Convert.ToString(spserver.Id));
                            else if (farmED >= sitecollectionED)
                                fl = CheckFarmLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License");
                            else
                                fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                        }
                        else if (fl == false && scli == 0)
                        {
                            if (serverED >= farmED)
                                fl = CheckServerLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + Convert.ToString(spserver.Id));
                            else
                                fl = CheckFarmLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License");
                        }
                    }
                    else if (frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID)))
                    {
                        // The server record failed and there is no farm record, so the site
                        // collection record is tried. lccount is already 1 from the server branch.
                        getSiteCollectionLicenseDates("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID), out sitecollectionSD, out sitecollectionED);
                        fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                        if (fl == false)
                        {
                            // If the server's end date is not earlier, the server check runs again
                            // so its banner is the one shown. Otherwise the site collection check
                            // is repeated.
                            if (serverED >= sitecollectionED)
                                fl = CheckServerLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + Convert.ToString(spserver.Id));
                            else
                                fl = CheckSiteCollectionLicense("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + Convert.ToString(site.ID));
                        }
                    }
                }
                // The trial is checked only when no license record was found at any level.
                if (lccount == 0)
                {
                    fl = CheckTrialLicense();
                }
            }
        }
    }
}
